namespace Tvt.XmlPackageProcessor
{
    /// <summary>What a package updates.</summary>
    public enum PackageType
    {
        APPLICATION,
        DRIVER,
        BIOS,
        FIRMWARE,
        /// <summary>Firmware of a dock.</summary>
        dFirmware,
        OTHERS,
    }

    /// <summary>How urgent a package is (EC: embedded controller firmware, installed first).</summary>
    public enum SeverityType
    {
        CRITICAL,
        RECOMMENDED,
        OPTIONAL,
        EC,
        Local,
    }

    /// <summary>What a package's install asks of the machine afterwards.</summary>
    public enum RebootType
    {
        NONE = 0,
        Forced = 1,
        Reboot = 3,
        Forcedshutdown = 4,
        Delayed = 5,
        Forceshutdownall = 6,
        NEXTSESSION = 7,
        NEXTSESSIONFORCED = 8,
        NEXTSESSIONSHUTDOWN = 9,
        SCHEDULEREBOOT = 10,
        Pending = 11,
    }

    /// <summary>The machine brand a package is for.</summary>
    public enum Brand
    {
        THINKPAD,
        THINKCENTRE,
        THINKSTATION,
        IDEA,
    }
}
