using System;
using System.IO;
using Evritra.VantageService.Utilities.RegistryUtil;
using GarneVel.Installer;
using GarneVel.Installer.PluginMigration;
using Xunit;

namespace GarneVelInstaller.Tests
{
    /// <summary>
    /// The legacy plugin's session folder is prepared under CommonApplicationData, as the plugin left it; each
    /// migration moves its part into the addin's data folder or registry.
    /// </summary>
    public class MigrationTests : IDisposable
    {
        private static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra");

        private static readonly string PluginSession = Path.Combine(Root, "ImController", "SystemPluginData", "EvritraSystemUpdatePlugin", "session");
        private static readonly string AddinSession = Path.Combine(Root, "Vantage", "AddinData", "EvritraSystemUpdateAddin", "session");
        private const string TaskNs = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        public MigrationTests()
        {
            Dispose();
            Directory.CreateDirectory(PluginSession);
        }

        public void Dispose()
        {
            if (Directory.Exists(Path.GetDirectoryName(PluginSession)))
            {
                Directory.Delete(Path.GetDirectoryName(PluginSession), true);
            }

            if (Directory.Exists(Path.GetDirectoryName(AddinSession)))
            {
                Directory.Delete(Path.GetDirectoryName(AddinSession), true);
            }
        }

        [Fact]
        public void SessionFilesAreCopiedAndNewerAddinFilesKept()
        {
            File.WriteAllText(Path.Combine(PluginSession, "IgnoredUpdates.xml"), "<IgnoredUpdates/>");
            File.WriteAllText(Path.Combine(PluginSession, "checkUpdateFile.ser"), "plugin");
            File.WriteAllText(Path.Combine(PluginSession, "editable_update_history.db"), "plugin");
            Directory.CreateDirectory(AddinSession);
            File.WriteAllText(Path.Combine(AddinSession, "editable_update_history.db"), "addin");

            SystemUpdatePluginMigration.MigrateData();

            Assert.Equal("<IgnoredUpdates/>", File.ReadAllText(Path.Combine(AddinSession, "IgnoredUpdates.xml")));
            Assert.Equal("plugin", File.ReadAllText(Path.Combine(AddinSession, "checkUpdateFile.ser")));
            Assert.Equal("addin", File.ReadAllText(Path.Combine(AddinSession, "editable_update_history.db")));
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(-1, false)]
        public void FutureDeferTimeIsSavedForTheAddinsTask(int days, bool saved)
        {
            var registry = new RegistryHelper();
            registry.DeleteValue(@"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\Defer", "NeedCreateTaskScheduler");
            var time = DateTime.Now.AddDays(days).ToString("s");
            File.WriteAllText(Path.Combine(PluginSession, "TVSUUpdateTask_Defer.xml"),
                $"<Task xmlns=\"{TaskNs}\"><Triggers><TimeTrigger><StartBoundary>{time}</StartBoundary></TimeTrigger></Triggers></Task>");

            DeferPluginMigration.MigrateData();

            Assert.Equal(saved ? time : null,
                registry.QueryValue(@"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\Defer", "NeedCreateTaskScheduler", false));
        }

        [Fact]
        public void SessionFolderIsMadeWhereOwnersCannotBeSet()
        {
            // The owner and access list cannot be set here: each call reports the failure (null), the folder stands.
            Assert.Null(AddinDataManager.GetAddinSessionDataFolder());
            Assert.True(Directory.Exists(AddinSession));
            // A folder that already exists is secured again, not handed out as it is.
            Assert.Null(AddinDataManager.GetAddinSessionDataFolder());
        }
    }
}
