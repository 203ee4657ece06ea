using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using Common.Model;
using Common.Model.Sql;
using Common.Utils;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Common.MetricsUploader
{
    /// <summary>
    /// Packs stored events into LUDP packages and posts them to the server the cloud setting geoMap names for
    /// this machine's region (or its "default" entry). A status code listed in skipError counts as taken: the
    /// server will never take those events.
    /// </summary>
    public class LudpBroker : ILudpBroker
    {
        private const string SdkVersion = "1.0.0.0";
        private const string DefaultGeo = "default";
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(60);

        private readonly IHttpBroker _httpBroker;
        private readonly IAddinContext _addinContext;

        public LudpBroker(IHttpBroker httpBroker, IAddinContext addinContext)
        {
            _httpBroker = httpBroker;
            _addinContext = addinContext;
        }

        public bool SendAsGroup(List<MetricDataRecord> records)
        {
            var groups = new Dictionary<string, List<MetricDataRecord>>();
            foreach (var record in records)
            {
                var trim = record.Extension.To<ExtensionSetting>()?.AutoTrimPii == true;
                groups.CreateIfNoExist(string.Join("|", record.AppKey, record.AppName, record.AppVersion, record.UserId, record.UserLId, trim)).Add(record);
            }

            var sent = true;
            foreach (var group in groups.Values)
            {
                sent = SendPackage(JsonConvert.SerializeObject(Pack(group))) && sent;
            }

            return sent;
        }

        public bool SendPackage(string package)
        {
            var machine = _addinContext.GetMachineInfo(true);
            var geo = machine?.OSInfo?.Geo ?? string.Empty;
            if (!_addinContext.LudpGeoMap.TryGetValue(geo, out var uri) && !_addinContext.LudpGeoMap.TryGetValue(DefaultGeo, out uri))
            {
                Logger.Error($"no telemetry server for geo '{geo}'");
                return false;
            }

            using (var cancel = new CancellationTokenSource(SendTimeout))
            {
                var status = _httpBroker.MakePostRequestAsync(new Uri(uri), package, cancel.Token).GetAwaiter().GetResult();
                Logger.Info($"posted {package.Length} characters to {uri}: {(int)status} {status}");
                return (status >= HttpStatusCode.OK && status < HttpStatusCode.Ambiguous) || _addinContext.SkipError.Contains((int)status);
            }
        }

        private LudpEvent Pack(List<MetricDataRecord> group)
        {
            var first = group[0];
            var trim = first.Extension.To<ExtensionSetting>()?.AutoTrimPii == true;
            var machine = _addinContext.GetMachineInfo(true);
            var device = new Dictionary<string, string>
            {
                ["d_os"] = machine?.OSInfo?.Name,
                ["d_osver"] = machine?.OSInfo?.Version,
                ["d_lang"] = machine?.OSInfo?.Locale,
                ["d_geo"] = machine?.OSInfo?.Geo,
                ["d_brand"] = machine?.BiosInfo?.Brand,
                ["d_subbrand"] = machine?.BiosInfo?.SubBrand,
                ["d_fam"] = machine?.BiosInfo?.Family,
                ["d_mtm"] = machine?.BiosInfo?.Mtm,
                ["d_time"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
            };
            var user = new Dictionary<string, string>();
            if (!trim)
            {
                device["d_id"] = machine?.DeviceId;
                user["u_uid"] = first.UserId == null ? null : _addinContext.GetFakeUid(first.UserId);
                user["u_lid"] = first.UserLId;
            }

            return new LudpEvent
            {
                SdkVersion = SdkVersion,
                AInfo = new Dictionary<string, string> { ["a_key"] = first.AppKey, ["a_name"] = first.AppName, ["a_ver"] = first.AppVersion },
                DInfo = device,
                UInfo = user,
                Events = group.Select(record => new Dictionary<string, object>
                {
                    ["e_name"] = record.EventName,
                    ["e_cnt"] = 1,
                    ["e_prty"] = 1,
                    ["e_time"] = record.EventDate,
                    ["e_data"] = ParseOrText(record.EventData),
                }).ToList(),
            };
        }

        private static object ParseOrText(string data)
        {
            try
            {
                return data == null ? null : JToken.Parse(data);
            }
            catch (JsonReaderException)
            {
                return data;
            }
        }
    }
}
