/*
 * Exception raised when a file that exists cannot be opened for locking.
 */
using System;

namespace GarneVel.Utilities.CVHelper;

public class FileBlockedException : Exception
{
    public FileBlockedException(string message)
        : base(message)
    {
    }
}
