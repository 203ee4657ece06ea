// Stand-in for a WinRT package's health: a package the repository registers is usable here.
namespace Windows.ApplicationModel
{
    public class PackageStatus
    {
        public bool VerifyIsOK() => true;
    }
}
