/*
 * Checks for and installs client upgrades. SilenceUpgrade resets MyDLLState.DownloadCompleted,
 * starts CheckUpdateRequest, and polls that flag once a second. CheckUpdateRequest posts the
 * current version to the version server and passes the reply's data to Coreupgrade. Coreupgrade
 * calls UpgradeCommand with a silent payload only for a forced update when the caller's payload is
 * "true". UpgradeCommand kills ElbeVo processes, downloads the installer with or without a dialog,
 * has ExecUprageFile check and run it, deletes it and may relaunch the app. The static channel
 * field, written by UpgradeCommand, selects the uninstall registry key that GetAppKey and
 * LaunchApp use.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using ValdeRel.FuncLogic;
using ValdeRel.GlobalData;
using ValdeRel.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using Evritra.VantageService.Utilities.ProcessUtil;

namespace ValdeRel.ContractHandlers
{
    public class UpgradeContractHandler
    {
        /// <summary>
        /// Shared across calls. UpgradeCommand overwrites it from the payload's "channel" and falls
        /// back to preload when that field is missing or is not an enum name. GetAppKey reads
        /// whatever value the last UpgradeCommand left.
        /// </summary>
        private static Names.ChannelsEnum channel = Names.ChannelsEnum.preload; //定义渠道
        /// <summary>
        /// 静默升级
        /// </summary>
        /// <param name="payload">String的格式是一个对象json 格式串
        ///      * info=>如果是查看升级信息则info否则是下载:{ type:"info" }
        ///      * 下载=>{ type:"download", downurl:"下载url" } 
        /// </param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public static Response SilenceUpgrade(string payload, Action<Response> progressCallback = null)
        {
            try
            {
                // Without a network, the method returns ErrorCode 1 at once and never contacts the
                // version server or touches the completion flag.
                if (!PCHelper.IsNetworkAvailable())
                {
                    LogUtil.Logger.Info("SilenceUpgrade ntwork available");
                    return new Response() { ErrorCode = 1, ErrorDesc = "SilenceUpgrade ntwork available", Payload = "{}" };
                }
                else
                {
                    LogUtil.Logger.Info($"SilenceUpgrade start=>{payload}");
                    // The flag must be cleared before the check starts, or the loop below would
                    // exit immediately on a value left true by an earlier run. CheckUpdateRequest,
                    // Coreupgrade and UpgradeCommand all set it true when they finish.
                    MyDLLState.DownloadCompleted = false;
                    // The Task is not awaited. The ten-second sleep runs synchronously before the
                    // first await, so this line itself blocks for that time. The remaining work
                    // continues asynchronously and reports only through the flag.
                    CheckUpdateRequest(payload);
                    // The loop has no timeout.
                    while (MyDLLState.DownloadCompleted != true)
                    {
                        GC.KeepAlive(MyDLLState.DownloadCompleted);//没用，只为避免下载失败
                        Thread.Sleep(1000);
                    }
                    // Succeed is returned whenever the flag turns true, whether or not an update
                    // was found, downloaded or installed.
                    return new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = "{}" };
                }
            }
            catch (Exception e)
            {
                return new Response() { ErrorCode = 1, ErrorDesc = "Exception occurred,msg is :" + e.Message, Payload = "{}" };//异常
            }
        }

        /// <summary>
        /// 不是静默升级
        /// </summary>
        /// <param name="payload">String的格式是一个对象json 格式串
        ///      * info=>如果是查看升级信息则info否则是下载:{ type:"info" }
        ///      * 下载=>{ type:"download", downurl:"下载url" } 
        /// </param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public static Response UpgradeCommand(string payload, Action<Response> progressCallback = null)
        {
            try
            {
                // Expected payload fields are downurl, matchHash, fileHash, channel and ifsilent.
                // Only downurl and ifsilent are required; a missing ifsilent makes the bool.Parse
                // below throw into the outer catch.
                LogUtil.Logger.Info("UpgradeCommand  Parameter payload is :" + payload);
                string downurl = string.Empty;
                string hash = null;
                bool ifSilent = false;
                bool ifCompleted = false;
                string installCommand = string.Empty;
                // ElbeVo processes are killed before the payload is parsed, so they are gone even
                // when this call returns early because downurl is empty.
                KillTheProcess();
                JObject json = JsonConvert.DeserializeObject<JObject>(payload);
                if (json != null)
                {
                    if (json["downurl"] != null)
                    {
                        downurl = json["downurl"].ToString();
                    }
                    try
                    {
                        // The hash is kept only when matchHash converts to true and fileHash is
                        // present. If the conversion throws, hash stays null and ExecUprageFile
                        // skips the SHA-256 check.
                        if (json["matchHash"] != null && Convert.ToBoolean(json["matchHash"]) && json["fileHash"] != null)
                        {
                           hash = json["fileHash"].ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error($"UpgradeCommand Convert.ToBoolean matchHash error{ex}");
                    }
                }
                if (string.IsNullOrEmpty(downurl))//如果下载url为空
                {
                    // The flag is set before this early return so that a SilenceUpgrade poll
                    // waiting on it ends.
                    MyDLLState.DownloadCompleted = true;
                    return new Response() { ErrorCode = 1, ErrorDesc = "Error", Payload = "Down file url is null" };
                }

                try
                {
                    // A missing "channel" throws on ToString, and an unknown or differently cased
                    // name throws in Enum.Parse. Both fall back to preload. For example, "pc"
                    // becomes ChannelsEnum.pc, while "PC" becomes preload.
                    string channelstr = json["channel"].ToString();
                    channel = (Names.ChannelsEnum)Enum.Parse(typeof(Names.ChannelsEnum), channelstr);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Error occurred, error msg is " + ex.Message);
                    channel = Names.ChannelsEnum.preload;
                }

                // Accepts "true" or "false" in any case; a JSON boolean's ToString gives "True" or
                // "False", which also parse.
                ifSilent = bool.Parse(json["ifsilent"].ToString());
                if (ifSilent == true)
                {
                    // Silent mode passes these installer arguments. The dialog path leaves
                    // installCommand empty, so the installer runs with no arguments.
                    installCommand = "/verysilent /norestart";
                }

                LogUtil.Logger.Info("Has setted installCommand.");
                //重新启动下载路径
                string appPath = CommonHelper.GetTempPath("UpgradeFiles");
                if (!Directory.Exists(appPath))
                {
                    Directory.CreateDirectory(appPath);
                }
                string downloadFilePath = Path.Combine(appPath, Path.GetFileName(downurl));
                LogUtil.Logger.Info("Download path is : " + downloadFilePath);
                // Nullable because ShowDialog returns bool?. dialogResult stays false unless the
                // window closes with DialogResult true, which is the only way a dialog-mode
                // install proceeds.
                bool? result = false;
                bool? dialogResult = false;
                // The remote size is fetched synchronously before downloading. ExecUprageFile
                // later rejects a local file smaller than 95% of it.
                long urlSize = CommonHelper.GetUrlSize(downurl).GetAwaiter().GetResult();
                
                if (ifSilent == false)//使用对话框
                {
                    // The dialog runs on its own STA thread because WPF windows need one. This
                    // method then polls ifCompleted, which is set after ShowDialog returns.
                    // If the window throws, ifCompleted is set in the catch so the wait ends.
                    Thread t = new Thread(() =>
                    {
                        try
                        {
                            // isPreload is true only when the user-agent string contains
                            // "Ai-preload". It is passed to UpgradeWindow unchanged.
                            string ua = CommonHelper.GetUA();
                            bool isPreload = false;
                            if (ua.Contains("Ai-preload"))
                            {
                                isPreload = true;
                            }
                            UpgradeWindow cw = new UpgradeWindow(downurl, downloadFilePath, isPreload);
                            result = cw.ShowDialog();
                            // Read after ShowDialog returns so that the user's choice is available
                            // to the install decision once ifCompleted is true.
                            dialogResult = cw.DialogResult;
                            GC.KeepAlive(result);//没用，只为避免升级对话框显示异常

                            AddinEnvironment.RequestKeepAlive();
                            ifCompleted = true;
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Logger.Error("Init error,error msg is : " + ex.Message);
                            ifCompleted = true;
                        }
                    });
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                }
                else
                {
                    BaiyingUtilities baiyingUtilities = new BaiyingUtilities();
                    // DownResultEvent is subscribed before the download starts, and any result,
                    // success or failure, ends the wait below.
                    baiyingUtilities.DownResultEvent += (downresult) =>
                    {
                        LogUtil.Logger.Info("Download result is " + downresult);
                        ifCompleted = true;
                    };

                    baiyingUtilities.DownLoadFile(downurl, downloadFilePath, (bytesReceived, totalBytes) =>
                    {
                        double progress = (double)bytesReceived / totalBytes;
                    });
                }

                LogUtil.Logger.Info("Waiting for download result.");
                // Both branches end this wait: the dialog thread sets ifCompleted in both its
                // success and catch paths, and the silent path sets it from DownResultEvent. There
                // is no timeout here either.
                while (ifCompleted != true)
                {
                    GC.KeepAlive(result);//没用，只为避免下载失败
                    Thread.Sleep(1000);
                }

                bool installResult = false;
                //是否安装包的条件【1.静默安装，2.对话框安装且用户确认安装】
                if (ifSilent == true || dialogResult == true)
                {
                    LogUtil.Logger.Info("To execute the upgrade file.");
                    // installResult is true once the installer process has run, even with a
                    // non-zero exit code. It is false when signature, existence, size or hash
                    // checks reject the file, or launching throws.
                    installResult = ExecUprageFile(downloadFilePath, installCommand, urlSize, hash);
                }
                else
                {
                    LogUtil.Logger.Info("dialogResult is false, file is no completed");
                }
                //执行升级文件
                LogUtil.Logger.Info("Complete upgrade");
                // The package is deleted in every outcome, including when the user declined or the
                // checks rejected it.
                DelDownloadFile(downloadFilePath);
                // Relaunch happens only in silent mode when no install ran, passing -silentStart.
                // In dialog mode, or after a run installer, nothing is started here.
                if (ifSilent == true && installResult == false)
                {
                    LaunchApp(ifSilent);
                }
                LogUtil.Logger.Info("Complete launch");

                MyDLLState.DownloadCompleted = true;
                // ErrorDesc ends with the flag value, giving "SucceedTrue" on this path.
                return new Response() { ErrorCode = 0, ErrorDesc = "Succeed" + ifCompleted.ToString(), Payload = "{}" };
            }
            catch (Exception ex)
            {
                // Setting the flag on failure keeps a SilenceUpgrade poll from waiting forever
                // when the command throws.
                MyDLLState.DownloadCompleted = true;
                return new Response() { ErrorCode = 1, ErrorDesc = "Exception occurred,msg is :" + ex.Message, Payload = "{}" };//异常
            }
        }

        //删除下载的文件
        private static void DelDownloadFile(string downloadFilePath)
        {
            try
            {
                // Up to three passes, leaving as soon as the file no longer exists. A throwing
                // Delete leaves the loop through the outer catch, which only logs the error.
                for (int i = 0; i < 3; i++)
                {
                    if (File.Exists(downloadFilePath))
                    {
                        File.Delete(downloadFilePath);
                        LogUtil.Logger.Info("Delete upgrade package.");
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Delete upgrad package error,error msg is " + ex.Message);
            }
        }

        /// <summary>
        /// 获取当前版本
        /// </summary>
        /// <returns>当前版本</returns>
        private static string currentVersion()
        {
            // Reads "version" from GetInfos' JSON payload. A missing key yields null, which is
            // then passed on to the version comparison and the request body.
            var result = CommonContractHandler.GetInfos("").Payload;
            return (string)JObject.Parse(result)["version"];
        }

        /// <summary>
        /// 检查是否有升级包
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        private static async System.Threading.Tasks.Task<string> CheckUpdateRequest(string payload)
        {
            try
            {
                //SilenceUpgrade调用前2秒，可能本地升级或者注册表更新
                LogUtil.Logger.Info("SilenceUpgrade CheckUpdateRequest Sleep 10000 begin");
                // The sleep runs synchronously before the first await, so every caller of this
                // method blocks for ten seconds before any request is sent.
                System.Threading.Thread.Sleep(10000);
                LogUtil.Logger.Info("SilenceUpgrade CheckUpdateRequest Sleep 10000 end");

                BaiyingHttpclient client = new BaiyingHttpclient(true, false);

                // This local variable hides the static channel field, so the version request
                // always reports "pc_pre_install" whatever channel UpgradeCommand last stored.
                string channel = "pc_pre_install";
                string uid = CreateUid();

                var envname = GlobalSetting.EnvName;
                // Only "uat" and "test" select the pre-release server data; every other value,
                // including null or "dev", maps to "prod".
                if (envname == "uat" || envname == "test")
                {
                    envname = "uat"; //预发布设置
                }
                else
                {
                    envname = "prod";//正式环境
                }

                //请求版本升级
                var mydata = new { uid = uid, env = envname, productLine = "client", channel = channel, currentVersion = currentVersion() };

                string responseString = await client.PostDataAsync("app-version-manage-server/version/app_check", mydata);
                if (responseString != null)
                {
                    var jsonResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(responseString);
                    // A reply counts as valid only when it has a "data" key and its "code" is the
                    // string "200". Anything else is logged and returns null without calling
                    // Coreupgrade.
                    if (!jsonResponse.ContainsKey("data") || jsonResponse["code"].ToString() != "200")
                    {
                        LogUtil.Logger.Info("SilenceUpgrade req error:code=" + jsonResponse["code"] + ";reason:" + jsonResponse["message"]);
                        return null;//返回字符串格式的Json对象
                    }
                    LogUtil.Logger.Info("SilenceUpgrade req success info:" + jsonResponse);
                    //数据放入静默处理
                    Coreupgrade(jsonResponse["data"], payload);
                    return responseString;//返回字符串格式的Json对象
                }
                else
                {
                    LogUtil.Logger.Error("HTTP request failed responseString null");// 请求失败
                    MyDLLState.DownloadCompleted = true;
                    // A null response gives an empty string, while a rejected response gives null;
                    // callers of this method ignore the returned value.
                    return String.Empty;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Error occurred while getting upgrade version info: " + ex.Message);
                MyDLLState.DownloadCompleted = true;
                //不让调用入口洗洗睡
                return String.Empty;//失败不能影响启动
            }
            finally
            {
                // The finally block sets the flag on every path, so a SilenceUpgrade poll ends
                // even after a successful check that found nothing to install.
                MyDLLState.DownloadCompleted = true;
            }
        }

        /// <summary>
        /// 分析升级数据为内核升级-会触发升级，silenceUpgrade对话框
        /// </summary>
        /// <param name="data">请求升级数据</param>
        /// <param name="payload">要不要弹升级弹窗，手动调用会弹窗</param>
        private static void Coreupgrade(JToken data,string payload)
        {
            try
            {
                if (data == null)
                {
                    LogUtil.Logger.Info("notSilenceUpgrade triggle but notSilenceUpgrade is null,pls check!");
                    return;
                }

                //如果有增量包，不升级
                try
                {
                    // A non-empty incrUpgradeSrc array ends processing with no full upgrade. An
                    // empty array or a non-array value falls through, and errors in this check are
                    // logged without stopping.
                    if (data["incrUpgradeSrc"] != null)
                    {
                        JToken temp = data["incrUpgradeSrc"];
                        if (temp != null && temp is JArray)
                        {
                            JArray list = (JArray)temp;
                            if (list.Count > 0)
                            {
                                LogUtil.Logger.Info($"result data contains incrUpgradeSrc,count is {list.Count}");
                                return;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {

                    LogUtil.Logger.Error("ContainsKey incrUpgradeSrc error:message is " + ex.Message);
                }

                // On ARM every field is read with an arm prefix: armVersion, armIsForceUpdate,
                // armQuietSrc and armQuietFileHash. Otherwise version, forceUpdate, quietSrc and
                // quietFileHash are used.
                var isArm = PCHelper.IsARM();
                string version = string.Empty;
                if (isArm)
                {
                    version = (string)data["armVersion"];
                    LogUtil.Logger.Info("armVersion is " + version);
                }
                else
                {
                    version = (string)data["version"];
                    LogUtil.Logger.Info("version is " + version);
                }
                if (version == null)
                {
                    LogUtil.Logger.Warn("data is not contain version");
                    return;
                }
                // Only a result of -1 continues toward an upgrade; any other result ends here. The
                // current version is read again for the log line below.
                int currentversionCompare = CommonHelper.CompareVersions(currentVersion(),version);//默认模式

                LogUtil.Logger.Info($"CheckUpdateRequest compareversion cv{currentVersion()};{version}");
                if (currentversionCompare == -1)//需要升级
                {
                    //建议升级 || 强制升级
                    bool forceUpdate = false; //是否强制升级
                    // The payload must be a boolean string such as "true". Any other text makes
                    // Boolean.Parse throw, which the outer catch logs, so no upgrade happens.
                    bool isMinWindow = Boolean.Parse(payload);//从入口启动

                    if (isArm)
                    {
                        var temp = data as JObject;
                        if (temp != null && temp.ContainsKey("armIsForceUpdate"))
                        {
                            forceUpdate = Convert.ToBoolean(temp["armIsForceUpdate"]);
                        }
                    }
                    else
                    {
                        var temp = data as JObject;
                        if (temp != null && temp.ContainsKey("forceUpdate"))
                        {
                            forceUpdate = Convert.ToBoolean(temp["forceUpdate"]);
                        }
                    }

                    LogUtil.Logger.Info($"coreupgrade forceUpdate={forceUpdate},isMinWindow={isMinWindow}");
                    // Both flags must be true. A suggested, non-forced update, or a forced one
                    // with payload "false", is only logged.
                    if (forceUpdate & isMinWindow)//强制升级且从入口启动
                    {
                        string downurl = string.Empty;
                        string hash = null;
                        if (isArm)
                        {
                            downurl = (string)data["armQuietSrc"];
                            var temp = data as JObject;
                            if (temp != null && temp.ContainsKey("armQuietFileHash"))
                            {
                                hash = (string)temp["armQuietFileHash"];
                            }
                        }
                        else
                        {
                            downurl = (string)data["quietSrc"];
                            var temp = data as JObject;
                            if (temp != null && temp.ContainsKey("quietFileHash"))
                            {
                                hash = (string)temp["quietFileHash"];
                            }
                        }



                        //新增字段matchHash是否验证
                        bool verifed = false;
                        // matchHash is read from the server data. A value that fails to convert
                        // leaves verifed false, so the hash is not enforced.
                        try
                        {
                            var temp = data as JObject;
                            if (temp != null && temp.ContainsKey("matchHash"))
                            {
                                verifed = Convert.ToBoolean(temp["matchHash"]);
                            }

                        }
                        catch (Exception ex)
                        {
                            LogUtil.Logger.Error($"Coreupgrade Convert.ToBoolean matchHash error{ex}");
                        }

                        var ifsilent = true;
                        //内核入口直接升级
                        var data1 = new { downurl = downurl, ifsilent = ifsilent, matchHash = verifed, fileHash = hash };
                        // The returned Response is discarded; success or failure shows only in the
                        // logs.
                        UpgradeCommand(JsonConvert.SerializeObject(data1));
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("coreupgrade error message is " + ex.Message);
            }
            finally
            {
                // Sets the flag on every exit, including the early returns for missing data,
                // incremental packages and a missing version.
                MyDLLState.DownloadCompleted = true;
            }
        }

        //创建uid
        public static string CreateUid()
        {
            // Fills an 18-character template. Each 'x' becomes the hex digit (date +
            // Random.Next(16)) % 16, and date is divided by 16 after each use. The 'y' becomes
            // ((date + r) & 3) | 8, which is one of '8', '9', 'a' or 'b'. The literal '4' stays at
            // index 6. For example, with date % 16 = 3 and r = 5, an 'x' yields '8'.
            string chars = "0123456789abcdef";
            Random random = new Random();
            // Ticks divided by 10000 gives milliseconds, which seed the digits alongside the
            // random offsets.
            long date = DateTime.Now.Ticks / 10000;

            return new string("xxxxxx4xxxyxxxxxxx".Select(
              c =>
              {
                  if (c == 'x')
                  {
                      long number = (date + random.Next(16)) % 16;
                      date = date / 16;
                      return chars[(int)number];
                  }
                  else if (c == 'y')
                  {
                      long number = ((date + random.Next(16)) & 3 | 8);
                      date = date / 16;
                      return chars[(int)number];
                  }
                  else
                  {
                      return c;
                  }
              }
            ).ToArray());
        }

        //杀掉百应进程
        private static int KillTheProcess()
        {
            int result = 0;
            try
            {
                // Each process failure is logged and the scan continues. -1 is returned only when
                // listing processes itself throws; UpgradeCommand ignores the return value.
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    string processName = process.ProcessName;
                    try
                    {
                        // ProcessName carries no extension, so the plain "ElbeVo" comparison is
                        // the one that matches.
                        if (processName == "ElbeVo" || processName == "ElbeVo.exe")
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("kill " + processName + " error,msg is :" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception occurred,msg is :" + ex.Message);
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// 执行下载的升级文件
        /// </summary>
        /// <param name="downloadFilePath">下载的文件位置名称</param>
        /// <param name="installCommand">升级执行的命令</param>
        /// <returns></returns>
        private static bool ExecUprageFile(string downloadFilePath,string installCommand, long urlSize, string hash = null)
        {
            LogUtil.Logger.Info("Begin.Parameter downloadFilePath is: " + downloadFilePath + ",and installCommand is :" + installCommand);
            bool result = false;//执行结果
            try
            {
                // The signature check runs first, before the existence check; any rejection
                // returns false without running the file.
                if (!CommonHelper.CheckEvritraCheckCertificate(downloadFilePath))
                {
                    LogUtil.Logger.Error("ExecUprageFile error :" + downloadFilePath + " is not signed by Northwind");
                    return false;
                }

                if (!File.Exists(downloadFilePath))
                {
                    LogUtil.Logger.Error("ExecUprageFile downloadFilePath " + downloadFilePath + " is not exists");
                    return false;
                }
                try {
                    FileInfo downfileinfo = new FileInfo(downloadFilePath);
                    //下载时文件大小
                    long fileLength = downfileinfo.Length;
                    // For example, a urlSize of 1,000,000 rejects files under 950,000 bytes. With
                    // urlSize 0, every file passes. An exception while reading the size is only
                    // logged, and execution continues.
                    if (fileLength < urlSize * 0.95)
                    {
                        LogUtil.Logger.Error($"The local file is incomplete,file downloadFilePath:{downloadFilePath},local size is {fileLength},urlSize:{urlSize}"); ;
                        return false;
                    }
                }catch (Exception ex)
                {
                    LogUtil.Logger.Error($"ExecUprageFile check file size error {ex}");
                }


                try
                {
                    if (!string.IsNullOrWhiteSpace(hash))
                    {
                        // An exact string comparison, so the server hash must match
                        // ComputeSha256's output character for character. Any exception here
                        // rejects the file.
                        if (CommonHelper.ComputeSha256(downloadFilePath) != hash)
                        {
                            LogUtil.Logger.Warn($"ExecUprageFile check hash  does not match");
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"ExecUprageFile Check Hash Error {ex}");
                    return false;
                }

                Process p = Process.Start(new ProcessStartInfo()
                {
                    FileName = downloadFilePath,
                    Verb = "runas",
                    Arguments = installCommand,
                    UseShellExecute = false
                });
                // Blocks until the installer exits. The exit code is only logged; result becomes
                // true in either case.
                p.WaitForExit();
                if (p.ExitCode == 0)
                {
                    LogUtil.Logger.Info("Upgrade completely.");
                }
                else
                {
                    LogUtil.Logger.Info($"Upgrade error,error code is {p.ExitCode}.");
                }
                result = true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception occurred, exception msg is :" + ex.Message);
            }
            return result;
        }
        /// <summary>
        /// 获取卸载键
        /// </summary>
        /// <returns></returns>
        public static RegistryKey GetAppKey()
        {
            RegistryKey targetKey = null;
            var key = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
            // The channel maps to an HKLM uninstall key under WOW6432Node; preload and
            // pc_pre_install share a key. An unlisted channel, or a key that does not exist,
            // returns null.
            switch (channel)
            {
                case Names.ChannelsEnum.preload:
                case Names.ChannelsEnum.pc_pre_install:
                    targetKey = Registry.LocalMachine.OpenSubKey(key + "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB000}_is1");
                    break;
                case Names.ChannelsEnum.pc:
                    targetKey = Registry.LocalMachine.OpenSubKey(key + "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB5A9}_is1");
                    break;
                case Names.ChannelsEnum.daas:
                    targetKey = Registry.LocalMachine.OpenSubKey(key + "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB001}_is1");
                    break;
                case Names.ChannelsEnum.chinamobile:
                    targetKey = Registry.LocalMachine.OpenSubKey(key + "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB002}_is1");
                    break;
            }
            return targetKey;
        }

        //DLL扩展方法
        [DllImport("shell32.dll")]
        static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);


        /// <summary>
        /// 获取安装路径
        /// </summary>
        /// <returns>获取启动路径</returns>
        public static string GetLaunchAppPath()
        {
            string appPath = "";//获取启动路径
            RegistryKey key = GetAppKey();
            if (key != null)
            {
                LogUtil.Logger.Info("AppKey is not null.");
                // InstallLocation is concatenated directly with the relative launcher path. If the
                // value is absent, the null-conditional yields null and the result is just
                // "baiying\ElbeVoLauncher.exe".
                appPath = key.GetValue("InstallLocation")?.ToString() + "baiying\\ElbeVoLauncher.exe";
            }
            return appPath;
        }


        /// <summary>
        /// 程序启动命令=为了对话框=》如果下载是对话框=》静默是进程
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public static Response LaunchAppCommand(string payload, Action<Response> progressCallback = null)
        {
            // The payload is ignored; the launch is always silent, and a default Response is
            // returned whether or not the launch worked.
            LaunchApp(true);
            return new Response();
        }

        /// <summary>
        /// 启动应用兼容静默启动
        /// </summary>
        /// <returns></returns>
        public static bool LaunchApp(bool ifSilentStart = false)
        {
            LogUtil.Logger.Info("Begin.LaunchApp");
            string appPath = GetLaunchAppPath();
            // Returns false without launching when no uninstall key or install location was found,
            // or when the launcher file does not exist.
            if (string.IsNullOrEmpty(appPath))
            {
                LogUtil.Logger.Info("appPath is not emtpy.");
                return false;
            }
            if (!File.Exists(appPath))
            {
                return false;
            }
            // Silent starts pass "-silentStart" to the launcher; otherwise an empty argument
            // string is passed.
            string silentStart = ifSilentStart ? "-silentStart" : "";

            LogUtil.Logger.Info("AppPath is :" + appPath);
            // ProcessLauncher is disposed when the using block ends, after the launched process
            // has been checked.
            using (ProcessLauncher launcher = new ProcessLauncher())
            {
                Process process = launcher.LaunchUserProcess(appPath, silentStart, null, true, false);
                if (!process.HasExited)
                {
                    LogUtil.Logger.Error("The process is 0.");
                    return false;
                }

            }
            return true;
        }



    }



}
