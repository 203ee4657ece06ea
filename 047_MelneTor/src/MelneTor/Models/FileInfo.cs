using System;

namespace MelneTor.Models
{
    /// <summary>
    /// A file the user picked: its path, size, time of last change and the order it was picked in.
    /// </summary>
    public class FileInfo
    {
        public string FullPath { get; set; }

        public long Size { get; set; }

        public DateTime LastModified { get; set; }

        public int SelectionOrder { get; set; }
    }
}
