using System.Runtime.InteropServices;
using Windows.Storage;

namespace GarneVel.InjectionObject.Components
{
    /// <summary>A file or folder of the app's local storage as the web UI sees it (name, path, kind, date created).</summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class StorageItemWrapper
    {
        private readonly IStorageItem _item;

        public StorageItemWrapper(IStorageItem item)
        {
            _item = item;
        }

        public string Name => _item.Name;
        public string Path => _item.Path;
        public bool IsFile => _item.IsOfType(StorageItemTypes.File);
        public string DateCreated => _item.DateCreated.ToString("o");
    }
}
