/*
 * Treats two FileInfo values as equal only when path, size, last-modified time and selection order
 * all match. Entries for the same path that differ in any of these stay distinct.
 */
using System;
using System.Collections.Generic;

namespace MelneTor.Models
{
    public class FileInfoComparer : IEqualityComparer<FileInfo>
    {
        public bool Equals(FileInfo x, FileInfo y)
        {
            // A null on either side, including both null, compares unequal.
            if (x == null || y == null)
                return false;

            if (x.FullPath != y.FullPath)
                return false;

            if (x.Size != y.Size || x.LastModified != y.LastModified)
                return false;

            if (x.SelectionOrder != y.SelectionOrder)
                return false;

            return true;
        }

        public int GetHashCode(FileInfo obj)
        {
            // Hashes the same four fields that Equals compares, so items that compare equal always
            // get equal hashes.
            return HashCode.Combine(obj.FullPath, obj.Size, obj.LastModified, obj.SelectionOrder);
        }
    }
}
