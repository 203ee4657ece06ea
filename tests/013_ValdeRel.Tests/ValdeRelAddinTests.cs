using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using GarneVel.RpcCommon;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValdeRel.Tests
{
    /// <summary>
    /// Drives ValdeRel through the host's entry (HandleRequest, and the event hub request for events). The service's
    /// event hub is a recorder on the service endpoint, so the events the addin fires can be read.
    /// </summary>
    public class ValdeRelAddinTests
    {
        private const string UninstallKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        private static readonly string Dll = typeof(Entry.AddinEntry).Assembly.Location;

        private static readonly GarneVel.AddinHost.AddinHost Host =
            new GarneVel.AddinHost.AddinHost(GarneVel.AddinHost.AddinHost.LoadAddin("ValdeRel", Dll));

        private static readonly ConcurrentQueue<Event> Fired = new ConcurrentQueue<Event>();

        private static readonly bool HubStarted = StartHub();

        /// <summary>
        /// The endpoint is the service's (a socket in the run's own temp folder, test.runsettings): while another program
        /// holds it, wait.
        /// </summary>
        private static bool StartHub()
        {
            Directory.CreateDirectory(Path.GetTempPath());
            var hub = new RpcServer("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            for (var i = 0; i < 240; i++, Thread.Sleep(500))
            {
                if (hub.Start((string request, out string response, uint pid) =>
                    {
                        var req = Request.FromJson(request);
                        if (req.Command == "FireEvent")
                        {
                            Fired.Enqueue(Event.FromJson(req.Payload));
                        }

                        response = new Response().ToJson();
                        return true;
                    }))
                {
                    return true;
                }
            }

            return false;
        }

        private static Response Send(string contract, string command, string payload) =>
            Host.Addin.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload }, null);

        private static Event WaitFor(Func<Event, bool> match, int seconds = 20)
        {
            Assert.True(HubStarted, "the service endpoint stayed taken");
            for (var i = 0; i < seconds * 10; i++)
            {
                var found = Fired.FirstOrDefault(match);
                if (found != null)
                {
                    return found;
                }

                Thread.Sleep(100);
            }

            return null;
        }

        [Fact]
        public void WrittenValueIsReadBackUntilDeleted()
        {
            Assert.Equal("Succeed", Send("DataAccessContract", "Write", "{\"key\":\"testKey\",\"value\":\"v1\"}").ErrorDesc);
            Assert.Equal("v1", Send("DataAccessContract", "ReadConfig", "testKey").Payload);

            Send("DataAccessContract", "DeleteConfig", "testKey");
            Assert.Null(Send("DataAccessContract", "ReadConfig", "testKey").Payload);
        }

        [Fact]
        public void AutoStartFollowsTheSettingAndNeedsTheInstalledApp()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Evritra\Baiying"))
            {
                key.SetValue("installLauncherLocation", "/opt/baiying/ElbeVo.exe");
            }

            Assert.Equal(0, Send("SettingsContract", "AutoStartOnBoot", "1").ErrorCode);
            Assert.Equal("{\"status\":true}", Send("SettingsContract", "GetAutoStartStatus", "").Payload);
            Send("SettingsContract", "AutoStartOnBoot", "0");
            Assert.Equal("{\"status\":false}", Send("SettingsContract", "GetAutoStartStatus", "").Payload);

            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Evritra\Baiying");
            Assert.Equal(404, Send("SettingsContract", "AutoStartOnBoot", "1").ErrorCode);
            Assert.Equal("{\"status\":false}", Send("SettingsContract", "GetAutoStartStatus", "").Payload);
        }

        [Fact]
        public void CallerSqlRunsInTheUsersDatabaseAndAFailingTransactionRollsBack()
        {
            var user = "t" + Guid.NewGuid().ToString("N");
            string Sql(string sql, string type) => new JObject { ["UserId"] = user, ["ExeSql"] = sql, ["SqlType"] = type }.ToString();

            Assert.Equal(0, Send("SqliteContract", "CAUDCommand", Sql("CREATE TABLE t(a TEXT);INSERT INTO t VALUES('x')", "Transaction")).ErrorCode);
            Send("SqliteContract", "CAUDCommand", Sql("INSERT INTO t VALUES('y');INSERT INTO missing VALUES(1)", "Transaction"));

            var rows = JArray.Parse(Send("SqliteContract", "SelectCommand", Sql("SELECT a FROM t", "Common")).Payload);
            Assert.Equal(new[] { "x" }, rows.Select(r => (string)r["a"]));
        }

        [Fact]
        public void FailingStatementIsReportedAsAnError()
        {
            var payload = new JObject { ["UserId"] = "t" + Guid.NewGuid().ToString("N"), ["ExeSql"] = "INSERT INTO missing VALUES(1)", ["SqlType"] = "Common" };
            Assert.NotEqual(0, Send("SqliteContract", "CAUDCommand", payload.ToString()).ErrorCode);
        }

        [Fact]
        public void UnknownCommandIsRefused()
        {
            Assert.Equal(404, Send("DataAccessContract", "Nothing", "").ErrorCode);
        }

        [Fact]
        public void InfosTellTheAddinVersion()
        {
            var infos = JObject.Parse(Send("CommonContract", "GetInfos", "").Payload);
            Assert.Equal(typeof(Entry.AddinEntry).Assembly.GetName().Version.ToString(), (string)infos["version"]);
        }

        [Fact]
        public void CallbackOfAToastWithoutButtonsSucceeds()
        {
            var callback = new JObject { ["ActiveAction"] = "byo://open?toastId=" + Guid.NewGuid().ToString("N"), ["ToastInfo"] = new JObject { ["content"] = new JObject { ["title"] = "t" } } };
            Assert.Equal(0, Send("MessageCantract", "ToastCallbackCommand", callback.ToString()).ErrorCode);
        }

        [Fact]
        public void RemovedAppFiresUnloadBaiyingEventAndInstalledAppDoesNot()
        {
            var appKey = UninstallKey + Names.AppKeysList[0];
            Registry.LocalMachine.CreateSubKey(appKey).Dispose();
            var deployment = new Request { Contract = "GarneVel.EventHub", Command = "EventRecieved", Payload = new Event { Name = "System.Win32AppDeploymentEvent" }.ToJson() };

            Host.Handle(deployment);
            Assert.Null(WaitFor(e => e.Name == "UnloadBaiyingEvent", 2));

            Registry.LocalMachine.DeleteSubKeyTree(appKey);
            Host.Handle(deployment);
            Assert.NotNull(WaitFor(e => e.Name == "UnloadBaiyingEvent"));
        }

        [Fact]
        public void RegistryChangesAreForwardedAndTheLlmRuntimeKeyTellsItsState()
        {
            var runtimeKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{44E83376-CE68-45EB-8FC1-393500EB558C}_is1";
            Registry.CurrentUser.CreateSubKey(runtimeKey).Dispose();
            try
            {
                var change = new Event { Name = "RegistryChangeEvent", EventArgs = new RegistryChangeEventArgs { KeyPath = (@"HKEY_CURRENT_USER\" + runtimeKey).ToUpper() }.ToJson() };
                Host.Handle(new Request { Contract = "GarneVel.EventHub", Command = "EventRecieved", Payload = change.ToJson() });

                Assert.NotNull(WaitFor(e => e.Name == "CustomRegistryChangeEvent"));
                Assert.NotNull(WaitFor(e => e.Name == "OllamaStatusChange" && (int)JObject.Parse(e.EventArgs)["Status"] == 2));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(runtimeKey);
            }
        }

        [Fact]
        public void AppIsDownloadedFromTheServerWithProgress()
        {
            var downloaded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SoftwareShopSetup.exe");
            File.Delete(downloaded);
            using (new Server(("apps/SoftwareShopSetup.exe", new byte[200000])))
            {
                try
                {
                    Assert.Equal(0, Send("DownloaderContract", "DownTheApp", "{\"AppName\":\"softwareShop\"}").ErrorCode);

                    // Done (3), after a progress report (0); the reported percentage may lag, as WebClient's progress
                    // events can come after its completion.
                    var done = WaitFor(e => e.Name == "AppStatusNotifyEvent" && (int)JObject.Parse(e.EventArgs)["Status"] == 3);
                    Assert.True(done != null, string.Join(" | ", Fired.Select(e => e.Name + " " + e.EventArgs)));
                    Assert.Contains(Fired, e => e.Name == "AppStatusNotifyEvent" && (int)JObject.Parse(e.EventArgs)["Status"] == 0);
                    Assert.Equal(200000, new FileInfo(downloaded).Length);

                    // Then it is installed: the stand-in's file is no program, so installing fails.
                    Assert.NotNull(WaitFor(e => e.Name == "AppStatusNotifyEvent" && (int)JObject.Parse(e.EventArgs)["Status"] == 5));
                }
                finally
                {
                    File.Delete(downloaded);
                }
            }
        }

        [Fact]
        public void FailedAppDownloadStopsItsProgressReports()
        {
            using (new Server(("apps/other.exe", new byte[1])))
            {
                Assert.Equal(0, Send("DownloaderContract", "DownTheApp", "{\"AppName\":\"softwareShop\"}").ErrorCode);
                Assert.NotNull(WaitFor(e => e.Name == "AppStatusNotifyEvent" && (int)JObject.Parse(e.EventArgs)["Status"] == 1));
            }

            Thread.Sleep(2500);
            while (Fired.TryDequeue(out _))
            {
            }

            Assert.Null(WaitFor(e => e.Name == "AppStatusNotifyEvent" && (int)JObject.Parse(e.EventArgs)["Status"] == 0, 5));
        }

        [Fact]
        public void CopilotInstallerIsDownloadedFromTheServerTheSettingNames()
        {
            // %LOCALAPPDATA%\Temp, which a Windows profile has.
            var temp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
            Directory.CreateDirectory(temp);
            var config = "{\"code\":0,\"data\":{\"officeai-pc\":{\"version\":\"1.0.0\",\"src\":\"http://127.0.0.1:18613/apps/OfficeAISetup.exe\"}}}";
            using (new Server(("app-version-manage-server/version/queryNewVersion", System.Text.Encoding.UTF8.GetBytes(config)), ("apps/OfficeAISetup.exe", new byte[50000])))
            {
                Send("DataAccessContract", "Write", "{\"key\":\"env\",\"value\":\"local\"}");
                Send("DataAccessContract", "Write", "{\"key\":\"serverUrl\",\"value\":\"http://127.0.0.1:18613\"}");
                try
                {
                    Assert.Equal("{\"Status\":\"DownloadFinished\"}", Send("CopilotContract", "CopilotDownload", "").Payload);
                    Assert.Equal(50000, new FileInfo(Path.Combine(temp, "BYCopilotSetup.exe")).Length);
                }
                finally
                {
                    Send("DataAccessContract", "DeleteConfig", "env");
                    Send("DataAccessContract", "DeleteConfig", "serverUrl");
                    File.Delete(Path.Combine(temp, "BYCopilotSetup.exe"));
                }
            }
        }

        [Fact]
        public void FailedCopilotSetupLeavesTheInstallingState()
        {
            var setup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "BYCopilotSetup.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(setup));
            File.WriteAllBytes(setup, new byte[1000]);
            try
            {
                Assert.NotEqual(0, Send("CopilotContract", "CopilotSetup", "").ErrorCode);
                Assert.DoesNotContain("Installing", Send("CopilotContract", "CopilotStatus", "").Payload);
            }
            finally
            {
                File.Delete(setup);
            }
        }

        /// <summary>
        /// The web server stand-in over a folder of the given files, run as its own program, as it is started to try the
        /// addin (an in-process listener can crash Mono when the test domain unloads).
        /// </summary>
        private sealed class Server : IDisposable
        {
            private readonly string _folder = Path.Combine(Path.GetTempPath(), "valderel-server-" + Guid.NewGuid().ToString("N"));

            private readonly Process _process;

            public Server(params (string Path, byte[] Content)[] files)
            {
                foreach (var file in files)
                {
                    var path = Path.Combine(_folder, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, file.Content);
                }

                _process = Process.Start(new ProcessStartInfo("mono", $"{typeof(ConfigServer.ConfigServer).Assembly.Location} http://127.0.0.1:18613/ {_folder}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                _process.StandardOutput.ReadLine();
            }

            public void Dispose()
            {
                _process.Kill();
                _process.WaitForExit();
                Directory.Delete(_folder, true);
            }
        }

        private const string RuntimeKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{44E83376-CE68-45EB-8FC1-393500EB558C}_is1";

        /// <summary>
        /// Runs <paramref name="act"/> with the server stand-in handing out the LLM runtime's setup (stubs/Ollama) and its
        /// config, the addin pointed at it.
        /// </summary>
        private static void WithOllamaServer(Action act)
        {
            var setup = File.ReadAllBytes(typeof(Ollama.Program).Assembly.Location);
            var config = new JObject { ["code"] = 0, ["success"] = true, ["data"] = new JObject
            {
                ["ollama"] = "http://127.0.0.1:18613/apps/OllamaSetup.exe",
                ["size"] = setup.Length,
                ["md5"] = BitConverter.ToString(MD5.Create().ComputeHash(setup)).Replace("-", ""),
            } };
            Send("DataAccessContract", "Write", "{\"key\":\"env\",\"value\":\"local\"}");
            Send("DataAccessContract", "Write", "{\"key\":\"serverUrl\",\"value\":\"http://127.0.0.1:18613\"}");
            using (new Server(("chatbot-server/modelCheck/getOllamaConfig", Encoding.UTF8.GetBytes(config.ToString())), ("apps/OllamaSetup.exe", setup)))
            {
                try
                {
                    act();
                }
                finally
                {
                    Send("DataAccessContract", "DeleteConfig", "env");
                    Send("DataAccessContract", "DeleteConfig", "serverUrl");
                }
            }
        }

        private static void InstallRuntime() => WithOllamaServer(() =>
        {
            Assert.Equal(0, Send("OllamaCantract", "OllamaDownload", "").ErrorCode);
            Assert.Equal(0, Send("OllamaCantract", "OllamaSetup", "").ErrorCode);
        });

        private static string[] ListedModels() =>
            JArray.Parse(Send("OllamaCantract", "DeepSeekList", "").Payload).Select(m => (string)m["FullName"] + " " + (string)m["StatusName"]).ToArray();

        [Fact]
        public void LlmRuntimeSetupIsDownloadedWithProgress()
        {
            Registry.CurrentUser.DeleteSubKeyTree(RuntimeKey, false);
            WithOllamaServer(() => Assert.Equal(100, Send("OllamaCantract", "OllamaDownload", "{\"SaveName\":\"7b\"}").Percentage));

            var setup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OllamaSetup.exe");
            Assert.Equal(File.ReadAllBytes(typeof(Ollama.Program).Assembly.Location), File.ReadAllBytes(setup));
            Assert.NotNull(WaitFor(e => e.Name == "OllamaStatusChange" && (int)JObject.Parse(e.EventArgs)["Status"] == 10 && (int)JObject.Parse(e.EventArgs)["Percentage"] < 100));
        }

        [Fact]
        public void LlmRuntimeIsInstalledByItsSetup()
        {
            Registry.CurrentUser.DeleteSubKeyTree(RuntimeKey, false);
            while (Fired.TryDequeue(out _))
            {
            }

            InstallRuntime();
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(RuntimeKey));
            Assert.NotNull(WaitFor(e => e.Name == "OllamaStatusChange" && (int)JObject.Parse(e.EventArgs)["Status"] == 2));
        }

        [Fact]
        public void DeployedModelsAreListed()
        {
            InstallRuntime();
            Assert.Equal(0, Send("OllamaCantract", "DeepSeekSetup", "{\"savename\":\"7b\"}").ErrorCode);
            Assert.NotNull(WaitFor(e => e.Name == "DeepSeekStatusChange" && e.EventArgs.Contains("deepseek-r1:7b") && (int)JObject.Parse(e.EventArgs)["Status"] == 10 && (int)JObject.Parse(e.EventArgs)["Percentage"] % 100 > 0));
            Assert.Equal(0, Send("OllamaCantract", "DeepSeekSetup", "{\"savename\":\"1.5b\"}").ErrorCode);
            var listed = ListedModels();
            Assert.Contains("deepseek-r1:7b Deployed", listed);
            Assert.Contains("deepseek-r1:1.5b Deployed", listed);
        }

        [Fact]
        public void SessionIsOpenedOnTheNamedModel()
        {
            InstallRuntime();
            Send("OllamaCantract", "DeepSeekSetup", "{\"savename\":\"1.5b\"}");
            Assert.Equal("{\"issetup\": \"True\",\"isopen\":\"True\"}", Send("OllamaCantract", "DeepSeekOpenSession", "{\"ModelName\":\"1.5b\"}").Payload);

            var running = WaitFor(e => e.Name == "DeepSeekRunningStatusChange" && e.EventArgs.Contains("deepseek-r1:1.5b") && (int)JObject.Parse(e.EventArgs)["Status"] == 20);
            Assert.False(Process.GetProcessById((int)JObject.Parse(running.EventArgs)["PID"]).HasExited);
            Send("OllamaCantract", "DeepSeekOpenSessionEx", "{\"ModelName\":\"1.5b\",\"IsOpenDeepSeek\":false}");
        }

        [Fact]
        public void UninstalledModelLeavesTheList()
        {
            InstallRuntime();
            Send("OllamaCantract", "DeepSeekSetup", "{\"savename\":\"7b\"}");
            Send("OllamaCantract", "DeepSeekSetup", "{\"savename\":\"1.5b\"}");

            Assert.Equal(0, Send("OllamaCantract", "DeepSeekUninstall", "{\"modelname\":\"1.5b\"}").ErrorCode);
            Assert.Contains("deepseek-r1:7b Deployed", ListedModels());
            Assert.DoesNotContain("deepseek-r1:1.5b Deployed", ListedModels());
        }

        [Fact]
        public void UnknownModelIsRefused()
        {
            InstallRuntime();
            var reply = Send("OllamaCantract", "DeepSeekSetup", "{\"savename\":\"9b\"}");
            Assert.Equal(1, reply.ErrorCode);
            Assert.Equal("Error: pull model manifest: file does not exist", reply.Payload);
        }

        [Fact]
        public void CloseLoginEchoesItsPayload()
        {
            // Under Mono, reading the name of a listed process that has ended (or is a zombie not yet reaped) throws (the
            // helper is looked for by name among all processes), so a busy machine may fail a call: asked for 10 s.
            var reply = Send("DravaVel", "CloseLogin", "bye");
            for (var i = 0; i < 20 && reply.ErrorCode != 0; i++)
            {
                Thread.Sleep(500);
                reply = Send("DravaVel", "CloseLogin", "bye");
            }

            Assert.Equal(0, reply.ErrorCode);
            Assert.Equal("bye", reply.Payload);
        }

        [Fact]
        public void PowerQueryTellsTheOverlayInForce()
        {
            var overlay = Path.Combine(Path.GetTempPath(), "Evritra", "power-overlay");
            Directory.CreateDirectory(Path.GetDirectoryName(overlay));
            try
            {
                File.WriteAllText(overlay, "961cc777-2547-4f9d-8174-7d86181b8a7a");
                Assert.Equal("{\"powerMode\":0,\"isEnergySaver\":true}", Send("QueryContractContract", "PowerQuery", "").Payload);
                File.WriteAllText(overlay, "ded574b5-45a0-4f42-8737-46345c09c238");
                Assert.Equal("{\"powerMode\":2,\"isEnergySaver\":false}", Send("QueryContractContract", "PowerQuery", "").Payload);
            }
            finally
            {
                File.Delete(overlay);
            }
        }

        [Fact]
        public void MeetingsAreJoinedThroughTheMeetingClientAndOnlyWebLinksOpened()
        {
            var joined = Path.GetTempFileName();
            var opened = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("BYZHUMU_STATE", joined);
            Environment.SetEnvironmentVariable("SHELL32_OPENED", opened);
            try
            {
                Assert.Equal(0, Send("MeetingContract", "StartMeeting", "{\"MeetingNo\":\"123456\",\"MeetingNick\":\"tester\"}").ErrorCode);
                for (var i = 0; i < 50 && !File.ReadAllText(joined).Contains("meeting=123456"); i++)
                {
                    Thread.Sleep(100);
                }

                Assert.Contains("nick=tester", File.ReadAllText(joined));

                Assert.Equal(0, Send("LittleBlackContract", "LogOnMeeting", "{\"mtype\":\"tx\",\"mlink\":\"https://meeting.example/j/42\"}").ErrorCode);
                Assert.NotEqual(0, Send("LittleBlackContract", "LogOnMeeting", "{\"mtype\":\"tx\",\"mlink\":\"file:///etc/passwd\"}").ErrorCode);
                Assert.Equal("open https://meeting.example/j/42 \n", File.ReadAllText(opened));
            }
            finally
            {
                Environment.SetEnvironmentVariable("BYZHUMU_STATE", null);
                Environment.SetEnvironmentVariable("SHELL32_OPENED", null);
                File.Delete(joined);
                File.Delete(opened);
            }
        }

        [Fact]
        public void UpgradeWhoseFileIsMissingEnds()
        {
            var payload = "{\"downurl\":\"http://127.0.0.1:18613/apps/missing.exe\",\"ifsilent\":true}";
            using (new Server(("apps/other.exe", new byte[1])))
            {
                foreach (var contract in new[] { "UpgradeContract", "ForceUpgradeContract" })
                {
                    var upgrade = System.Threading.Tasks.Task.Run(() => Send(contract, "UpgradeCommand", payload));
                    Assert.True(upgrade.Wait(TimeSpan.FromSeconds(30)), contract);
                }
            }
        }
    }
}
