using System.IO;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// The file operations the addin uses, behind an interface (FileWrapper passes them to System.IO.File).
    /// </summary>
    public interface IFileWrapper
    {
        void Copy(string path, string destFileName, bool overwrite);

        void Delete(string path);

        bool Exists(string filePath);

        FileStream Open(string path, FileMode mode, FileAccess access, FileShare share);
    }
}
