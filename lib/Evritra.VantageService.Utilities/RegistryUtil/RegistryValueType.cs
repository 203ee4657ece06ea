namespace Evritra.VantageService.Utilities.RegistryUtil
{
    public enum RegistryValueType
    {
        String,
        DWord,
        QWord,
        Binary,
        MultiString,
        ExpandString,
    }
}
