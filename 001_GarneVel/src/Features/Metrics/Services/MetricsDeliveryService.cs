/*
 * Posts JSON metric events to an HTTP endpoint, first adding the channel ID read from the registry
 * and the current user's encrypted ID and type to each payload. SendAsync posts at once when
 * metrics are enabled and the network is up. Otherwise it stores the payload in the normal
 * repository when one is set, or gives a payload marked "forcedly" one more direct attempt, and
 * then sets _metricsSignal. LoopWorker_DoWork runs on a BackgroundWorker and wakes on that signal
 * or on a network-available event; it drains the forced repository before the normal one, oldest
 * item first, and ends a pass at the first failed post. The enabled flag is written to and read
 * from a local preference service over RPC, and Init must run before any send because it creates
 * the cancellation token source that sends read.
 */
using GarneVel.Config;
using GarneVel.Features.Metrics.Helper;
using GarneVel.Features.Metrics.MetricEventCreator;
using GarneVel.Features.Metrics.Models;
using GarneVel.Features.Metrics.Utilities;
using GarneVel.Features.Network;
using GarneVel;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Vanara.PInvoke;
using Windows.Data.Json;
using Windows.Storage;
using Windows.Storage.Streams;
using static System.Net.Mime.MediaTypeNames;
using System.Threading.Tasks.Sources;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Features.Metrics.Models;
using Features.Metrics.Helper;

namespace GarneVel.Features.Metrics.Services
{
    #region LUDP specific classes

    /// <summary>
    /// Only the static Instance exists because the constructor is private, so every sender shares
    /// its endpoint, enabled flag, channel ID and signal.
    /// </summary>
    internal class MetricsDeliveryService
    {
        /// <summary>
        /// LUDP delivery service instance.
        /// </summary>
        public static readonly MetricsDeliveryService Instance =
            new MetricsDeliveryService(NetworkMonitorService.Instance, new WebRequestAgent(), null, null);

