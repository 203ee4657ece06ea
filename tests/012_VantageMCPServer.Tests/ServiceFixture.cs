using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace VantageMCPServer.Tests
{
    /// <summary>
    /// TEMPORARY: the keyboard addin host serving the service endpoint (to be replaced by 020's dispatcher).
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string Endpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        /// <summary>
        /// The repository, where each program runs from its own build output.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        private readonly Process _host;

        public ServiceFixture()
        {
            Directory.CreateDirectory(Path.GetTempPath());
            var start = new ProcessStartInfo("mono",
                $"{Root}/lib/GarneVel.AddinHost/bin/Debug/GarneVel.AddinHost.exe ThinkKeyboardAddin {Root}/022_ThinkKeyboardAddin/bin/Debug/ThinkKeyboardAddin.dll {Endpoint}")
            { UseShellExecute = false };
            _host = Process.Start(start);
            Thread.Sleep(3000);
        }

        public void Dispose()
        {
            _host.Kill();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
