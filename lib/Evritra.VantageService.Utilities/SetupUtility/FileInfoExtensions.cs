using System.IO;

namespace GarneVel.SetupUtility.Utilities
{
    public static class FileInfoExtensions
    {
        /// <summary>
        /// Copies a file to the target path by streaming it, overwriting the target.
        /// </summary>
        public static void StreamingCopy(this string source, string target)
        {
            using (var input = File.OpenRead(source))
            using (var output = File.Create(target))
            {
                input.CopyTo(output);
            }
        }
    }
}
