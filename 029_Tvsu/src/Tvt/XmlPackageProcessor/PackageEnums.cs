namespace Tvt.XmlPackageProcessor
{
    /// <summary>
    /// What a package updates (the engine names BIOS also BIOSUPDATE, FIRMWARE also FLASHBIOSUPDATE). Here and below each
    /// alias stands where Mono's ToString (a binary search of the values in declaration order) gives the other name.
    /// </summary>
    public enum PackageType
    {
        APPLICATION,
        DRIVER,
        BIOSUPDATE = BIOS,
        BIOS = 2,
        FLASHBIOSUPDATE = FIRMWARE,
        FIRMWARE = 3,
        /// <summary>Firmware of a dock.</summary>
        dFirmware,
        OTHERS,
    }

    /// <summary>How urgent a package is (EC: embedded controller firmware, installed first).</summary>
    public enum SeverityType
    {
        CRITICAL,
        Critical = CRITICAL,
        RECOMMENDED,
        OPTIONAL,
        EC,
        Local,
    }

    /// <summary>What a package's install asks of the machine afterwards (025 also names the types pkgRebootType* and Force).</summary>
    public enum RebootType
    {
        NONE = 0,
        pkgRebootTypeForce = Forced,
        Force = Forced,
        Forced = 1,
        pkgRebootTypeRequired = Reboot,
        Reboot = 3,
        Forcedshutdown = 4,
        Delayed = 5,
        pkgRebootTypeDelayed = Delayed,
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
