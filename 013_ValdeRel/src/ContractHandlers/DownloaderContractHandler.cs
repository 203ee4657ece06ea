/*
 * Serves host requests to open, download, install and launch helper apps that are listed in
 * SmartApps.json next to the assembly, and reports every stage through the AppStatusNotifyEvent
 * event carrying StatusResponse JSON. DownTheApp looks up the download URL and starts an async
 * WebClient download into the user profile. The progress handler only stores the percentage, and a
 * 2-second timer reports it. The completion handler fires DownloadDone and runs InstallTheApp,
 * which runs the installer elevated, waits for it, finds the installed exe again and calls
 * LaunchTheApp. OpenTheApp finds an existing exe and launches it in the user session, and
 * CancelDownload stops a running download. All state sits in static fields, so only one operation
 * is tracked at a time, and the lookup helpers must run before install or launch because they fill
 * appNameCN, installCommand and openCommand as side effects.
 */
using ValdeRel.Models;
using ValdeRel.PayloadTypes.DownloaderContract;
using ValdeRel.PayloadTypes.SettingContract;
using ValdeRel.Utils;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.ProcessUtil;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;

namespace ValdeRel.ContractHandlers
{
    public class DownloaderContractHandler
    {
        /// <summary>
        /// Shared response that the public handlers return when an exception reaches their outer
        /// catch; it keeps ErrorCode 404 with Type OK.
        /// </summary>
        public static Response ErrorResponse = new Response { ErrorCode = 404, ErrorDesc = "Sorry", Type = ResponseType.OK };

        /// <summary>
        /// Folder of the executing assembly; GetAppExePath and GetDownLoadUrl both read
        /// SmartApps.json from here.
        /// </summary>
        private static string assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// WebClient of the current download, replaced by every DownTheApp call and read by
        /// CancelDownload and the timer tick.
        /// </summary>
        private static WebClient client = null;
        //全局字段
        private static string appName = string.Empty;
        /// <summary>
        /// Display name taken from the root config entry's "name"; GetAppExePath and GetDownLoadUrl
        /// set it, and every status event sends it as DownloadApp.
        /// </summary>
        private static string appNameCN = string.Empty;
        /// <summary>
        /// Exe path that LaunchTheApp starts; OpenTheApp clears and resolves it, and InstallTheApp
        /// sets it again after a successful install.
        /// </summary>
        private static string appPath = string.Empty;
        /// <summary>
        /// Where DownTheApp saves the installer and where InstallTheApp runs it from.
        /// </summary>
        private static string downloadFilePath = string.Empty;
        /// <summary>
        /// Installer arguments, "/s" until GetDownLoadUrl overwrites it with the entry's
        /// installCommand, which becomes null if the entry has none.
        /// </summary>
        private static string installCommand = "/s";
        /// <summary>
        /// Launch-argument template from the config's "openCommand"; GetAppExePath writes it only
        /// when the entry has a non-empty one, otherwise it keeps its previous value, and
        /// OpenStoreApp resets it to empty.
        /// </summary>
        private static string openCommand = string.Empty;
        /// <summary>
        /// Caller-supplied Parameter that LaunchTheApp merges into openCommand.
        /// </summary>
        private static string openParameter = string.Empty;
        /// <summary>
        /// Last download percentage, written by the progress handler, read by the timer tick and
        /// reset to 0 when each download starts.
        /// </summary>
        private static int tmpPercentage = 0;
        /// <summary>
        /// Set by CancelDownload so late progress callbacks stop changing tmpPercentage; DownTheApp
        /// clears it.
        /// </summary>
        private static bool ifCancelled = false;
        /// <summary>
        /// Progress-report timer, created on the first download and reused for later ones.
        /// </summary>
        private static System.Timers.Timer timerForDowload = null;
        /// <summary>
        /// Shared event object for the cancel, no-network and FireStatusChanged paths; its
        /// EventArgs is overwritten before each fire.
        /// </summary>
        private static Event statusEvent = new Event
        {
            Name = "AppStatusNotifyEvent"
        };

        /// <summary>
        /// Result payload of GetAppExePath: KeyPath is the registry path from queryCommand, and
        /// ExeName ends up as a full file path once the registry lookup succeeds.
        /// </summary>
        public class SmartAppData
        {
            public string AppNameCN { get; set; }
            public string KeyPath { get; set; }
            public string ExeName { get; set; }
        }

