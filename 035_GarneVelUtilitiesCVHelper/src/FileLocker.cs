/*
 * Holds a file open so that it stays readable but cannot be changed while the object lives. The
 * constructor checks the file exists, then opens it through the Win32 CreateFile call. Dispose
 * closes that handle and lifts the lock.
 */
using System;
using System.IO;
using Vanara.PInvoke;
using static Vanara.PInvoke.Kernel32;

namespace GarneVel.Utilities.CVHelper;

/// <summary>
/// lock file while reading file
/// </summary>
public class FileLocker : IDisposable
{
    /// <param name="path">full path</param>
    /// <exception cref="FileNotFoundException"></exception>
    /// <exception cref="FileBlockedException"></exception>
    public FileLocker(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"{path} does not exit on system");
        }

        // Read access with FILE_SHARE_READ only, so other processes may still read the file but
        // cannot write, rename or delete it while this handle is open.
        _handle = CreateFile(
            path,
            Kernel32.FileAccess.FILE_GENERIC_READ,
            FILE_SHARE.FILE_SHARE_READ,
            null,
            CreationOption.OPEN_EXISTING,
            FileFlagsAndAttributes.FILE_ATTRIBUTE_NORMAL);

        // A failed CreateFile gives an invalid handle rather than an exception, so failure is
        // detected here and turned into a FileBlockedException.
        if (_handle.IsInvalid || _handle.IsNull)
        {
            throw new FileBlockedException($"{path} is likely blocked by Anti-Virus");
        }
    }

    public void Dispose()
    {
        _handle?.Dispose();
    }

    /// <summary>
    /// The only resource this object owns; it is released only through Dispose.
    /// </summary>
    private readonly SafeHFILE _handle;
}
