using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.ProcessUtil;
using ValdeRel.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValdeRel.ContractHandlers
{
    public static class DravaVelHandler
    {
        public static Thread ProcessListenerThread = null;
        public static Response ErrorResponse = new Response()
        {
            ErrorCode = 404,

            ErrorDesc = "Sorry",
            Type = ResponseType.Shortlived
        };
        private static readonly string LoginResultName = "LIDLoginResult";

        private static readonly string RefreshResultName = "LIDRefreshResult";

        public static bool IsLogining
        {
            get;
            set;
        }

        public static object Locker
        {
            get;
            set;
        }

        /// <summary>
        /// 当前正在登录账号的实例
        /// </summary>
        public static BrivaLia CurrentLoginLid
        {
            get;
            set;
        }

        /// <summary>
        /// Launches the helper tool with the given argument. When the ElbeVo process is
        /// running, its token is reused so the helper runs as that same user. Returns the process
        /// only if PelleRex is seen running after launch; otherwise it returns null.
        /// </summary>
        private static Process StartUtilProcess(string arg)
        {
            var exePath = CommonHelper.UtilPath;
            IntPtr? tokenHandle = null;
            if (File.Exists(exePath))
            {
                Process process = Process.GetProcessesByName("ElbeVo").FirstOrDefault();
                if (process != null)
                {
                    tokenHandle = (ProcessLauncherEx.GetAssignProcessToken(process));
                }           
            }
            else
            {
                LogUtil.Logger.Error(exePath + " is not exists");
            }
            using (ProcessLauncherEx processLauncher = new ProcessLauncherEx())
            {
                Process linkdustryProcess = null;
                if (tokenHandle.HasValue)
                {
                    linkdustryProcess = processLauncher.LauncProcessOnUserToken(exePath, arg, tokenHandle.Value, null, true, false);
                }
                else
                {
                    linkdustryProcess = processLauncher.LaunchUserProcess(exePath, arg, null, true, false);
                }
                // The launch result alone is not trusted. The caller gets a process only when the
                // helper is actually found running.
                if (PCHelper.IsRunningClient("PelleRex"))
                {
                    return linkdustryProcess;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts the helper in login mode and blocks until its result file holds content or the
        /// wait times out. Success requires a JSON result with a non-empty Token.
        /// </summary>
        public static Response Login(string payload, Action<Response> progressCallback = null)
        {
            // The result file is emptied first so that a result left over from an earlier run is
            // not read as this login's answer. If it cannot be cleared, the login is not started.
            if (!CommonHelper.WriteTemp("", LoginResultName))
            {
                return new Response() { ErrorCode = 99, ErrorDesc = "write lidResult Error", Payload = "", Type = ResponseType.Shortlived };
            }
            var exePath = CommonHelper.UtilPath;
            Process linkdustryProcess = StartUtilProcess("login");
            if (linkdustryProcess != null)
            {             
                // Blocks the calling thread on the async wait. This can take up to ten minutes.
                var lidResult = WaitLidResult(LoginResultName).Result;
                if (string.IsNullOrEmpty(lidResult))
                {
                    LogUtil.Logger.Error("login wait result is null ");
                    return new Response() { ErrorCode = 1, ErrorDesc = "login wait result is null", Payload = lidResult, Type = ResponseType.Shortlived };
                }
                else
                {
                    try
                    {
                        // The cheap substring check keeps plain-text results, such as the timeout
                        // message, away from the JSON parser. Those results fall through to the
                        // error response below.
                        if (lidResult.Contains("Token"))
                        {
                            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<RaldeTro>(lidResult);
                            if (!string.IsNullOrEmpty(result.Token))
                            {
                                return new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = lidResult, Type = ResponseType.Shortlived };
                            }
                        }
                        else
                        {
                            LogUtil.Logger.Info("lidResult not contains Token,lidResult is " + lidResult);
                        }
                        return new Response() { ErrorCode = 1, ErrorDesc = "login result is " + lidResult, Payload = null, Type = ResponseType.Shortlived };
                    }
                    catch (Exception ex)
                    {
                        return new Response() { ErrorCode = 1, ErrorDesc = "login result has error,message is " + ex.Message, Payload = null, Type = ResponseType.Shortlived };
                    }

                }
            }
            else
            {
                LogUtil.Logger.Error("open lid exe error ");
            }
            return ErrorResponse;
        }


        /// <summary>
        /// Polls the result file every 500 ms. The counter grows by 5 per pass toward 6000, which
        /// gives 1200 passes × 500 ms = 600 s. The return value is never empty: it is either the
        /// file content or a timeout message.
        /// </summary>
        private static async Task<string> WaitLidResult(string resultName)
        {
            string lidResultPath = CommonHelper.GetTempPath(resultName);
            LogUtil.Logger.Info("WaitLidResult resultName is " +  resultName);
            int num = 0;
            while (num < 6000)
            {
                if (File.Exists(lidResultPath))
                {
                    try
                    {
                        // A read can fail while the helper is still writing the file. The
                        // exception is logged and the next pass tries again.
                        string lidResult = CommonHelper.ReadFileContent(lidResultPath);
                        if (!string.IsNullOrEmpty(lidResult))
                        {
                            // The file is cleared right after reading so the next wait starts from
                            // an empty file. The main window may have been disabled during
                            // sign-in, so it is enabled again here.
                            CommonHelper.WriteTemp("", resultName);
                            var mainWindowHandle = WindowsApiHelper.FindWindow(null, "联想百应");
                            if (mainWindowHandle != IntPtr.Zero)
                            {
                                if (!WindowsApiHelper.IsWindowEnabled(mainWindowHandle))
                                {
                                    WindowsApiHelper.EnableWindow(mainWindowHandle, true);
                                }
                            }
                            return lidResult;                           
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("read " + lidResultPath + " error," + ex.Message);
                    }
                }
                num += 5;
                Task.Delay(500).Wait();
            }
            return "Read lid result timeout ";
        }
        /// <summary>
        /// Same flow as Login, but with the refresh argument and its own result file. Any non-empty
        /// content is passed back as the payload without checking it.
        /// </summary>
        public static Response RefreshToken(string payload, Action<Response> progressCallback = null)
        {           
            if (!CommonHelper.WriteTemp("", RefreshResultName))
            {
                return new Response() { ErrorCode = 99, ErrorDesc = "write lidResult Error", Payload = "", Type = ResponseType.Shortlived };
            }
            var exePath = CommonHelper.UtilPath;
            Process linkdustryProcess = StartUtilProcess("refreshToken");         

            Process process = Process.GetProcessesByName("ElbeVo").FirstOrDefault();
            if (linkdustryProcess != null)
            {
                var lidResult = WaitLidResult(RefreshResultName).Result;
                if (string.IsNullOrEmpty(lidResult))
                {
                    LogUtil.Logger.Error("refresh wait result is null ");
                    return new Response() { ErrorCode = 1, ErrorDesc = "refresh wait result is null", Payload = lidResult, Type = ResponseType.Shortlived };
                }
                else
                {

                    return new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = lidResult, Type = ResponseType.Shortlived };
                }
             

            }
            else
            {
                LogUtil.Logger.Error("open lid exe error ");
            }
            return ErrorResponse;
        }

        /// <summary>
        /// Records the instance as the current login and resets WaitCallback to 0. It then starts
        /// the login against the main window. After that it spins until the callback sets
        /// WaitCallback to 1.
        /// </summary>
        private static async Task<Response> ToLogin(BrivaLia lid)
        {
            try
            {
                CurrentLoginLid = lid;
                lid.WaitCallback = 0;
                var mainWindowHandle = WindowsApiHelper.FindWindow(null, "联想百应");
                LogUtil.Logger.Info(string.Format("Handler is {0}", mainWindowHandle));
                await lid.Login(mainWindowHandle);
                LogUtil.Logger.Info("Wait dravavel to callback.");
                int? lidWaitCallback = null;
                // A busy loop with no sleep. It exits only when the callback sets WaitCallback to
                // 1. The value is logged only when it changes, which keeps the log from flooding.
                while (lid.WaitCallback != 1)
                {
                    GC.KeepAlive(lid);
                    if (lid.WaitCallback != lidWaitCallback)
                    {
                        lidWaitCallback = lid.WaitCallback;
                        LogUtil.Logger.Info(string.Format("lid.WaitCallback is {0}.Waiting the callback...", lid.WaitCallback));
                    }
                }

                LogUtil.Logger.Info("Dravavel has callbacked.");

                // An ErrorCode of "1" from the callback means success. Any other value is returned
                // as the error description.
                if (lid.ErrorCode == "1") //登录成功
                {
                    string json = lid.DravaVel.ToJson();
                    LogUtil.Logger.Info("Dravavel json is already. ");
                    return new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = json, Type = ResponseType.Shortlived };
                }
                else
                {
                    return new Response() { ErrorCode = 1, ErrorDesc = lid.ErrorCode ?? "", Payload = "{}", Type = ResponseType.Shortlived };
                }

            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = 1, ErrorDesc = ex.Message ?? "", Payload = "{}", Type = ResponseType.Shortlived };
            }
        }

        /// <summary>
        /// Checks every 100 ms, for 600 passes (about 60 s), whether the main window still exists.
        /// If the window is gone, it closes and disposes the current login under Locker.
        /// </summary>
        private static void Thead_ProcessListener()
        {
            int num = 0;

            while (true)
            {
                try
                {
                    if (WindowsApiHelper.FindWindow(null, "联想百应") == IntPtr.Zero)
                    {
                        lock (DravaVelHandler.Locker)
                        {
                            LogUtil.Logger.Info("联想百应 window is closed,canceling login....");
                            CurrentLoginLid.CloseLoginWindow(IntPtr.Zero);
                            CurrentLoginLid.DisposeInstance();
                        }
                    }
                    Thread.Sleep(100); //100毫秒 Polling
                    num++;
                    // The loop has no other exit. Exceptions are logged and the polling continues.
                    if (num >= 600)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn(string.Format("Thead_ProcessListener has exception:{0}", ex));
                }
            }
        }

        /// <summary>
        /// Cancels a sign-in by killing the helper process. It then re-enables the main window,
        /// which may have been left disabled. The payload is echoed back on success.
        /// </summary>
        public static Response CloseLogin(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("CloseLogin payload is " + payload);
            try
            {
                PCHelper.KillProcess("PelleRex");
                var baiYingHandle = WindowsApiHelper.FindWindow(null, "联想百应");
                if (baiYingHandle != IntPtr.Zero)
                {
                    LogUtil.Logger.Info("baiYingHandle handl is  " + baiYingHandle.ToString());
                    var isEnable = WindowsApiHelper.IsWindowEnabled(baiYingHandle);
                    LogUtil.Logger.Info(string.Format("baiYingHandle isEnable ={0}", isEnable));
                    if (!isEnable)
                    {
                        WindowsApiHelper.EnableWindow(baiYingHandle, true);
                    }
                }
                return new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = payload, Type = ResponseType.Shortlived };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception message is " + ex.Message);
                return ErrorResponse;
            }
          
        }
    }
}
