using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using GarneVel.RpcCommon;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VelleDex.Tests
{
    /// <summary>
    /// Machine fix as the service joins it: VelleDex (system side) and CalmeZo (user side) loaded as the host loads
    /// them, and a stand-in of the service on its endpoint that answers the device filter, hands the user contract to
    /// CalmeZo and the system contract to VelleDex's handlers (the service is the one caller VelleDex trusts), and
    /// records every request. Devices are the module stand-ins over the device-state file.
    /// </summary>
    public class MachineFixTests
    {
        private const string SettingsKey = @"HKEY_CURRENT_USER\Software\Evritra\VantageService\AddinData\CalmeZo\Settings";

        private static string DeviceState => ServiceStandIn.DeviceState;

        private static readonly RpcServer Service = ServiceStandIn.Server;

        private static readonly IAddin User = ServiceStandIn.User = GarneVel.AddinHost.AddinHost.LoadAddin("CalmeZo", typeof(CalmeZo.IssueManager.AddinEntry).Assembly.Location);

        private static readonly IAddin System = GarneVel.AddinHost.AddinHost.LoadAddin("VelleDex", typeof(Entry.AddinEntry).Assembly.Location);

        private static BlockingCollection<Request> ServiceRequests => ServiceStandIn.Requests;

        /// <summary>
        /// The service's side, apart from the tests' own static state: its requests come on the server's threads while
        /// the addins load.
        /// </summary>
        private static class ServiceStandIn
        {
            public static readonly BlockingCollection<Request> Requests = new BlockingCollection<Request>();

            public static IAddin User;

            public static readonly string DeviceState = Environment.GetEnvironmentVariable("MACHINEFIX_DEVICE_STATE");

            public static readonly RpcServer Server = Start();

            private static RpcServer Start()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DeviceState));
                File.WriteAllText(DeviceState, string.Empty);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "BIOSReleaseDate", "03/15/2024");
                var service = new RpcServer("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                Assert.True(service.Start((string json, out string response, uint pid) =>
                {
                    var request = Request.FromJson(json);
                    Response reply;
                    switch (request.Contract)
                    {
                        case "Utilities.DeviceFilter":
                            reply = new Response { Payload = "{\"result\":\"true\"}" };
                            break;
                        case "Vantage.MachineFixUser":
                            reply = User.HandleRequest(request, null);
                            break;
                        case "Vantage.MachineFixSystem":
                            reply = RequestDispatcher.ContractHandlerMap[request.Contract][request.Command](request.Payload);
                            break;
                        default:
                            reply = new Response();
                            break;
                    }

                    Requests.Add(request);
                    response = reply.ToJson();
                    return true;
                }));
                return service;
            }
        }

        private static Response SendUser(string command, string payload = "{}") =>
            User.HandleRequest(new Request { Contract = "Vantage.MachineFixUser", Command = command, Payload = payload }, null);

        /// <summary>A request of the system contract as the service forwards it, behind VelleDex's caller check.</summary>
        private static Response SendSystem(string command, string payload) =>
            RequestDispatcher.ContractHandlerMap["Vantage.MachineFixSystem"][command](payload);

        private static void SetFeature(int enable) => Registry.SetValue(SettingsKey, "MachineFixFeatureEnabled", enable, RegistryValueKind.DWord);

        /// <summary>The next request the service got with this command and issue (others are passed).</summary>
        private static Request Next(string command, string issueId = null)
        {
            while (ServiceRequests.TryTake(out var request, 60000))
            {
                if (request.Command == command && (issueId == null || (string)JObject.Parse(request.Payload)["IssueId"] == issueId))
                {
                    return request;
                }
            }

            return null;
        }

        private static JArray History() => JArray.Parse(SendUser("Get-HistoryIssues", "{\"duration_days\":1}").Payload);

        private static int RepairCount() => (int)JObject.Parse(SendUser("Get-RepairAverageTime", "{\"duration_days\":1}").Payload)["Count"];

        [Fact]
        public void LogonDetectsADeviceIssueTheUserSideShowsItAndTheModuleFixesIt()
        {
            SetFeature(1);
            File.WriteAllText(DeviceState, "camera camera_driver_disable {\"name\":\"Integrated Camera\"}\n");
            System.OnSessionChange(new SessionChangeEventArgs { Trigger = SessionChangeTrigger.SessionLogon });

            var notification = Next("Issue-Notification", "camera_driver_disable");
            Assert.NotNull(notification);
            var notificationId = (string)JObject.Parse(notification.Payload)["NotificationId"];
            Assert.Contains(History(), i => (string)i["IssueId"] == "camera_driver_disable" && (string)i["DeviceType"] == "camera" && (string)i["IssueType"] == "driver");
            // CalmeZo hands the notification to 047's window, which can't open under Mono (no WPF): the reply is its failure.
            Assert.Contains("System.Windows", SendUser("Issue-Notification", notification.Payload).ErrorDesc);

            var repairs = RepairCount();
            var fix = SendSystem("Issue-Fix-Request", new JObject { ["NotificationId"] = notificationId, ["IssueId"] = "camera_driver_disable", ["UserChoice"] = "fix_request" }.ToString());
            Assert.Equal(1, (int)JObject.Parse(fix.Payload)["Result"]);
            Assert.DoesNotContain("camera_driver_disable", File.ReadAllText(DeviceState));
            Assert.Equal(repairs + 1, RepairCount());
        }

        [Fact]
        public void AnAppLaunchTheProcessWatcherSeesDetectsTheAppsIssueAndItsFixResultIsRecorded()
        {
            SetFeature(1);
            File.WriteAllText(DeviceState, "audio audio_privacy_disable {\"ProcessId\":\"1\",\"AppName\":\"Zoom\",\"AppExeName\":\"zoom.exe\"}\n");
            var app = Path.Combine(Path.GetDirectoryName(DeviceState), "Zoom.exe");
            File.Copy("/bin/sleep", app, true);
            using (var process = Process.Start(app, "60"))
            {
                try
                {
                    var notification = Next("Issue-Notification", "audio_privacy_disable");
                    Assert.NotNull(notification);
                    var issue = JObject.Parse(notification.Payload);
                    Assert.Equal("Zoom", (string)JObject.Parse((string)issue["IssueData"])["AppName"]);

                    var repairs = RepairCount();
                    SendSystem("Update-Issue-Fix-Result", new JObject { ["NotificationId"] = issue["NotificationId"], ["Result"] = 1 }.ToString());
                    Assert.Equal(repairs + 1, RepairCount());
                }
                finally
                {
                    process.Kill();
                }
            }
        }

        [Fact]
        public void TheFeatureSettingTurnsBothSidesOffAndOn()
        {
            SetFeature(1);
            Assert.Equal(0, (int)JObject.Parse(SendUser("Set-MachineFixFeature", "{\"enable\":0}").Payload)["enable"]);
            Assert.Equal(0, (int)JObject.Parse(Next("Feature-Set").Payload)["enable"]);
            Assert.Equal(0, (int)JObject.Parse(SendUser("Get-MachineFixFeature").Payload)["enable"]);
            Assert.Contains("disabled", SendSystem("Issue-Fix-Request", "{\"NotificationId\":\"x\",\"UserChoice\":\"fix_request\"}").ErrorDesc);

            Assert.Equal(1, (int)JObject.Parse(SendUser("Set-MachineFixFeature", "{\"enable\":1}").Payload)["enable"]);
            Assert.Equal(1, (int)JObject.Parse(Next("Feature-Set").Payload)["enable"]);
            Assert.Equal(1, (int)JObject.Parse(SendUser("Get-MachineFixFeature").Payload)["enable"]);
        }

        [Fact]
        public void TheNoticePolicyIsReadBackAndAnOutOfRangeLevelIsSkipped()
        {
            SendUser("Set-AppNoticePolicy", "[{\"category\":\"Applications\",\"name\":\"Skype\",\"notifylevel\":0},{\"category\":\"Applications\",\"name\":\"Webex\",\"notifylevel\":5}]");
            var policies = JArray.Parse(SendUser("Get-AppNoticePolicy").Payload);
            Assert.Equal(0, (int)policies.Single(p => (string)p["name"] == "Skype")["notifylevel"]);
            Assert.Equal(1, (int)policies.Single(p => (string)p["name"] == "Webex")["notifylevel"]);
        }

        [Fact]
        public void UntrustedCallersUnknownIssuesAndBadRequestsAreRefused()
        {
            SetFeature(1);
            var direct = System.HandleRequest(new Request { Contract = "Vantage.MachineFixSystem", Command = "Feature-Set", Payload = "{\"enable\":1}", CallerPid = (uint)Process.GetCurrentProcess().Id }, null);
            Assert.Equal(403, direct.ErrorCode);

            var unknown = SendSystem("Issue-Fix-Request", "{\"NotificationId\":\"no-such-issue\",\"IssueId\":\"camera_driver_disable\",\"UserChoice\":\"fix_request\"}");
            Assert.Equal(-1, (int)JObject.Parse(unknown.Payload)["Result"]);
            Assert.Equal(400, SendSystem("Issue-Fix-Request", "{not json").ErrorCode);
            Assert.Equal(400, SendUser("Get-HistoryIssues", "{not json").ErrorCode);
            Assert.Equal(404, SendUser("Get-Nothing").ErrorCode);
        }
    }
}
