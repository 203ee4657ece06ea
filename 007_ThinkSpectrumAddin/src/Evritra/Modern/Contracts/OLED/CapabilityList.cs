using System.Collections.Generic;

namespace Evritra.Modern.Contracts.OLED
{
    public class CapabilityList
    {
        public CapabilityList()
        {
            Items = new List<Capability>();
        }

        public List<Capability> Items { get; set; }
    }
}
