using Microsoft.Win32;
using VantageMCPServer.Utils;
using Xunit;

namespace VantageMCPServer.Tests
{
    /// <summary>
    /// The client type comes from the filters' InstalledApps.Any: a store app by its package family name, a program by
    /// its uninstall key; consumer first, then commercial, then the velvitor client, else consumer.
    /// </summary>
    [Collection("service")]
    public class ClientDetectorTests
    {
        private const string Packages =
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\";

        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        private const string CommercialPackage = "E046963F.EvritraSettingsforEnterprise_1.2.3.0_x64__k1h2ywk1493x8";

        [Fact]
        public void ClientTypeIsTheFirstInstalledClient()
        {
            try
            {
                // No consumer client (other tests' runs register the companion package).
                Registry.LocalMachine.DeleteSubKey(Packages + "E046963F.EvritraCompanion_10.2202.1.0_x64__k1h2ywk1493x8", false);
                Assert.Equal(ClientType.Consumer, ClientDetector.GetClientType());

                Registry.LocalMachine.CreateSubKey(Uninstall + "ElbeVo").Dispose();
                Assert.Equal(ClientType.Velvitor, ClientDetector.GetClientType());

                Registry.LocalMachine.CreateSubKey(Packages + CommercialPackage).Dispose();
                Assert.Equal(ClientType.Commercial, ClientDetector.GetClientType());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKey(Uninstall + "ElbeVo", false);
                Registry.LocalMachine.DeleteSubKey(Packages + CommercialPackage, false);
            }
        }
    }
}
