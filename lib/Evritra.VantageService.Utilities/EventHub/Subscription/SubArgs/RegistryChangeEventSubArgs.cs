using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// The registry values a caller wants RegistryChangeEvent for: each by its key path, its view and its value
    /// name (empty for every value of the key).
    /// </summary>
    public class RegistryChangeEventSubArgs : Serialization<RegistryChangeEventSubArgs>
    {
        public RegistryKeySubscription[] Keys { get; set; }

        public class RegistryKeySubscription
        {
            public string KeyPath { get; set; }

            public bool Is32BitView { get; set; }

            public string ValueName { get; set; }
        }
    }
}
