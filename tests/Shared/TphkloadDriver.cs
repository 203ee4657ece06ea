using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace ServiceTests.Shared
{
    /// <summary>
    /// The keyboard utility driver installed where 010 finds it (HKLM ...\Services\TPHKLOAD\Settings): its library the
    /// native stand-in libTPHKLOAD.so beside the test, as &lt;folder&gt;/bin/TPHKLOAD.dll, its INF (fn.inf, the driver
    /// version) above that, its device state the given lines (TPHKLOAD_STATE; keys left out are 0). The stand-in is
    /// unsigned, so 010's signature check refuses it. <see cref="Behind"/> runs code past that check: each driver call
    /// of 010's BaseUtilityAPI logs its entry, runs the check only while it has no loaded library cached, and clears the
    /// cache after its call; at each such entry this caches the library loaded as a pass loads it (LoadLibrary of the path).
    /// </summary>
    internal sealed class TphkloadDriver : IDisposable
    {
        private const string Service = @"SYSTEM\CurrentControlSet\Services\TPHKLOAD";
        private static readonly Assembly Addin = typeof(ThinkKBDAddin.Entry.AddinEntry).Assembly;
        private static readonly Type Api = Addin.GetType("ThinkKBDAddin.Entry.BaseUtilityAPI");
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "tphkload-" + Guid.NewGuid().ToString("N"));
        private readonly string _library;

        public TphkloadDriver(string version, params string[] state)
        {
            _library = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "bin")).FullName, "TPHKLOAD.dll");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libTPHKLOAD.so"), _library);
            File.WriteAllText(Path.Combine(_folder, "fn.inf"), "[Version]\nDriverVer = 05/01/2024, " + version + "\n");
            File.WriteAllLines(Path.Combine(_folder, "state"), state);
            Environment.SetEnvironmentVariable("TPHKLOAD_STATE", Path.Combine(_folder, "state"));
            using (var key = Registry.LocalMachine.CreateSubKey(Service + @"\Settings"))
                key.SetValue(null, _library);
        }

        public void Behind(Action action)
        {
            var stderr = Console.Error;
            Console.SetError(new HandOver(stderr, this));
            try
            {
                action();
            }
            finally
            {
                Console.SetError(stderr);
                ((IDisposable)Activator.CreateInstance(Api)).Dispose();
            }
        }

        private void Pass()
        {
            var handle = Addin.GetType("ThinkKBDAddin.Entry.NativeMethods").GetMethod("LoadLibrary").Invoke(null, new object[] { _library });
            lock (Api.GetField("_dllLock", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                Api.GetField("DLL_HANDLE", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, handle);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Service, false);
            Environment.SetEnvironmentVariable("TPHKLOAD_STATE", null);
            Directory.Delete(_folder, true);
        }

        private sealed class HandOver : TextWriter
        {
            private readonly TextWriter _stderr;
            private readonly TphkloadDriver _driver;

            public HandOver(TextWriter stderr, TphkloadDriver driver)
            {
                _stderr = stderr;
                _driver = driver;
            }

            public override Encoding Encoding => _stderr.Encoding;

            public override void Write(char value) => _stderr.Write(value);

            public override void WriteLine(string line)
            {
                if (line.Contains("BaseUtillityInterface --") && line.Contains(" Enter "))
                    _driver.Pass();
                _stderr.WriteLine(line);
            }
        }
    }
}
