/*
 * Builds the app's front-end configuration once, in the static constructor, from the named server
 * URL tables, appsettings and an optional config.json. The environment name from appsettings picks
 * the main and tray entry URLs. A config.json that parses as JSON then replaces the whole config.
 * Its entry URL is reset to the prod pair unless it matches a known server, missing header
 * parameters are filled in, and the file is written back. Later callers can switch servers by name
 * or check URLs and hosts against the same tables.
 */
using System.Linq;
using System.Text;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Microsoft.Win32;

namespace GarneVel.Config;

public sealed class ConfigAgent
{
    /// <summary>
    /// Maps an environment name to a main entry URL. Keys are matched case-sensitively, and every
    /// URL lookup and trust check below reads this table.
    /// </summary>
    private static readonly Dictionary<string, string> ServerUrls = new Dictionary<string, string>()
    {
        {
            "prod",
            "https://portal.example/v2/web2/main/default/"
        },
        {
            "dev",
            "https://portal-dev.example/v2/web2/main/default/"
        },
        {
            "qa",
            "https://portal-qa.example/v2/web2/main/default/"
        },
        {
            "localai",
            "https://portal.example/v2/web2/localai/default/"
        },
        {
            "localhost",
            "http://127.0.0.1:4200/"
        },
        {
            "ailocalhost",
            " http://127.0.0.1:5173/"
        },
        {
            "localAilocalhost",
            " http://localhost:9191/"
        }
    };

    /// <summary>
    /// Tray pages exist for only some of the environment names, so a name missing here, such as
    /// localai, changes the main URL but leaves the tray URL as it was.
    /// </summary>
    private static readonly Dictionary<string, string> TrayWindowServerUrls = new Dictionary<string, string>()
    {
        {
            "prod",
            "https://portal.example/v2/web2/unify/default/tray.html"
        },
        {
            "dev",
            "https://portal-dev.example/v2/web2/unify/default/tray.html"
        },
        {
            "qa",
            "https://portal-qa.example/v2/web2/unify/default/tray.html"
        },
        {
            "localhost",
            "http://127.0.0.1:4212/tray.html"
        }
    };
    /// <summary>
    /// Assigned only in the static constructor; later code changes its properties, for example
    /// through SwitchServer, rather than replacing the object.
    /// </summary>
    public static readonly VantageAppConfig Config;

    public static string RouteRoot => Config?.EntryUrl;

    public static string TrayWindowRouteRoot => Config?.TrayWindowEntryUrl;

    private static string _entryApp = "container";

    public static string EntryApp
    {
        get
        {
            if (_entryApp == "")
            {
                try
                {
                    using RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    using RegistryKey tagKey = rootKey.OpenSubKey("SOFTWARE\\Evritra\\ImController\\Applicability\\Tags");
                    // A non-null System.Profile.Gaming value under the tag key gives "gaming". A
                    // missing key or value gives "consumer", and so does any exception while
                    // reading the registry.
                    _entryApp = ((tagKey?.GetValue("System.Profile.Gaming") != null) ? "gaming" : "consumer");
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                    _entryApp = "consumer";
                }
            }
            return _entryApp;
        }
    }

    public static bool IsCertPingOff
    {
        // Returns true only for the exact lower-case string "off"; the default "on" and any other
        // value keep pinning on.
        get { return Config.CertPin == "off"; }
    }

    private const string FileName = "config.json";

    /// <summary>
    /// Keeps the enum's default value unless appsettings is read and is not null.
    /// </summary>
    public static EnvEnum BaiyingEnv;

    static ConfigAgent()
    {
        try
        {
            Config = new VantageAppConfig();
            var appsSettings = GarneVel.Utilities.CommonHelper.ReadAppSettings();
            // Null when appsettings or its Environment is missing. The name is lower-cased before
            // the case-sensitive table lookups below.
            var serverEnv = appsSettings?.Environment?.ToLowerInvariant();
            if (!string.IsNullOrEmpty(serverEnv) && ServerUrls.ContainsKey(serverEnv))
            {
                Config.EntryUrl = ServerUrls[serverEnv];
                LogUtil.Logger.Info($"ConfigAgent: Config.EntryUrl set to {Config.EntryUrl} from appsettings.json");
            }
            if (!string.IsNullOrEmpty(serverEnv) && TrayWindowServerUrls.ContainsKey(serverEnv))
            {
                Config.TrayWindowEntryUrl = TrayWindowServerUrls[serverEnv];
                LogUtil.Logger.Info($"ConfigAgent: Config.TrayWindowEntryUrl set to {Config.TrayWindowEntryUrl} from appsettings.json");
            }

            if (appsSettings != null)
            {
                BaiyingEnv = appsSettings.BaiyingEnv;
            }

            // config.json is looked for in the application base directory, not in the working
            // directory.
            var configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            if (File.Exists(configFile))
            {
                var configData = File.ReadAllText(configFile);
                if (JsonUtil.IsJson(configData))
                {
                    // Replaces the object built above, so the URLs chosen from appsettings are
                    // dropped and only the file's values, checked next, remain.
                    Config = VantageAppConfig.FromJson(configData);

                    // Compares case-insensitively against the main table only. An unknown entry
                    // URL resets both the main and tray URLs to prod; a known one keeps whatever
                    // tray URL the file held.
                    if (!ServerUrls.Values.Contains(Config.EntryUrl, StringComparer.OrdinalIgnoreCase))
                    {
                        Config.EntryUrl = ServerUrls["prod"];
                        Config.TrayWindowEntryUrl = TrayWindowServerUrls["prod"];
                    }

                    // Guards against a file whose headers deserialize to null before the AbParam
                    // checks below.
                    Config.Headers ??= new VantageAppConfig.FrontEndSettings();

                    // Only missing keys are added, so values already in the file win. These three
                    // keys match the defaults in FrontEndSettings.
                    if (!Config.Headers.AbParam.ContainsKey("Geo"))
                    {
                        Config.Headers.AbParam["Geo"] = Device.Os.CurrentGeo.ToUpperInvariant();
                    }

                    if (!Config.Headers.AbParam.ContainsKey("DirectBeta"))
                    {
                        Config.Headers.AbParam["DirectBeta"] = "false";
                    }

                    if (!Config.Headers.AbParam.ContainsKey("Uuid"))
                    {
                        Config.Headers.AbParam["Uuid"] = string.Empty;
                    }

                    // After every successful parse the file is rewritten in UTF-8 at startup, so
                    // the filled-in keys and any prod reset are kept for next time.
                    File.WriteAllText(configFile, Config.ToIntentedJson(), Encoding.UTF8);
                }
            }
        }
        catch (Exception e)
        {
            // A failure is only logged; Config keeps whatever was assigned before the exception.
            LogUtil.Logger.Warn(e.Message);
        }
    }

