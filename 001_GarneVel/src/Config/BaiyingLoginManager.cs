/*
 * Keeps the current user's login state in one lazily created shared instance and talks to an
 * add-in through RpcClient requests. Login and Logout set or clear the name and id. UpdateUserInfo
 * stores a SHA-256 hash of the id and maps a numeric type onto LoginUserType. GetCurrentInfo
 * fetches the add-in's info payload once and reuses it. saveEnvToAddin writes the environment name
 * and user agent on a background task, using the same request and response path.
 */
using System.Linq;
using GarneVel;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.Config;

internal class BaiyingLoginManager
{
    public bool IsLoggedIn { get; private set; }

    public string Username { get; private set; } = string.Empty;
    public string Id { get; private set; } = string.Empty;

    public string EncryptedUserId { get; private set; } = string.Empty;

    /// <summary>
    /// Null until the first GetInstance call creates the one shared instance that every later call
    /// returns.
    /// </summary>
    private static BaiyingLoginManager instance;

    private static string _UserLoginFullInfo;

    /// <summary>
    /// Holds the GetInfos payload after the first successful request; it stays null while requests
    /// fail, so each later GetCurrentInfo call tries again.
    /// </summary>
    private string cachedInfo;

    public LoginUserType UserType { get; private set; }

    public static string UserLoginFullInfo
    {
        get
        {
            return _UserLoginFullInfo;
        }

        set
        {
            if (_UserLoginFullInfo == value)
            {
                return;
            }

            _UserLoginFullInfo = value;
        }
    }


    public static BaiyingLoginManager GetInstance()
    {
        if (instance == null)
        {
            instance = new BaiyingLoginManager();
        }

        return instance;
    }

    public void saveEnvToAddin()
    {
        // Returns at once and runs both writes on the thread pool. InitEnvToDb logs its own
        // errors, so the catch below sees only failures while building the values, and such a
        // failure skips the writes after it.
        Task.Run(() =>
        {
            try
            {
                // Writes the enum name in lower case; for example, a member named Qa is stored as
                // "qa".
                InitEnvToDb("env", ConfigAgent.BaiyingEnv.ToString().ToLower());
                InitEnvToDb("UA", GarneVel.Utilities.WebView2DevToolsProtocolHelper.GetUserAgentData());
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info(string.Concat("saveEnvToAddin to addin error ", e.Message));
            }

            return;
        });
    }

    private static void InitEnvToDb(string key, string value)
    {
        try
        {
            // The anonymous type gives a JSON object whose property names are the parameter names,
            // e.g. {"key":"env","value":"qa"}.
            string val = JsonSerializer.Serialize(new { key, value });
            Request req = new Request
            {
                Contract = "DataAccessContract",
                Command = "Write",
                Payload = val
            };

            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

            var response = rpcClient.MakeRequest(req.ToJson());
            var rsp = Response.FromJson(response);
            // Any ErrorDesc other than the exact string "Succeed" is treated as a failure, which
            // is only logged; the caller gets no signal.
            if(rsp.ErrorDesc != "Succeed")
            {
                LogUtil.Logger.Info("InitEnvToDb write db failed");
            }

        }
        catch (Exception ex)
        {
            LogUtil.Logger.Warn($"InitEnvToDb error, ErrMsg: {ex.Message}");
        }
    }

    /// <summary>
    /// Parses the info payload as a JSON object and returns its "version" property, or null when
    /// that property is absent.
    /// </summary>
    private string currentVersion()
    {
        string json = GetCurrentInfo();
        JObject data = JObject.Parse(json);

        var version = (string)data["version"];

        return version;
    }

    public string GetCurrentInfo()
    {
        if (cachedInfo != null)
        {
            return this.cachedInfo;
        }
        else
        {
            try
            {
                var request = new Request
                {
                    Contract = "CommonContract",
                    Command = "GetInfos",
                    Payload = ""
                };
                var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

                var response = rpcClient.MakeRequest(request.ToJson());
                Response addinResponse = Response.FromJson(response);
                // Only a successful reply is cached. On failure cachedInfo is still null, so null
                // is returned and the next call sends the request again.
                if (addinResponse.ErrorDesc == "Succeed")
                {
                    this.cachedInfo = addinResponse.Payload;
                }
                else
                {
                    LogUtil.Logger.Warn("GetCurrentInfo call addin GetInfos not success");
                }

                return this.cachedInfo;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"GetCurrentInfo call addin GetInfos error, ErrMsg: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// Sets only the flag, id and name. EncryptedUserId and UserType keep their old values until
    /// UpdateUserInfo runs.
    /// </summary>
    public void Login(string username, string id)
    {
        IsLoggedIn = true;
        Id = id;
        Username = username;
    }

    public void Logout()
    {
        IsLoggedIn = false;
        // Logout sets Id and Username to null, not to the empty strings they start with, so
        // readers must handle null after a logout.
        Id = null;
        Username = null;
        EncryptedUserId = string.Empty;
        UserType = LoginUserType.Anonymous;
    }

    public void UpdateUserInfo(string id, int userType, bool isManager)
    {
        LogUtil.Logger.Info("UpdateUserInfo()");
        // A null, empty or whitespace id clears the hash and sets Anonymous without looking at
        // userType or isManager.
        if (string.IsNullOrWhiteSpace(id))
        {
            EncryptedUserId = string.Empty;
            UserType = LoginUserType.Anonymous;
            LogUtil.Logger.Warn($"UpdateUserInfo, empty user id");
            return;
        }

        EncryptedUserId = GarneVel.Utilities.Sha256Util.ComputeSHA256(id);

        // Only 0, 1 and 2 are cast straight to LoginUserType by numeric value; for example,
        // userType 7 or -1 gives Anonymous.
        if (userType < 0 || userType > 2)
        {
            UserType = LoginUserType.Anonymous;
            return;
        }

        UserType = (LoginUserType)userType;
        // isManager only upgrades EnterpriseUser to EnterpriseManager; for any other type it is
        // ignored.
        if (isManager && UserType == LoginUserType.EnterpriseUser)
        {
            UserType = LoginUserType.EnterpriseManager;
        }
    }
}
