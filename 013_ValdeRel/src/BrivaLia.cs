/*
 * Wraps a native sign-in library, called through P/Invoke, in one shared instance that keeps the
 * current account in a RaldeTro together with a LoginStatus. Initialize must run first. It
 * registers the login and logout callbacks with the library and points the login page at a fixed
 * URL. If the library already reports a session, it also fills the account and raises
 * LogInSuccessEvent. Login runs Initialize, a logout, a status refresh and then the interactive
 * login, whose result arrives later on the native callbacks. Those callbacks update the same
 * DravaVel and LoginStatus that the refresh and query methods read, and they report through the
 * public Action properties.
 */
using System;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;

namespace ValdeRel
{
    #region DravaVelSDKWrapper

    public class BrivaLia
    {
        /// <summary>
        /// Raised with the token and a source code: 2 when Initialize finds an existing session,
        /// and 1 when RefreshDravaVelStatus fills in a missing token.
        /// </summary>
        public Action<string, int> LogInSuccessEvent { get; set; }
        /// <summary>
        /// Receives 1 after a successful logout or when RefreshDravaVelStatus finds the session
        /// gone, and 0 when the logout callback reports a failure.
        /// </summary>
        public Action<int> LogOutEvent { get; set; }
        /// <summary>
        /// Receives 1 when RefreshToken gets a non-empty token, otherwise 0.
        /// </summary>
        public Action<int> RefreshTokenEvent { get; set; }
        public Action InitializedEvent { get; set; }
        public Action<Uri, string, Action<RaldeTro>> LogonUrlResponse { get; set; }
        /// <summary>
        /// The current account. Initialize and RefreshDravaVelStatus replace it with a new record,
        /// while ClearDravaVelInfo empties it field by field in place.
        /// </summary>
        public RaldeTro DravaVel { get; set; }
        public DravaVelLoginStatus LoginStatus { get; set; }

        /// <summary>
        /// Copied into each RaldeTro that Initialize creates, so it must be set before Initialize
        /// is called.
        /// </summary>
        public string S_EvritraAppID { get; set; }
        /// <summary>
        /// Set to true at the end of Initialize even when its body threw, so it shows that
        /// Initialize ran, not that it succeeded.
        /// </summary>
        public bool IsInitialized { get; set; }

        public bool IsChinaEndPoint { get; set; } = true;

        /// <summary>
        /// Realm passed to every native call. GroupName has the same value and is used for the
        /// token group and for the nickname and portrait lookups.
        /// </summary>
        private const string REALM = "cochat.evritra.com";

        private const string GroupName = "cochat.evritra.com";

        /// <summary>
        /// Keeps the delegate handed to Init reachable while native code may still call back
        /// through it. It stays null until Initialize assigns it.
        /// </summary>
        private LOGIN_CALLBACK LoginCallback;

        private LOGOUT_CALLBACK LogoutCallback;

        /// <summary>
        /// Connection flags written by every InternetGetConnectedState call. Because the field is
        /// static, all callers overwrite the same value.
        /// </summary>
        public static int InternetStateDesc;

        /// <summary>
        /// Written by LoginCallbackHandler: the numeric callback code, replaced by the library's
        /// last error text when the code is 0.
        /// </summary>
        public string ErrorCode;

        /// <summary>
        /// Set to 0 by Initialize and to 1 once LoginCallbackHandler has handled a callback,
        /// whatever that callback's result.
        /// </summary>
        public int WaitCallback;

        // Constructor
        private BrivaLia()
        { }

        /// <summary>
        /// Guards the creation of the single instance in Instance.
        /// </summary>
        private static object _lock = new();

        private static BrivaLia _instance;

        #region LSF SDK DLL导入

        /// <summary>
        /// Registers the realm with the library together with the callbacks it invokes after login
        /// and logout attempts.
        /// </summary>
        [DllImport("LsfSdk.dll")]
        private static extern int Init(string realm = "", LOGIN_CALLBACK login_listener = null, LOGOUT_CALLBACK logout_listener = null);
        
