/*
 * Checks a version server for a newer client build and, when the reply calls for a forced upgrade,
 * downloads the installer, verifies it and runs it. ForceSilenceUpgrade resets the shared
 * DownloadCompleted flag, calls CheckUpdateRequest and then polls that flag once a second.
 * CheckUpdateRequest posts device details to the server and hands the reply's data to Coreupgrade.
 * Coreupgrade compares versions and builds a JSON command for UpgradeCommand, which stops the
 * running client and downloads through either an STA window or a silent downloader. ExecUprageFile
 * then checks the file's signature, size and hash before starting it, and LaunchApp finds the
 * client through the registry key that the static channel field selects.
 */
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using ValdeRel.FuncLogic;
using ValdeRel.GlobalData;
using ValdeRel.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using static ValdeRel.Names;

namespace ValdeRel.ContractHandlers
{
    /// <summary>
    /// 强制静默升级
    /// </summary>
    public class ForceUpgradeContractHandler
    {
        [DllImport("shell32.dll", EntryPoint = "ShellExecute")]
        private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);
        /// <summary>
        /// Shared completion flag. ForceSilenceUpgrade sets it false and polls it; UpgradeCommand,
        /// CheckUpdateRequest and Coreupgrade set it true on their exit paths, so any of them ends
        /// that wait.
        /// </summary>
        public static bool DownloadCompleted { get; set; }
        /// <summary>
        /// Holds the registry upgradeDate value read in CheckUpdateRequest. While it is empty,
        /// Coreupgrade treats the upgrade as forced and ExecUprageFile writes upgradeVersion and
        /// upgradeDate.
        /// </summary>
        private static string UpgradeDate { get; set; }


        /// <summary>
        /// Channel parsed from an upgrade command's 'channel' field, which GetAppKey switches on to
        /// find the install's uninstall key. It stays preload until a command sets it, and it falls
        /// back to preload on any parse error.
        /// </summary>
        private static ChannelsEnum channel = ChannelsEnum.preload;
        /// <summary>
        /// Blocks the caller until the upgrade attempt ends. payload is the text that Coreupgrade
        /// parses as isMinWindow, so 'false' runs no upgrade. After the flag is set it returns
        /// Success whatever the check or install produced; Error comes only from no network or an
        /// exception.
        /// </summary>
        public static Response ForceSilenceUpgrade(string payload, Action<Response> progressCallback = null)
        {
            try
            {
                if (!PCHelper.IsNetworkAvailable())
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("ForceUpgradeContractHandler ForceSilenceUpgrade ntwork available");
                    return new Response { ErrorCode = (int)ErrorCode.Error, ErrorDesc = $"ForceUpgradeContractHandler ForceSilenceUpgrade ntwork available", Payload = "{}" };
                }
                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"ForceUpgradeContractHandler ForceSilenceUpgrade start=>{payload}");
                //payload为是否需要等待升级界面
                DownloadCompleted = false;
                // Not awaited. The call runs synchronously through its 10-second Thread.Sleep up
                // to the first await on the HTTP post, then returns with the rest pending. The
                // polling loop below is what waits for the result.
                CheckUpdateRequest(payload);

