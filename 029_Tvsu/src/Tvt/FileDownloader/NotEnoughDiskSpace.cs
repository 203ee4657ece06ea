using System;

namespace Tvt.FileDownloader
{
    /// <summary>Thrown when the disk lacks the room a download or install needs.</summary>
    public class NotEnoughDiskSpace : Exception
    {
        public NotEnoughDiskSpace() : base("Not enough disk space.")
        {
        }
    }
}
