namespace Evritra.VantageService.Utilities.FileSystemUtil
{
    /// <summary>
    /// <see cref="SystemSecureFolder"/> as <c>FileSystemUtil.SystemSecureFolder</c> where this namespace is imported and
    /// FileSystemUtil is not an alias (011).
    /// </summary>
    public static class FileSystemUtil
    {
        public static class SystemSecureFolder
        {
            public static bool CreateFolder(string path) => global::Evritra.VantageService.Utilities.FileSystemUtil.SystemSecureFolder.CreateFolder(path);
        }
    }
}
