using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using GarneVel.RpcCommon;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ServiceTests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SystemUpdateAddin.Tests
{
    /// <summary>
    /// The system-update addin in an addin host as the service starts it, with the service endpoint served (under an X display of the run: the addin
    /// keeps a WinForms message pump), and the update server (the config server stand-in) serving the catalogue of
    /// data/updates: one package whose rules hold on this machine, one whose don't.
    /// </summary>
    public sealed class SystemUpdateHost : IDisposable
    {
        public readonly string Endpoint = "EvritraSystemUpdateAddin." + Guid.NewGuid().ToString("N");
        public readonly string UpdateServer;
        private readonly XvfbDisplay _display = new XvfbDisplay();
        private readonly ConfigServer.ConfigServer _updateServer;
        private readonly Process _host;
        private readonly RpcServer _service;

        public SystemUpdateHost()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var prefix = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            UpdateServer = prefix + "updates/";
            _updateServer = new ConfigServer.ConfigServer(prefix, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            _updateServer.Start();
            using (var preferences = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\SystemUpdateAddin\Preferences"))
            {
                preferences.SetValue("SelectionServer", prefix + "updates");
                preferences.Flush();
            }
            // The machine the catalogue is for (its firmware's maker and type, as the registry tells them where no firmware table is read).
            using (var bios = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
            {
                bios.SetValue("SystemManufacturer", "Evritra");
                bios.SetValue("SystemProductName", "20XWCTO1WW");
                bios.Flush();
            }

            // The service endpoint; the addin's schedule subscriptions become tasks of the run's task store.
            _service = ServiceAddinHosts.ServeServiceEndpoint();
            var dll = typeof(GarneVel.SystemUpdateAddin.Entry.AddinEntry).Assembly.Location;
            _host = Process.Start(new ProcessStartInfo("mono", $"GarneVel.AddinHost.exe EvritraSystemUpdateAddin {dll} {Endpoint}") { UseShellExecute = false });
            for (var i = 0; i < 120 && Send("Probe", "{}").ErrorCode == 1722; i++)
            {
                Thread.Sleep(500);
            }
        }

        public Response Send(string command, string payload, List<Response> progress = null)
        {
            var request = new Request { Contract = "SystemOptimization.SystemUpdate", Command = command, Payload = payload }.ToJson();
            return Response.FromJson(new RpcClient(Endpoint).MakeRequest(request, p =>
            {
                progress?.Add(Response.FromJson(p));
                return RpcCallbackResult.Success;
            }));
        }

        public void Dispose()
        {
            _host.Kill();
            _host.WaitForExit();
            _updateServer.Stop();
            _service?.Stop();
            _display.Dispose();
        }
    }

    public class SystemUpdateAddinTests : IClassFixture<SystemUpdateHost>
    {
        private readonly SystemUpdateHost _host;

        public SystemUpdateAddinTests(SystemUpdateHost host)
        {
            _host = host;
        }

        private Response Send(string command, string payload, List<Response> progress = null) => _host.Send(command, payload, progress);

        private JObject Payload(Response response)
        {
            Assert.Equal(0, response.ErrorCode);
            return JObject.Parse(response.Payload);
        }

        /// <summary>The search's process behind the descriptor loader and its signature check: the rules of the loaded updates.</summary>
        private sealed class RulesTask : Tvsu.Engine.Task.Task
        {
            protected override IEnumerable<Tvsu.Engine.Process.AbstractProcess> Processes()
            {
                yield return new Tvsu.Engine.Process.ApplicabilityProcess();
            }
        }

        /// <summary>
        /// The engine's search behind the descriptor loader: the catalogue's descriptors read into updates as the loader
        /// reads them past its signature check (their files on the update server, fetched into a folder of the run), then their rules.
        /// </summary>
        private Tvsu.Beans.Update[] SearchBehindTheSignatureCheck()
        {
            var task = new RulesTask { Request = new[] { "SUTEST-APP", "SUTEST-DOCK" }.Select(id =>
            {
                var descriptor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "updates", id, id + "_2_.xml");
                using (var stream = File.OpenRead(descriptor))
                {
                    return new Tvsu.Beans.Update(descriptor, stream) { ServerURL = _host.UpdateServer + id + "/",
                        LocalPath = Path.Combine(Path.GetTempPath(), "updates", id) + "/", RepositoryType = Tvsu.Beans.RepositoryTypes.SUPPORTCENTER };
                }
            }).ToArray() };
            task.StartExecution();
            Assert.Null(task.Session.Gex);
            return ((System.Collections.IList)task.Response).Cast<Tvsu.Beans.Update>().ToArray();
        }

        [Fact]
        public void SearchFromTheAddinEndsAtTheServerCheck()
        {
            var updates = Payload(Send("Get-AvailableUpdates", "{}"));

            Assert.Equal(((int)Tvsu.Logic.ProgressThread.ResultStatus.UNKNOWN).ToString(), (string)updates["status"]);
            Assert.Empty(updates["updateList"] ?? new JArray());
        }

        /// <summary>The engine's search behind its server check (the stand-in server is not the maker's) ends at the descriptors' signatures.</summary>
        [Fact]
        public void EngineSearchRefusesTheUnsignedDescriptors()
        {
            var task = new Tvsu.Engine.Task.ApplicableUpdatesTask(Tvt.Util.Enum.ExecuteType.SCAN, false, null);
            task.StartExecution();
            Assert.Null(task.Session.Gex);
            Assert.Empty((System.Collections.IList)task.Response);
        }

        [Fact]
        public void RulesFindThePackagesForThisMachine()
        {
            Assert.Equal(new[] { "SUTEST-APP" }, SearchBehindTheSignatureCheck().Select(u => u.Id));
        }

        /// <summary>
        /// The addin's install run stops before the engine here (Mono's WinForms has no power status, which it reads to
        /// hold back delayed-reboot packages on battery), so the run starts behind it: the engine downloads the package
        /// with its hash checked and its package installer refuses the unsigned installer; the task's package state
        /// (what Do-DownloadAndInstallUpdates answers) and the addin's history show that.
        /// </summary>
        [Fact]
        public void EngineInstallRecordsTheRefusalOfTheUnsignedInstaller()
        {
            var update = SearchBehindTheSignatureCheck().Single();
            Tvsu.Engine.UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDownloadAndInstall(new[] { update });
            var downloads = new List<int>();
            Tvsu.Sdk.SuSdk.Instance.InstallUpdates(new[] { update }, null, percent => downloads.Add(percent));

            Assert.Contains(100, downloads);
            Assert.Equal(Tvsu.Beans.UpdateStatus.INSTALL_FAILED, update.Status);
            Assert.False(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("SU_TEST_INSTALL_FOLDER"), "SUTEST-APP.installed")));
            Assert.Equal("InstallFailed", Tvsu.Engine.UpateTaskListDataBase.GetStatusStringForResponse(
                Tvsu.Engine.UpateTaskListDataBase.Instance.GetUpdateStatusList().Single(s => s.PackageID == "SUTEST-APP").Status));
            var history = Payload(Send("Get-UpdateHistory", "{}"))["updateHistoryList"];
            Assert.Contains(history, h => h.ToString().Contains("SUTEST-APP") && h.ToString().Contains(Tvsu.UpdateHistory.UpdateHistoryRecorder.ParseStatus(Tvsu.Beans.UpdateStatus.INSTALL_FAILED)));
        }

        /// <summary>
        /// A rollback from the front stops at the rollback tool's signature check (the tool stand-in is unsigned). The check
        /// sits inline in SystemUpdate_DoRollbackUpdate, so the run behind it makes the calls past it: the tool for each of
        /// the hardware ids its install recorded, then the update recorded as rolled back and logged; the history shows the rollback.
        /// </summary>
        [Fact]
        public void RollbackIsWhatTheHistoryShowsAfterIt()
        {
            var update = SearchBehindTheSignatureCheck().Single();
            update.HardwareId = @"PCI\VEN_17AA&DEV_0001,USB\VID_17AA&PID_0002";
            update.InstallDate = DateTime.Now.Ticks;
            Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(update, Tvsu.Beans.UpdateStatus.INSTALL_SUCCESSFUL);
            var refused = Payload(Send("DoRollbackUpdate", "{\"packageId\":\"SUTEST-APP\"}"));
            Assert.Equal("Failure", (string)refused["status"]);
            Assert.Equal("Failed to validate the certificate rollback program.", (string)refused["errorInfo"]);

            using (var launcher = new Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher())
            {
                foreach (var hardwareId in update.HardwareId.Split(','))
                {
                    var tool = launcher.LaunchUserProcess(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "DiRollbackDriver64", "DiRollbackDriver64.exe"), hardwareId);
                    tool.WaitForExit();
                    Assert.Equal(0, tool.ExitCode);
                }
            }
            update.HardwareId = string.Empty;
            Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(update, Tvsu.Beans.UpdateStatus.RollbackSuccess);
            new Tvsu.UpdateHistory.UpdateHistoryManager().SaveUpdateHistory(update, "InstallSuccess", "");

            var entry = Payload(Send("Get-UpdateHistory", "{}"))["updateHistoryList"].Single(h => h.ToString().Contains("SUTEST-APP")).ToString();
            Assert.Contains(Tvsu.UpdateHistory.UpdateHistoryRecorder.ParseStatus(Tvsu.Beans.UpdateStatus.RollbackSuccess), entry);
        }

        [Fact]
        public void IgnoredUpdatesAreKeptAndTheSearchMarksThem()
        {
            // No ignore list of another run of the addin (its data folder is the machine's).
            File.Delete(Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "session", "IgnoredUpdates.xml"));
            Payload(Send("Set-IgnoredUpdates", "{\"ignoredUpdates\":[{\"packageName\":\"Test application\",\"isIgnored\":\"true\"}]}"));
            Assert.Equal("Test application", (string)Payload(Send("Get-IgnoredUpdates", "{}"))["ignoredUpdates"].Single()["packageName"]);
            Assert.True(SearchBehindTheSignatureCheck().Single().IngoreUpdate);

            Payload(Send("Set-IgnoredUpdates", "{\"ignoredUpdates\":[{\"packageName\":\"Test application\",\"isIgnored\":\"false\"}]}"));
            Assert.Empty(Payload(Send("Get-IgnoredUpdates", "{}"))["ignoredUpdates"]);
        }

        [Fact]
        public void IgnoredDriversRecordedByPackageAloneAreKept()
        {
            var store = Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "session", "IgnoredDrivers.json");
            File.WriteAllText(store, "[{\"packageId\":\"SUTEST-DOCK\",\"version\":\"1.0\",\"pnpIds\":null}]");
            var set = Payload(Send("SetIgnoredDriver", "{\"version\":\"2.0\",\"pnpIds\":[\"USB\\\\VID_17AA&PID_0002\"]}"));

            Assert.Equal((int)Tvsu.Logic.ProgressThread.ResultStatus.SUCCESS, (int)set["status"]);
            Assert.Contains("SUTEST-DOCK", File.ReadAllText(store));
        }

        [Fact]
        public void ScheduleIsSavedAndItsWeeklyTaskMade()
        {
            var set = "{\"scheduleList\":[{\"name\":\"SchedulerAbility\",\"value\":\"ON\"},{\"name\":\"Frequency\",\"value\":\"Weekly\"}," +
                "{\"name\":\"DayOfWeek\",\"value\":\"Friday\"},{\"name\":\"UTCTimeToCheck\",\"value\":\"10:30:00\"}]}";
            Assert.Equal("Success", (string)Payload(Send("Set-UpdateSchedule", set))["status"]);

            var schedule = Payload(Send("Get-UpdateSchedule", "{}"))["scheduleList"].ToDictionary(i => (string)i["name"], i => (string)i["value"]);
            Assert.Equal("Friday", schedule["DayOfWeek"]);
            Assert.Equal("10:30:00", schedule["UTCTimeToCheck"]);
            Assert.Contains(Directory.GetFiles(Environment.GetEnvironmentVariable("TASK_STORE"), "*", SearchOption.AllDirectories),
                f => f.Contains("EvritraSystemUpdateAddin_WeeklyTask"));
        }

        [Fact]
        public void FreeDiskSpaceIsThisMachines()
        {
            var free = long.Parse((string)Payload(Send("Get-FreeDiskSpace", "{}"))["avaliableSizeInBytes"]);
            Assert.InRange(free, 1, new DriveInfo("/").TotalSize);
        }

        [Fact]
        public void GroupPolicyControlIsReportedOnceAPolicySetsAutoUpdate()
        {
            const string request = "{\"infoType\":\"IsAutoUpdateControlByGP\"}";
            const string policy = @"Software\Policies\Evritra\Commercial Vantage";
            Registry.LocalMachine.DeleteSubKeyTree(policy, false);
            Assert.Equal("Failure", (string)Payload(Send("Get-GroupPolicyInfo", request))["status"]);
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(policy))
                {
                    key.SetValue("AutoUpdateEnabled", "1");
                    key.Flush();
                }

                var info = Payload(Send("Get-GroupPolicyInfo", request));
                Assert.Equal("Success", (string)info["status"]);
                Assert.Equal("true", (string)info["isAutoUpdateControlByGP"]);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(policy, false);
            }
        }

        [Fact]
        public void UnknownCommandsAreRefused()
        {
            Assert.Equal(404, Send("Get-Nothing", "{}").ErrorCode);
        }
    }
}
