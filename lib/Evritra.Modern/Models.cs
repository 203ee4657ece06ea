using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.Modern.CoreTypes.Contracts.SystemInformation
{
    public enum BrandType
    {
        Unknown,
        Think,
        Idea,
        Legion,
        Yoga,
    }

    public enum EnclosureType
    {
        Unknown,
        Desktop,
        Notebook,
        Laptop,
        Tablet,
        Convertible,
        Detachable,
        AllInOne,
    }

    /// <summary>The machine's facts as the plugin host's shared MachineInformation.xml holds them.</summary>
    public class MachineInformation
    {
        public string BiosVersion { get; set; }
        public string BiosDate { get; set; }
        public string ECVersion { get; set; }
        public BrandType Brand { get; set; }
        public string CountryCode { get; set; }
        public EnclosureType Enclosure { get; set; }
        public string Family { get; set; }
        [XmlIgnore]
        public DateTimeOffset FirstRunDate { get; set; }
        public string Locale { get; set; }
        public string MTM { get; set; }
        public string MT { get; set; }
        public string Manufacturer { get; set; }
        public string OperatingSystemBitness { get; set; }
        public string OperatingSystemVerion { get; set; }
        public string OSName { get; set; }
        public string OS { get; set; }
        public string CPUAddressWidth { get; set; }
        public string SerialNumber { get; set; }
        public string SKU { get; set; }
        public string SubBrand { get; set; }
    }
}

namespace Evritra.Modern.CoreTypes.Models.AppTagList
{
    public class Tag
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class InstalledApp
    {
        public string DisplayName { get; set; }
        public string Version { get; set; }
    }

    /// <summary>The machine's tags and installed apps (the plugin host's shared AppsAndTags.xml).</summary>
    public class AppAndTagCollection
    {
        public List<Tag> Tags { get; set; } = new List<Tag>();
        public List<InstalledApp> InstalledApps { get; set; } = new List<InstalledApp>();
    }
}

namespace Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands
{
    /// <summary>A toast click as the messaging addin hands it on (GenericMessagingAddin's NotificationAction).</summary>
    public class NotificationAction
    {
        public string NotificationID { get; set; }
        public string NotificationArguments { get; set; }
        public string PluginName { get; set; }
    }
}

namespace Evritra.VantageService.DeviceInfo.Contract
{
    /// <summary>The reply of VantageService.DeviceInfo / Get-DeviceInfo.</summary>
    public class MachineInfo
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("bios")]
        public BiosInfo Bios { get; set; }

        [JsonProperty("cpu")]
        public CpuInfo Cpu { get; set; }

        [JsonProperty("os")]
        public OsInfo Os { get; set; }

        public static MachineInfo FromJson(string json) => JsonConvert.DeserializeObject<MachineInfo>(json);

        public class BiosInfo
        {
            public string Manufacturer { get; set; }
            public string BiosVersion { get; set; }
            public string BiosDate { get; set; }
            public string EcVersion { get; set; }
            public string Family { get; set; }
            public string Sku { get; set; }
            public string Mtm { get; set; }
            public string Mt { get; set; }
            public string Brand { get; set; }
            public string SubBrand { get; set; }
            public string SerialNumber { get; set; }
            public string EnclosureType { get; set; }
        }

        public class CpuInfo
        {
            public string AddressWidth { get; set; }
        }

        public class OsInfo
        {
            public string Name { get; set; }
            public string Version { get; set; }
            public string Bitness { get; set; }
            public string Locale { get; set; }
            public string Geo { get; set; }
            public string Sku { get; set; }
            public string FirstRunDate { get; set; }
        }
    }
}
