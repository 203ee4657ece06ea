/*
 * Serves as the single root object that script code reaches through COM to get at the app's native
 * features: logging, startup info, networking, metrics, store, shell, files, cookies, devices,
 * power, audio, RPC clients, hotkeys and the tray window. Most feature objects are created on the
 * first read of their property and cached in a private field, so later reads return the same
 * object. A few getters cache an instance taken from the component's own static accessor instead
 * of constructing one. GetExtraProperty serves a small set of named values synchronously, and
 * GetExtraPropertyAsync runs the same lookup on a thread-pool thread and reports through script
 * callbacks.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.Features.Metrics.Services;
using GarneVel.Features.Network;
using GarneVel.InjectionObject.Components;
using GarneVel.InjectionObject.Components.RpcClients;
using GarneVel.Utilities;
using GarneVel.Utilities.COM;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using static GarneVel.InjectionObject.Components.CookieManager;

namespace GarneVel.InjectionObject
{
    /// <summary>
    /// ComVisible makes the type visible to COM clients, and ClassInterfaceType.None stops .NET
    /// from generating a class interface for it.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class VantageAPI
    {
        /// <summary>
        /// Backing fields for the lazy getters below; each stays null until its property is first
        /// read.
        /// </summary>
        private LogWrapper _logger;
        private StartUpInfo _startUpInfo;
        private NetworkMonitor _networkMonitor;
        private MiscWrapper _misc;
        private LauncherWrapper _launcher;
        private GeoLocatorWrapper _geoLocator;
        private HttpClientWrapper _httpClient;
        private MetricsClient _metricsClient;
        private MSStore _msStore;
        private Shell _shell;
        private FileIO _fileIo;
        private CookieManager _cookieManager;
        private DeviceManager _deviceManager;
        private PowerManagerWrapper _powerManager;
        private AudioClient _audioClient;
        private DolbyFusionRpcClient _dolbyFusionRpcClient;
        private DolbyRpcClient _dolbyRpcClient;
        private ForteRpcClient _forteRpcClient;
        private HumanPresenceDetectionRpcClient _humanPresenceDetectionRpcClient;
        private PowerClient _powerClient;
        private HotkeyWrapper _hotkey;
        private VantageRpcClientWrapper _vantageRpcClient;
        /// <summary>
        /// The setter is internal, so only code in this assembly assigns it, and it stays null
        /// until then.
        /// </summary>
        public WebviewPopup WebviewPopup { get; internal set; }
        private TrayWindowShell _trayWindowShell;
        /// <summary>
        /// Fixed JSON object of two feature flags, both true, that callers can read to learn which
        /// behaviours this host supports.
        /// </summary>
        public string FeatureChanges { get; } = "{\"iframeDeleteSupport\":true,\"httpTimeoutSupport\":true}";


        /// <summary>
        /// The private constructor and the static Instance together limit callers to one shared
        /// VantageAPI, created when the type is first used.
        /// </summary>
        private VantageAPI() { }

        public static VantageAPI Instance { get; } = new VantageAPI();
        /// <summary>
        /// The caching getters below all follow this shape: a null check, construction on the first
        /// read, then the cached object on every later read.
        /// </summary>
        public LogWrapper Logger
        {
            get
            {
                if (_logger == null)
                {
                    this._logger = new LogWrapper();
                }
                return _logger;
            }
        }
        public StartUpInfo StartUpInfo
        {
            get
            {
                if (_startUpInfo == null)
                {
                    this._startUpInfo = new StartUpInfo();
                }
                return _startUpInfo;
            }
        }
        public NetworkMonitor NetworkMonitor
        {
            get
            {
                if (_networkMonitor == null)
                {
                    // The monitor is built over the shared NetworkMonitorService instance, so
                    // every reader of this property works with the same service.
                    this._networkMonitor = new NetworkMonitor(NetworkMonitorService.Instance);
                }
                return this._networkMonitor;
            }
        }
        public MiscWrapper Misc
        {
            get
            {
                if (_misc == null)
                {
                    this._misc = new MiscWrapper();
                }
                return _misc;
            }
        }
        public LauncherWrapper Launcher
        {
            get
            {
                if (_launcher == null)
                {
                    this._launcher = new LauncherWrapper();
                }
                return _launcher;
            }
        }

        public GeoLocatorWrapper GeoLocator
        {
            get
            {
                if (_geoLocator == null)
                {
                    this._geoLocator = new GeoLocatorWrapper();
                }
                return _geoLocator;
            }
        }

        public HttpClientWrapper HttpClient
        {
            get
            {
                if (_httpClient == null)
                {
                    this._httpClient = new HttpClientWrapper();
                }
                return _httpClient;
            }
        }

        public MetricsClient MetricsClient
        {
            get
            {
                if (_metricsClient == null)
                {
                    // The client wraps the shared MetricsDeliveryService instance rather than a
                    // delivery service of its own.
                    this._metricsClient = new MetricsClient(MetricsDeliveryService.Instance);
                }
                return _metricsClient;
            }
        }

        public MSStore MSStore
        {
            get
            {
                if (_msStore == null)
                {
                    this._msStore = new MSStore();
                }
                return _msStore;
            }
        }

        public Shell Shell
        {
            get
            {
                if (_shell == null)
                {
                    this._shell = new Shell();
                }
                return _shell;
            }
        }

        public FileIO FileIo
        {
            get
            {
                if (_fileIo == null)
                {
                    this._fileIo = new FileIO();
                }
                return _fileIo;
            }
        }
        public CookieManager CookieManager
        {
            get
            {
                if (_cookieManager == null)
                {
                    this._cookieManager = new CookieManager();
                }
                return _cookieManager;
            }
        }
        /// <summary>
        /// Unlike the cached properties, every read builds a new MediaCaptureWrapper, the same as
        /// calling CreateCaptureWrapper.
        /// </summary>
        public MediaCaptureWrapper MediaCapture => new MediaCaptureWrapper();

        public MediaCaptureWrapper CreateCaptureWrapper()
        {
            return new MediaCaptureWrapper();
        }
        public DeviceManager DeviceManager
        {
            get
            {
                if (_deviceManager == null)
                {
                    this._deviceManager = new DeviceManager();
                }
                return _deviceManager;
            }
        }

        public PowerManagerWrapper PowerManager
        {
            get
            {
                if (_powerManager == null)
                {
                    this._powerManager = new PowerManagerWrapper();
                }
                return _powerManager;
            }
        }

        public AudioClient AudioClient
        {
            get
            {
                if (_audioClient == null)
                {
                    // This getter and the DolbyFusion, Dolby and Forte getters below cache a
                    // reference obtained from the component's own static accessor rather than
                    // constructing one.
                    this._audioClient = AudioClient.GetInstance();
                }
                return _audioClient;
            }
        }

        public DolbyFusionRpcClient DolbyFusionRpcClient
        {
            get
            {
                if (_dolbyFusionRpcClient == null)
                {
                    this._dolbyFusionRpcClient = DolbyFusionRpcClient.Instance;
                }
                return _dolbyFusionRpcClient;
            }
        }

        public DolbyRpcClient DolbyRpcClient
        {
            get
            {
                if (_dolbyRpcClient == null)
                {
                    this._dolbyRpcClient = DolbyRpcClient.Instance;
                }
                return _dolbyRpcClient;
            }
        }

        public ForteRpcClient ForteRpcClient
        {
            get
            {
                if (_forteRpcClient == null)
                {
                    this._forteRpcClient = ForteRpcClient.GetInstance();
                }
                return _forteRpcClient;
            }
        }

        public HumanPresenceDetectionRpcClient HumanPresenceDetectionRpcClient
        {
            get
            {
                if (_humanPresenceDetectionRpcClient == null)
                {
                    // Built with new, so this cached client is distinct from any
                    // HumanPresenceDetectionRpcClient created elsewhere.
                    this._humanPresenceDetectionRpcClient = new HumanPresenceDetectionRpcClient();
                }
                return _humanPresenceDetectionRpcClient;
            }
        }

        public PowerClient PowerClient
        {
            get
            {
                if (_powerClient == null)
                {
                    this._powerClient = new PowerClient();
                }
                return _powerClient;
            }
        }

        public HotkeyWrapper Hotkey
        {
            get
            {
                if (_hotkey == null)
                {
                    this._hotkey = new HotkeyWrapper();
                }
                return _hotkey;
            }
        }

        public VantageRpcClientWrapper VantageRpcClient
        {
            get
            {
                if (_vantageRpcClient == null)
                {
                    this._vantageRpcClient = new VantageRpcClientWrapper();
                }
                return _vantageRpcClient;
            }
        }
        public TrayWindowShell TrayWindowShell
        {
            get
            {
                if (_trayWindowShell == null)
                {
                    this._trayWindowShell = new TrayWindowShell();
                }
                return _trayWindowShell;
            }
        }

        /// <summary>
        /// Maps a fixed key to a value. ShellPerformanceInfo comes from the cached StartUpInfo,
        /// VantageShellMemoryUsage is measured again on each call, and ExtraObj1 yields a fresh
        /// empty object each time. Any other key, including null, throws an Exception with the
        /// message "property not available".
        /// </summary>
        public object GetExtraProperty(string key)
        {
            return key switch
            {
                "ShellPerformanceInfo" => StartUpInfo.ShellPerformanceInfo,
                "VantageShellMemoryUsage" => MemoryUsageHelper.GetVantageShellMemoryUsage(),
                "ExtraObj1" => new object(),
                _ => throw new Exception("property not available"),
            };
        }

        /// <summary>
        /// Returns at once; the lookup runs on a thread-pool thread, so both callbacks arrive off
        /// the UI thread. On success resultCallback gets the value. On failure exceptionCallback
        /// gets JSON text with ErrorMessage and Code; for key "Foo", ErrorMessage is "property not
        /// available" and Code is the HResult of a plain System.Exception.
        /// </summary>
        public void GetExtraPropertyAsync(string key, object resultCallback, object exceptionCallback)
        {
            ThreadPool.QueueUserWorkItem((object _) =>
            {
                try
                {
                    var value = GetExtraProperty(key);
                    COMHelper.InvokeJsCallBack(resultCallback, value);
                }
                catch (Exception ex)
                {
                    // The anonymous object is serialized to a JSON string, so the exception
                    // callback receives text rather than the exception object itself.
                    COMHelper.InvokeJsCallBack(exceptionCallback, Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil.ToJson(new
                    {
                        ErrorMessage = ex.Message,
                        Code = ex.HResult,
                    }));
                }
            });
        }
    }
}