        [DllImport("LsfSdk.dll")]
        private static extern int Close(string realm = "");

        /// <summary>
        /// Returns a pointer to an ANSI string; GetLastError converts it.
        /// </summary>
        [DllImport("LsfSdk.dll")]
        private static extern IntPtr GetLsfLastError();

        [DllImport("LsfSdk.dll")]
        private static extern int GetLoginStatusByGroup(string realm);

        [DllImport("LsfSdk.dll")]
        private static extern int LoginByGroup(string realm, IntPtr parentWindow, LOGIN_CALLBACK listener, IntPtr loginOptions);

        [DllImport("LsfSdk.dll")]
        private static extern int LogoutByGroup(string realm, LOGOUT_CALLBACK listener);

        /// <summary>
        /// Bound under a lower-case name so that the managed wrapper can be called GetSTByGroup.
        /// </summary>
        [DllImport("LsfSdk.dll", EntryPoint = "GetSTByGroup")]
        private static extern IntPtr getSTByGroup(string realm, bool usecache, string groupName);

        [DllImport("LsfSdk.dll")]
        private static extern IntPtr GetLsfUserNameByGroup(string realm);

        [DllImport("LsfSdk.dll")]
        private static extern IntPtr GetLsfUserIdByGroup(string realm);

        [DllImport("LsfSdk.dll")]
        public static extern IntPtr GetNickName(string realm, string st);

        [DllImport("LsfSdk.dll")]
        public static extern IntPtr GetHeadPortrait(string realm, string st);

        [DllImport("LsfSdk.dll")]
        public static extern IntPtr ReplaceLoginUrl(string newUrl);

        /// <summary>
        /// Returns false when the system reports no connection; GetNickName and GetHeadPortrait
        /// then skip their native calls.
        /// </summary>
        [DllImport("winInet.dll")] //检查网络
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);
        #endregion

        /// <summary>
        /// Uses double-checked locking. The outer test avoids taking _lock once the instance
        /// exists. The inner test stops two threads that both saw null from creating two instances.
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

