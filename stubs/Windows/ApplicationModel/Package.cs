// Stand-in for WinRT Windows.ApplicationModel.Package: an installed app package (see PackageManager).
namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        internal Package(string familyName)
        {
            FamilyName = familyName;
        }

        /// <summary>The package family name (in WinRT, Id.FamilyName).</summary>
        public string FamilyName { get; }
    }
}
