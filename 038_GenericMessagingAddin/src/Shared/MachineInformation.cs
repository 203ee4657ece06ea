using System;
using Evritra.VantageService.Utilities.DeviceInformation;
using GenericMessagingAddin.Shared.CoreTypes.Contracts.SystemInformation.MachineInformation;

namespace GenericMessagingAddin.Shared.CoreTypes.Contracts.SystemInformation.MachineInformation
{
    /// <summary>What the messages' rules and substitutions may ask of the machine.</summary>
    public class MachineInformation
    {
        public string Locale { get; set; }
        public string Geo { get; set; }
        public string OsName { get; set; }
        public string OsVersion { get; set; }
        public string Mtm { get; set; }
        public string Family { get; set; }
        public string Brand { get; set; }
        public string SerialNumber { get; set; }
        public string DeviceId { get; set; }
    }
}

namespace GenericMessagingAddin.Shared
{
    public interface IMachineInformationAgent
    {
        MachineInformation GetSystemInformation();
    }

    /// <summary>The machine's facts, read once from the framework's device information.</summary>
    public class MachineInformationAgent : IMachineInformationAgent
    {
        private static readonly Lazy<MachineInformationAgent> Instance = new Lazy<MachineInformationAgent>(() => new MachineInformationAgent());
        private readonly Lazy<MachineInformation> _information = new Lazy<MachineInformation>(() => new MachineInformation
        {
            Locale = Device.Os.CurrentLocale,
            Geo = Device.Os.CurrentGeo,
            OsName = Device.Os.OsName,
            OsVersion = Device.Os.OsFullVersion,
            Mtm = Device.Smbios.Mtm,
            Family = Device.Smbios.Family,
            Brand = Device.Smbios.Brand,
            SerialNumber = Device.Smbios.EvritraSerialNumber,
            DeviceId = Device.Smbios.EvritraDeviceId,
        });

        public static MachineInformationAgent GetInstance() => Instance.Value;

        public MachineInformation GetSystemInformation() => _information.Value;
    }
}