        /// <summary>
        /// The work runs on a thread-pool thread, so the caller is not blocked during the native
        /// calls.
        /// </summary>
        public async Task Initialize()
        {
            await Task.Run(() =>
            {
                LogUtil.Logger.Info("Begin");
                try
                {
                    // A new record each time, so values left from an earlier session are dropped.
                    DravaVel = new RaldeTro { AppID = S_EvritraAppID };

                    // Storing the handlers in fields before calling Init keeps these exact
                    // delegate instances referenced for as long as the wrapper lives.
                    LoginCallback = LoginCallbackHandler;
                    LogoutCallback = LogoutCallbackHandler;
                    Init(REALM, LoginCallback, LogoutCallback);
                    // Redirects the library's login page to a fixed address before any login
                    // window can be shown.
                    ReplaceLoginUrl("https://passport.example/cnwebauthnv3/gateway?dravavel.action=uilogin&dravavel.zoom=1.00&dravavel.realm=cochat.evritra.com&dravavel.privacy=https://smbfile.example/agreement/3.html&dravavel.rule=https://smbfile.example/agreement/1.html&dravavel.hidelanguage=0&dravavel.hidewechat=0&dravavel.hideqq=0&dravavel.hidesina=0&dravavel.hideregemail=0&dravavel.cb=https://passport.example/loading/index.html");
                    WaitCallback = 0;
                    // If the library already holds a session for the realm, the account is loaded
                    // without showing a login window.
                    if (GetDravaVelLoginStatus() == DravaVelLoginStatus.ONLINE)
                    {
                        DravaVel.Token = GetSTByGroup();
                        DravaVel.UserID = GetUserIdByGroup();
                        DravaVel.UserName = GetUserNameByGroup();
                        LoginStatus = DravaVelLoginStatus.ONLINE;
                        // The nickname and portrait lookups are wrapped separately. A failure
                        // there still leaves the token and IDs set and still raises
                        // LogInSuccessEvent.
                        try
                        {
                            var nickName = GetNickName();
                            // A null or empty nickname falls back to the user name. For example,
                            // nickname "" with user name "abc" gives "abc".
                            DravaVel.NickName = string.IsNullOrEmpty(nickName) ? GetUserNameByGroup() : nickName;
                            DravaVel.HeadImageUrl = GetHeadPortrait();
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Logger.Error("GetNickName and portrait failed for " + ex.Message);
                        }
                        LogInSuccessEvent?.Invoke(DravaVel.Token, 2);
                    }
                    else
                    {
                        LoginStatus = DravaVelLoginStatus.OFFLINE;
                    }
                    GC.KeepAlive(LoginCallback);
                    GC.KeepAlive(LogoutCallback);
                    GC.KeepAlive(WaitCallback);
                    LogUtil.Logger.Info($"DravaVel LonginStatus is {LoginStatus}");
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("failed for " + e.Message);
                }

                // Reached after both success and a caught exception, so InitializedEvent fires in
                // either case.
                IsInitialized = true;

                InitializedEvent?.Invoke();
                
                LogUtil.Logger.Info("End");
            });
        }
        /// <summary>
        /// Returns "" without any native call when Token is null or when the system reports no
        /// connection. Otherwise it converts the library's ANSI string for the token, which gives
        /// null if the library returns a null pointer.
        /// </summary>
        public string GetNickName()
        {
            LogUtil.Logger.Info("Begin");
            var nickName = "";
            // Only a null token stops here. An empty token, which is RaldeTro's default, goes on
            // to the native call.
            if (DravaVel.Token == null)
            {
                LogUtil.Logger.Info("End because token is null");
                return nickName;
            }
            if (InternetGetConnectedState(out InternetStateDesc, 0))
            {
                nickName = Marshal.PtrToStringAnsi(GetNickName(GroupName, DravaVel.Token));
            }

            LogUtil.Logger.Info("End and nick name is " + nickName);
            return nickName;
        }
        /// <summary>
        /// Follows the same rules as GetNickName: "" for a null token or no connection, otherwise
        /// the library's converted string.
        /// </summary>
        public string GetHeadPortrait()
        {
            LogUtil.Logger.Info("Begin");
            var headPortrait = "";
            if (DravaVel.Token == null)
            {
                LogUtil.Logger.Info("End because token is null");
                return headPortrait;
            }
            if (InternetGetConnectedState(out InternetStateDesc, 0))
            {
                headPortrait = Marshal.PtrToStringAnsi(GetHeadPortrait(GroupName, DravaVel.Token));
            }

            LogUtil.Logger.Info("End and headPortrait is " + headPortrait);
            return headPortrait;
        }
        /// <summary>
        /// Called by the library. The work is moved onto a new task, so the native callback returns
        /// as soon as the task is scheduled.
        /// </summary>
        private void LoginCallbackHandler(string st, int errorCode)
        {
            var task = new Task(() =>
            {
                LogUtil.Logger.Info("Begin.");
                GC.KeepAlive(WaitCallback);
                // Here 0 means failure and 1 means success. Any other code only records its number
                // and sets WaitCallback.
                ErrorCode = errorCode.ToString();
                if (errorCode == 0)
                {
                    // For a failure, ErrorCode ends up holding the library's error text instead of
                    // "0".
                    var lastError = GetLastError();

                    LogUtil.Logger.Error("Failed for " + lastError);
                    ErrorCode = lastError;
                }
                else if (errorCode == 1)
                {
                    try
                    {
                        // The status is set before the lookups, so an exception in them leaves the
                        // state ONLINE with a partly filled account.
                        LoginStatus = DravaVelLoginStatus.ONLINE;
                        DravaVel.Token = st;
                        DravaVel.UserID = GetUserIdByGroup();
                        DravaVel.UserName = GetUserNameByGroup();

                        var nickName = GetNickName();
                        DravaVel.NickName = string.IsNullOrEmpty(nickName) ? GetUserNameByGroup() : nickName;
                        DravaVel.HeadImageUrl = GetHeadPortrait();
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("Failed for " + ex.Message);
                    }
                }

                // Set on every path, so it shows that a callback was handled, not that the login
                // succeeded.
                WaitCallback = 1;

                LogUtil.Logger.Info($"WaitCallback:{WaitCallback}");
                LogUtil.Logger.Info("End.");
            }
            );
            task.Start();
        }

