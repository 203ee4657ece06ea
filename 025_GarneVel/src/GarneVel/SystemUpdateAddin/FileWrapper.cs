/*
 * Forwards each call unchanged to the matching static System.IO.File method, letting code written
 * against IFileWrapper use the real file system.
 */
using System.IO;

namespace GarneVel.SystemUpdateAddin
{
    public class FileWrapper : IFileWrapper
    {
        public void Copy(string path, string destFileName, bool overwrite)
        {
            File.Copy(path, destFileName, overwrite);
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }

        public bool Exists(string filePath)
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return File.Open(path, mode, access, share);
        }
    }
}
