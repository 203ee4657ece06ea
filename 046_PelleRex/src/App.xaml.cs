using Evritra.VantageService.Utilities;
using PelleRex.LID;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Evritra.VantageService.Utilities.SerializeUtil;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace PelleRex
{
    public partial class App : Application
    {
        /// <summary>
        /// Result file names in the shared temp folder. The host reads the results from these
        /// files, so each name and the host's copy must match.
        /// </summary>
        private readonly string LoginResultName = "LIDLoginResult";
        private readonly string RefreshResultName = "LIDRefreshResult";
        private readonly string SelectFileResultName = "SelectFileResult";

        /// <summary>
        /// 超时任务
        /// </summary>
        public void TimerTask()
        {
            // A pool thread sleeps 600000 ms, which is ten minutes, without blocking the UI
            // thread. When it wakes, it kills the process whatever is still running.
            ThreadPool.QueueUserWorkItem(a =>
            {
                //600秒
                Thread.Sleep(600000);
                LogUtil.Logger.Warn("PelleRex timeout");
                ExitApp();
            });
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            var arg = string.Join(" ", e.Args);
            LogUtil.Logger.Setup("PelleRex");
            LogUtil.Logger.Info("PelleRex arg is " + arg);
            // The timeout starts before any action, so every path, including a login whose
            // callback never comes, ends within ten minutes.
            TimerTask();
            if (e.Args.Length > 0)
            {
                // The first argument selects the action. An unknown or missing argument falls back
                // to login.
                switch (e.Args[0])
                {
                    case "startLidLogin":
                        LoginLid(e.Args);
                        break;
                    case "refreshToken":
                        RefreshToken(e.Args);
                        break;
                    case "selectFileDialog":
                        SelectFileDialog(e.Args);
                        break;
                    default:
                        LoginLid(e.Args);
                        break;
                }
            }
            else
            {
                LoginLid(e.Args);
            }
            base.OnStartup(e);
        }

        private void SelectFileDialog(string[] args)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "选择文件";
            var dataResult = new DataResult<string>();
            // On cancel, Success stays false and Data stays null. The result file is still
            // written, so the host always gets an answer.
            if (openFileDialog.ShowDialog() == true)
            {
                dataResult.Data = openFileDialog.FileName;
                dataResult.Success = true;
            }
            CommonHelper.WriteTemp(JsonConvert.SerializeObject(dataResult), SelectFileResultName);
            ExitApp();
        }

        private async void LoginLid(string[] args)
        {
            LogUtil.Logger.Info($"begin login");
            BrivaLia lid = BrivaLia.Instance;
            var hwnd = WindowsApiHelper.FindWindow(null, "联想百应");
            await lid.Login(hwnd);
            int? num = null;
            // Polls every 100 ms until the login callback task sets WaitCallback to 1. A value is
            // logged only when it changes.
            while (lid.WaitCallback!=1)
            {
                if (lid.WaitCallback==1) break;
                GC.KeepAlive(lid);  
                if (lid.WaitCallback != num)
                {
                    num = lid.WaitCallback;
                    LogUtil.Logger.Info($"lid.WaitCallback is {lid.WaitCallback}.Waiting the callback...");
                }
                Task.Delay(100).Wait();
            }
            var dravaVel = SerializeUtil.ToJson(lid.DravaVel);
            // "1" means success and the account JSON is written. Any other value writes the raw
            // code or SDK error text instead of JSON.
            if (lid.ErrorCode == "1")
            {
                CommonHelper.WriteTemp(dravaVel, LoginResultName);
            }
            else
            {
                LogUtil.Logger.Error($"lid.ErrorCode is {lid.ErrorCode}");
                CommonHelper.WriteTemp(lid.ErrorCode, LoginResultName);
            }
            ExitApp();
        }

        private async void RefreshToken(string[] args)
        {
            BrivaLia lid = BrivaLia.Instance;
            await lid.Refresh();
            CommonHelper.WriteTemp(SerializeUtil.ToJson(lid.DravaVel), RefreshResultName);
            ExitApp();
        }

        /// <summary>
        /// exitcode is only logged. Kill ends the process at once, after re-enabling the host
        /// window. Errors there are ignored so Kill always runs.
        /// </summary>
        private void ExitApp(int exitcode=0)
        {
            LogUtil.Logger.Info($"app exiting {exitcode}");
            try
            {
                var hwnd = WindowsApiHelper.FindWindow(null, "联想百应");
                if (hwnd!=IntPtr.Zero)
                {
                    WindowsApiHelper.EnableWindow(hwnd,true);
                }
            }
            catch { }
            Process.GetCurrentProcess().Kill();
        }
    }
}
