using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Common.MetricsUploader;
using Common.Utils;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.RegistryUtil;
using GarneVel.Addin;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GenericPRCTelemetryAddin.Tests
{
    /// <summary>
    /// Drives Vantage.Telemetry and MetricPreferences through HandleRequest on the addin the host finds in
    /// GenericPRCTelemetryAddin.dll, with its shipped cloud settings (app baiying allowed, uploads to the
    /// telemetry server stand-in on localhost:18950). OptedIn is a user who turned metrics on, OptedOut one who
    /// did not; the last upload is set to now first, so only the tests' own triggers upload.
    /// </summary>
    public class TelemetryAddinTests
    {
        private static readonly string OptedIn = "S-1-5-21-" + Environment.TickCount;
        private static readonly string OptedOut = OptedIn + "0";
        private static readonly string Received = Path.Combine(Path.GetTempPath(), "telemetry-server-" + Guid.NewGuid().ToString("N"));
        private static readonly IAddin Addin = Load();

        private static IAddin Load()
        {
            new RegistryHelper().WriteValue($@"HKEY_USERS\{OptedIn}\Software\Evritra\Metrics", "baiying", "1");
            // No machine policy (another test project's run may leave one).
            new RegistryHelper().WriteValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Evritra\Metrics", "AllowMetrics", string.Empty);
            Helper.SetLastTransmissionDate(new RegistryHelper(), DateTime.Now);
            new TelemetryServer.TelemetryServer("http://localhost:18950/ludp/", Received).Start();
            return GarneVel.AddinHost.AddinHost.LoadAddin("GenericPRCTelemetryAddin", typeof(AddinEntry).Assembly.Location);
        }

        private static Response Send(string command, object payload, string contract = "Vantage.Telemetry")
        {
            return Addin.HandleRequest(new Request
            {
                Contract = contract,
                Command = command,
                Payload = payload == null ? null : payload as string ?? JObject.FromObject(payload).ToString(),
                CancelEventHandle = new ManualResetEvent(false)
            }, null);
        }

        private static object Event(string name, string sid = null, string app = "baiying", object data = null, bool trimPii = false) =>
            new { SID = sid ?? OptedIn, AppKey = app, AppName = app, AppVersion = "1.0", EventName = name, EData = data ?? "{\"k\":1}", EventDate = "2024-01-02T03:04:05+0800", AutoTrimPii = trimPii };

        private static string Unique(string name) => name + Guid.NewGuid().ToString("N");

        /// <summary>
        /// The stored rows of an event, as (EventDate, Extension, Delivered).
        /// </summary>
        private static List<(string Date, string Extension, long Delivered)> Rows(string table, string eventName)
        {
            var rows = new List<(string, string, long)>();
            using (var connection = new SQLiteConnection("Data Source=" + ((SqliteDbBroker)Ioc.SqliteDbBroker).DbPath))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = $"SELECT EventDate, Extension, Delivered FROM {table} WHERE EventName = '{eventName}'";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2)));
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// The stored rows, waiting a while for them: a batch's reply waits only for the last table it writes.
        /// </summary>
        private static List<(string Date, string Extension, long Delivered)> Stored(string table, string eventName)
        {
            for (var i = 0; i < 50 && Rows(table, eventName).Count == 0; i++)
            {
                Thread.Sleep(100);
            }

            return Rows(table, eventName);
        }

        /// <summary>
        /// A time that the end of the next upload round is recorded at or after, and the end of the last one
        /// before (the registry keeps whole seconds).
        /// </summary>
        private static DateTime NextRound()
        {
            while (DateTime.Now < Helper.GetLastTransmissionDate(new RegistryHelper()).AddSeconds(1))
            {
                Thread.Sleep(50);
            }

            var now = DateTime.Now;
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        }

        /// <summary>
        /// The package the server received with the event, once the upload round that sent it has ended.
        /// </summary>
        private static JObject Uploaded(string eventName, DateTime round)
        {
            for (var i = 0; i < 200; i++)
            {
                var package = Directory.GetFiles(Received).Select(File.ReadAllText).FirstOrDefault(p => p.Contains(eventName));
                if (package != null && Helper.GetLastTransmissionDate(new RegistryHelper()) >= round)
                {
                    return JObject.Parse(package);
                }

                Thread.Sleep(100);
            }

            return null;
        }

        [Fact]
        public void LogEventStoresTheEventOfAnAllowedAppForAnOptedInUser()
        {
            var name = Unique("Open");
            var response = Send("LogEvent", Event(name));

            Assert.Equal(0, response.ErrorCode);
            Assert.Equal("2024-01-02T03:04:05+08:00", Assert.Single(Rows("NormalEventTable", name)).Date);
        }

        [Fact]
        public void LogEventRefusesWhatItMayNotStore()
        {
            Assert.Equal(6, Send("LogEvent", Event(Unique("Other"), app: "otherapp")).ErrorCode);
            Assert.Equal(1, Send("LogEvent", "{\"SID\":\"S-1\", not json").ErrorCode);
            Assert.Equal(3, Send("LogEvent", Event(Unique("NoOptIn"), OptedOut)).ErrorCode);
            Assert.Equal(7, Send("LogEvent", Event(Unique("NoKey"), app: "")).ErrorCode);
            Assert.Equal(4, Send("LogEvent", "").ErrorCode);
        }

        [Fact]
        public void MachinePolicyOverridesTheUsersOptIn()
        {
            const string policy = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Evritra\Metrics";
            new RegistryHelper().WriteValue(policy, "AllowMetrics", "0");
            try
            {
                Assert.Equal(3, Send("LogEvent", Event(Unique("Policy"))).ErrorCode);
            }
            finally
            {
                new RegistryHelper().WriteValue(policy, "AllowMetrics", string.Empty);
            }

            Assert.Equal(0, Send("LogEvent", Event(Unique("NoPolicy"))).ErrorCode);
        }

        [Fact]
        public void EnforcedEventsAreStoredWithoutTheUsersOptIn()
        {
            var enforced = Unique("Enforced");
            var trimmed = Unique("Trimmed");

            Assert.Equal(0, Send("LogEnforcedEvent", Event(enforced, OptedOut)).ErrorCode);
            Assert.Equal(0, Send("LogEnforcedAutoTrimPiiEvent", Event(trimmed, OptedOut, trimPii: true)).ErrorCode);

            Assert.Single(Rows("EnforcedEventTable", enforced));
            Assert.Contains("\"AutoTrimPii\":true", Assert.Single(Rows("EnforcedEventTable", trimmed)).Extension);
        }

        [Fact]
        public void FullPackageEventIsStoredOnlyWhenItIsAWholePackage()
        {
            var name = Unique("Full");
            var package = new JObject
            {
                ["app_info"] = new JObject { ["a_key"] = "baiying" },
                ["device_info"] = new JObject { ["d_os"] = "x" },
                ["user_info"] = new JObject { ["u_uid"] = "u" },
                ["events"] = new JArray(new JObject { ["e_name"] = name })
            }.ToString();

            Assert.Equal(0, Send("LogEnforcedFullPackageEvent", Event(name, data: package)).ErrorCode);
            Assert.Single(Rows("EnforcedFullPackageEventTable", name));
            Assert.Equal(5, Send("LogEnforcedFullPackageEvent", Event(Unique("Part"), data: "{\"events\":[]}")).ErrorCode);
        }

        [Fact]
        public void PrioritizedEventIsSentAtOnceAndStoredAsDelivered()
        {
            var name = Unique("Now");

            Assert.Equal(0, Send("LogPrioritizedEvent", Event(name)).ErrorCode);

            Assert.Contains(Directory.GetFiles(Received).Select(File.ReadAllText), p => p.Contains(name));
            Assert.Equal(1, Assert.Single(Rows("NormalEventTable", name)).Delivered);
        }

        [Fact]
        public void CompositedEventStoresEachValidEventInTheTableOfItsKind()
        {
            var normal = Unique("BatchNormal");
            var enforced = Unique("BatchEnforced");
            var unnamedApp = new { SID = OptedIn, AppKey = "baiying", AppName = "baiying", EventData = new object[]
            {
                new { EventName = normal, EData = new { button = "ok" }, EventType = "NormalEvent" },
                new { EventName = enforced, EData = "x", EventType = "EnforcedEvent" },
                new { EventName = Unique("BadPackage"), EData = "{}", EventType = "FullPackageEvent" },
            } };

            Assert.Equal(0, Send("LogCompositedEvent", unnamedApp).ErrorCode);

            Assert.Single(Stored("NormalEventTable", normal));
            Assert.Single(Stored("EnforcedEventTable", enforced));
            Assert.Equal(1, Send("LogCompositedEvent", "[not json").ErrorCode);
        }

        [Fact]
        public void ActiveUploadingSendsTheStoredEventsAndRemovesThem()
        {
            var name = Unique("Upload");
            var trimmed = Unique("UploadTrimmed");
            Send("LogEvent", Event(name));
            Send("LogEnforcedAutoTrimPiiEvent", Event(trimmed, OptedOut, trimPii: true));
            var started = NextRound();

            Assert.Equal(0, Send("ActiveUploading", null).ErrorCode);

            var package = Uploaded(name, started);
            Assert.Equal("baiying", (string)package["app_info"]["a_key"]);
            Assert.Equal(1, (int)package["events"].Single(e => (string)e["e_name"] == name)["e_data"]["k"]);
            Assert.NotNull(package["user_info"]["u_uid"]);
            Assert.Null(Uploaded(trimmed, started)["user_info"]["u_uid"]);
            Assert.Empty(Rows("NormalEventTable", name));
        }

        [Fact]
        public void DailyTelemetryTransmissionEventUploads()
        {
            var name = Unique("Daily");
            Send("LogEvent", Event(name));
            var started = NextRound();
            var schedule = new Event { Name = "ScheduleEvent", EventArgs = new ScheduleEventArgs { TaskName = "DailyTelemetryTransmission" }.ToJson() };

            new GarneVel.AddinHost.AddinHost(Addin).Handle(new Request { Contract = "GarneVel.EventHub", Command = "EventRecieved", Payload = schedule.ToJson() });

            Assert.NotNull(Uploaded(name, started));
        }

        [Fact]
        public void GetMetricsSettingsAnswersTheSettingsInUse()
        {
            var settings = JObject.Parse(Send("Get-MetricsSettings", null).Payload);

            Assert.Contains("baiying-baiying", settings["AppWhiteList"].Values<string>());
            Assert.Equal(100, (int)settings["PackageSize"]);
        }

        [Fact]
        public void AppMetricCollectionSettingIsReadBackAsSet()
        {
            foreach (var state in new[] { "on", "off" })
            {
                var set = Send("Set-AppMetricCollectionSettings", new { app = new { id = "baiying", metricCollectionState = state } }, "MetricPreferences");
                var get = Send("Get-AppMetricCollectionSetting", new { app = new { id = "baiying" } }, "MetricPreferences");

                Assert.Equal(0, set.ErrorCode);
                Assert.Equal(state, (string)JObject.Parse(get.Payload)["app"]["metricCollectionState"]);
            }

            Assert.Equal(404, Send("Get-AppMetricCollectionSetting", new { app = new { id = "unknown" } }, "MetricPreferences").ErrorCode);
            // The LDI setting is written by a helper program that must carry a trusted signature; none does here.
            Assert.Equal(498, Send("Set-AppMetricCollectionSettings", new { app = new { id = "com.evritra.LDI", metricCollectionState = "On" } }, "MetricPreferences").ErrorCode);
        }

        [Fact]
        public void UnknownCommandIsNotSupported()
        {
            Assert.Equal(404, Send("Log-Nothing", null).ErrorCode);
        }
    }
}
