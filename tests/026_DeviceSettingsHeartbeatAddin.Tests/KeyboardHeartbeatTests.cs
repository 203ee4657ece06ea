using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.RpcCommon;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ServiceTests.Shared;
using Xunit;

namespace DeviceSettingsHeartbeatAddin.Tests
{
    /// <summary>
    /// The heartbeat's keyboard metrics, from the keyboard manager (010) past its driver's signature check. The service
    /// endpoint is served by a router standing for the service: the keyboard manager's contract goes to that addin loaded
    /// in this process as its host loads it (where its driver calls are handed the loaded driver), the telemetry contract
    /// keeps the heartbeat's report, and the other contracts are not served.
    /// </summary>
    public class KeyboardHeartbeatTests
    {
        [Fact]
        public void HeartbeatRecordsTheTopRowFnLockAndSwapTheKeyboardDriverReports()
        {
            var heartbeat = GarneVel.AddinHost.AddinHost.LoadAddin("DeviceSettingsHeartbeatAddin", typeof(AddinEntry).Assembly.Location);
            var keyboard = GarneVel.AddinHost.AddinHost.LoadAddin("ThinkKBDAddin", typeof(ThinkKBDAddin.Entry.AddinEntry).Assembly.Location);
            string report = null;
            RpcServer.RequestHandler route = (string json, out string response, uint pid) =>
            {
                var request = Request.FromJson(json);
                if (request.Contract == "Vantage.Telemetry" && request.Payload.Contains("DeviceSettingsHeartbeat.Vantage"))
                    report = (string)JObject.Parse(request.Payload)["EData"];
                response = request.Contract == "KBDManagerHandler" ? keyboard.HandleRequest(request, null).ToJson()
                    : new Response { ErrorCode = request.Contract == "Vantage.Telemetry" ? 0 : 404 }.ToJson();
                return true;
            };
            var server = new RpcServer("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            for (var i = 0; i < 240 && !server.Start(route); i++)
                Thread.Sleep(500);

            // The Vantage metrics are on and no heartbeat ran today.
            using (var toggles = Registry.CurrentUser.CreateSubKey(@"Software\Evritra\Metrics"))
                toggles.SetValue("com.evritra.companion", "1");
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evritra\VantageService\AddinData\DeviceSettingsHeartbeatAddin", false);
            using (var driver = new TphkloadDriver("10.16.2.0", "primary_function_cap=1", "fn_sticky_cap=1", "fn_lock_cap=1", "fn_ctrl_swap_cap=1",
                "primary_function=1", "fn_lock=1", "fn_ctrl_swapped=1"))
            {
                try
                {
                    var schedule = new Event { Name = "ScheduleEvent", EventArgs = new ScheduleEventArgs { TaskName = "DeviceSettingsHeartbeat" }.ToJson() };
                    driver.Behind(() => new GarneVel.AddinHost.AddinHost(heartbeat).Handle(
                        new Request { Contract = "GarneVel.EventHub", Command = "EventRecieved", Payload = schedule.ToJson() }));
                }
                finally
                {
                    server.Stop();
                    using (var toggles = Registry.CurrentUser.CreateSubKey(@"Software\Evritra\Metrics"))
                        toggles.DeleteValue("com.evritra.companion", false);
                }
            }

            var settings = JObject.Parse(report)["settings_list"].ToDictionary(s => (string)s["name"], s => (string)s["value"]);
            Assert.Equal("F1F12Function", settings["Features.HardwareSettings.Input.KeyboardTopRow.PrimaryFunctionStatus"]);
            Assert.Equal("Off", settings["Features.HardwareSettings.Input.KeyboardTopRow.StickyStatus"]);
            Assert.Equal("On", settings["Features.HardwareSettings.Input.FnLock.Mode"]);
            Assert.Equal("On", settings["Features.HardwareSettings.Input.FnKeyAndCtrlKeySwap.FnCtrlKeySwapStatus"]);
        }
    }
}