        /// <summary>
        /// Win32 ShellExecute, used by LaunchTheApp for launches after install; it returns a value
        /// above 32 on success, which is why the launch check compares the result with 32.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "ShellExecute")]
        private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);


        /// <summary>
        /// Answers whether the requested app is installed, and if so launches it on a background
        /// task; appexists true only means the exe file exists, not that the launch worked.
        /// </summary>
        public static Response OpenTheApp(string payload, Action<Response> progressCallback = null)
        {
            // Cleared first so that a path left by an earlier request cannot pass the existence
            // check below.
            appPath = null;

            var resPonse = new Response { };
            try
            {
                // A payload that does not parse, or has no AppName, is answered as "not installed"
                // rather than as an error.
                var appRequest = payload.FromJson<AppRequest>();
                if (appRequest == null || string.IsNullOrEmpty(appRequest.AppName))
                {
                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = "{\"appexists\":false}",
                        Type = ResponseType.OK
                    };
                }
                // Kept in static fields because LaunchTheApp and InstallTheApp read them later on
                // other threads.
                appName = appRequest.AppName;
                openParameter = appRequest.Parameter;
                try
                {
                    // Also sets appNameCN and maybe openCommand; it throws if the config is
                    // missing or has no entry with this id, and the inner catch then leaves
                    // appPath null so the check below answers appexists false.
                    var appRes = GetAppExePath(appRequest.AppName);
                    // ExeName is taken only when Success is true, that is, when the registry key
                    // was found and the file exists.
                    if (appRes.Success && !string.IsNullOrEmpty(appRes.Data.ExeName))
                    {
                        appPath = appRes.Data.ExeName;
                    }

                    //判断app是否存在   2026年 发布新版本之后 程序名称会重命名。此处做兼容性处理。
                    // PCManage \智能应用\联想应用商店.exe 重命名为 EvritraAppStore.exe
                    // 检查软件商店旧程序名称是否存在
                    if (appRequest.AppName == "softwareShop" && !File.Exists(appPath))
                    {
                        // For "softwareShop" with no file at the resolved path, the "PCManage"
                        // entry is looked up instead, and its exe path plus the new file name go
                        // through CommonHelper.ReCompareAppFileName.
                        var appRes1 = GetAppExePath("PCManage");

                        if (appRes1.Success)
                        {
                            // This fallback uses a fixed display name in place of the one the
                            // lookup set.
                            appNameCN = "联想应用商店";
                            appPath = CommonHelper.ReCompareAppFileName(appRes1.Data.ExeName, "EvritraAppStore.exe");
                        }
                    }

                    // Failure is only logged here, with Message holding the last lookup step
                    // reached; the decision is made by the file check below.
                    if (!appRes.Success)
                    {
                        LogUtil.Logger.Warn($"OpenTheApp warning，message:{appRes.Message} ");
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"OpenTheApp error，message:{ex.Message} ");
                }

                // Final gate: with no path, or no file at it, nothing is launched and the reply is
                // appexists false.
                if (string.IsNullOrEmpty(appPath) || !File.Exists(appPath))
                {
                    LogUtil.Logger.Warn(string.Concat("appPath is null or ", appPath, " is not exists"));

                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = "{\"appexists\":false}",
                        Type = ResponseType.OK
                    };
                }