        /// <summary>
        /// Gets the app session id.
        /// </summary>
        public string AppSessionId { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// maximum retry time
        /// </summary>
        public int MaxRetryCount { get; set; } = 50;

        private readonly RegistryHelper _registryHelper;
        /// <summary>
        /// Set only by LoadChannelID from a non-blank registry value; while it is null or blank,
        /// AppendUserAndChannelInfo leaves app_info untouched.
        /// </summary>
        private string _channelId;
        private readonly IWebRequestAgent _webRequestAgent;
        /// <summary>
        /// SendAsync writes only to _metricRepository, while the worker drains
        /// _forcedMetricRepository first and does so even when metrics are disabled.
        /// </summary>
        private readonly IMetricsRepository _metricRepository;
        private readonly IMetricsRepository _forcedMetricRepository;
        private readonly INetworkMonitorService _networkMonitorService;

        /// <summary>
        /// Guards Init so that a second call does nothing.
        /// </summary>
        private bool _isInit = false;
        /// <summary>
        /// Backing field of MetricsEnabled; LoadMetricsState writes it directly, so loading the
        /// saved state does not push it back over RPC.
        /// </summary>
        private bool _metricsEnabled = false;
        /// <summary>
        /// Supplies CancellationPending to the drain loop.
        /// </summary>
        private BackgroundWorker _loopWorker;
        /// <summary>
        /// Created by Init and null until then.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = null;
        /// <summary>
        /// Registry key path and value name that LoadChannelID reads.
        /// </summary>
        private readonly (string, string) _channelIdRegKey = (@"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\Baiying", "CID");
        /// <summary>
        /// Auto-reset, so several Set calls made before the worker waits collapse into one wake-up
        /// and one drain pass.
        /// </summary>
        private readonly AutoResetEvent _metricsSignal = new AutoResetEvent(false);


        /// <summary>
        /// The default wait is 30000 ms, or 30 seconds; writes go through SleepInterval, which
        /// enforces a 3000 ms floor.
        /// </summary>
        private int _sleepInterval = 30000;
        /// <summary>
        /// Default endpoint; only SetEndPoint replaces it, and only with a valid URL that differs
        /// from the current one.
        /// </summary>
        private Uri _endPointUri = new Uri("https://metrics.example/PCJson");


        /// <summary>
        /// Initializes a new instance of the <see cref="MetricsDeliveryService" /> class.
        /// </summary>
        /// <param name="networkMonitorService"> network manager </param>
        private MetricsDeliveryService(INetworkMonitorService networkMonitorService,
            IWebRequestAgent webRequestAgent, IMetricsRepository metricsRepository, IMetricsRepository enforcedMetricsRepository)
        {
            _networkMonitorService = networkMonitorService;
            this._webRequestAgent = webRequestAgent;
            _metricRepository = metricsRepository;
            _forcedMetricRepository = enforcedMetricsRepository;
            // Either repository may be null; SendAsync checks _metricRepository before it stores
            // anything.
            _registryHelper = new RegistryHelper();

        }

        /// <summary>
        /// if metrics state is loaded
        /// </summary>
        public bool IsMetricsStateLoaded { get; private set; } = false;

        /// <summary>
        /// worker thread sleep interval, milliseconds.
        /// </summary>
        public int SleepInterval
        {
            get
            {
                return this._sleepInterval;
            }

            // validate
            set
            {
                // Clamps to at least 3000 ms, so 1000 becomes 3000 while 45000 stays 45000.
                this._sleepInterval = value < 3000 ? 3000 : value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether LUDP is enabled.
        /// </summary>
        /// <value> true if LUDP is enabled. </value>             
        public bool MetricsEnabled
        {
            get
            {
                return _metricsEnabled;
            }
            set
            {
                // The field is set before SetMetricsState runs because that method builds its
                // "on"/"off" value from MetricsEnabled.
                _metricsEnabled = value;
                SetMetricsState(_metricsEnabled);
            }
        }

        /// <summary>
        /// LUDP transmitter initialization.
        /// this method must be invoked before any other methods
        /// </summary>
        internal void Init()
        {
            // Returns at once on repeat calls, so the network handler is subscribed only once.
            if (_isInit) return;

            _isInit = true;
            // The channel ID is loaded first so that later payloads can carry it in app_info.
            this.LoadChannelID();
            // Must exist before SendAsync, SendMetricItem or the loop read its Token.
            _cancellationTokenSource = new CancellationTokenSource();
            LoadMetricsState();
            // From here on, a change to "available" sets _metricsSignal and wakes the drain loop.
            _networkMonitorService.NetworkChanged += OnNetworkStateChange;
        }

        private void LoadChannelID()
        {
            try
            {
                // A failed registry read is logged and leaves _channelId unchanged.
                string channleID = this._registryHelper.QueryValue(this._channelIdRegKey.Item1, this._channelIdRegKey.Item2);
                // A blank or missing value keeps any earlier channel ID; a value that is found is
                // also shared with MetricPacker.
                if (!string.IsNullOrWhiteSpace(channleID))
                {
                    _channelId = channleID;
                    MetricPacker.ChannelId = channleID;
                }
            }
            catch (Exception ex)
            {

                LogUtil.Logger.Error($"LoadChannelID failed, message:{ex.Message}");
            }
        }

        /// <summary>
        /// send metric data in JSON format to LUDP server asynchronously.
        /// this methed is non-blocking, and returned immediately regardless the result.
        /// </summary>
        /// <param name="metricData"> JSON data</param>
        /// <param name="options">1 parameter</param>
        internal void SendAsync(string metricData, string options="")
        {
            // Null or empty payloads are dropped before any enrichment or background work.
            if (string.IsNullOrEmpty(metricData))
            {
                return;
            }
            // Enrichment runs on the caller's thread; only the posting runs in the background
            // task.
            metricData = AppendUserAndChannelInfo(metricData);
            // Fire and forget: the task is not awaited, so a failure shows up only as a stored
            // item, a log entry or a signal.
            Task.Run(async () =>
            {

                // A direct post needs both the enabled flag and the last known network state; a
                // 200 or an ignored 450/451 response ends the work.
                if (MetricsEnabled && _networkMonitorService.LastNetworkAvailable)
                {
                    MetricsPostResult result = await this.SendEventAsync(metricData, _cancellationTokenSource.Token);
                    if (result.Success || result.IgnoreEvent)
                    {
                        return;
                    }
                }

                // A payload flagged "forcedly" gets its own post even when metrics are disabled or
                // the network is down, and it is never stored; if the first attempt ran and
                // failed, this is a second post of the same data.
                if (options == "forcedly")
                {
                    MetricsPostResult forcedResult = await this.SendEventAsync(metricData, _cancellationTokenSource.Token);
                    if (forcedResult.Success || forcedResult.IgnoreEvent)
                    {
                        return;
                    }
                }
                else if (_metricRepository != null)
                {
                    // Other payloads are kept for the drain loop only when a repository was
                    // supplied.
                    _metricRepository.AddItem(metricData);
                }

                LogUtil.Logger.Info("Active metric delivery signal since new metrics come");
                // Reached after any failure, which wakes the worker to retry stored items.
                _metricsSignal.Set();
            });
        }

        /// <summary>
        /// Returns the payload re-serialized with channel and user fields added, or unchanged if it
        /// cannot be processed. For example, {"app_info":{},"events":[{}]} with channel C becomes
        /// {"app_info":{"a_channel":"C"},"events":[{"e_data":{"UserId":…,"UserType":…}}]}.
        /// </summary>
        private string AppendUserAndChannelInfo(string metricJson)
        {
            if (string.IsNullOrWhiteSpace(metricJson))
            {
                return metricJson;
            }

            // Read once per payload; its EncryptedUserId and UserType go into every event.
            var userInfo = BaiyingLoginManager.GetInstance();

            try
            {
                Newtonsoft.Json.Linq.JToken jToken = Newtonsoft.Json.Linq.JToken.Parse(metricJson);

                // a_channel is written only when a channel ID is known and app_info is a JSON
                // object.
                if (string.IsNullOrWhiteSpace(_channelId) == false &&
                   jToken["app_info"] != null)
                {
                    var appInfoNode = jToken["app_info"] as Newtonsoft.Json.Linq.JObject;
                    if (appInfoNode != null)
                    {
                        appInfoNode["a_channel"] = _channelId;
                    }
                }

                var eventsNode = jToken["events"] as Newtonsoft.Json.Linq.JArray;
                if (eventsNode != null)
                {
                    foreach (var eventNode in eventsNode)
                    {
                        var contentNode = eventNode as Newtonsoft.Json.Linq.JObject;
                        // An event that lacks e_data gets an empty object, so the user fields have
                        // somewhere to go.
                        if (contentNode != null && !contentNode.ContainsKey("e_data"))
                        {
                            contentNode["e_data"] = new Newtonsoft.Json.Linq.JObject();
                        }

                        var eventData = eventNode["e_data"];
                        if (eventData != null)
                        {
                            eventData["UserId"] = userInfo.EncryptedUserId;
                            // UserType is stored as its integer value, not its name.
                            eventData["UserType"] = (int)userInfo.UserType;
                        }
                    }
                }
                else
                {
                    // A payload without an events array is still returned re-serialized, but it
                    // also triggers a diagnostic event.
                    SendDiagnosticMetrics(metricJson);
                }

                // Formatting.None gives compact JSON with no whitespace.
                return jToken.ToString(Formatting.None);

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"AppendUserInfo failed, message:{ex.Message}");
                // On a parse or edit failure, a diagnostic is sent and the original text is
                // returned unchanged.
                SendDiagnosticMetrics(metricJson);
            }

            return metricJson;
        }

        /// <summary>
        /// Wraps the payload in a diagnostic event and sends it through DeliveryHelper.SendWithGTA;
        /// any failure there is only logged, so enrichment does not throw from here.
        /// </summary>
        private void SendDiagnosticMetrics(string metricJson)
        {
            try
            {
                var diagnosticEvent = DiagnosticsMetricsCreator.ConstructAppendUserInfoFailedMetrics(metricJson);
                global::Features.Metrics.Helper.DeliveryHelper.SendWithGTA(diagnosticEvent);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"ConstructAppendUserInfoFailedMetrics failed, message:{ex.Message}");
            }
        }

        /// <summary>
        /// Splits queued events into merged payloads of six: each event is added to the group, and
        /// once the group holds more than five it is sent and cleared. For example, 14 events give
        /// sends of 6, 6 and then the remaining 2. The queue is read through ToList, so nothing is
        /// dequeued.
        /// </summary>
        internal void SendByGroupAsync(Queue<global::Features.Metrics.Models.MetricEvent> eventArray)
        {
            if (eventArray == null || eventArray.Count == 0)
            {
                return;
            }

            List<global::Features.Metrics.Models.MetricEvent> group = null;
            eventArray.ToList().ForEach(metricItem =>
            {
                if (group == null)
                {
                    group = new List<global::Features.Metrics.Models.MetricEvent>();
                }

                group.Add(metricItem);

                if (group.Count > 5)
                {
                    // ToArray copies the group, so the Clear that follows does not empty what was
                    // handed to the packer.
                    SendAsync(MetricPacker.CreateMergedMetricsEvent(group.ToArray()));
                    group.Clear();
                }
            });

            // Sends the final group of one to five events, if any remain.
            if (group?.Count > 0)
            {
                SendAsync(MetricPacker.CreateMergedMetricsEvent(group.ToArray()));
            }
        }


        #region implemetnation

        /// <summary>
        /// Runs until cancelled, blocking on _metricsSignal for up to SleepInterval; a timeout does
        /// nothing, so a drain happens only after a signal.
        /// </summary>
        private void LoopWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Thread.CurrentThread.Name = "Metrics Delivery Service";
            LogUtil.Logger.Info("Metric delivery task start");

            while (true)
            {
                //only one event is allowed in the event waiting queue
                if (_metricsSignal.WaitOne(SleepInterval))
                {
                    // Cancellation is checked only after a wake-up, so a stop request waits for
                    // the next signal.
                    if (_loopWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }

                    // When the network is down, the signal is used up without a drain; the next
                    // network-available event sets it again.
                    if (_networkMonitorService.LastNetworkAvailable)
                    {
                        try
                        {
                            // Forced items go first and are drained even with metrics disabled;
                            // GetResult blocks this worker thread until each drain finishes.
                            this.SendMetricByRepository(_forcedMetricRepository, _loopWorker, true).GetAwaiter().GetResult();
                            this.SendMetricByRepository(_metricRepository, _loopWorker, false).GetAwaiter().GetResult();
                        }
                        catch (Exception ex)
                        {
                            // An exception ends only this pass; the loop goes back to waiting for
                            // the next signal.
                            LogUtil.Logger.Error($"Metric delivery drain failed, message:{ex.Message}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends stored items oldest first until one of these happens: cancellation, an empty
        /// store, a failed post, or, for the normal store only, metrics being turned off.
        /// </summary>
        private async Task SendMetricByRepository(IMetricsRepository repository, BackgroundWorker backgroundWorker, bool sendForcedly)
        {
            while (true)
            {
                if (backgroundWorker.CancellationPending || (sendForcedly == false && this.MetricsEnabled == false))
                {
                    break;
                }

                // Each pass reads the top item again, since a successful send removes it and a
                // failure rewrites its retry count.
                StoredEvent storedMetric = repository.GetTopItem();
                if (storedMetric == null)
                {
                    break;
                }

                bool result = await SendMetricItem(repository, storedMetric);

                if (!result)
                {
                    //wait for network recover or metric endpoint issue recover
                    Task.Delay(3000).Wait();
                    // Ends the pass after the 3-second pause; the failed item stays stored for the
                    // next signal.
                    break;
                }
                else
                {
                    //wait for 50ms, it should not block cloud server
                    Task.Delay(50).Wait();
                }
            }
        }

        /// <summary>
        /// Returns true only when the endpoint accepted or ignored the item, which is then removed.
        /// A rejection raises its retry count, and an exception returns false without touching the
        /// store.
        /// </summary>
        private async Task<bool> SendMetricItem(IMetricsRepository repository, StoredEvent metricEvent)
        {
            try
            {
                var metricsJson = this.RefactorMetricData(metricEvent);
                MetricsPostResult metricsPostResult = await this.SendEventAsync(metricsJson, _cancellationTokenSource.Token);
                if (metricsPostResult.Success || metricsPostResult.IgnoreEvent)
                {
                    repository.RemoveItem(metricEvent.Id);
                    return true;
                }
                else
                {
                    this.UpdateRetryCount(repository, metricEvent);
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stored data is a five-character prefix followed by JSON. The prefix is kept as is, and
        /// when the JSON has device_info its d_time is reset to the send time. JSON that cannot be
        /// parsed is returned as stored.
        /// </summary>
        private string RefactorMetricData(StoredEvent storedEvent)
        {
            // Data shorter than five characters throws here, and SendMetricItem turns that into a
            // failed send.
            var eventType = storedEvent.Data.Substring(0, 5);
            JsonObject jsonObject;
            if (JsonObject.TryParse(storedEvent.Data.Substring(5), out jsonObject))
            {
                if(!jsonObject.ContainsKey("device_info"))
                {
                    return eventType + jsonObject;
                }
                // GetObject throws if device_info is not an object, which also ends as a failed
                // send.
                jsonObject["device_info"].GetObject()["d_time"] = JsonValue.CreateStringValue(Utilities.Utils.FormatLudpDateTime(DateTimeOffset.Now));
                return eventType + jsonObject;                
            }

            return storedEvent.Data;
        }

        /// <summary>
        /// Counts failures in diagnostic.retryCount: the first failure writes 0, each later one
        /// adds 1, and once the new count would exceed MaxRetryCount the item is deleted. With the
        /// default of 50, failures 1 to 51 store 0 to 50, and failure 52 removes the item.
        /// </summary>
        private void UpdateRetryCount(IMetricsRepository repository, StoredEvent storedEvent)
        {
            var eventType = storedEvent.Data.Substring(0, 5);
            JsonObject jsonObject;
            // If the JSON cannot be parsed, nothing is counted and the item stays as stored.
            if (JsonObject.TryParse(storedEvent.Data.Substring(5), out jsonObject))
            {
                JsonObject diagnosticObject;
                if (!jsonObject.ContainsKey("diagnostic"))
                {
                    diagnosticObject = new JsonObject();
                }
                else
                {
                    diagnosticObject = jsonObject["diagnostic"].GetObject();
                }

                IJsonValue retryObject;
                if (!diagnosticObject.ContainsKey("retryCount"))
                {
                    retryObject = JsonValue.CreateNumberValue(0);
                }
                else
                {
                    double retryCount = diagnosticObject["retryCount"].GetNumber() + 1;
                    if (retryCount > MaxRetryCount)
                    {
                        repository.RemoveItem(storedEvent.Id);
                        return;
                    }
                    retryObject = JsonValue.CreateNumberValue(retryCount);
                }
                diagnosticObject["retryCount"] = retryObject;
                jsonObject["diagnostic"] = diagnosticObject;
                // The rewritten data keeps the original prefix and is saved under the same key, so
                // its place in the store does not change.
                storedEvent.Data = eventType + jsonObject;
                repository.UpdateItem(storedEvent.Id, storedEvent.Data);
            }
        }

        /// <summary>
        /// Sends the event async.
        /// </summary>
        /// <param name="cancellationToken"> The cancellation token. </param>
        /// <returns> Metrics Post Result. </returns>
        private async Task<MetricsPostResult> SendEventAsync(string data, CancellationToken cancellationToken)
        {
            MetricsPostResult result = new MetricsPostResult();
            try
            {
                using (StringContent postDataText = new StringContent(data))
                {
                    // A cancelled token gives a plain failure without posting, so callers keep or
                    // retry the event.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        result.Success = false;
                        result.IgnoreEvent = false;
                        return result;
                    }
                    result = await SendDataAsync(_endPointUri, postDataText, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the post becomes a failure that is not ignored, so the event
                // is kept for retry.
                LogUtil.Logger.Error("LudpTransmitter: Exception while transmitting LUDP event: " +
                    ex.Message + "\n");
                result.Success = false;
                result.IgnoreEvent = false;
            }

            return result;
        }

        /// <summary>
        /// Sends the data async.
        /// </summary>
        /// <param name="uri"> The LUDP endpoint. </param>
        /// <param name="postData"> The encrypted post data. </param>
        /// <param name="cancellationToken"> The cancellation token. </param>
        /// <returns> Metrics Post Result. </returns>
        private async Task<MetricsPostResult> SendDataAsync(Uri uri, StringContent postData, CancellationToken cancellationToken)
        {
            MetricsPostResult result = new MetricsPostResult();
            // Item2 of the returned tuple is read as the HTTP status code.
            var restultTask = await _webRequestAgent.PostAsync(uri, postData, cancellationToken);

            var httpStatusCode = restultTask.Item2;
            switch (httpStatusCode)
            {
                case 200://Success
                    result.Success = true;
                    break;

                // 450 and 451 set IgnoreEvent, which every caller treats like success: the event
                // is either removed from the store or not stored at all.
                case 450://Temporary Fail - Client Side (Retryable)
                case 451://Temporary Fail - Server Side (Retryable)
                    result.Success = false;
                    result.IgnoreEvent = true;
                    LogUtil.Logger.Warn($"LudpTransmitter: Response from Metric Collection SendData reports fail: {restultTask.Item2}");
                    break;

                // Any other code sets neither flag.
                default:
                    LogUtil.Logger.Warn($"LudpTransmitter: un expected response from Metric Collection SendData {restultTask.Item2}");
                    break;
            }

            // ErrorCode is set for every response, success included.
            result.ErrorCode = restultTask.Item2;
            return result;
        }

        /// <summary>
        /// Logs every change but signals the drain loop only for the exact string "available".
        /// </summary>
        private void OnNetworkStateChange(object sender, string available)
        {
            LogUtil.Logger.Info("Active metric delivery signal since network state change");
            if ("available" == available)
            {
                this._metricsSignal.Set();
            }
        }

        /// <summary>
        /// Sets the endpoint.
        /// </summary>
        /// <param name="ludpServerUrl"> The LUDP server url. </param>
        internal void SetEndPoint(string ludpServerUrl)
        {
            // Null or empty input leaves the current endpoint in place.
            if (string.IsNullOrEmpty(ludpServerUrl))
            {
                return;
            }
            try
            {
                // The comparison is case-insensitive against Uri.ToString(), so an equal URL keeps
                // the existing Uri object.
                if (this._endPointUri != null &&
                    string.Compare(this._endPointUri.ToString(), ludpServerUrl, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return;
                }

                // An invalid string throws here; the catch logs it and the previous endpoint stays
                // in use.
                this._endPointUri = new Uri(ludpServerUrl);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("LudpTransmitter: LUDP endpoint was set to default address: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the current flag as "on" or "off" to the local preference service over RPC;
        /// failures are only logged, so the in-memory flag and the stored setting can differ.
        /// </summary>
        private void SetMetricsState(bool metricsEnabled)
        {
            string metricsState = MetricsEnabled ? "on" : "off";
            var rpcApiLaunch = new RpcApiLaunch("MetricPreferences", "Set-AppMetricCollectionSettings", "{'app': {'id':'baiying','metricCollectionState':'" + metricsState + "'}}");
            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            try
            {
                var respondJson = rpcClient.MakeRequest(SerializeUtil.ToJson(rpcApiLaunch));
                Response response = Response.FromJson(respondJson);

                // Success is logged only for the exact ErrorDesc "Succeed"; other results are not
                // reported.
                if (response.ErrorDesc == "Succeed")
                {
                    LogUtil.Logger.Info($"Write local metrics succeed");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"metric warning: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the saved collection setting over RPC. When app.metricCollectionState is present,
        /// it sets the flag (only "on" enables it) and IsMetricsStateLoaded; otherwise the flag
        /// keeps its value.
        /// </summary>
        public void LoadMetricsState()
        {
            var rpcApiLaunch = new RpcApiLaunch("MetricPreferences", "Get-AppMetricCollectionSetting", "{'app': {'id':'baiying'}}");
            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            try
            {
                var respondJson = rpcClient.MakeRequest(SerializeUtil.ToJson(rpcApiLaunch));
                Response response = Response.FromJson(respondJson);

                if (response.ErrorCode == 0)
                {
                    LogUtil.Logger.Info($"Read metrics state succeed");
                }
                else
                {
                    LogUtil.Logger.Warn($"LoadMetricsState get metrics state failed, code: {response.ErrorCode} desc: {response.ErrorDesc}");
                }

                // The payload is parsed even when ErrorCode is non-zero.
                if (JsonObject.TryParse(response.Payload, out JsonObject jsonObject))
                {
                    if ((jsonObject?.TryGetValue("app", out var appJson)) == true)
                    {
                        if (appJson.GetObject()?.TryGetValue("metricCollectionState", out var metricsStateJson) ?? false)
                        {
                            if (metricsStateJson.GetString() == "on")
                            {
                                // Assigns the field directly, so loading does not trigger the
                                // write-back in SetMetricsState.
                                this._metricsEnabled = true;
                            }
                            else
                            {
                                this._metricsEnabled = false;
                            }
                            IsMetricsStateLoaded = true;
                        }
                    }
                }
                else
                {
                    LogUtil.Logger.Warn($"LoadMetricsState try to parse data failed, warning: {response.ErrorDesc}");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Get metrics state failed, warning: {ex.Message}");
            }
        }

        #endregion
    }

    #endregion
}
