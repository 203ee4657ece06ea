// Stand-in for the Shell.Application COM object (Shell32.Shell): NameSpace of the apps folder lists the apps of a folder
// given by the setting SHELL_APPS_FOLDER (default <temp>/Evritra/apps-folder); any other NameSpace is a plain directory.
// In that folder a subfolder holding an AppxManifest.xml is a packaged app (its AppUserModel.ID is
// "<Identity Name>_<Publisher>!<Application Id>", its name the manifest's DisplayName); a .lnk or .exe file is a desktop app
// whose link target is the file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Shell32
{
    public class Shell
    {
        private const string AppsFolder = "shell:::{4234d49b-0245-4df3-b780-3893943456e1}";

        public Folder NameSpace(object vDir)
        {
            string path = vDir as string;
            if (string.Equals(path, AppsFolder, StringComparison.OrdinalIgnoreCase))
            {
                path = Environment.GetEnvironmentVariable("SHELL_APPS_FOLDER");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Path.GetTempPath(), "Evritra", "apps-folder");
                }
            }
            return path != null && Directory.Exists(path) ? new DirectoryFolder(path) : null;
        }

        private sealed class DirectoryFolder : Folder
        {
            private readonly string _path;

            public DirectoryFolder(string path)
            {
                _path = path;
            }

            public string Title => Path.GetFileName(_path);

            public FolderItems Items()
            {
                var items = new List<Item>();
                foreach (string dir in Directory.GetDirectories(_path).OrderBy(d => d))
                {
                    string manifest = Path.Combine(dir, "AppxManifest.xml");
                    if (File.Exists(manifest))
                    {
                        items.Add(Item.FromManifest(dir, XDocument.Load(manifest)));
                    }
                }
                foreach (string file in Directory.GetFiles(_path).Where(f => f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                    || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f))
                {
                    items.Add(new Item(Path.GetFileNameWithoutExtension(file), file, Path.GetFileNameWithoutExtension(file), file));
                }
                return new ItemList(items);
            }
        }

        private sealed class ItemList : FolderItems
        {
            private readonly List<Item> _items;

            public ItemList(List<Item> items)
            {
                _items = items;
            }

            public int Count => _items.Count;

            public IEnumerator GetEnumerator()
            {
                return _items.GetEnumerator();
            }
        }

        private sealed class Item : FolderItem2
        {
            private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

            public Item(string name, string path, string appUserModelId, string linkTarget)
            {
                Name = name;
                Path = path;
                _properties["System.AppUserModel.ID"] = appUserModelId;
                _properties["System.Link.TargetParsingPath"] = linkTarget;
                _properties["System.ItemPathDisplay"] = linkTarget;
            }

            public static Item FromManifest(string dir, XDocument manifest)
            {
                XNamespace ns = manifest.Root.GetDefaultNamespace();
                XElement identity = manifest.Root.Element(ns + "Identity");
                XElement application = manifest.Descendants(ns + "Application").FirstOrDefault();
                string displayName = manifest.Root.Element(ns + "Properties")?.Element(ns + "DisplayName")?.Value
                    ?? System.IO.Path.GetFileName(dir);
                string aumid = identity?.Attribute("Name")?.Value + "_" + identity?.Attribute("Publisher")?.Value + "!" + application?.Attribute("Id")?.Value;
                return new Item(displayName, aumid, aumid, null);
            }

            public string Name { get; set; }

            public string Path { get; }

            public object ExtendedProperty(string bstrPropName)
            {
                return _properties.TryGetValue(bstrPropName, out object value) ? value : null;
            }
        }
    }
}