                // Coreupgrade's and CheckUpdateRequest's finally blocks set the flag even when no
                // upgrade is needed, so a no-update reply still ends this loop.
                while (!DownloadCompleted)
                {
                    System.GC.KeepAlive(DownloadCompleted);
                    Thread.Sleep(1000);
                }
                return new Response { ErrorCode = (int)ErrorCode.Success, ErrorDesc = $"Succeed", Payload = "{}" };
            }
            catch (Exception e)
            {
                return new Response { ErrorCode = (int)ErrorCode.Error, ErrorDesc = $"Exception occurred,msg is :{e.Message}", Payload = "{}" };
            }
        }



        /// <summary>
        /// Runs one upgrade from a JSON command with the keys downurl, ifsilent, version, channel,
        /// matchHash and fileHash. downurl and ifsilent are read without guards, so a missing one
        /// throws into the outer catch, which sets DownloadCompleted and returns Error. The other
        /// keys are optional.
        /// </summary>
        public static Response UpgradeCommand(string payload, Action<Response> progressCallback = null)
        {
            try
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"ForceUpgradeCommand  Parameter payload is :{payload}");
                string downurl = string.Empty;
                string hash = null;
                bool IfSilent = false;
                bool ifCompleted = false;
                string installCommand = string.Empty;

                // A JSON null payload yields null here. That leaves downurl empty, so the method
                // takes the early Error return below.
                JObject jObject = JsonConvert.DeserializeObject<JObject>(payload);
                if (jObject != null)
                {
                    downurl = jObject["downurl"].ToString();

                    try
                    {
                        // The hash is kept only when matchHash is true; otherwise it stays null
                        // and ExecUprageFile skips the SHA-256 comparison. A matchHash that
                        // Convert.ToBoolean can't read is logged and also leaves hash null.
                        if (jObject["matchHash"] != null && Convert.ToBoolean(jObject["matchHash"]))
                        {
                            if (jObject["fileHash"] != null)
                            {
                                hash = jObject["fileHash"].ToString();
                            }
                            
                        }
                    }
                    catch (Exception ex)
                    {
                        Evritra.VantageService.Utilities.LogUtil.Logger.Error($"UpgradeCommand Convert.ToBoolean matchHash error{ex}");

                    }
                }


                if (string.IsNullOrEmpty(downurl))
                {
                    // Set before returning so that a ForceSilenceUpgrade caller polling the flag
                    // is released.
                    DownloadCompleted = true;
                    return new Response
                    {
                        ErrorCode = (int)ErrorCode.Error,
                        ErrorDesc = $"Error",
                        Payload = $"Down file url is null",
                        Type = ResponseType.Success
                    };
                }

                //先执行终止进程操作，如果不成功的话，启动宣传页会启动不起来
                KillTheProcess();



                string version = string.Empty;
                try
                {
                    // A missing 'version' key throws here and leaves version empty. version is
                    // used only when ExecUprageFile writes it to the registry.
                    version = jObject["version"].ToString();
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error($"jobj get version error {ex}");

                }

                try
                {
                    string channelStr = jObject["channel"].ToString();
                    // Enum.Parse is case-sensitive here, so 'PC' fails; a missing key or unknown
                    // name resets the field to preload in the catch. Coreupgrade's command has no
                    // channel key, so that path always ends with preload.
                    channel = (ChannelsEnum)Enum.Parse(typeof(ChannelsEnum), channelStr);
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error("Error occurred, error msg is " + ex.Message);
                    channel = ChannelsEnum.preload;
                }

                //是否为静默模式
                IfSilent = bool.Parse(jObject["ifsilent"].ToString());
                // Only silent mode passes installer switches. In window mode installCommand stays
                // empty and the installer starts with no arguments.
                if (IfSilent)
                {
                    installCommand = "/verysilent /norestart";
                }
                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Has setted installCommand installCommand is {installCommand}.");



                //检查，下载，更新程序文件存储路径
                string directory = CommonHelper.GetTempPath("UpgradeFiles");
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }


                //使用BaiyingUtilities类下载升级文件

                string downloadFilePath = Path.Combine(directory, Path.GetFileName(downurl));
                // The file name is the URL's last segment; for example, a URL ending in
                // /pkg/setup.exe gives setup.exe inside the UpgradeFiles temp folder. The same
                // name is reused on every run with that URL.
                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Download path is : {downloadFilePath}");



                // Receives the dialog result in window mode; only the KeepAlive calls use it.
                System.Nullable<bool> bResult = false;

                // The size is fetched before the download and blocks this thread. ExecUprageFile
                // later compares the finished file against 95% of it.
                long urlSize = CommonHelper.GetUrlSize(downurl).GetAwaiter().GetResult();

                if (!IfSilent)
                {
                    // WPF windows need an STA thread, so the dialog gets its own foreground thread
                    // while this method waits on ifCompleted. UpgradeWindow is given the URL and
                    // the target path.
                    var windowThread = new Thread(() =>
                    {
                        try
                        {
                            string ua = CommonHelper.GetUA();
                            bool isPre = false;
                            // isPre is true when the user agent from CommonHelper.GetUA contains
                            // 'Ai-preload'.
                            if (ua.Contains("Ai-preload"))
                            {
                                isPre = true;
                            }



                            //启动下载及宣传窗口
                            var mainWindow = new UpgradeWindow(downurl, downloadFilePath, isPre);

                            // ifCompleted becomes true once the dialog closes, whatever ShowDialog
                            // returned. If the window throws, the catch sets it so the wait
                            // below ends.
                            bResult = mainWindow.ShowDialog();
                            System.GC.KeepAlive(bResult);
                            AddinEnvironment.RequestKeepAlive();
                            ifCompleted = true;

                        }
                        catch (Exception e)
                        {
                            Evritra.VantageService.Utilities.LogUtil.Logger.Error("Init error,error msg is : " + e.Message);
                            ifCompleted = true;
                        }
                    })
                    { IsBackground = false }; // 确保线程不依赖于主线程

                    // Must be set before Start, because the apartment state can't be changed once
                    // the thread runs.
                    windowThread.SetApartmentState(ApartmentState.STA); // 设置线程为STA模式
                    windowThread.Start();

                }
                else
                { 
                    // Silent path: no window is shown, and download progress only reaches the log.
                    BaiyingUtilities baiyingutil = new BaiyingUtilities();

                    // The wait below ends once this event reports, whatever the result. A failed
                    // download is rejected later by the file checks in ExecUprageFile.
                    baiyingutil.DownResultEvent += (downresult) =>
                    {
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Download result is {downresult}");
                        ifCompleted = true;
                    };

                    baiyingutil.DownLoadFile(downurl, downloadFilePath, (bytesReceived, totalBytes) =>
                    {
                        // For example, 50 of 200 bytes logs 25. A totalBytes of 0 gives infinity
                        // or NaN in double arithmetic rather than an exception.
                        double progress = (double)bytesReceived / totalBytes * 100;
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info($"ForceSilenceUpgrade UpgradeCommand Download progress: {progress}%");

                    });
                }
                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Waiting for download result.");
                // ifCompleted is a captured local that the window thread or the download event
                // writes. It is checked once a second and the wait has no timeout.
                while (!ifCompleted)
                {
                    System.GC.KeepAlive(bResult);
                    Thread.Sleep(1000);
                }

                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"To execute the upgrade file.");
                // result is true only when every check passed and the installer process ran to
                // exit, whatever its exit code.
                var result = ExecUprageFile(downloadFilePath, installCommand, urlSize, hash, version);
                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Complete upgrade");

                //下载文件删除，否则下次升级包会被跳过
                DelDownloadFile(downloadFilePath);

                //升级成功，需要拉起程序，否则用升级之前的文件拉起程序
                if (IfSilent && !result)
                {
                    // Reached only in silent mode when ExecUprageFile returned false. The client
                    // stopped by KillTheProcess is then restarted from its current install with
                    // -silentStart.
                    LaunchApp(ifSilentStart: true);
                }

                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Complete launch");

                // Releases a ForceSilenceUpgrade caller. ErrorDesc carries ifCompleted, which is
                // true at this point, giving 'SucceedTrue'.
                DownloadCompleted = true;
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Success,
                    ErrorDesc = "Succeed" + ifCompleted.ToString(),
                    Payload = $"{{}}",
                    Type = ResponseType.Success
                };
            }
            catch (Exception e)
            {
                // The exception path also releases the waiting caller.
                DownloadCompleted = true;
                return new Response { ErrorCode = (int)ErrorCode.Error, ErrorDesc = $"Exception occurred,msg is :{e.Message}", Payload = "{}" };
            }
        }

        /// <summary>
        /// Tries up to three deletes and stops as soon as the file is gone. An exception from
        /// File.Delete leaves the loop through the catch, so repeats happen only when Delete
        /// returns while the file still exists.
        /// </summary>
        private static void DelDownloadFile(string downloadFilePath)
        {
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    if (!File.Exists(downloadFilePath))
                    {
                        break;
                    }
                    File.Delete(downloadFilePath);
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Delete upgrade package.");

                }

            }
            catch (Exception e)
            {

                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Delete upgrad package error,error msg is " + e.Message);
            }
        }

        /// <summary>
        /// Reads the installed version from the 'version' field of the JSON payload that
        /// CommonContractHandler.GetInfos returns. The cast yields null when the field is absent.
        /// </summary>
        private static string currentVersion()
        {
            string res = CommonContractHandler.GetInfos("").Payload;
            return (string)JObject.Parse(res)["version"];
        }


        /// <summary>
        /// 检测是否更新
        /// </summary>
        /// <param name="payload"></param>
        private static async Task<string> CheckUpdateRequest(string payload)
        {
            // Returns the raw reply on success, null when the server rejects the request, and an
            // empty string on failure. The finally block sets DownloadCompleted on every exit,
            // after Coreupgrade has finished.
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("ForceUpgradeContractHandler CheckUpdateRequest");
            try
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("CheckUpdateRequest Sleep 10000 begin");
                // This blocking 10-second wait comes before the first await, so it holds up
                // ForceSilenceUpgrade's thread before that thread reaches its polling loop.
                Thread.Sleep(10000);
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("CheckUpdateRequest Sleep 10000 end");

                //http
                BaiyingHttpclient httpClient = new BaiyingHttpclient(loadToken: false);
                //请求体
                string channel = "pc_pre_install";
                // The local channel declared above hides the static field of the same name, so the
                // request always carries 'pc_pre_install' and the field is left untouched. uid is
                // a fresh random value from CreateUid on each request.
                string uid = CreateUid();
                // Maps GlobalSetting.EnvName to one of two values: 'uat' or 'test' become 'uat',
                // and anything else, such as 'dev' or empty, becomes 'prod'.
                string env = GlobalSetting.EnvName;
                if (string.IsNullOrEmpty(env))
                {
                    env = "prod"; // 默认值

                }
                else if (env == "uat" || env == "test")
                {
                    env = "uat";
                }
                else
                {
                    env = "prod";
                }

                //测试预装现阶段支持arm
                try
                {
                    // The platform header is 'arm' on ARM and otherwise the OS architecture in
                    // lower case, such as 'x64'. If this throws, the request goes out without the
                    // header.
                    if (PCHelper.IsARM())
                    {
                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("platform", "arm");
                    }
                    else
                    {
                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("platform", RuntimeInformation.OSArchitecture.ToString().ToLower());//x64 x86
                    }
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error("CheckUpdateRequest check arm error message is " + ex.Message);
                }


                var requestBody = new
                {
                    uid,
                    env = env,
                    type = "client",
                    channel,
                    version= currentVersion()
                };
                string fun = "app-version-manage-server/version/appCheckForQuietUpgrade";

                try
                {
                    // upgradeDate is written by ExecUprageFile before an earlier install. When it
                    // is absent, UpgradeDate stays empty and Coreupgrade forces the upgrade.
                    string regUpDate = RegisterHelper.GetSpecificRegisterValue("SOFTWARE\\WOW6432Node\\Evritra\\BaiyingOOBE", "upgradeDate");
                    if (!string.IsNullOrEmpty(regUpDate))
                    {
                        UpgradeDate = regUpDate;
                    }
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error("get Register key error,message is " + ex.Message);
                }


                string responseString = await httpClient.PostDataAsync(fun, requestBody);
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("download responseString is " + responseString);
                if (responseString != null)
                {
                    JObject jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(responseString);
                    // The reply is accepted only with a 'data' key and code '200'. A reply that
                    // has data but no code throws on ToString and ends in the catch.
                    if (!jsonObj.ContainsKey("data") || jsonObj["code"].ToString() != "200")
                    {
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info($"ForceSilenceUpgrade req error:code={jsonObj["code"]?.ToString()};reason:{jsonObj["message"]?.ToString()}");
                        return null;
                    }

                    Evritra.VantageService.Utilities.LogUtil.Logger.Info($"ForceSilenceUpgrade req success info:{jsonObj}");
                    // Coreupgrade runs synchronously here, including any download and install,
                    // before this method returns.
                    Coreupgrade(jsonObj["data"], payload);
                    return responseString;
                }
                else
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error("HTTP request failed responseString null");
                    DownloadCompleted = true;
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn("Error occurred while getting upgrade version info: " + ex.Message);
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn("Error occurred while getting upgrade version info StackTrace: " + ex.StackTrace);
                DownloadCompleted = true;
                return string.Empty;
            }
            finally
            {
                DownloadCompleted = true;
            }

        }


        /// <summary>
        /// 升级方法
        /// </summary>
        /// <param name="data"></param>
        private static void Coreupgrade(JToken data, string payload)
        {
            // Decides from the server's data whether to upgrade and, if so, builds the command for
            // UpgradeCommand. A parse failure, such as a payload that bool.Parse rejects or a
            // missing forceUpdate, is logged by the outer catch. The finally sets
            // DownloadCompleted in every case.
            try
            {
                if (data == null)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("notForceSilenceUpgrade triggle but notForceSilenceUpgrade is null,pls check!");
                    return;
                }
                //if data contains incrUpgradeSrc skip upgrade
                try
                {
                    // A non-empty incrUpgradeSrc array skips this upgrade. An empty array, a
                    // non-array value or a missing key lets it continue.
                    if (data["incrUpgradeSrc"] != null)
                    {
                        var incrUpgradeSrc = data["incrUpgradeSrc"];
                        if (incrUpgradeSrc != null && incrUpgradeSrc is JArray)
                        {
                            JArray array = (JArray)incrUpgradeSrc;
                            if (array.Count > 0)
                            {
                                // 存在 incrUpgradeSrc 字段，跳过更新
                                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"result data contains incrUpgradeSrc,count is {array.Count}");
                                return;
                            }

                        }

                    }
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error("ContainsKey incrUpgradeSrc error:message is " + ex.Message);
                }

                //需要更新
                //先检查是否检查到arm和x64平台
                bool bArm = PCHelper.IsARM();
                // bArm is overwritten with false, so the keys read below are version, forceUpdate,
                // quietSrc and quietFileHash.
                bArm = false;

                //bArm=true 加载arm部分升级 bArm=false使用x64部分升级
                string strVersion = string.Empty;
                if (bArm)
                {
                    strVersion = (string)data["armVersion"];
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info($"armVersion is " + strVersion);
                }
                else
                {
                    strVersion = (string)data["version"];
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info($"version is " + strVersion);
                }
                if (strVersion == null)
                {
                    //没有版本
                    Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"data is not contain version");
                    return;
                }

                // Only a result of exactly -1 leads to an upgrade; 0, 1 or any other value leaves
                // without action. currentVersion is called again just for the log line.
                int compareversion = CommonHelper.CompareVersions(currentVersion(), strVersion);
                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"CheckUpdateRequest compareversion cv" + currentVersion() + ";" + strVersion);

                if (compareversion == -1)
                {
                    //需要更新  

                    bool isForceUpdate = false;
                    // payload must parse as a boolean, such as 'true' or 'False'; anything else
                    // throws into the outer catch.
                    bool isMinWindow = bool.Parse(payload);

                    if (bArm)
                    {
                        isForceUpdate = (bool)data["armIsForceUpdate"];
                    }
                    else
                    {
                        isForceUpdate = (bool)data["forceUpdate"];
                    }

                    //如果没有升级日期 为初装静默升级 强制升级
                    if (string.IsNullOrEmpty(UpgradeDate))
                    {
                        isForceUpdate = true;
                    }

                    Evritra.VantageService.Utilities.LogUtil.Logger.Info($"coreupgrade forceUpdate={isForceUpdate},isMinWindow={isMinWindow}");

                    // Both values must be true. For example, a server forceUpdate of false with an
                    // empty UpgradeDate becomes true, but a payload of 'false' still skips the
                    // upgrade.
                    if (isForceUpdate && isMinWindow)
                    {
                        //强制升级
                        string quietsrc = string.Empty;
                        //获取Hash
                        string hash = null;

                        if (bArm)
                        {

                            quietsrc = (string)data["armQuietSrc"];
                            if (data is JObject jObj && jObj.ContainsKey("armQuietFileHash"))
                            {
                                hash = (string)data["armQuietFileHash"];

                            }
                        }
                        else
                        {
                            quietsrc = (string)data["quietSrc"];
                            if (data is JObject jObj && jObj.ContainsKey("quietFileHash"))
                            {
                                hash = (string)data["quietFileHash"];

                            }
                        }

                        // matchHash defaults to false, which makes UpgradeCommand drop the hash
                        // even when quietFileHash was present.
                        bool matchHash = false;
                        try
                        {
                            if (data is JObject jObj1 && jObj1.ContainsKey("matchHash"))
                            {
                                matchHash = Convert.ToBoolean(jObj1["matchHash"]);
                            }
                         }
                        catch (Exception ex)
                        {
                            Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Coreupgrade Convert.ToBoolean matchHash error{ex}");

                        }


                        // ifsilent is true here, so UpgradeCommand takes the silent downloader
                        // branch and passes '/verysilent /norestart'. The command has no channel
                        // key, so channel reverts to preload.
                        bool isForceSilenceUpgrade = true;
                        //；使用保存得到的src；version；forceUpdate；isForceSilenceUpgrade封装json
                        UpgradeCommand(JsonConvert.SerializeObject(new
                        {
                            downurl = quietsrc,
                            ifsilent = isForceSilenceUpgrade,
                            version = strVersion,
                            matchHash = matchHash,
                            fileHash = hash
                        }));


                    }
                }
                return;
            }
            catch (Exception e)
            {

                Evritra.VantageService.Utilities.LogUtil.Logger.Error("coreupgrade error message is " + e.Message);
                return;
            }
            finally
            {
                DownloadCompleted = true;
            }
        }

        /// <summary>
        /// CreateUid
        /// </summary>
        /// <returns></returns>
        public static string CreateUid()
        {
            // Builds an 18-character lowercase hex id from the template, keeping the literal '4'.
            // Each 'x' takes the low hex digit of the millisecond count plus a random 0 to 15,
            // then shifts the count right by one hex digit.
            string chars = "0123456789abcdef";
            var random = new Random();
            // Ticks divided by 10,000 gives whole milliseconds.
            long date = DateTime.Now.Ticks / 10000;

            string uid = new string("xxxxxx4xxxyxxxxxxx".Select(c =>
            {
                if (c == 'x')
                {
                    // For example, date 1000 with r 5 gives 1005 % 16 = 13, which is 'd', and date
                    // becomes 62.
                    long mod = (date + random.Next(16)) % 16;
                    date /= 16;
                    return chars[(int)mod];
                }
                else if (c == 'y')
                {
                    // By C# precedence this is ((date + r) & 3) | 8, so 'y' is one of 8, 9, a or
                    // b. For example, date + r = 13 gives 13 & 3 = 1 and 1 | 8 = 9, which is '9'.
                    long mod = (date + random.Next(16) & 0x3 | 0x8) % 16;
                    date /= 16;
                    return chars[(int)mod];
                }
                return c;
            }).ToArray());

            return uid;
        }

        #region 执行升级相关的函数
        /// <summary>
        /// 杀死辅助程序
        /// </summary>
        /// <returns></returns>
        private static int KillTheProcess()
        {
            // Returns -1 only when listing processes fails. A failure to kill one process is
            // logged and the loop goes on.
            int result = 0;
            try
            {
                foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcesses())
                {
                    string processName = process.ProcessName;
                    try
                    {

                        // ProcessName is normally reported without the .exe extension; both forms
                        // are matched.
                        if (processName == "ElbeVo" || processName == "ElbeVo.exe")
                        {
                            process.Kill();
                        }

                    }
                    catch (Exception e)
                    {
                        Evritra.VantageService.Utilities.LogUtil.Logger.Error("kill " + processName + " error,msg is :" + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("Exception occurred,msg is :" + e.Message);
                result = -1;
            }
            return result;
        }



        /// <summary>
        /// 执行升级文件
        /// </summary>
        /// <param name="downloadFilePath">升级文件路径</param>
        /// <param name="installCommand">静默安装参数值</param>
        /// <returns>是否已执行升级文件</returns>
        private static bool ExecUprageFile(string downloadFilePath, string installCommand, long urlSize, string hash = null, string version = null)
        {
            // Runs the checks in order: signature, existence, size, then hash, and any failing
            // step returns false before the installer starts. A size-check exception is only
            // logged and lets the file pass, while a hash-check exception rejects it.
            Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Begin.Parameter downloadFilePath:{downloadFilePath}" +
                $"  installCommand :{installCommand} urlSize:{urlSize} hash:{hash}");
            try
            {

                //校验converage，若失败则不执行升级过程.
                //校验文件签名
                if (!CommonHelper.CheckEvritraCheckCertificate(downloadFilePath))
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error($"ExecUprageFile error :" + $"{downloadFilePath} is not signed by Northwind");
                    return false;
                }

                //如果不存在下载文件,终止操作
                if (!File.Exists(downloadFilePath))
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error($"ExecUprageFile downloadFilePath {downloadFilePath} is not exists");
                    return false;
                }

                try
                {
                    //文件大小从header中获取作为对比减少服务器压力，不从服务器获取。  
                    // 检查文件的URL中获取你使用了标准的 Content-Length 头部，它包含了文件的大小。

                    System.IO.FileInfo fi = new System.IO.FileInfo(downloadFilePath);
                    // For example, a urlSize of 1,000,000 sets a floor of 950,000 bytes, so a
                    // 949,999-byte file is rejected. A urlSize of 0 or less lets any size pass.
                    long fileSize = fi.Length;
                    //95%作为兼容
                    if (fileSize < urlSize * 0.95)
                    {
                        Evritra.VantageService.Utilities.LogUtil.Logger.Error($"The local file is incomplete,file downloadFilePath:{downloadFilePath},local size is {fileSize},urlSize:{urlSize}");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error($"ExecUprageFile check file size error {ex}");
                }

                //如果有hash 比较的话如果比较不匹配则不升级
                try
                {
                    if (!string.IsNullOrWhiteSpace(hash))
                    {
                        // Uses plain string equality, so the server's fileHash must be in the same
                        // text form that ComputeSha256 returns, including letter case.
                        string localHash = CommonHelper.ComputeSha256(downloadFilePath);
                        if (localHash != hash)
                        {
                            Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"ExecUprageFile check hash  does not match");

                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error($"ExecUprageFile Check Hash Error {ex}");
                    return false;
                }



                //上传注册表self version
                try
                {
                    // Both values are written only while UpgradeDate is empty, using the local
                    // clock in 'yyyy-MM-dd HH:mm:ss' form. They are written before the installer
                    // runs, so they are set even if it later fails.
                    if (string.IsNullOrEmpty(UpgradeDate))
                    {
                        string tempTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        //只有当为空时才赋值，此时为预装升级完成前
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info("Current upgradeDate is " + UpgradeDate + ",set value is " + tempTime);
                        RegisterHelper.SetSpecificRegisterValue("SOFTWARE\\WOW6432Node\\Evritra\\BaiyingOOBE", "upgradeVersion", version, true);
                        RegisterHelper.SetSpecificRegisterValue("SOFTWARE\\WOW6432Node\\Evritra\\BaiyingOOBE", "upgradeDate", tempTime, true);
                    }
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error("LaunchApp set Register key error,message is " + ex.Message);
                }


                //静默升级
                var install = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = downloadFilePath,
                    Verb = "runas",
                    //指定启动进程是应该使用的命令行参数。

                    Arguments = installCommand,
                    UseShellExecute = false,
                });

                // Blocks until the installer exits, with no timeout.
                install.WaitForExit();
                if (install.ExitCode == 0)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("Upgrade completely.");
                }
                else
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("Upgrade error,error code is " + install.ExitCode + ".");

                }
                return true;

            }
            catch (Exception e)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("Exception occurred, exception msg is :" + e.Message);
            }
            return false;
        }

        #endregion


        #region 启动主程序

        //从注册表读取启动程序信息
        public static RegistryKey GetAppKey()
        {
            // Opens the channel's uninstall key under WOW6432Node in HKLM. A channel without a
            // case leaves the result null. The returned key is disposable.
            RegistryKey appKey = null;
            switch (channel)
            {
                case ChannelsEnum.preload:
                case ChannelsEnum.pc_pre_install:
                    appKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB000}_is1");
                    break;
                case ChannelsEnum.pc:
                    appKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB5A9}_is1");
                    break;
                case ChannelsEnum.daas:
                    appKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB001}_is1");
                    break;
                case ChannelsEnum.chinamobile:
                    appKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB002}_is1");
                    break;
            }
            return appKey;
        }


        public static string GetLaunchAppPath()
        {
            string path = "";
            RegistryKey appKey = GetAppKey();
            if (appKey != null)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"AppKey is not null.");
                // InstallLocation is joined without a separator, so it must end in a backslash:
                // C:\Apps\X\ gives C:\Apps\X\baiying\ElbeVoLauncher.exe. A missing value yields
                // the relative path baiying\ElbeVoLauncher.exe, which LaunchApp's File.Exists
                // resolves against the working directory.
                path = appKey.GetValue("InstallLocation") + "baiying\\ElbeVoLauncher.exe";
            }
            return path;
        }


        /// <summary>
        /// 启动应用程序
        /// </summary>
        /// <param name="ifSilentStart">是否为静默模式</param>
        public static bool LaunchApp(bool ifSilentStart = false)
        {

            // Returns false when no path is found or the file is missing. Otherwise it starts the
            // launcher through ProcessLauncher.LaunchUserProcess.
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("Begin.LaunchApp");
            string appPath = GetLaunchAppPath();

            if (string.IsNullOrEmpty(appPath))
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("appPath is not emtpy.");

                return false;
            }

            if (!File.Exists(appPath))
            {
                return false;
            }


            Evritra.VantageService.Utilities.LogUtil.Logger.Info("AppPath is :" + appPath);
            // An empty string passes no argument, giving a normal start.
            string silent = ifSilentStart ? "-silentStart" : "";
            using (var p = new Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher())
            {
                var process = p.LaunchUserProcess(appPath, silent);
                if (!process.HasExited)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error("The process is 0.");
                    return false;
                }
            }
            return true;
        }

        #endregion
    }
}
