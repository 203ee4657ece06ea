// Stand-in for a WinRT package identity.
namespace Windows.ApplicationModel
{
    public class PackageId
    {
        public string Name { get; internal set; }
        public string FamilyName { get; internal set; }
        public string FullName { get; internal set; }
        public PackageVersion Version { get; internal set; }
    }
}
