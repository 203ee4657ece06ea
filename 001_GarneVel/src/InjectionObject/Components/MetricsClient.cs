/*
 * Gives script a COM-visible front end for metrics, passing most members straight through to the
 * injected MetricsDeliveryService. SendAsync also feeds each payload to a UdsMetricsAdapter built
 * in the constructor. That adapter reports user insights back through SendUserInsight, which sends
 * on the thread pool and logs any failure instead of rethrowing it. Helper members supply a cached
 * version string, fresh GUIDs and a SHA-256 hex digest of a prefixed serial number.
 */
using System;
using System.Threading.Tasks;
using GarneVel.Features.Metrics.Helper;
using GarneVel.Features.Metrics.Services;
using Newtonsoft.Json.Linq;

namespace GarneVel.InjectionObject.Components
{
    using Windows.Security.Cryptography;
    using Windows.Security.Cryptography.Core;
    using Windows.Storage.Streams;
    using Evritra.VantageService.Utilities.LogUtil;

    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class MetricsClient
    {
        private readonly MetricsDeliveryService _metricsDeliveryService;
        private readonly UdsMetricsAdapter _udsMetricsAdapter;
        private string _version;

        internal MetricsClient(MetricsDeliveryService metricsDeliveryService)
        {
            _metricsDeliveryService = metricsDeliveryService;
            // The lambda routes the adapter's insight reports through SendUserInsight, so they
            // share its background execution and error logging; isForce is left at false.
            _udsMetricsAdapter = new UdsMetricsAdapter((action, dataJson, name, group) =>
                SendUserInsight(action, dataJson, name, group));
        }

        #region new impl
        /// <summary>
        /// Read live from the delivery service on each access, not cached here.
        /// </summary>
        public string AppSessionId => _metricsDeliveryService.AppSessionId;
        /// <summary>
        /// Returns true regardless of service state.
        /// </summary>
        public bool NeedReportError => true;
        public int MaxRetryCount
        {
            get => _metricsDeliveryService.MaxRetryCount;
            // Writes through to the service, so the new count is what the service itself sees.
            set => _metricsDeliveryService.MaxRetryCount = value;
        }

        public bool Enabled => _metricsDeliveryService.MetricsEnabled;
        #endregion

        public string Version
        {
            get
            {
                // Computed on first read and cached; an empty result is not kept, so it is
                // recomputed on the next read.
                if (string.IsNullOrEmpty(_version))
                {
                    _version = MetricPacker.GetVersionString();
                }

                return _version;
            }
        }

        public void SetMetricsEnabled(bool enabled)
        {
            _metricsDeliveryService.MetricsEnabled = enabled;
        }

        public void Init(string ludpUrl)
        {
            _metricsDeliveryService.SetEndPoint(ludpUrl);
        }

        public void SendAsync(string metricData)
        {
            // The payload goes to the adapter first and is then queued with empty options;
            // SendAsyncEx skips the adapter entirely.
            _udsMetricsAdapter.Adapt(metricData);
            _metricsDeliveryService.SendAsync(metricData, string.Empty);
        }

        public void SendAsyncEx(string metricData, string options)
        {
            _metricsDeliveryService.SendAsync(metricData, options);
        }

        public void SendUserInsight(string action, string dataJson, string name, string group, bool isForce = false)
        {
            // Fire-and-forget: the method returns before the send finishes, and exceptions reach
            // only the log.
            Task.Run(async () =>
            {
                try
                {
                    await UserInsightService.Instance.SendUserInsight(action, dataJson, name, group, isForce);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Failed to send user insight with error: {ex}");
                }
            });
        }

        public string GetGuid()
        {            
            return Guid.NewGuid().ToString();
        }

        public string GetHashForDeviceID(string serialNumber)
        {
            const string magicKeyPrefixL = "<DEVICE_ID_HASH_SALT>";
            // A constant prefix is joined to the serial number before hashing, so the same serial
            // number always yields the same string.
            string strToHash = magicKeyPrefixL + serialNumber;

            IBuffer buffUtf8Msg = CryptographicBuffer.ConvertStringToBinary(strToHash, BinaryStringEncoding.Utf8);
            HashAlgorithmProvider objAlgProv = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256);
            // SHA-256 produces 32 bytes, which encode to 64 hex characters.
            IBuffer buffHash = objAlgProv.HashData(buffUtf8Msg);

            // A length mismatch is only logged; the digest is still encoded and returned.
            if (buffHash.Length != objAlgProv.HashLength)
            {
                LogUtil.Logger.Info("MetricsManager: There was an error creating the hash for DeviceID");
            }

            string DeviceIDHashString = CryptographicBuffer.EncodeToHexString(buffHash);
            return DeviceIDHashString;
        }

        public void FlushQueue(bool enable)
        {
        }

        public void SendFinishMetric(bool allow)
        {
        }

        public void UpdateSmartSettingsStatus(string status)
        {
            // Writes the status string to App.SmartSettingsStatus without checking it.
            App.SmartSettingsStatus = status;
        }
    }
}
