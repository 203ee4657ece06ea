/*
 * Accepts metric events from the Vantage.Telemetry commands, filters them and hands them to SQLite
 * table brokers for later upload. Each single-event handler passes a fixed EventType into
 * HandleMetricRequestImpl, which checks length and consent, parses JSON, validates format and
 * whitelist, normalizes the event time and queues the record in the table chosen by
 * ConvertToTableType. Immediate events are also sent through the LUDP broker first. The batch
 * command applies the same validation per entry and groups entries into three tables. Every
 * logging path first waits on MetricsPreferenceResponder.SettingOptinDoneSignal, then waits up to
 * PersistentTimeout for a storage acknowledgement.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common.MetricsUploader;
using Common.Model;
using Common.Model.Sql;
using Common.Utils;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using ErrorCode = Common.Model.ErrorCode;
using MetricDataRecord = Common.Model.Sql.MetricDataRecord;

namespace Common.ContractHandlers
{
    public class TelemetryResponder : IAddinContractHandler
    {
        /// <summary>
        /// Milliseconds, so ten seconds, for storage acknowledgements from the table brokers.
        /// </summary>
        private const int PersistentTimeout = 10*1000;

        private readonly IAddinContext _addinContext;
        private readonly ISqliteDbBroker _sqliteBroker;
        private readonly ILudpBroker _ludpBroker;
        private readonly IAddinMetricsUploader _metricsUploader;

        public TelemetryResponder(IAddinContext addinContext, ISqliteDbBroker sqliteBroker, 
            ILudpBroker ludpBroker, IAddinMetricsUploader metricsUploader)
        {
            _addinContext = addinContext;
            _sqliteBroker = sqliteBroker;
            _ludpBroker = ludpBroker;
            _metricsUploader = metricsUploader;

            // The fields are assigned before this check, but the throw means no instance with a
            // missing dependency leaves the constructor.
            if (_addinContext == null || _sqliteBroker == null || _ludpBroker == null || _metricsUploader == null)
                throw new Exception("Invalid dependencies for TelemetryResponder");
        }

        public Response HandleLogEventCmd(string payload, Action<Response> reportProgress)
        {
            return HandleMetricRequest(payload, EventType.NormalEvent); 
        }

        public Response HandleLogImmediateEventCmd(string payload, Action<Response> reportProgress)
        {
            return HandleMetricRequest(payload, EventType.ImmediateEvent);
        }

        public Response HandleLogEnforcedEventCmd(string payload, Action<Response> reportProgress)
        {
            return HandleMetricRequest(payload, EventType.EnforcedEvent);
        }

        public Response HandleLogEnforcedAutoTrimPiiEventCmd(string payload, Action<Response> reportProgress)
        {
            return HandleMetricRequest(payload, EventType.EnforcedAutoTrimPiiEvent);
        }

        public Response HandleLogEnforcedFullPackageEventCmd(string payload, Action<Response> reportProgress)
        {
            return HandleMetricRequest(payload, EventType.FullPackageEvent);
        }

        /// <summary>
        /// Logs a batch, with no payload length check and no PreCheck, unlike the single-event
        /// path. Each entry is copied into a LogEventRequestEx carrying the batch's app and user
        /// fields, then validated on its own. A failing entry is dropped with a trace message, so
        /// the response is Success even when every entry was rejected.
        /// </summary>
        public Response HandleLogCompoundEventCmd(string payload, Action<Response> reportProgress)
        {
            MetricsPreferenceResponder.SettingOptinDoneSignal.WaitOne();

            // Deserialize the request
            var batchRequest = ParseRequest<LogEventByBatchRequest>(payload);
            if (batchRequest == null)
            {
                return new Response
                {
                    ErrorCode = (int)ErrorCode.InvalidJson,
                    ErrorDesc = ErrorDescription.ToDescription(ErrorCode.InvalidJson)
                };
            }

            // An empty SID falls back to the logged-on user, and that one SID decides consent for
            // every entry.
            if (string.IsNullOrEmpty(batchRequest.SID))
                batchRequest.SID = Helper.GetLogonUserId();

            // Allocate one record for each of the category
            var normalRecords = new List<LogEventRequestEx>();
            var enforcedRecords = new List<LogEventRequestEx>();
            var fullPackageRecords = new List<LogEventRequestEx>();

            // Validate the basic and white list of request for batch entry
            var userOption = _addinContext.IsMetricEnabled(batchRequest.SID);
            foreach (var eCategory in batchRequest.EventData)
            {
                // EData may arrive as a JSON string or as a nested object. Objects are
                // re-serialized so every record stores text, and null stays null.
                var eData = eCategory.EData is string || eCategory.EData is null 
                    ? eCategory.EData as string
                    : JsonConvert.SerializeObject(eCategory.EData);
                var request = new LogEventRequestEx
                {
                    AppKey = batchRequest.AppKey,
                    AppName = batchRequest.AppName,
                    AppVersion = batchRequest.AppVersion,
                    SID = batchRequest.SID,
                    EventName = eCategory.EventName,
                    EData = eData,
                    EventDate = NormalizeEventTime(eCategory.EventDate),
                    UserLid = eCategory.UserLid,
                    AutoTrimPii = eCategory.AutoTrimPii && !userOption,
                    EventType = eCategory.EventType,
                };

                // For non-enforced types ValidateRequest returns CollectionDisabled when the user
                // has not opted in. In that case normal and immediate entries are skipped while
                // enforced ones continue.
                var err = ValidateRequest(request, userOption);
                if (err != ErrorCode.Success)
                {
                    Logger.Trace($"Skip metric request since {ErrorDescription.ToDescription(err)}: \n {eData}");
                    continue;
                }

                request.Tag = Helper.CreateEventTag(this);

                // Entries with any other EventType pass validation but land in no list and are
                // never stored.
                switch (eCategory.EventType)
                {
                    case Model.EventType.NormalEvent:
                    case Model.EventType.ImmediateEvent:
                        normalRecords.Add(request);
                        break;
                    case Model.EventType.EnforcedEvent:
                    case Model.EventType.EnforcedAutoTrimPiiEvent:
                        enforcedRecords.Add(request);
                        break;
                    case Model.EventType.FullPackageEvent:
                        fullPackageRecords.Add(request);
                        break;
                    default:
                        break;
                }
            }

            // Only one acknowledgement is awaited. A later non-null event replaces the earlier
            // one, and ?? keeps the earlier one when a later SaveToDb returns null. For example,
            // normal entries queued (event A) followed by three enforced entries persisted
            // immediately (null) leaves ack as A.
            ManualResetEvent ack = null;
            if (normalRecords.Count > 0)
            {
                ack = SaveToDb(normalRecords, TableType.NormalEventTable);
            }
            if (enforcedRecords.Count > 0)
            {
                ack = SaveToDb(enforcedRecords, TableType.EnforcedEventTable) ?? ack;
            }
            if (fullPackageRecords.Count > 0)
            {
                ack = SaveToDb(fullPackageRecords, TableType.EnforcedFullPackageEventTable) ?? ack;
            }
            // success is null when no event was returned, for instance when every non-empty list
            // had three or more entries. The outcome is only logged and does not change the
            // response.
            var success = ack?.WaitOne(PersistentTimeout);
            Logger.Info($"Storage task done in batch ? - {success}");

            return new Response
            {
                ErrorCode = (int)ErrorCode.Success,
                ErrorDesc = ErrorDescription.ToDescription(ErrorCode.Success)
            };
        }

        /// <summary>
        /// Asks the uploader to transmit now and reports success without waiting for the result.
        /// </summary>
        public Response HandleActiveUploadingCmd()
        {
            _metricsUploader.TriggerTransmit();

            return new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Sent upload command"
            };
        }

        public Response HandleGetMetricsSettingsCmd(string payload, Action<Response> reportProgress)
        {
            return new MetricsSettingsBroker().GetMetricsSettings();
        }

        /// <summary>
        /// Blocks until any opt-in change in progress has notified its listeners, then maps the
        /// ErrorCode from HandleMetricRequestImpl into the response.
        /// </summary>
        private Response HandleMetricRequest(string payload, EventType eventType)
        {
            MetricsPreferenceResponder.SettingOptinDoneSignal.WaitOne();
            var response = new Response();
            var errorCode = HandleMetricRequestImpl(payload, eventType);
            response.ErrorCode = (int)errorCode;
            response.ErrorDesc = ErrorDescription.ToDescription(errorCode);
            Logger.Info($"Result of metric event [{eventType}]: {response.ErrorDesc} for \n {payload}");
            return response;
        }

        /// <summary>
        /// Runs on the raw JSON before parsing. The logged-on user's consent decides when the
        /// payload names the GarneVelService app, contains "SID": followed by a space and an empty
        /// string, or has no "SID": key at all; normal or immediate events are then refused if
        /// consent is off. The tests are literal substring matches, so they depend on the exact
        /// spacing of the JSON text.
        /// </summary>
        private ErrorCode PreCheck(string payload, EventType eventType)
        {
            if (payload.Contains("\"AppName\":\"GarneVelService\"") || payload.Contains("\"SID\": \"\"") || !payload.Contains("\"SID\":"))
            {
                var sid = Helper.GetLogonUserId();
                if (!_addinContext.IsMetricEnabled(sid))
                {
                    if (eventType == Model.EventType.NormalEvent || eventType == Model.EventType.ImmediateEvent)
                    {
                        return ErrorCode.CollectionDisabled;
                    }
                }
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// The order of checks matters. The cheap length and substring checks run before
        /// deserialization, SID is defaulted before consent is read, and EventType is overwritten
        /// with the command's type before ValidateRequest, so a type inside the payload is ignored.
        /// </summary>
        private ErrorCode HandleMetricRequestImpl(string payload, EventType eventType)
        {
            if (ExceedLengthRang(payload))
            {
                return ErrorCode.ExceedLengthRang;
            }

            var error = PreCheck(payload, eventType);
            if (error != ErrorCode.Success)
            {
                return error;
            }

            // Deserialize the request
            var request = ParseRequest<LogEventRequestEx>(payload);
            if (request == null)
            {
                return ErrorCode.InvalidJson;
            }

            if (string.IsNullOrEmpty(request.SID))
                request.SID = Helper.GetLogonUserId();

            // Repeats the consent gate with the parsed SID, which may differ from the logged-on
            // user checked in PreCheck.
            var userOption = _addinContext.IsMetricEnabled(request.SID);
            if (!userOption)
            {
                if (eventType == Model.EventType.NormalEvent || eventType == Model.EventType.ImmediateEvent)
                {
                    return ErrorCode.CollectionDisabled;
                }
            }
            request.EventType = eventType;

            // Validate the request
            var ret = ValidateRequest(request, userOption);
            if (ret != ErrorCode.Success)
            {
                return ret;
            }

            request.Tag = Helper.CreateEventTag(this);
            request.EventDate = NormalizeEventTime(request.EventDate);

            // Immediate events are sent synchronously through LUDP first. The record is still
            // queued to the database, with PrePost set and the send result stored in
            // PrePostSuccess.
            if (eventType == Model.EventType.ImmediateEvent)
            {
                var immediateRecord = ConvertToDataRecord(request);
                var ludpAckResult = _ludpBroker.SendAsGroup(new List<Model.Sql.MetricDataRecord> { immediateRecord });

                request.PrePost = true;
                request.PrePostSuccess = ludpAckResult;
            }

            // The returned code comes from queuing alone; a timed-out wait is only logged.
            var res = PostToDb(request);
            var ludpSuccess = res.Item2?.WaitOne(PersistentTimeout);
            Logger.Info($"Storage task done ? - {ludpSuccess}");

            return res.Item1;
        }

        /// <summary>
        /// Checks run in this order: full-package structure, required fields, the whitelist
        /// matching the event's enforced status, and consent for non-enforced types. As a side
        /// effect, AutoTrimPii survives only when the user has not opted in: a requested true
        /// becomes false with userOpt true and stays true with userOpt false.
        /// </summary>
        private ErrorCode ValidateRequest(LogEventRequestEx request, bool userOpt)
        {
            if (request.EventType == Model.EventType.FullPackageEvent && !IsFullPackageFormat(request.EData))
            {
                return ErrorCode.InvalidFullPackage;
            }

            var err = IsValidFormat(request);
            if (err != ErrorCode.Success)
            {
                return err;
            }

            var enforced = request.EventType == Model.EventType.EnforcedEvent
                || request.EventType == Model.EventType.EnforcedAutoTrimPiiEvent
                || request.EventType == Model.EventType.FullPackageEvent;
            if (!IsInWhiteList(request, enforced))
            {
                return ErrorCode.NotInWhiteList;
            }

            if (!enforced && !userOpt)
            {
                return ErrorCode.CollectionDisabled;
            }

            request.AutoTrimPii = request.AutoTrimPii && !userOpt;

            return ErrorCode.Success;
        }
        
        /// <summary>
        /// Returns the event to wait on, or null when there is nothing to wait for. Three or more
        /// events are written immediately and null is returned; one or two are queued and the
        /// queue's event is returned. A missing table broker is logged and also yields null, so the
        /// batch still reports success.
        /// </summary>
        private ManualResetEvent SaveToDb(List<LogEventRequestEx> events, TableType tableType)
        {
            var sbroker = _sqliteBroker.GetTableBroker(tableType);
            if (sbroker == null)
            {
                Logger.Error("Encounter DB error when trying to push metric data to DB");
                return null;
            }
            else if (events.Count >= 3)
            {
                sbroker.PersistToDbImmediately(events);
                return null;
            }
            else
            {
                return sbroker.AddEventToQueue(events).Item2;
            }
        }

        /// <summary>
        /// Maps the event type to its table and queues the single request. A failed enqueue returns
        /// DbError but still passes back its event, which the caller waits on.
        /// </summary>
        private Tuple<ErrorCode, ManualResetEvent> PostToDb(LogEventRequestEx logEventRequest)
        {
            var tableType = ConvertToTableType(logEventRequest.EventType);
            var sbroker = _sqliteBroker.GetTableBroker(tableType);
            if (sbroker == null)
            {
                Logger.Error("Encounter DB error when trying to push metric data to DB");
                return new Tuple<ErrorCode, ManualResetEvent>(ErrorCode.DbError, null);
            }

            var res = sbroker.AddEventToQueue(logEventRequest);
            if (!res.Item1)
            {
                return new Tuple<ErrorCode, ManualResetEvent>(ErrorCode.DbError, res.Item2);
            }

            // The level check avoids serializing the request when trace output is off.
            if(Logger.CurrentLevel >= LogLevel.Trace)
            {
                Logger.Trace("Push metrics to persistent queue: " + SerializeUtil.ToJson(logEventRequest));
            }
            return new Tuple<ErrorCode, ManualResetEvent>(ErrorCode.Success, res.Item2);
        }

        /// <summary>
        /// Any deserialization exception is logged together with the payload and turned into
        /// default(T). Callers compare the result with null and report InvalidJson.
        /// </summary>
        private T ParseRequest<T>(string payload)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(payload);
            }
            catch
            {
                Logger.Error($"Invalid payload when parsing the request: {payload}");
            }

            return default(T);            
        }

        /// <summary>
        /// Null or empty payloads count as out of range, as do those longer than 20,000,000
        /// characters.
        /// </summary>
        private bool ExceedLengthRang(string requestData)
        {
            return string.IsNullOrEmpty(requestData) || requestData.Length > 20000000;
        }

        /// <summary>
        /// The key is "appkey-appname" lowercased with the invariant culture; for example, AppKey
        /// "Abc" and AppName "Tool" give "abc-tool". Enforced events are checked against
        /// AppWhiteListForEnforcedApi, others against AppWhiteList. IsValidFormat runs first, so
        /// both fields are non-empty here.
        /// </summary>
        private bool IsInWhiteList(LogEventRequest requestData, bool enforced)
        {
            var iKey = requestData.AppKey.ToLowerInvariant() + "-" + requestData.AppName.ToLowerInvariant();
            if (enforced)
            {
                if (!_addinContext.AppWhiteListForEnforcedApi.Contains(iKey))
                {
                    return false;
                }
            }
            else if (!_addinContext.AppWhiteList.Contains(iKey))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// EData must deserialize as a LudpEvent whose AInfo, DInfo, Events and UInfo are all
        /// present. Malformed JSON fails through the caught exception, and a null result fails the
        /// null checks.
        /// </summary>
        private bool IsFullPackageFormat(string packageData)
        {
            LudpEvent ludpEvent;
            try
            {
                ludpEvent = JsonConvert.DeserializeObject<LudpEvent>(packageData);
            }
            catch
            {
                return false;
            }

            if (ludpEvent?.AInfo == null || ludpEvent?.DInfo == null || ludpEvent?.Events == null || ludpEvent?.UInfo == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only AppKey and AppName are mandatory. A missing AppVersion or EventName is set to
        /// "unknown" on the request itself and logged.
        /// </summary>
        private ErrorCode IsValidFormat(LogEventRequest requestData)
        {
            if (string.IsNullOrEmpty(requestData.AppKey))
            {
                return ErrorCode.MissingAppKey;
            }

            if (string.IsNullOrEmpty(requestData.AppName))
            {
                return ErrorCode.MissingAppName;
            }

            if (string.IsNullOrEmpty(requestData.AppVersion))
            {
                requestData.AppVersion = "unknown";
                Logger.Warn($"Missing app version: {SerializeUtil.ToJson(requestData)}");
            }

            if (string.IsNullOrEmpty(requestData.EventName))
            {
                requestData.EventName = "unknown";
                Logger.Warn($"Missing event name: {SerializeUtil.ToJson(requestData)}");
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Builds the record sent through LUDP for immediate events. CreateTime is the current UTC
        /// time in ISO form with a Z suffix, formatted with the invariant culture, and FailCount
        /// starts at 0.
        /// </summary>
        private MetricDataRecord ConvertToDataRecord(LogEventRequestEx request)
        {
            return new MetricDataRecord
            {
                UserId = request.SID,
                UserLId = request.UserLid,
                AppKey = request.AppKey,
                AppName = request.AppName,
                AppVersion = request.AppVersion,
                EventName = request.EventName,
                EventDate = request.EventDate,
                EventData = request.EData,
                FailCount = 0,
                CreateTime =
                    DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),

                Extension = Helper.PickExtension(request)
            };
        }

        /// <summary>
        /// Types not listed fall through to the normal table.
        /// </summary>
        private TableType ConvertToTableType(EventType eventType)
        {
            switch (eventType)
            {
                case Model.EventType.EnforcedEvent:
                case Model.EventType.EnforcedAutoTrimPiiEvent:
                    return TableType.EnforcedEventTable;
                case Model.EventType.FullPackageEvent:
                    return TableType.EnforcedFullPackageEventTable;
                case Model.EventType.NormalEvent:
                case Model.EventType.ImmediateEvent:
                default:
                    return TableType.NormalEventTable;
            }
        }

        /// <summary>
        /// Makes sure the event time carries an offset. If the sixth character from the end is + or
        /// -, as in "...T10:00:00+08:00", the string already has the ±hh:mm form and is returned
        /// unchanged. If instead the fifth from the end is a sign, as in "...T10:00:00+0800", the
        /// string is parsed and reformatted to "...+08:00"; if parsing fails, a colon is inserted
        /// before the last two characters. Anything else, including null, empty or a trailing Z, is
        /// replaced by the current local time.
        /// </summary>
        private string NormalizeEventTime(string eTime)
        {
            eTime = eTime ?? string.Empty;
            // Strings of six characters or fewer skip this test.
            var index = eTime.Length - 6;
            if (index > 0)
            {
                if (eTime[index] == '+' || eTime[index] == '-')
                {
                    return eTime;
                }
            }

            index = eTime.Length - 5;
            if (index > 0)
            {
                if (eTime[index] == '+' || eTime[index] == '-')
                {
                    if (DateTimeOffset.TryParse(eTime, out var parsed))
                    {
                        return parsed.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    }
                    else
                    {
                        return eTime.Insert(eTime.Length - 2, ":");
                    }
                }
            }

            return DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
