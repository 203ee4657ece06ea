// Stand-in for the registry calls of Vanara.PInvoke.AdvApi32 (not served here), over Microsoft.Win32's registry (under
// Mono: its registry files). Keys opened get a handle of this table; RegNotifyChangeKeyValue compares the key (and
// its subtree) with what it was, twice a second, and sets the event once when it changed, as Windows signals one change.
// Snapshots leave the keys they read open: Mono's registry keeps one key per path and access for the whole process, and
// closing it closes it for every thread, so a poller's close failed a caller's own use of that key (a DeleteSubKeyTree).
// A key left open keeps the values Mono read, so a value that another process changes in a key already read goes
// unseen (keys added or removed are seen). A read that fails (a key another thread closed) tells nothing; arming a
// handle again ends the poller it had.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Vanara.PInvoke
{
    public static partial class AdvApi32
    {
        [Flags]
        public enum REGSAM : uint
        {
            KEY_NOTIFY = 0x0010,
            KEY_WOW64_64KEY = 0x0100,
            KEY_WOW64_32KEY = 0x0200,
            KEY_READ = 0x20019
        }

        [Flags]
        public enum RegOpenOptions : uint
        {
            REG_OPTION_NON_VOLATILE = 0,
            REG_OPTION_OPEN_LINK = 0x8
        }

        [Flags]
        public enum RegNotifyChangeFilter : uint
        {
            REG_NOTIFY_CHANGE_NAME = 1,
            REG_NOTIFY_CHANGE_LAST_SET = 4
        }

        private static readonly ConcurrentDictionary<IntPtr, string> OpenKeys = new ConcurrentDictionary<IntPtr, string>();
        private static int _lastHandle = 0x1000;
        private static readonly ConcurrentDictionary<IntPtr, object> Pollers = new ConcurrentDictionary<IntPtr, object>();

        public static Win32Error RegOpenKeyEx(HKEY hKey, string subKey, RegOpenOptions options, REGSAM samDesired, out SafeRegistryHandle result)
        {
            result = new SafeRegistryHandle(IntPtr.Zero, false);
            var path = PathOf(hKey) + "\\" + subKey;
            using (var key = Open(path))
            {
                if (key == null)
                {
                    return new Win32Error(Win32Error.ERROR_FILE_NOT_FOUND);
                }
            }

            var handle = new IntPtr(Interlocked.Increment(ref _lastHandle));
            OpenKeys[handle] = path;
            result = new SafeRegistryHandle(handle, false);
            return new Win32Error(Win32Error.ERROR_SUCCESS);
        }

        public static Win32Error RegQueryValueEx(HKEY hKey, string valueName, IntPtr reserved, out REG_VALUE_TYPE type, IntPtr data, ref uint dataSize)
        {
            type = REG_VALUE_TYPE.REG_NONE;
            using (var key = Open(PathOf(hKey)))
            {
                var value = key?.GetValue(valueName);
                if (value == null)
                {
                    return new Win32Error(Win32Error.ERROR_FILE_NOT_FOUND);
                }

                // Registry links do not exist in this registry, so no value is of that type.
                type = value is int ? REG_VALUE_TYPE.REG_DWORD : value is long ? REG_VALUE_TYPE.REG_QWORD : REG_VALUE_TYPE.REG_SZ;
                return new Win32Error(Win32Error.ERROR_SUCCESS);
            }
        }

        public static Win32Error RegNotifyChangeKeyValue(HKEY hKey, bool bWatchSubtree, RegNotifyChangeFilter dwNotifyFilter, HEVENT hEvent, bool fAsynchronous)
        {
            var path = PathOf(hKey);
            var before = Snapshot(path, bWatchSubtree);
            var signal = new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = new SafeWaitHandle(hEvent.DangerousGetHandle(), false) };
            var poller = new object();
            Pollers[hKey.DangerousGetHandle()] = poller;
            new Thread(() =>
            {
                while (Pollers.TryGetValue(hKey.DangerousGetHandle(), out var current) && current == poller)
                {
                    Thread.Sleep(500);
                    var now = Snapshot(path, bWatchSubtree);
                    if (before == null || now == null || now == before)
                    {
                        before = before ?? now;
                        continue;
                    }

                    signal.Set();
                    return;
                }
            }) { IsBackground = true }.Start();
            return new Win32Error(Win32Error.ERROR_SUCCESS);
        }

        private static string PathOf(HKEY hKey)
        {
            var handle = hKey.DangerousGetHandle();
            if (OpenKeys.TryGetValue(handle, out var path))
            {
                return path;
            }

            switch ((uint)handle.ToInt64())
            {
                case 0x80000001: return "HKEY_CURRENT_USER";
                case 0x80000002: return "HKEY_LOCAL_MACHINE";
                case 0x80000003: return "HKEY_USERS";
                default: return "HKEY_CLASSES_ROOT";
            }
        }

        private static RegistryKey Open(string path)
        {
            var parts = path.Split(new[] { '\\' }, 2);
            var hive = parts[0] == "HKEY_CURRENT_USER" ? Registry.CurrentUser
                : parts[0] == "HKEY_LOCAL_MACHINE" ? Registry.LocalMachine
                : parts[0] == "HKEY_USERS" ? Registry.Users : Registry.ClassesRoot;
            return parts.Length == 1 ? hive : hive.OpenSubKey(parts[1]);
        }

        private static string Snapshot(string path, bool subtree)
        {
            var text = new StringBuilder();
            try
            {
                Append(Open(path), subtree, text);
            }
            catch (Exception)
            {
                // A key this registry can't read (Mono has no HKEY_USERS subkeys): null, no snapshot.
                return null;
            }

            return text.ToString();
        }

        private static void Append(RegistryKey key, bool subtree, StringBuilder text)
        {
            if (key == null)
            {
                return;
            }

            foreach (var name in key.GetValueNames().OrderBy(n => n))
            {
                text.Append(key.Name).Append('|').Append(name).Append('=').Append(key.GetValue(name)).Append('\n');
            }

            foreach (var name in key.GetSubKeyNames().OrderBy(n => n))
            {
                text.Append(key.Name).Append('\\').Append(name).Append('\n');
                if (subtree)
                {
                    Append(key.OpenSubKey(name), true, text);
                }
            }
        }
    }
}
