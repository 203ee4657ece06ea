// Stand-in for WinRT Windows.ApplicationModel.Package / PackageId (see Management/Deployment/PackageManager.cs): the members callers use.
namespace Windows.ApplicationModel
{
    public class Package
    {
        public PackageId Id { get; set; }
    }

    public class PackageId
    {
        public string FamilyName { get; set; }
    }
}
