using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class RegistryChangeEventArgs : Serialization<RegistryChangeEventArgs>
    {
        public string KeyPath { get; set; }

        public string ValueName { get; set; }

        public string OldValue { get; set; }

        public string NewValue { get; set; }
    }
}