        /// <summary>
        /// Runs on the library's calling thread and converts its codes into the event's convention.
        /// Native 0 clears the account and raises LogOutEvent(1). Any other value logs the library
        /// error and raises LogOutEvent(0).
        /// </summary>
        private void LogoutCallbackHandler(int errorCode)
        {
            LogUtil.Logger.Info("Begin.");
            if (errorCode == 0)
            {
                ClearDravaVelInfo();
                errorCode = 1;
            }
            else
            {
                string lastError = GetLastError();
                processErrorMessage(lastError);

                LogUtil.Logger.Error("Failed for " + lastError);
                errorCode = 0;
            }
            LogOutEvent?.Invoke(errorCode);
            LogUtil.Logger.Info("End.");
        }

        private void processErrorMessage(string errorInfo)
        {
            try
            {
                if (errorInfo == "CLOSELOGIN_UI")
                {

                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Failed for {ex.Message}");
            }
        }
        /// <summary>
        /// Reads the library's most recent error as an ANSI string.
        /// </summary>
        private string GetLastError()
        {
            return Marshal.PtrToStringAnsi(GetLsfLastError());
        }

        #region LSF登录登出

        // DravaVel login
        private void LoginByGroup(IntPtr parentWindow, LOGIN_CALLBACK callback)
        {
            // Starts the native login on a separate thread and returns at once. The outcome comes
            // back only through the callback.
            Thread thread = new Thread(() =>
            {
                try
                {
                    LoginOptions_SDK login_options = new LoginOptions_SDK();
                    login_options.Portal = 0;
                    login_options.RealmImg = Marshal.StringToBSTR("1");
                    // Uses the LCID of the current UI language, for example 1033 for en-US.
                    login_options.lang = CultureInfo.CurrentUICulture.LCID;
                    login_options.Hideqq = Marshal.StringToBSTR("0");
                    login_options.Hidesina = Marshal.StringToBSTR("0");
                    // The options are copied into unmanaged memory because the native call takes a
                    // raw pointer to the structure.
                    IntPtr input_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(LoginOptions_SDK)));
                    Marshal.StructureToPtr(login_options, input_ptr, true);
                    var loginResult = LoginByGroup(REALM, parentWindow, callback, input_ptr);
                    LogUtil.Logger.Info($"LoginByGroup result is {loginResult}");
                    GC.KeepAlive(callback);
                    GC.KeepAlive(WaitCallback);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Login error. ErrMsg:" + ex.Message);
                }
            });
            // Must be set before Start, because the apartment of a running thread cannot be
            // changed.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Copies a managed LoginOptions into the native layout, turning each string into a BSTR.
        /// It then calls the native login on the calling thread, frees the memory block after the
        /// call returns and hands back the native result.
        /// </summary>
        private int LoginByGroup(IntPtr parentWindow, LOGIN_CALLBACK callback, LoginOptions loginOptions)
        {
            LoginOptions_SDK loginOptions2 = default;
            loginOptions2.Portal = loginOptions.Portal;
            loginOptions2.CustomPhotoFullPath = Marshal.StringToBSTR(loginOptions.CustomPhotoFullPath);
            loginOptions2.LoginTxt = Marshal.StringToBSTR(loginOptions.LoginTxt);
            loginOptions2.RealmImg = Marshal.StringToBSTR(loginOptions.RealmImg);
            loginOptions2.MainColor = Marshal.StringToBSTR(loginOptions.MainColor);
            loginOptions2.Hideqq = Marshal.StringToBSTR(loginOptions.Hideqq);
            loginOptions2.Hidesina = Marshal.StringToBSTR(loginOptions.Hidesina);
            loginOptions2.UserType = Marshal.StringToBSTR(loginOptions.UserType);
            loginOptions2.UAgreementTxt = Marshal.StringToBSTR(loginOptions.UAgreementTxt);
            loginOptions2.UAgreementUrl = Marshal.StringToBSTR(loginOptions.UAgreementUrl);
            loginOptions2.countdown = loginOptions.countdown;
            loginOptions2.countdown_default_action = loginOptions.countdown_default_action;
            loginOptions2.lang = loginOptions.lang;
            loginOptions2.version = loginOptions.version;
            loginOptions2.preserve1 = loginOptions.preserve1;
            loginOptions2.preserve2 = loginOptions.preserve2;
            loginOptions2.preserve3 = loginOptions.preserve3;
            IntPtr inputPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(LoginOptions_SDK)));
            Marshal.StructureToPtr(loginOptions2, inputPtr, fDeleteOld: true);
            int num = LoginByGroup(REALM, parentWindow, callback, inputPtr);
            Marshal.FreeHGlobal(inputPtr);
            return num;
        }

        // DravaVel logout 
        private int LogOutByGroup(LOGOUT_CALLBACK listener)
        {
            return LogoutByGroup(REALM, listener);
        }

        #endregion

        #region LSF获取数据

        // Get DravaVel access-token
        private string GetSTByGroup()
        {
            LogUtil.Logger.Info("Begin");
            // The log records only whether the token is empty, never its value.
            var st = Marshal.PtrToStringAnsi(getSTByGroup(REALM, false, GroupName));
            LogUtil.Logger.Info("End and ST is " + (string.IsNullOrEmpty(st) ? "empty" : "set"));
            return st;
        }
        //Get DravaVel UserName
        private string GetUserNameByGroup()
        {
            return Marshal.PtrToStringAnsi(GetLsfUserNameByGroup(REALM));
        }

        //Get DravaVel UserID
        private string GetUserIdByGroup()
        {
            return Marshal.PtrToStringAnsi(GetLsfUserIdByGroup(REALM));
        }

        /// <summary>
        /// Any nonzero native status counts as online. For example, 1 or -1 give ONLINE, and only 0
        /// gives OFFLINE.
        /// </summary>
        private DravaVelLoginStatus GetDravaVelLoginStatus()
        {
            var loginstatus = GetLoginStatusByGroup(REALM);

            if (loginstatus != 0)
            {
                return DravaVelLoginStatus.ONLINE;
            }
            else
            {
                return DravaVelLoginStatus.OFFLINE;
            }
        }
        #endregion

        #region 更新本地缓存及内存缓存信息

        /// <summary>
        /// Empties the shared record in place, so anything holding the same RaldeTro sees the
        /// cleared fields. AppID and DeviceID are left as they are, and Token becomes string.Empty
        /// rather than null. DravaVel must be set first, which Initialize does.
        /// </summary>
        public void ClearDravaVelInfo()
        {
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
        /// Relies on Initialize having assigned LoginCallback. The returned task completes once the
        /// login thread has started, before the user finishes signing in.
        /// </summary>
        public async Task LoginDravaVel(IntPtr owner = default(IntPtr))
        {
            LoginByGroup(owner, LoginCallback);
        }

        public async Task LogOutDravaVel()
        {
            LogOutByGroup(null);
        }

        /// <summary>
        /// Closes the library's session for the realm; any exception is ignored.
        /// </summary>
        public async Task CloseLoginWindow(IntPtr owner = default)
        {
            try
            {
                Close(REALM);
            }
            catch (Exception e)
            {

            }
        }
        public void DisposeInstance()
        {

        }

        /// <summary>
        /// Runs on the caller's thread and stores the new token even when it is empty, raising 1 or
        /// 0 to match.
        /// </summary>
        public void RefreshToken()
        {
            LogUtil.Logger.Info("Begin");
            DravaVel.Token = GetSTByGroup();
            if (!string.IsNullOrEmpty(DravaVel.Token))
            {
                RefreshTokenEvent?.Invoke(1);
            }
            else
            {
                RefreshTokenEvent?.Invoke(0);
            }
            LogUtil.Logger.Info( "End and Dravavel token = " + (string.IsNullOrEmpty(DravaVel.Token) ? "empty" : "set"));
        }
        /// <summary>
        /// Runs the whole Initialize again, which replaces DravaVel, then reads the token once more
        /// and returns the new record.
        /// </summary>
        public async Task<RaldeTro> RefreshDravaVelSyncAsync()
        {
            await Initialize();           
            DravaVel.Token = GetSTByGroup();
            return DravaVel;
        }

        /// <summary>
        /// Reconciles the cached account with the library's status. Online with no cached token
        /// loads the account and raises LogInSuccessEvent(token, 1). Offline with a cached token
        /// swaps in an empty RaldeTro and raises LogOutEvent(1). The other two combinations only
        /// update LoginStatus.
        /// </summary>
        public async Task RefreshDravaVelStatus()
        {
            await Task.Run(() =>
            {
                LogUtil.Logger.Info("begin");

                try
                {
                    LoginStatus = GetDravaVelLoginStatus();
                    if (LoginStatus == DravaVelLoginStatus.ONLINE && string.IsNullOrEmpty(DravaVel.Token))
                    {
                        LogUtil.Logger.Info("Login status is online and token is not null");
                        DravaVel.Token = GetSTByGroup();
                        DravaVel.HeadImageUrl = GetHeadPortrait();
                        // Unlike Initialize, this path keeps an empty nickname and does not fall
                        // back to the user name.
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
                            // The new record's AppID is empty, because S_EvritraAppID is not
                            // copied here.
                            DravaVel = new RaldeTro();
                            LogOutEvent?.Invoke(1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Failed for {ex.Message}");
                }
                LogUtil.Logger.Info("End");
            });
        }

        /// <summary>
        /// Returns Invalid_Token only when an account is known but its token is empty. For example,
        /// UserID "42" with Token "" gives Invalid_Token. A null DravaVel, or a record with no
        /// UserID, counts as Valid.
        /// </summary>
        public Lid_Error CheckLidDataStatus()
        {
            LogUtil.Logger.Info("Begin");
            var status = Lid_Error.Valid;

            if (DravaVel != null && string.IsNullOrEmpty(DravaVel.Token) && !string.IsNullOrEmpty(DravaVel.UserID))
            {
                status= Lid_Error.Invalid_Token;
            }

            LogUtil.Logger.Info($"End and status = {status}");
            return status;
        }

        /// <summary>
        /// The full interactive login sequence, with each step awaited in turn before the login
        /// window is opened.
        /// </summary>
        public async Task Login(IntPtr owner = default)
        {
            var LenvoIDInstance = Instance;

            // Removing the handler before adding it keeps a single subscription even when Login is
            // called repeatedly.
            LenvoIDInstance.InitializedEvent -= OnInitializedEvent;
            LenvoIDInstance.InitializedEvent += OnInitializedEvent;
            await LenvoIDInstance.Initialize();
            await LenvoIDInstance.LogOutDravaVel();//先注销账户，确保登录按钮可点击
            await LenvoIDInstance.RefreshDravaVelStatus();
            await LenvoIDInstance.LoginDravaVel(owner);
        }

        private void OnInitializedEvent()
        {
            var es = new EventWaitHandle(false, EventResetMode.ManualReset);
            es.Set();

        }
    }

    #endregion
}
