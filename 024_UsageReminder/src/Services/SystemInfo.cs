/*
 * Data contracts describing a catalog of systems: a SystemCollection holds SystemInfo entries.
 * Each entry carries a family name, a BIOS number, supported countries and languages as single
 * strings, and a DeviceDriverCollection of driver records. The DataMember names set the serialized
 * keys, including the spellings "supportCountrys" and "supportLauguages", so those names must
 * match the data being read.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace UsageReminder.Services
{
    [DataContract]
    public class DeviceDriver
    {
        [DataMember(Name = "deviceName")]
        public string DeviceName { get; set; }

        [DataMember(Name = "manufacturer")]
        public string Manufacturer { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "hardwareId")]
        public string HardwareId { get; set; }

        [DataMember(Name = "supportMachineList")]
        public string SupportMachineList { get; set; }
    }

    [DataContract(Name = "driverCollection")]
    public class DeviceDriverCollection
    {
        [DataMember(Name = "drivers")]
        public DeviceDriver[] Drivers { get; set; }
    }

    [DataContract]
    public class SystemInfo
    {
        [DataMember(Name = "FamilyName")]
        public string FamilyName { get; set; }

        [DataMember(Name = "BiosNumber")]
        public string BiosNumber { get; set; }

        [DataMember(Name = "Driver")]
        public DeviceDriverCollection Drivers { get; set; }

        [DataMember(Name = "supportCountrys")]
        public string Countrys { get; set; }

        [DataMember(Name = "supportLauguages")]
        public string Languages { get; set; }

        /// <summary>
        /// Having no DataMember attribute, this list is neither read nor written by data contract
        /// serialization.
        /// </summary>
        public List<DeviceDriver> MachineRelativeDrivers { get; set; }
    }

    [DataContract(Name = "SystemCollection")]
    public class SystemCollection
    {
        [DataMember(Name = "Systems")]
        public SystemInfo[] Systems { get; set; }
    }
}
