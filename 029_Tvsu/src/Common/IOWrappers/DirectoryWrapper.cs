using System.IO;

namespace Common.IOWrappers
{
    /// <summary>Folder calls behind a class, so callers can be handed another one.</summary>
    public class DirectoryWrapper
    {
        public virtual bool Exists(string path) => Directory.Exists(path);

        public virtual string[] GetFiles(string path, string searchPattern) => Directory.GetFiles(path, searchPattern);
    }
}
