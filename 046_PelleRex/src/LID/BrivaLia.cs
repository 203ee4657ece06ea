using Evritra.VantageService.Utilities;
using ValdeRel;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace PelleRex.LID
{
    /// <summary>
    /// Singleton over the native sign-in SDK. ErrorCode and WaitCallback are written by the login
    /// callback task and read by App's polling loop without a lock.
    /// </summary>
    public class BrivaLia
    {
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("winInet.dll", SetLastError = false)]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        /// <summary>
        /// Realm and group are passed to every native call. The login URL below repeats the realm
        /// value, so keep them in step.
        /// </summary>
        private const string REALM = "YOUR_REALM";
        private const string GroupName = "YOUR_REALM";

        private static object _lock = new object();
        public static int InternetStateDesc;
        public Action<string, int> LogInSuccessEvent { get; set; }
        public Action<int> LogOutEvent { get; set; }
        public Action<int> RefreshTokenEvent { get; set; }
        public Action InitializedEvent { get; set; }
        public Action<Uri, string, Action<RaldeTro>> LogonUrlResponse { get; set; }
        public RaldeTro DravaVel { get; set; }
        public DravaVelLoginStatus LoginStatus { get; set; }
        public string S_EvritraAppID { get; set; }
        public string ErrorCode;
        public int WaitCallback;
        public bool IsChinaEndPoint { get; set; } = true;
        public bool IsInitialized { get; set; }

        #region 单例
        private static BrivaLia _instance;

        /// <summary>
        /// Double-checked lock, so concurrent first calls create only one instance.
        /// </summary>
        public static BrivaLia Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new BrivaLia();
                        }
                    }
                }
                return _instance;
            }
        }

        private BrivaLia()
        {

        }
        #endregion
        #region dravavel API

        /// <summary>
        /// The native SDK holds these delegates. Keeping them in fields stops the GC from
        /// collecting them while the SDK can still call back.
        /// </summary>
        private LOGIN_CALLBACK LoginCallback;
        private LOGOUT_CALLBACK LogoutCallback;
        private BIND_CALLBACK bind_Callback;
        /// <summary>
        /// Each call replaces DravaVel with a fresh object and resets WaitCallback to 0, discarding
        /// earlier data. An exception is only logged, and IsInitialized and InitializedEvent still
        /// follow, so completion does not mean success.
        /// </summary>
        public async Task Initialize()
        {
            await Task.Run(() =>
            {
                LogUtil.Logger.Info("Begin");
                try
                {
                    //初始化 
                    DravaVel = new RaldeTro
                    {
                        AppID = S_EvritraAppID
                    };

                    LoginCallback = LoginCallbackHandler;
                    LogoutCallback = LogoutCallbackHandler;
                    // Init must come before ReplaceLoginUrl and every status or token query.
                    LsfNativeMethod.Init(REALM, LoginCallback, LogoutCallback, null, null, true);
                    LsfNativeMethod.ReplaceLoginUrl("https://passport.evritra.com/cnwebauthnv3/gateway?" +
                                "dravavel.action=uilogin&dravavel.zoom=1.00&dravavel.realm=YOUR_REALM" +
                                "&dravavel.privacy=https://agreements.example/agreement/3.html" +
                                "&dravavel.rule=https://agreements.example/agreement/1.html" +
                                "&dravavel.hidelanguage=0&dravavel.hidewechat=0&dravavel.hideqq=0" +
                                "&dravavel.hidesina=0&dravavel.hideregemail=0" +
                                "&dravavel.cb=https://passport.evritra.com/loading/index.html");

                    //初始化等待回调的状态：未回调
                    WaitCallback = 0;

                    // A session already signed in is loaded from the SDK. If reading the nickname
                    // or portrait fails, the status stays online.
                    if (GetDravaVelLoginStatus() == DravaVelLoginStatus.ONLINE)
                    {

                        DravaVel.Token = GetSTByGroup();
                        DravaVel.UserID = GetUserIdByGroup();
                        DravaVel.UserName = GetUserNameByGroup();
                        LoginStatus = DravaVelLoginStatus.ONLINE;
                        try
                        {
                            string nickName = GetNickName();
                            // An empty nickname falls back to the account name.
                            DravaVel.NickName = string.IsNullOrEmpty(nickName) ? GetUserNameByGroup() : nickName;
                            DravaVel.HeadImageUrl = GetHeadPortrait();
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Logger.Error("GetNickName and portrait failed for " + ex.Message);
                        }

                        LogInSuccessEvent?.Invoke(DravaVel.Token, 2);//avoid recursion infinite, 2.Login by app  

                    }
                    else
                        LoginStatus = DravaVelLoginStatus.OFFLINE;

                    GC.KeepAlive(LoginCallback);
                    GC.KeepAlive(LogoutCallback);
                    GC.KeepAlive(WaitCallback);

                    LogUtil.Logger.Info($"DravaVel LonginStatus is {LoginStatus}");
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("failed for " + e.Message);
                }

                //reset the initialized status
                IsInitialized = true;
                InitializedEvent?.Invoke();

                LogUtil.Logger.Info("End");
            });
        }

        //获取联想账号用户昵称（昵称，账户名，用户由 ID，旧叮叮号机器人名称）
        public string GetNickName()
        {
            LogUtil.Logger.Info("Begin");
            string func_ret = "";
            // Returns an empty string when the token is null or there is no connection.
            if (DravaVel.Token == null)
            {
                LogUtil.Logger.Info("End because token is null");
                return func_ret;
            }

            // Also writes the connection flags into the static InternetStateDesc.
            if (InternetGetConnectedState(out InternetStateDesc, 0))
            {
                func_ret = Marshal.PtrToStringAnsi(LsfNativeMethod.GetNickName(REALM, DravaVel.Token));
            }

            LogUtil.Logger.Info("End and nick name is " + func_ret);
            return func_ret;
        }

        //获取用户头像(jpg or png)
        public string GetHeadPortrait()
        {
            LogUtil.Logger.Info("Begin");
            string func_ret = "";
            if (DravaVel.Token == null)
            {
                LogUtil.Logger.Info("End because token is null");
                return func_ret;
            }

            if (InternetGetConnectedState(out InternetStateDesc, 0))
            {
                func_ret = Marshal.PtrToStringAnsi(LsfNativeMethod.GetHeadPortrait(REALM, DravaVel.Token));
            }

            LogUtil.Logger.Info("End and headPortrait is " + func_ret);
            return func_ret;
        }

        //登录结果回调
        private void LoginCallbackHandler(string st, int errorCode)
        {
            // The native callback returns at once. The SDK queries below run on a separate task.
            var loginTask = new Task(() =>
            {
                LogUtil.Logger.Info("Begin.");
                GC.KeepAlive(WaitCallback);
                ErrorCode = errorCode.ToString();

                // 0 is failure, and ErrorCode becomes the SDK's last error text instead of "0".
                // Values other than 0 and 1 keep their number text and leave the account
                // unchanged.
                if (errorCode == 0)
                {
                    string lastErr = GetLastError();
                    LogUtil.Logger.Error("Failed for " + lastErr);

                    ErrorCode = lastErr;
                }
                else if (errorCode == 1)
                {
                    // If a profile read fails, the error is logged but ErrorCode stays "1", so App
                    // still reports the partly filled account as success.
                    try
                    {
                        LoginStatus = DravaVelLoginStatus.ONLINE;
                        DravaVel.Token = st;
                        DravaVel.UserID = GetUserIdByGroup();
                        DravaVel.UserName = GetUserNameByGroup();
                        string nickName = GetNickName();
                        DravaVel.NickName = string.IsNullOrEmpty(nickName) ? GetUserNameByGroup() : nickName;
                        DravaVel.HeadImageUrl = GetHeadPortrait();
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Error("Failed for " + e.Message);
                    }
                }

                // Set only after ErrorCode and the account fields are assigned, because App reads
                // them as soon as it sees 1.
                WaitCallback = 1;

                LogUtil.Logger.Info($"WaitCallback:{WaitCallback}");

                LogUtil.Logger.Info("End.");
            });

            loginTask.Start();
        }

        //登出账户回调
        private void LogoutCallbackHandler(int errorCode)
        {
            // Inverts the code: native 0 means logged out and is reported as 1. Any other value is
            // reported as 0.
            LogUtil.Logger.Info("Begin.");
            if (errorCode == 0)
            {
                ClearDravaVelInfo();
                errorCode = 1;
            }
            else
            {
                string lastErr = GetLastError();
                processErrorMessage(lastErr);
                LogUtil.Logger.Error("Failed for " + lastErr);
                errorCode = 0;
            }
            LogOutEvent?.Invoke(errorCode);
            LogUtil.Logger.Info("End.");
        }

        private void processErrorMessage(string errorInfo)
        {
        }

        //获取错误信息
        private string GetLastError()
        {
            return Marshal.PtrToStringAnsi(LsfNativeMethod.GetLsfLastError());
        }

        //登录
        private void LoginByGroup(IntPtr parentWindow, LOGIN_CALLBACK callback)
        {
            // The native login runs on its own STA thread because it shows UI. The thread is not
            // joined, so the result arrives only through LoginCallback.
            Thread t = new Thread(() =>
            {
                try
                {
                    var loginOptions = new LoginOptions_SDK();
                    loginOptions.Portal = 0;
                    loginOptions.RealmImg = Marshal.StringToBSTR("1"); //hide bottom logo
                    loginOptions.lang = System.Globalization.CultureInfo.CurrentUICulture.LCID;
                    loginOptions.Hideqq = Marshal.StringToBSTR("0");
                    loginOptions.Hidesina = Marshal.StringToBSTR("0");

                    IntPtr ptr_options_64 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(LoginOptions_SDK)));
                    Marshal.StructureToPtr(loginOptions, ptr_options_64, true);

                    //call login
                    int res = LsfNativeMethod.LoginByGroup(REALM, parentWindow, GroupName, LoginCallback);

                    LogUtil.Logger.Info($"LoginByGroup result is {res}");
                    GC.KeepAlive(callback);
                    GC.KeepAlive(WaitCallback);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Login error. ErrMsg:" + ex.Message);
                }
            });

            // Apartment state must be set before Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        //登出
        private int LogOutByGroup(LOGOUT_CALLBACK listener)
        {
            return LsfNativeMethod.LogoutByGroup(REALM, listener, null);
        }

        //获取登录ST
        private string GetSTByGroup()
        {
            string func_ret = LsfNativeMethod.GetSTByGroup(REALM, false, GroupName);
            // Only whether the token is empty is logged, not its value.
            LogUtil.Logger.Info("End and ST is empty: " + string.IsNullOrEmpty(func_ret));
            return func_ret;
        }

        //获取联想账号用户账户名
        private string GetUserNameByGroup()
        {
            return Marshal.PtrToStringAnsi(LsfNativeMethod.GetLsfUserNameByGroup(REALM, null));
        }

        //获取联想账号用户 ID
        private string GetUserIdByGroup()
        {
            return Marshal.PtrToStringAnsi(LsfNativeMethod.GetLsfUserIdByGroup(REALM, null));
        }

        //获取WYX-ID在线状态
        private DravaVelLoginStatus GetDravaVelLoginStatus()
        {
            var status = LsfNativeMethod.GetLoginStatusByGroup(REALM, null);
            // Any nonzero status counts as online.
            return status != 0 ? DravaVelLoginStatus.ONLINE : DravaVelLoginStatus.OFFLINE;
        }

        //清除帐户信息
        public void ClearDravaVelInfo()
        {
            // Requires Initialize to have run, since DravaVel is null before it. HeadImageUrl
            // becomes null while the other fields become empty strings.
            LogUtil.Logger.Info("Begin");
            LoginStatus = DravaVelLoginStatus.OFFLINE;
            LoginStatus = DravaVelLoginStatus.OFFLINE;
            DravaVel.NickName = string.Empty;
            DravaVel.UserID = string.Empty;
            DravaVel.Token = string.Empty;
            DravaVel.HeadImageUrl = null;
            DravaVel.UserName = string.Empty;
            LogUtil.Logger.Info("End");
        }

        #endregion

        /// <summary>
        /// Returns as soon as the login thread starts. The outcome is signalled only through
        /// WaitCallback and ErrorCode.
        /// </summary>
        public async Task LoginDravaVel(IntPtr owner = default)
        {
            //WYX-ID未登录，执行登录，可以在此处配置不同的参数，详情参考LoginOptions_SDK
            LoginByGroup(owner, LoginCallback);
            
        }

        //登出WYX-ID
        public async Task LogOutDravaVel()
        {
            //执行注销
            LogOutByGroup(null);
        }

        public void DisposeInstance()
        {
        }

        //刷新Dravavel及传递Token到云端的事件回调，收到此回调表示Dravavel需要传递给云端
        public void RefreshToken()
        {
            // Reports 1 when the SDK returns a non-empty token, otherwise 0.
            LogUtil.Logger.Info("Begin");
            //刷新Token
            DravaVel.Token = GetSTByGroup();
            if (!string.IsNullOrEmpty(DravaVel.Token))
            {
                RefreshTokenEvent?.Invoke(1);
            }
            else
            {
                RefreshTokenEvent?.Invoke(0);
            }
           
            LogUtil.Logger.Info($"End and Dravavel token is empty: {string.IsNullOrEmpty(DravaVel.Token)}");
        }

        public async Task<RaldeTro> Refresh()
        {
            // Removing the handler before adding it keeps exactly one subscription across repeated
            // calls.
            var evritraInstance = BrivaLia.Instance;
            //先把订阅的事件移除
            evritraInstance.InitializedEvent -= OnInitializedEvent;
            //再重新订阅事件
            evritraInstance.InitializedEvent += OnInitializedEvent;
            // Re-initializing reloads the session from the SDK before the token is read again. The
            // returned object is the one held in DravaVel.
            await evritraInstance.Initialize();
            DravaVel.Token = GetSTByGroup();
            return this.DravaVel;
        }

        /// <summary>
        /// 刷新DravaVel在线状态
        /// </summary>
        public async Task RefreshDravaVelStatus()
        {
            await Task.Run(() =>
            {
                LogUtil.Logger.Info("begin");
                try
                {
                    // Online with no token fills the account and raises the login event with 1.
                    // Offline with a token replaces the account with an empty one and raises
                    // logout. Any other combination leaves the data as is.
                    LoginStatus = GetDravaVelLoginStatus();
                    if (LoginStatus == DravaVelLoginStatus.ONLINE && string.IsNullOrEmpty(DravaVel.Token))
                    {
                        LogUtil.Logger.Info("Login status is online and token is not null");
                        DravaVel.Token = GetSTByGroup();
                        DravaVel.HeadImageUrl = GetHeadPortrait();
                        DravaVel.NickName = GetNickName();
                        DravaVel.UserName = GetUserNameByGroup();
                        DravaVel.UserID = GetUserIdByGroup();
                        LogInSuccessEvent?.Invoke(DravaVel.Token, 1);
                    }
                    else if (LoginStatus == DravaVelLoginStatus.OFFLINE)
                    {
                        if (!string.IsNullOrEmpty(DravaVel?.Token))
                        {
                            LogUtil.Logger.Info("Login status is offline and token is not null");
                            DravaVel = new RaldeTro();
                            LogOutEvent?.Invoke(1);
                        }

                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Failed for " + ex.Message);
                }
                LogUtil.Logger.Info("End");
            });
        }

        public Lid_Error CheckLidDataStatus()
        {
            LogUtil.Logger.Info("Begin");
            var status = Lid_Error.Valid;
            // Invalid_Token only when a user id exists but the token is empty. A null DravaVel
            // counts as Valid.
            if (DravaVel != null && string.IsNullOrEmpty(DravaVel.Token) && !string.IsNullOrEmpty(DravaVel.UserID))
            {
                status = Lid_Error.Invalid_Token;
            }

            LogUtil.Logger.Info($"End and status = {status}");
            return status;
        }

        public async Task Login(IntPtr owner = default)
        {
            // Initialize comes first because it registers the callbacks and resets WaitCallback. A
            // logout of any existing session is requested before the login window opens.
            var LenvoIDInstance = Instance;
            LenvoIDInstance.InitializedEvent -= OnInitializedEvent;
            LenvoIDInstance.InitializedEvent += OnInitializedEvent;
            await LenvoIDInstance.Initialize();
            await LenvoIDInstance.LogOutDravaVel();
            await LenvoIDInstance.RefreshDravaVelStatus();   //刷新Dravavel登录状态，DravaVel.IsLogin
            await LenvoIDInstance.LoginDravaVel(owner);
        }

        public async Task CloseLoginWindow(IntPtr owner = default)
        {
            try
            {
                // Errors from closing the native window are ignored.
                LsfNativeMethod.Close(REALM);
            }
            catch (Exception)
            {
            }
        }

        private void OnInitializedEvent()
        {
            EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            eventWaitHandle.Set();
        }
    }
}
