using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using Tvt.DataTypes;

namespace Tvt.Util
{
    /// <summary>
    /// Facts about the machine the engine runs on: which client apps are installed, the current run's type, files
    /// whose hash check failed.
    /// </summary>
    public static class EnvironmentUtilities
    {
        public const string ClientsKey = @"SOFTWARE\Evritra\SystemUpdateAddin\Clients";

        private static readonly Dictionary<string, string> _failedCrc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The type of the engine run in progress.</summary>
        public static Enum.ExecuteType ExecuteType { get; set; }

        /// <summary>The client apps the addin knows (HKLM\...\SystemUpdateAddin\Clients: CloudApps, CloudClientIds, family names).</summary>
        public static ClientItemList ClientItems { get; } = new ClientItemList();

        public static bool IsVantageInstalled() => IsClientInstalled("VantageFamilyName");

        public static bool IsVantageLEInstalled() => IsClientInstalled("VantageLEFamilyName");

        public static bool IsBaiyingInstalled() => IsClientInstalled("BaiyingFamilyName");

        public static bool IsSUHelperInstalled() => IsClientInstalled("SUHelperFamilyName");

        private static bool IsClientInstalled(string valueName)
        {
            string familyName = ReadClients(valueName);
            return !string.IsNullOrEmpty(familyName) && new PackageLocator().IsUWPInstalled(familyName);
        }

        internal static string ReadClients(string valueName)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(ClientsKey))
                {
                    return key?.GetValue(valueName)?.ToString() ?? string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>Compares the file's SHA-256 with the expected one; a mismatch is remembered for GetFailedComputedCrc.</summary>
        public static bool CheckCrc(string filePath, string expected)
        {
            string computed = CrcGenerator.GetSHA256Hash(filePath);
            bool ok = string.Equals(computed, expected, StringComparison.OrdinalIgnoreCase);
            lock (_failedCrc)
            {
                if (ok)
                {
                    _failedCrc.Remove(filePath);
                }
                else
                {
                    _failedCrc[filePath] = computed;
                }
            }
            return ok;
        }

        public static bool IsCrcFailedFile(string filePath)
        {
            lock (_failedCrc)
            {
                return filePath != null && _failedCrc.ContainsKey(filePath);
            }
        }

        /// <summary>The package a file whose hash failed belongs to (the file's name without its extension).</summary>
        public static string GetFailedCrcPackageName(string filePath)
        {
            return Path.GetFileNameWithoutExtension(filePath ?? string.Empty);
        }

        public static string GetFailedComputedCrc(string filePath)
        {
            lock (_failedCrc)
            {
                string computed;
                return filePath != null && _failedCrc.TryGetValue(filePath, out computed) ? computed : string.Empty;
            }
        }
    }

    /// <summary>
    /// The client apps and client ids that are cloud (store) apps, as the Clients key lists them (';'-separated).
    /// </summary>
    public class ClientItemList : IEnumerable<ClientItem>
    {
        /// <summary>The known clients: the values of the Clients\ClientIds key, each a client id whose data is its app name.</summary>
        public IEnumerator<ClientItem> GetEnumerator()
        {
            var items = new List<ClientItem>();
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(EnvironmentUtilities.ClientsKey + @"\ClientIds"))
                {
                    foreach (string clientId in key?.GetValueNames() ?? new string[0])
                    {
                        items.Add(new ClientItem { ClientId = clientId, AppName = key.GetValue(clientId)?.ToString() });
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable key lists no clients, as ReadClients does.
            }
            return items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public bool ContainsCloudApp(string appName) => Contains("CloudApps", appName);

        public bool ContainsCloudClientId(string clientId) => Contains("CloudClientIds", clientId);

        private static bool Contains(string valueName, string item)
        {
            if (string.IsNullOrEmpty(item))
            {
                return false;
            }
            foreach (var entry in EnvironmentUtilities.ReadClients(valueName).Split(';'))
            {
                if (string.Equals(entry.Trim(), item, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>File hashes of the engine.</summary>
    public static class CrcGenerator
    {
        /// <summary>The file's SHA-256 in upper-case hex, or "" when it can't be read.</summary>
        public static string GetSHA256Hash(string filePath)
        {
            try
            {
                using (var stream = File.OpenRead(filePath))
                {
                    return GetSHA256Hash(stream);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>The SHA-256 of the stream's content (read to its end) in upper-case hex.</summary>
        public static string GetSHA256Hash(Stream stream)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }

    /// <summary>Disk operations of the engine.</summary>
    public static class DiskUtilities
    {
        /// <summary>Free bytes on the drive (or file system) the path is on.</summary>
        public static ulong AvailableDiskSpaceByAPI(string drive)
        {
            string root = Path.GetPathRoot(Path.GetFullPath(string.IsNullOrEmpty(drive) ? "." : drive.EndsWith(":") ? drive + "\\" : drive));
            return (ulong)new DriveInfo(root).AvailableFreeSpace;
        }

        public static void CopyFile(string source, string destination, bool failIfExists)
        {
            File.Copy(source, destination, !failIfExists);
        }

        public static void DeleteFileLongPath(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }
}