                // 启动应用
                Task.Run(() => LaunchTheApp(true));
                //?有可能回复成功，应用没有启动起来
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = "{\"appexists\":true}",
                    Type = ResponseType.OK
                };
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failing payload parse, gives ErrorResponse.
                LogUtil.Logger.Error("Exception message is " + ex.Message);
                return ErrorResponse;
            }
        }
        /// <summary>
        /// Starts a download-and-install run and returns at once with "{}"; progress, completion,
        /// install and launch all follow through the WebClient and timer handlers. The reject
        /// payloads here carry appexists as the string "false".
        /// </summary>
        public static Response DownTheApp(string payload, Action<Response> progressCallback = null)
        {
            try
            {
                var appRequest = payload.FromJson<AppRequest>();
                if (appRequest == null || string.IsNullOrEmpty(appRequest.AppName))
                {
                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = "{\"appexists\":\"false\"}",
                        Type = ResponseType.OK
                    };
                }
                appName = appRequest.AppName;
                openParameter = appRequest.Parameter;
                // Resolved before the network check because it also sets appNameCN and
                // installCommand, so even the cancel event below carries the display name.
                var uri = GetDownLoadUrl(appName);
                //判断网络是否连通
                if (!IsNetworkAvailable())
                {
                    // With no usable adapter, a DownloadCancel event is sent and no download
                    // starts.
                    LogUtil.Logger.Info("Net unreached, return");
                    var eventArgsJsonStr = new StatusResponse
                    {
                        DownloadApp = appNameCN,
                        Stage = StageType.Download,
                        Status = StatusType.DownloadCancel,
                    }.ToJson();
                    statusEvent.EventArgs = eventArgsJsonStr;
                    var errCode = EventHelper.FireCustomEvent(statusEvent);
                    if (errCode != (int)ErrorCode.Success)
                    {
                        LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {errCode}");
                    }
                    else
                    {
                        LogUtil.Logger.Info("Has fired AppStatusNotifyEvent to notify cancel-operation.");
                    }
                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = "{\"appexists\":\"false\"}",
                        Type = ResponseType.OK
                    };
                }

                // An empty URL means the entry, or the config read, failed inside GetDownLoadUrl,
                // which only logs; the throw lands in the catch below, which fires DownloadErr.
                if (string.IsNullOrEmpty(uri))
                {
                    LogUtil.Logger.Error("Download url is null or empty.");
                    throw new Exception(message: "Invalid download url.");
                }
                // The file keeps the URL's last path segment inside the user profile folder; for
                // example, a URL ending in "/setup.exe" is saved as "<profile>\setup.exe".
                downloadFilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\" + Path.GetFileName(uri);
                LogUtil.Logger.Info("Download path : " + downloadFilePath);
                //下载文件
                tmpPercentage = 0;
                // Cleared so that progress from this new download is recorded again after an
                // earlier cancel.
                ifCancelled = false;
                // A new client per download, so the handlers below are attached only to this one.
                client = new WebClient();
                client.DownloadProgressChanged += Client_DownloadProgressChanged;//进度
                // The completion handler is what triggers InstallTheApp.
                client.DownloadFileCompleted += Client_DownloadFileCompleted;//完成
                //旧工具包中下载完成事件时会出现无法读取的情况，较为不稳定。现使用计时器每隔两秒进行进度的上报。
                if (timerForDowload == null)
                {
                    // The timer and its Elapsed handler are set up only once, so repeated
                    // downloads never attach the handler twice.
                    timerForDowload = new System.Timers.Timer();
                    // Progress is reported every 2000 ms, whatever rate WebClient raises progress
                    // at.
                    timerForDowload.Interval = 2000;
                    timerForDowload.Enabled = true;
                    timerForDowload.Elapsed += TimerForDowload_Elapsed;
                }
                // Needed on every call because completion and CancelDownload stop the reused
                // timer.
                timerForDowload.Start();

                // Called before starting work that goes on after this handler returns; the
                // completion, install and launch paths call it again.
                AddinEnvironment.RequestKeepAlive();
                // Returns at once; the download runs in the background and ends in
                // Client_DownloadFileCompleted.
                client.DownloadFileAsync(new Uri(uri), downloadFilePath);
                GC.KeepAlive(client);
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = "{}",
                    Type = ResponseType.OK
                };
            }
            catch (Exception ex)
            {
                // Any failure before the download starts is reported as DownloadErr with the
                // exception message.
                FireStatusChanged(new StatusResponse
                {
                    DownloadApp = appNameCN,
                    Stage = StageType.Download,
                    Status = StatusType.DownloadErr,
                    Value = ex.Message
                }.ToJson());
                return ErrorResponse;
            }
        }
        //发送事件到UI 
        private static void TimerForDowload_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Sends the stored percentage as DownloadPro on every tick, even when it has not
            // changed; completion also calls this directly once, so the final value goes out
            // before DownloadDone.
            var resFire = EventHelper.FireCustomEvent(new Event
            {
                Name = "AppStatusNotifyEvent",
                EventArgs = new StatusResponse
                {
                    DownloadApp = appNameCN,
                    Stage = StageType.Download,
                    Status = StatusType.DownloadPro,
                    Value = tmpPercentage.ToString()
                }.ToJson()
            });
            if (resFire != (int)ErrorCode.Success)
            {
                LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {resFire}");
            }
            if (client != null)
            {
                GC.KeepAlive(client);
            }
            LogUtil.Logger.Info($"Download percentage is {tmpPercentage}");
        }
        /// <summary>
        /// Cancels the current download, stops progress reporting and fires DownloadCancel; the
        /// event is sent even if no download is running.
        /// </summary>
        public static Response CancelDownload(string payload, Action<Response> progressCallback = null)
        {
            try
            {
                if (client != null)
                {
                    // Makes WebClient raise DownloadFileCompleted with Cancelled set, and that
                    // handler then returns without installing.
                    client.CancelAsync();
                    LogUtil.Logger.Info("Cancel download.");
                }
                // Blocks any progress callbacks that are still in flight from changing the
                // reported percentage.
                ifCancelled = true;
                timerForDowload?.Stop();
                if (timerForDowload != null)
                {
                    // Stop and Enabled = false both leave the timer halted; DownTheApp calls Start
                    // to run it again.
                    timerForDowload.Enabled = false;
                }

                var eventArgsJsonStr = new StatusResponse
                {
                    DownloadApp = appNameCN,
                    Stage = StageType.Download,
                    Status = StatusType.DownloadCancel,
                }.ToJson();
                statusEvent.EventArgs = eventArgsJsonStr;
                var errCode = EventHelper.FireCustomEvent(statusEvent);
                if (errCode != (int)ErrorCode.Success)
                {
                    LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {errCode}");
                }
                else
                {
                    LogUtil.Logger.Info("Has fired AppStatusNotifyEvent to notify cancel-operation.");
                }

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = "{}",
                    Type = ResponseType.OK
                };
            }
            catch (Exception)
            {
                // Errors here are not logged and simply give ErrorResponse.
                return ErrorResponse;
            }
        }
        /// <summary>
        /// Launches a given exe in the user session, with no config lookup and no arguments.
        /// </summary>
        public static Response OpenStoreApp(string payload, Action<Response> progressCallback = null)
        {
            var resPonse = new Response { };
            try
            {
                // An empty payload is rejected with ErrorCode 1.
                if (string.IsNullOrEmpty(payload))
                {
                    return new Response
                    {
                        ErrorCode = 1,
                        ErrorDesc = "Path is null",
                        Payload = "{}",
                        Type = ResponseType.OK
                    };
                }
                // Quotes are stripped and only the text before the first comma is used; for
                // example, "\"C:\\a\\b.exe\",x" gives C:\a\b.exe.
                var pathInfo = payload.Replace("\"", "").Split(',');
                var path = pathInfo[0];

                // Clearing the shared openCommand also affects later LaunchTheApp calls whose
                // lookup sets no openCommand.
                openCommand = string.Empty;

                // The launcher is disposed right after the launch by the using block.
                using (ProcessLauncher pl = new ProcessLauncher())
                {
                    var process = pl.LaunchUserProcess(path, openCommand);

                    LogUtil.Logger.Info(process.Handle.ToString());
                    // A zero handle is only logged, and the reply still reports success.
                    if (process.Handle == IntPtr.Zero)
                    {
                        LogUtil.Logger.Error($"The process is 0.");
                    }
                }
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = "{}",
                    Type = ResponseType.OK
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception message is " + ex.Message);
                return ErrorResponse;
            }
        }


        #region Private methods

        /// <summary>
        /// Finds an app's exe: matches the config entry by id, follows parentId links to the root
        /// entry, reads the install folder from a value under HKLM, then adds the exe name. Success
        /// is true only when the file exists. Message is overwritten at each step, so callers can
        /// log how far it got.
        /// </summary>
        private static DataResult<SmartAppData> GetAppExePath(string appId)
        {
            DataResult<SmartAppData> res = new DataResult<SmartAppData> { Data = new SmartAppData() };
            // The same config file that GetDownLoadUrl reads.
            string filePath = assemblyPath + "\\SmartApps.json";
            string parentId = string.Empty;
            string keyPath = string.Empty;
            string subKey = string.Empty;
            string exeName = string.Empty;

            res.Message = "filePath:" + filePath;
            string jsonData = File.ReadAllText(filePath);
            res.Message = "jsonData:" + jsonData;
            JArray array = JArray.Parse(jsonData);
            // First throws InvalidOperationException when no entry has this id, and the exception
            // reaches the caller.
            var filtered = array.Where(obj => obj["id"]?.ToString() == appId).Cast<JObject>().First();

            //获取OpenCommand
            if (filtered != null && !string.IsNullOrEmpty(filtered["cmd"]?["openCommand"]?.ToString()))
            {
                // Taken from the requested entry before the parent walk, so a child entry can
                // bring its own launch arguments while install data comes from the root.
                openCommand = filtered["cmd"]?["openCommand"]?.ToString();
                res.Message = "openCommand:" + openCommand;
            }

            // Each step replaces filtered with the entry whose id equals parentId; for example, B
            // with parentId "A" resolves to A, and A supplies the name, registry path and exe.
            while (filtered != null && filtered.ContainsKey("parentId"))
            {
                res.Message = "filtered.ContainsKey(\"parentId\"),filtered[\"parentId\"]:" + filtered["parentId"]?.ToString();
                parentId = filtered["parentId"]?.ToString();
                filtered = array.Where(obj => obj["id"]?.ToString() == parentId).Cast<JObject>().First();
            }
            if (filtered != null)
            {
                appNameCN = (filtered["name"]).ToString();
                // queryCommand is the key path under HKLM, dir is the name of the value holding
                // the install folder, and exe is the file name appended to it.
                keyPath = filtered["cmd"]?["queryCommand"]?.ToString();
                subKey = filtered["cmd"]?["dir"]?.ToString();
                exeName = filtered["cmd"]?["exe"]?.ToString();
                res.Message = "appNameCN：" + appNameCN + ",keyPath:" + keyPath + ",subKey:" + subKey + ",exeName:" + exeName;
                res.Data.KeyPath = keyPath;
                res.Data.ExeName = exeName;
            }

            //07-04-00000068剑来应用独立安装表情包和画言等命令先咋注册表获取路径
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(keyPath);
            // If the key cannot be opened, Success stays false and ExeName holds only the config's
            // exe value.
            if (regKey != null)
            {
                // This local named Path hides System.IO.Path inside this block.
                string Path = regKey.GetValue(subKey) as string;
                // Without an exe name, the registry value is taken as the full exe path with
                // quotes removed; otherwise folder and name are joined, so "C:\Apps\Tool" and
                // "tool.exe" give "C:\Apps\Tool\tool.exe".
                if (string.IsNullOrEmpty(exeName))
                {
                    res.Data.ExeName = Path.Replace("\"", "");
                }
                else
                {
                    res.Data.ExeName = Path + "\\" + exeName;
                }
                regKey.Close();
                // Success is set only once the built path exists on disk.
                if (File.Exists(res.Data.ExeName))
                {
                    res.Success = true;
                }
            }

            return res;
        }

        /// <summary>
        /// Returns the installer URL for an app using the same id and parentId walk as
        /// GetAppExePath. The root entry's downloadUrl is either a plain URL or a JSON array of
        /// {version, url} chosen by machine model. On any error it logs and returns an empty
        /// string. It also sets appNameCN and installCommand.
        /// </summary>
        private static string GetDownLoadUrl(string appId)
        {
            string downloadUrl = string.Empty;
            try
            {
                string filePath = assemblyPath + "\\SmartApps.json";
                LogUtil.Logger.Info("app info path : " + filePath);
                string parentId = string.Empty;

                JArray array = JArray.Parse(File.ReadAllText(filePath));
                var filtered = array.Where(obj => obj["id"]?.ToString() == appId).Cast<JObject>().First();
                while (filtered != null && filtered.ContainsKey("parentId"))
                {
                    parentId = (filtered["parentId"]).ToString();
                    filtered = array.Where(obj => obj["id"]?.ToString() == parentId).Cast<JObject>().First();
                }
                if (filtered != null)
                {
                    bool isJson = false;
                    appNameCN = (filtered["name"]).ToString();
                    var url = filtered["cmd"]?["downloadUrl"].ToString();
                    installCommand = filtered["cmd"]?["installCommand"]?.ToString();

                    try
                    {
                        // A plain URL does not parse as JSON and throws JsonException, which marks
                        // it as a single URL; a JSON array string parses and takes the per-model
                        // path.
                        JsonConvert.DeserializeObject(url);
                        isJson = true;
                    }
                    catch (JsonException)
                    {
                        isJson = false;
                    }
                    string defaultUrl = string.Empty;
                    if (isJson)
                    {
                        JArray arrayUrl = JArray.Parse(filtered["cmd"]?["downloadUrl"].ToString());
                        // The model string comes from WMI and is matched against each entry's
                        // version.
                        string model = GetComputerModel();
                        LogUtil.Logger.Info("Computer model :" + model);
                        foreach (JToken obj in arrayUrl)
                        {
                            JObject filterd = (JObject)obj;
                            // The "default" entry is only remembered and the loop goes on; the
                            // first non-default entry whose version appears inside the model wins
                            // and ends the loop.
                            if (((filterd["version"]).ToString()) == "default")
                            {
                                defaultUrl = ((filterd["url"]).ToString());
                            }
                            else
                            {
                                // Plain case-sensitive substring test; for example, model "Book 14
                                // G3" matches version "14 G3" and that URL is used, while model
                                // "Book 16" falls back to the default URL.
                                if ((model).Contains((filterd["version"]).ToString()))
                                {
                                    downloadUrl = ((filterd["url"]).ToString());
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        defaultUrl = url;
                    }

                    //未找到匹配机型 返回default url
                    if (string.IsNullOrEmpty(downloadUrl))
                    {
                        // With no model match, the default URL is used; it stays empty if the
                        // array had no "default" entry.
                        downloadUrl = defaultUrl;
                    }

                }

            }
            catch (Exception ex)
            {
                // Failures, including a missing id or config, are swallowed here and show up as an
                // empty URL for DownTheApp to reject.
                LogUtil.Logger.Error("Exception message is : " + ex.Message);
            }
            return downloadUrl;
        }

        /// <summary>
        /// Runs when the download ends in success, error or cancellation. Cancelled is checked in
        /// both branches, so a cancelled download never fires DownloadErr or DownloadDone;
        /// CancelDownload has already sent DownloadCancel. On success, install runs synchronously
        /// on this callback's thread.
        /// </summary>
        private static void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            AddinEnvironment.RequestKeepAlive();
            LogUtil.Logger.Info("Client_DownloadFileCompleted");
            //发送状态改变事件 事件中包含载荷
            Event eventObj = new Event
            {
                Name = "AppStatusNotifyEvent",
            };

            if (e.Error != null)
            {
                // The timer is stopped on any error, before the cancel check.
                timerForDowload?.Stop();
                if (e.Cancelled)
                {
                    return;
                }

                eventObj.EventArgs = new StatusResponse
                {
                    DownloadApp = appNameCN,
                    Stage = StageType.Download,
                    Status = StatusType.DownloadErr,
                    Value = e.Error.Message
                }.ToJson();
                var errCode = EventHelper.FireCustomEvent(eventObj);
                if (errCode != (int)ErrorCode.Success)
                {
                    LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {errCode}");
                    return;
                }
            }
            else
            {
                if (e.Cancelled)
                {
                    LogUtil.Logger.Info("Has canceled download.");
                    return;
                }
                // Pushes the latest percentage once more before the timer stops, so the UI sees
                // the final value ahead of DownloadDone.
                TimerForDowload_Elapsed(null, null);
                timerForDowload?.Stop();
                timerForDowload.Enabled = false;
                //发送下载完成事件
                eventObj.EventArgs = new StatusResponse
                {
                    DownloadApp = appNameCN,
                    Stage = StageType.Download,
                    Status = StatusType.DownloadDone,
                }.ToJson();
                var errCode = EventHelper.FireCustomEvent(eventObj);
                if (errCode != (int)ErrorCode.Success)
                {
                    LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {errCode}");
                }
                // Blocks this callback until the installer exits and the launch step begins.
                InstallTheApp();
            }

        }

        /// <summary>
        /// Only records the percentage, and the timer reports it; after a cancel, and for unchanged
        /// values, the callback does nothing.
        /// </summary>
        private static void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (ifCancelled || e.ProgressPercentage == tmpPercentage)
            {
                return;
            }
            tmpPercentage = e.ProgressPercentage;
        }

        /// <summary>
        /// Fires Installing, runs the downloaded file elevated with installCommand and waits for it
        /// to exit. Exit code 0 gives Installed, a fresh path lookup and a launch through
        /// ShellExecute; any other exit code or exception gives InstallErr, for example the
        /// Win32Exception raised when the elevation prompt is declined.
        /// </summary>
        private static void InstallTheApp()
        {
            AddinEnvironment.RequestKeepAlive();

            //发送状态改变事件 事件中包含载荷
            var eventObj = new Event
            {
                Name = "AppStatusNotifyEvent",
                EventArgs = new StatusResponse
                {
                    DownloadApp = appNameCN,
                    Stage = StageType.Install,
                    Status = StatusType.Installing
                }.ToJson()
            };
            var errCode = EventHelper.FireCustomEvent(eventObj);
            if (errCode != (int)ErrorCode.Success)
            {
                LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {errCode}");
            }
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = downloadFilePath;
                // 执行安装
                startInfo.Verb = "runas"; // 以管理员权限运行
                startInfo.Arguments = installCommand;
                // The runas verb only works through the shell, so UseShellExecute must be true.
                startInfo.UseShellExecute = true; // 确保使用Shell来执行

                Process process = Process.Start(startInfo);
                //添加等待
                process.WaitForExit();

                //安装完成 - 返回载荷
                if (process.ExitCode == 0)
                {
                    eventObj.EventArgs = new StatusResponse
                    {
                        DownloadApp = appNameCN,
                        Stage = StageType.Install,
                        Status = StatusType.Installed
                    }.ToJson();
                    errCode = EventHelper.FireCustomEvent(eventObj);
                    if (errCode != (int)ErrorCode.Success)
                    {
                        LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {errCode}");
                    }
                    //得到appPath
                    appPath = GetAppExePath(appName).Data.ExeName;
                    // The default isUser false sends the launch through ShellExecute with appPath
                    // as just resolved.
                    LaunchTheApp();
                }
                else
                {
                    //安装出错 - 返回载荷
                    eventObj.EventArgs = new StatusResponse
                    {
                        DownloadApp = appNameCN,
                        Stage = StageType.Install,
                        Status = StatusType.InstallErr
                    }.ToJson();
                    errCode = EventHelper.FireCustomEvent(eventObj);
                    if (errCode != (int)ErrorCode.Success)
                    {
                        LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {errCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Error message is :" + ex.Message);
                //安装出错 - 返回载荷
                eventObj.EventArgs = new StatusResponse
                {
                    DownloadApp = appNameCN,
                    Stage = StageType.Install,
                    Status = StatusType.InstallErr
                }.ToJson();
                errCode = EventHelper.FireCustomEvent(eventObj);
                if (errCode != (int)ErrorCode.Success)
                {
                    LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {errCode}");
                }
            }
        }
        //启动应用
        private static async void LaunchTheApp(bool isUser = false)
        {
            // Runs the launch on a background task: fires Launching, builds the argument string,
            // starts the exe either in the user session (OpenTheApp) or through ShellExecute
            // (after install), then fires Launched or LaunchErr. Because the method is async void,
            // callers cannot wait on it, and failures are reported only through events.
            AddinEnvironment.RequestKeepAlive();
            await Task.Run(() =>
             {

                 //配置启动状态改变的事件对象
                 Event eventObj = new Event
                 {
                     Name = "AppStatusNotifyEvent",
                     EventArgs = new StatusResponse
                     {
                         //通用部分 应用名称
                         DownloadApp = appNameCN,
                         //通用部分 阶段
                         Stage = StageType.Launch,
                         Status = StatusType.Launching,
                     }.ToJson()
                 };
                 //发送启动中事件
                 var resFire = EventHelper.FireCustomEvent(eventObj);
                 if (resFire != (int)ErrorCode.Success)
                 {
                     LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {resFire}");
                 }
                 //启动工具
                 try
                 {
                     IntPtr result;
                     // The arguments stay as openCommand unless a parameter was supplied.
                     string launchCommand = openCommand;
                     //proto工具参数可能为空
                     if (!string.IsNullOrEmpty(openParameter))
                     {
                         string fullComand = openCommand;
                         if (!string.IsNullOrEmpty(openParameter))
                         {
                             // The "{openParameter}" placeholder is replaced when present; when
                             // the template has none, the text is unchanged and the parameter is
                             // appended with no separator, so "--page={openParameter}" or
                             // "--page=" with "home" both give "--page=home".
                             fullComand = openCommand.Replace("{openParameter}", openParameter);
                         }
                         if (openCommand == fullComand)
                         {
                             launchCommand = openCommand + openParameter;
                         }
                         else
                         {
                             launchCommand = fullComand;
                         }
                     }

                     // Starts at zero, so a user-session process that has already exited counts as
                     // a failed launch.
                     result = IntPtr.Zero;
                     if (isUser)
                     {
                         using (ProcessLauncher pl = new ProcessLauncher())
                         {
                             // The handle is kept only if the started process is still running
                             // when checked.
                             var process = pl.LaunchUserProcess(appPath, launchCommand);

                             if (!process.HasExited)
                             {
                                 result = process.Handle;
                                 LogUtil.Logger.Error($"The process is 0.");
                             }
                         }
                     }
                     else
                         result = ShellExecute(IntPtr.Zero, "open", appPath, launchCommand, Path.GetDirectoryName(appPath), 1);
                     //启动错误
                     if (result.ToInt32() <= 32)
                     {
                         // A result of 32 or below is a failure: ShellExecute error codes fall in
                         // that range, and a zero handle from the user-session path lands here
                         // too.
                         eventObj.EventArgs = new StatusResponse
                         {
                             DownloadApp = appNameCN,
                             Stage = StageType.Launch,
                             Status = StatusType.LaunchErr
                         }.ToJson();
                         //发送启动失败事件
                         resFire = EventHelper.FireCustomEvent(eventObj);
                         if (resFire != (int)ErrorCode.Success)
                         {
                             LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {resFire}");
                         }
                     }
                     //启动成功
                     else
                     {
                         //配置启动状态改变的事件对象
                         eventObj.EventArgs = new StatusResponse
                         {
                             DownloadApp = appNameCN,
                             Stage = StageType.Launch,
                             Status = StatusType.Launched
                         }.ToJson();
                         //发送启动成功事件
                         resFire = EventHelper.FireCustomEvent(eventObj);
                         if (resFire != (int)ErrorCode.Success)
                         {
                             LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {resFire}");
                         }
                     }
                 }
                 catch (Exception ex)
                 {
                     // Exceptions from building the arguments or starting the process are reported
                     // as LaunchErr.
                     LogUtil.Logger.Error($"Error message is : " + ex.Message);
                     //启动失败事件
                     eventObj.EventArgs = new StatusResponse
                     {
                         DownloadApp = appNameCN,
                         Stage = StageType.Launch,
                         Status = StatusType.LaunchErr
                     }.ToJson();
                     resFire = EventHelper.FireCustomEvent(eventObj);
                     if (resFire != (int)ErrorCode.Success)
                     {
                         LogUtil.Logger.Error($"Failed to fire AppStatusNotifyEvent. ErrCode: {resFire}");
                     }
                 }
             });
        }
        /// <summary>
        /// Reads the Version property of Win32_ComputerSystemProduct through WMI; if there are
        /// several objects the last one wins, and an error leaves the empty string.
        /// </summary>
        private static string GetComputerModel()
        {
            var model = string.Empty;
            try
            {
                // 查询Win32_ComputerSystemProduct类
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct");

                // 遍历查询结果
                foreach (ManagementObject obj in searcher.Get())
                {
                    // 获取版本号
                    model = (string)obj["Version"];
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Error message is :" + ex.Message);
            }

            return model;

        }

        /// <summary>
        /// Reuses the shared statusEvent and ignores the fire result.
        /// </summary>
        private static void FireStatusChanged(string eventArgsJsonStr)
        {
            statusEvent.EventArgs = eventArgsJsonStr;
            EventHelper.FireCustomEvent(statusEvent);
        }

        /// <summary>
        /// Returns true when any adapter that is up, not loopback or tunnel, and not named or
        /// described as virtual has sent or received IPv4 bytes; it contacts no server and returns
        /// false on any exception.
        /// </summary>
        private static bool IsNetworkAvailable()
        {
            // 检查所有网络接口  
            try
            {
                foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // 过滤掉非物理网卡、回环地址、虚拟网卡  
                    if (item.OperationalStatus == OperationalStatus.Up &&
                        item.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        item.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                        item.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0 &&
                        item.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0 &&
                        !item.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase))
                    {
                        IPv4InterfaceStatistics statistics = item.GetIPv4Statistics();
                        // The counters count traffic since the adapter started, so an adapter that
                        // is up but has moved no bytes is not counted as connected.
                        if (statistics.BytesReceived > 0 || statistics.BytesSent > 0)
                        {
                            LogUtil.Logger.Info($@"IsNetworkAvailable: {item.Name}-{item.Description} is connected");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while IsNetworkAvailable. ErrMsg: {ex.Message}");
            }
            return false;
        }
        #endregion
    }
}
