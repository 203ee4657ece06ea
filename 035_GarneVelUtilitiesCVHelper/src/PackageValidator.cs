/*
 * Checks a deployed package folder and keeps its files locked afterwards. ValidatePackageFolder
 * locks PackageMetaData.xml, checks its XML signature through CvHelper, then locks every assembly
 * it lists and verifies their hashes. On success the locks are stored in a static dictionary keyed
 * by the normalized folder path, so the files stay unchangeable until ReleasePackage or
 * ReleaseAllFileStream disposes them. On failure every lock taken so far is disposed and the
 * exception propagates. A folder already stored is not checked again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Evritra.CertificateValidation;
using Evritra.CertificateValidation.PInvoke;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.Utilities.CVHelper;

using AssemblyInformation = PackageMetadata.Assembly;

public static class PackageValidator
{
    /// <summary>
    /// Maps a normalized folder path to the locks held on that folder's files; not readonly because
    /// ReleaseAllFileStream swaps in a fresh dictionary.
    /// </summary>
    private static ConcurrentDictionary<string, List<FileLocker>> _trustedPackages = new();

    /// <summary>
    /// Turns any failure of ValidatePackageFolder into false after logging a warning.
    /// </summary>
    public static bool ValidatePackage(string destinationPath)
    {
        try
        {
            ValidatePackageFolder(destinationPath);
            return true;
        }
        catch (Exception e)
        {
            LogUtil.Logger.Warn($"exception during ValidatePackage {e.Message}");
        }

        return false;
    }

    /// <summary>
    /// Passing validated as true skips both the signature check and the hash checks, but the files
    /// are still locked and the folder is still recorded.
    /// </summary>
    public static void ValidatePackageFolder(string destinationPath, bool validated = false)
    {
        var di = new DirectoryInfo(destinationPath);
        if (!di.Exists)
        {
            throw new DirectoryNotFoundException($"Directory {di.FullName} does not exist");
        }

        string directoryName = NormalizePath(di.FullName);
        // Already recorded: its files are still locked from the earlier call, so nothing is
        // repeated.
        if (_trustedPackages.ContainsKey(directoryName))
            return;

        List<FileLocker> locks = new List<FileLocker>();
        bool succeeded = false;

        try
        {
            LogUtil.Logger.Debug()?.Invoke("start to lock files");

            string metaDataXmlName = directoryName + @"\PackageMetaData.xml";
            // The manifest is locked before it is read, so its content cannot change between
            // reading, the signature check and the later hash checks.
            locks.Add(new FileLocker(metaDataXmlName));
            string metadataXml = File.ReadAllText(metaDataXmlName);

            if (!validated && !CvHelper.IsXmlStringTrusted(metadataXml, out string exception))
            {
                throw new Exception(
                    $"PackageMetadata not trusted, {directoryName + @"\PackageMetaData.xml"}, {exception}");
            }

            var metadata =
                Serialization<PackageMetadata>.FromXml(metadataXml);
            AssemblyInformation[] assemblies = metadata.Assemblies;
            // Every listed assembly is locked before any hash is computed, so no file can be
            // swapped after it has been checked; a missing file throws FileNotFoundException here.
            locks.AddRange(assemblies.Select(it => new FileLocker(directoryName + '\\' + it.Name)));
            LogUtil.Logger.Debug()?.Invoke("all files locked");

            if (!validated)
            {
                string checkSum = metadata.CheckSum;
                // A checksum attribute selects one Blake3 check over all listed files; without it
                // each file is compared against its own SHA-256 Hash.
                if (checkSum != null)
                {
                    ValidateBlake3Hash(directoryName, assemblies, checkSum);
                }

                if (checkSum == null)
                {
                    ValidateSha256Hashes(directoryName, assemblies);
                }
            }

            // Set only after every step has passed; the finally block uses it to decide who keeps
            // the locks.
            succeeded = true;
        }
        finally
        {
            if (succeeded)
            {
                // Ownership of the locks moves to the dictionary; they are disposed later by
                // ReleasePackage or ReleaseAllFileStream.
                _trustedPackages[directoryName] = locks;
            }
            else
            {
                // On any exception the locks opened so far are closed before the exception
                // continues up.
                foreach (var fileLocker in locks)
                {
                    fileLocker.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Does nothing if the folder no longer exists or was never recorded; the key is normalized the
    /// same way, so "C:\Pkg\" releases what "c:\pkg" stored.
    /// </summary>
    public static void ReleasePackage(string destinationPath)
    {
        DirectoryInfo di = new DirectoryInfo(destinationPath);
        if (di.Exists &&
            _trustedPackages.TryRemove(NormalizePath(di.FullName), out List<FileLocker> disposables))
        {
            LogUtil.Logger.Info($"Releasing {destinationPath}");
            foreach (var fileLocker in disposables)
            {
                fileLocker.Dispose();
            }
        }
    }

    public static void ReleaseAllFileStream()
    {
        try
        {
            var all = _trustedPackages;
            // The replacement dictionary is installed before disposal, so later validations record
            // into the new map while the old locks are closed.
            _trustedPackages = new ConcurrentDictionary<string, List<FileLocker>>();
            foreach (List<FileLocker> value in all.Values)
            {
                foreach (FileLocker locker in value)
                {
                    locker.Dispose();
                }
            }

            all.Clear();
        }
        catch (Exception e)
        {
            LogUtil.Logger.Warn(e.Message);
        }
    }

    /// <summary>
    /// Returns false for a missing file or for any exception while reading the assembly name, such
    /// as a file that is not a managed assembly.
    /// </summary>
    public static bool CanLoadAssembly(string assemblyPath)
    {
        try
        {
            if (!File.Exists(assemblyPath))
            {
                return false;
            }

            ProcessorArchitecture processorArchitecture = AssemblyName.GetAssemblyName(assemblyPath).ProcessorArchitecture;
            // An assembly that reports ProcessorArchitecture.None is refused unless the current
            // process runs as ARM64.
            if (processorArchitecture == ProcessorArchitecture.None && ProcessInfo.ProcessArchitecture != Arch.ARM64)
            {
                LogUtil.Logger.Warn(
                    $"Process arch is {ProcessInfo.ProcessArchitecture}, not able to load Arm assembly {assemblyPath}");
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            LogUtil.Logger.Warn(e.Message);
        }

        return false;
    }

    private static void ValidateSha256Hashes(string destinationPath, AssemblyInformation[] assemblies)
    {
        Stopwatch z = Stopwatch.StartNew();

        foreach (var assembly in assemblies)
        {
            string name = destinationPath + @"\" + assembly.Name;
            // Stops at the first mismatch, so any files after it are not checked.
            if (!CvHelper.CheckFileHash(name, assembly.Hash))
            {
                throw new Exception($"File {name} Modified after deployed to the system!");
            }
        }

        z.Stop();
        LogUtil.Logger.Info($"Addin:{destinationPath} SHA256  check cost {z.ElapsedMilliseconds} ms\n");
    }

    private static void ValidateBlake3Hash(string destinationPath, PackageMetadata.Assembly[] assemblies,string b3Hash)
    {
        Stopwatch z = Stopwatch.StartNew();
        bool isFileTrusted =
            CvHelper.CheckFileSumBlake3(assemblies.Select(assembly => destinationPath + '\\' + assembly.Name),b3Hash);
        if (!isFileTrusted)
        {
            throw new Exception($"Addin {destinationPath} Blake3 Modified after deployed to the system!");
        }

        z.Stop();
        LogUtil.Logger.Info($"Addin:{destinationPath} Blake3 check cost {z.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Trims only trailing backslashes and lowercases the path, e.g. "C:\Addins\Foo\" becomes
    /// "c:\addins\foo", so differently cased or slashed paths share one dictionary key.
    /// </summary>
    private static string NormalizePath(string key)
    {
        return key.TrimEnd(new[] { '\\' }).ToLowerInvariant();
    }
}
