// Stand-in for WinRT Windows.Storage.StorageFolder: a folder by its path.
namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
