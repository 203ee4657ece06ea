using System.Collections.Generic;

namespace Evritra.Modern.Contracts.OLED
{
    public class SettingList
    {
        public SettingList()
        {
            Items = new List<Setting>();
        }

        public List<Setting> Items { get; set; }
    }
}
