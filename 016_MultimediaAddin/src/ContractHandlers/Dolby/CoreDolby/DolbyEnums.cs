/*
 * Three enums for profile modes, profile interface selectors and driver generations; in each, the
 * zero member (DolbyProfileModeOff, Intelligence, Unknown) is what default(T) and unset fields
 * hold.
 */
namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby
{
    public enum DolbyProfile
    {
        DolbyProfileModeOff = 0,
        DolbyProfileModeConexantNormal = 1,
        DolbyProfileModeCinema = 2,
        DolbyProfileModeMusic = 3,
        DolbyProfileModeSurround = 4,
        DolbyProfileModeUnknown = 5
    }

    public enum DolbyProfileInterface
    {
        Intelligence = 0,
        SetAccess = 1,
        DolbyEnabled = 2,
        ActiveProfile = 3
    }

    public enum DriverVersion
    {
        Unknown = 0,
        DS1 = 1,
        DAX2 = 2,
        DAX3 = 3
    }
}