    public static bool ContainsHost(string host)
    {
        return ServerUrls.Values.ToList().Any((string x) => x.Contains(host, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// An unknown name leaves Config unchanged and returns an empty string. A known name returns
    /// the URL as stored by the EntryUrl setter, which ends in exactly one slash.
    /// </summary>
    public static string SwitchServer(string server)
    {
        if (ServerUrls.ContainsKey(server))
        {
            Config.EntryUrl = ServerUrls[server];
            return Config.EntryUrl;
        }

        return string.Empty;
    }

    /// <summary>
    /// Works like SwitchServer on the tray table; the returned URL has its trailing slashes trimmed
    /// by the setter.
    /// </summary>
    public static string SwitchTrayWindowServer(string server)
    {
        if (TrayWindowServerUrls.ContainsKey(server))
        {
            Config.TrayWindowEntryUrl = TrayWindowServerUrls[server];
            return Config.TrayWindowEntryUrl;
        }

        return string.Empty;
    }

    public static bool IsTrustedDomain(Uri url)
    {
        // A URL is accepted when its scheme and host both equal those of some main URL, ignoring
        // case; port and path are not compared.
        return ServerUrls.Values.Any((string x) => new Uri(x).Host.Equals(url.Host, StringComparison.InvariantCultureIgnoreCase) && new Uri(x).Scheme.Equals(url.Scheme, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Whole-string match ignoring case, so a URL missing the trailing slash that every table entry
    /// ends with does not match.
    /// </summary>
    public static bool IsServerUrlSupport(string url)
    {
        return ServerUrls.Values.Any((string p) => p.Equals(url, StringComparison.InvariantCultureIgnoreCase));
    }

    public static bool IsTrayWindowServerUrlSupport(string url)
    {
        // Unlike IsServerUrlSupport this is a prefix test, so a tray URL with a query string
        // appended still passes.
        return TrayWindowServerUrls.Values.Any((string p) => url.StartsWith(p, StringComparison.InvariantCultureIgnoreCase));
    }
}

/// <summary>
/// Serializable front-end settings whose defaults are the qa entries of the tables until
/// appsettings or config.json override them.
/// </summary>
public class VantageAppConfig : Serialization<VantageAppConfig>
{
    private string _entryUrl = "https://portal-qa.example/v2/web2/main/default/";

    public string EntryUrl
    {
        get
        {
            return _entryUrl;
        }
        set
        {
            // Stores exactly one trailing slash; "a//" and "a" both become "a/", and null stays
            // null.
            _entryUrl = value == null ? null : value.TrimEnd('/') + "/";
        }
    }

    private string _trayWindowEntryUrl = "https://portal-qa.example/v2/web2/unify/default/tray.html";

    public string TrayWindowEntryUrl
    {
        get
        {
            return _trayWindowEntryUrl;
        }
        set
        {
            // Trims every trailing slash instead, so "tray.html/" is stored as "tray.html".
            _trayWindowEntryUrl = value?.TrimEnd('/');
        }
    }

    public string CertPin { get; set; } = "on";


    public FrontEndSettings Headers { get; set; } = new FrontEndSettings();


    public class FrontEndSettings
    {
        [Newtonsoft.Json.JsonProperty("x-app-map")]
        public Dictionary<string, string> AppMap { get; set; }

        /// <summary>
        /// Each new instance gets the upper-cased current geo, DirectBeta "false" and a persisted
        /// uuid. Building one calls GetUuid, which may store a new id.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("x-ab-param")]
        public Dictionary<string, string> AbParam { get; set; } = new Dictionary<string, string>
        {
            { "Geo", Device.Os.CurrentGeo.ToUpperInvariant() },
            { "DirectBeta", "false" },
            { "Uuid", GetUuid() }
        };

        /// <summary>
        /// Reads the stored id and creates a lower-case GUID only when none exists. The new GUID is
        /// stored so that later calls return the same value.
        /// </summary>
        internal static string GetUuid()
        {
            var id = GarneVel.Features.Metrics.Helper.MetricPacker.GetUidFromAddinSetting();
            if (id == null)
            {
                id = System.Guid.NewGuid().ToString().ToLowerInvariant();
                GarneVel.Features.Metrics.Helper.MetricPacker.SetUidToAddinSetting(id);
            }
            return id;
        }
    }
}
