/*
 * Downloads a setup executable into the local Temp folder, runs it silently and reports each step
 * as a "CopilotStatusChanged" event through CommonHelper.FireCustomEvent. GetCopilotConfigUrl
 * supplies the download URL and the expected version. DownloadFile streams into a .tmp file and
 * copies it to the final name only when the byte count matches the remote size. SilentSetupCopilot
 * then runs that file, checks the result with IsCopilotInstalled and deletes the installer on
 * success. All steps share static state (CurrentStatus, ActionPercentage and the loading and
 * deploying guards), which InterruptCurrentAction uses to stop a running download or install and
 * clean up after it.
 */
using ValdeRel.GlobalData;
using ValdeRel.Models;
using ValdeRel.Models.Copilot;
using ValdeRel.Utils;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeRel.FuncLogic
{
    public class BaiyingCopilotSetup
    {
        /// <summary>
        /// The final installer name, which DownloadFile fills only by copying a complete download
        /// from the temporary name below.
        /// </summary>
        internal const string SetupFileName = "BYCopilotSetup.exe";
        internal const string SetupFileName_Temp = "BYCopilotSetup.exe.tmp";

        /// <summary>
        /// Resolves once, at type load, to LocalApplicationData\Temp\BYCopilotSetup.exe;
        /// DownloadFile, SilentSetupCopilot and KillSetupProcess all rely on this exact path.
        /// </summary>
        private static readonly string _setupFilePath = Path.Combine(
                                                                     Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                                     @"Temp",
                                                                     SetupFileName
                                                                     );
        private static readonly string _setupFilePath_Temp = Path.Combine(
                                                                     Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                                     @"Temp",
                                                                     SetupFileName_Temp
                                                                     );
        /// <summary>
        /// Created eagerly by the static initializer, so the constructor captures the
        /// SynchronizationContext of whichever thread first touches the type; that context can be
        /// null.
        /// </summary>
        private static readonly BaiyingCopilotSetup _instance = new BaiyingCopilotSetup();
        /// <summary>
        /// Interruption request set by InterruptCurrentActionAsync; DownloadFile clears it before
        /// streaming and checks it after each chunk it writes.
        /// </summary>
        private EnumCopilotStatus? _emTypeInterrupted;

        /// <summary>
        /// Static, though the instance constructor sets it; InterruptCurrentAction uses it to run
        /// the interrupt on that context, and DownloadFile and SilentSetupCopilot fill it in late
        /// when it is still null.
        /// </summary>
        private static SynchronizationContext _synchronizationContext = null;
        private static EnumCopilotStatus? m_emCurrentStatus = null;
        /// <summary>
        /// Message filter value passed to GetMessage by GetInstallProgress.
        /// </summary>
        private const int WM_msg = 0x8666;
        private BaiyingCopilotSetup()
        {
            _synchronizationContext = SynchronizationContext.Current;
        }

        public static BaiyingCopilotSetup Instance => _instance;

        /// <summary>
        /// True only while the download loop runs; a second DownloadFile call during that time
        /// returns at once with the current percentage.
        /// </summary>
        private static bool IsCopilotLoading { get; set; } = false;
        /// <summary>
        /// Last reported percentage (0–100), shared by download and install, so only one of them
        /// can report meaningfully at a time.
        /// </summary>
        internal static int ActionPercentage { get; set; } = 0;
        /// <summary>
        /// Guard for SilentSetupCopilot; it is set before the first await and cleared in its
        /// finally block.
        /// </summary>
        private static bool IsCopilotDeploying { get; set; } = false;
        /// <summary>
        /// Null means an action has just reset it; WaitActionInterrupt polls this value to see
        /// whether an interrupted action has stopped.
        /// </summary>
        internal static EnumCopilotStatus? CurrentStatus
        {
            get
            {
                return m_emCurrentStatus;
            }
            set
            {
                m_emCurrentStatus = value;
            }
        }

        /// <summary>
        /// Builds the version query from ServerUrl and the environment, e.g. EnvName "test" gives
        /// ".../queryNewVersion?environment=test", and blocks on the HTTP call. Any failure
        /// (network, non-success status, bad JSON) is logged and returns null, so every caller must
        /// handle null.
        /// </summary>
        public static CopilotUrlConfig GetCopilotConfigUrl()
        {
            string env= GlobalSetting.EnvName;
            if (string.IsNullOrEmpty(env))
            {
                LogUtil.Logger.Warn($"******GetCopilotConfigUrl*****: GlobalSetting.EnvName is null, set prod");
                env = "prod";
            }
 
            string url = GlobalSetting.GetAssignEnvData().ServerUrl + "/app-version-manage-server/version/queryNewVersion?environment=" + env;
            CopilotUrlConfig copilotConfigUrl = null;
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    copilotConfigUrl = JsonConvert.DeserializeObject<CopilotUrlConfig>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"GetCopilotConfigInfo is error：{ex.Message}");
                }
            }
            return copilotConfigUrl;
        }


        /// <summary>
        /// Checks only the final installer path, not the .tmp file.
        /// </summary>
        public static bool IsSetupFileExisted()
        {
            var b = !string.IsNullOrWhiteSpace(_setupFilePath) && File.Exists(_setupFilePath);
            LogUtil.Logger.Info($"IsSetupFileFromCopilot {b}");
            return b;

        }

        /// <summary>
        /// True when the installer exists and either the server gives no usable version or its
        /// trimmed version equals the file's ProductVersion. For example, server "2.1.0 " and file
        /// "2.1.0" give true. A missing file returns false without any network call.
        /// </summary>
        public static bool IsSetupFileFromCopilot()
        {

            if (IsSetupFileExisted())
            {
                var copilotConfigUrl = GetCopilotConfigUrl();
                if (copilotConfigUrl == null || string.IsNullOrWhiteSpace(copilotConfigUrl.Version))
                {
                    return true;
                }
                var fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(_setupFilePath);
                LogUtil.Logger.Info($"IsSetupFileFromCopilot true");
                return copilotConfigUrl.Version.Trim() == fileInfo?.ProductVersion?.Trim();
            }
            return false;
        }

        /// <summary>
        /// Checks only the .tmp download file.
        /// </summary>
        public static bool IsTempSetupFileExisted()
        {
            var b = !string.IsNullOrWhiteSpace(_setupFilePath_Temp) && File.Exists(_setupFilePath_Temp);
            LogUtil.Logger.Info($"IsTempSetupFileExisted true");
            return b;
        }

        /// <summary>
        /// True when the .tmp file is absent or was deleted; false only when File.Delete throws,
        /// and that exception is swallowed.
        /// </summary>
        public static bool DeleteSetupTempFile()
        {
            bool isSucceed = false;
            try
            {
                if (!File.Exists(_setupFilePath_Temp))
                {
                    return true;
                }

                File.Delete(_setupFilePath_Temp);
                isSucceed = true;
            }
            catch
            {
                LogUtil.Logger.Warn("DeleteSetupTempFile failed!");
            }
            LogUtil.Logger.Info($"DeleteSetupTempFile {isSucceed}");
            return isSucceed;
        }

        public static string GetSetupFilePath()
        {
            return _setupFilePath;
        }

        /// <summary>
        /// Sends a HEAD request and puts Content-Length into Data. A non-success status or a
        /// missing header still returns Success true with Data 0. Only an exception sets Success
        /// false.
        /// </summary>
        private DataResultEx<long> GetRemoteFileSize(string url)
        {
            var result = new DataResultEx<long>() { Success = true };
            var client = new HttpClient();
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Head, url);
                // Blocks the calling thread until the headers arrive.
                var response = client.SendAsync(request).Result;
                if (response.IsSuccessStatusCode)
                {
                    if (response.Content.Headers.Contains("Content-Length"))
                    {
                        long totalSize = response.Content.Headers.ContentLength.GetValueOrDefault();
                        result.Data = totalSize;
                    }
                }
                else
                {
                    LogUtil.Logger.Info($"Failed to fetch headers. Status code: {response.StatusCode}");
                }
                request.Dispose();
                response.Dispose();
                return result;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Error fetching file size: {ex.Message},ex: {ex}");
                result.Message = ex.Message;
                result.Data = 0L;
                result.Success = false;
                return result;
            }
            finally
            {
                client.Dispose();
            }
        }
        /// <summary>
        /// Refuses to start while another download is running. Otherwise it resets status and
        /// percentage, reads the remote size, and streams the body in 4096-byte chunks into the
        /// .tmp file, sending an event each time the whole-number percent changes. The result
        /// succeeds only when the bytes written equal the remote size; only then is the file copied
        /// to the final path. deployDto is not read.
        /// </summary>
        public async Task<DataResultEx<long>> DownloadFile(CopilotUrlConfig dsConfig, CopilotDeployDto deployDto)
        {
            var result = new DataResultEx<long>() { Success = true };
            // Re-entry case: Success is false, Code is Downloading, and Data and Percentage carry
            // the running percentage; the running download is left alone.
            if (IsCopilotLoading)
            {
                CurrentStatus = EnumCopilotStatus.Downloading;
                result.Success = false;
                result.Data = ActionPercentage;
                result.Code = (int)EnumCopilotStatus.Downloading;
                result.Message = $"BaiyingCopilot is downloading, percentage is {ActionPercentage}";
                result.Percentage = ActionPercentage;
                return result;
            }
            EnumCopilotStatus? interruptStatus;
            interruptStatus = null;
            CurrentStatus = interruptStatus;
            ActionPercentage = 0;

            System.Net.HttpWebRequest request = null;
            try
            {
                string tempFilePath = _setupFilePath_Temp;
                LogUtil.Logger.Info("The file has saved to " + tempFilePath + ".");
                // The remote size is taken before the GET, and the final success check compares
                // against it.
                var serverFileResult = GetRemoteFileSize(dsConfig.DownloadUrl);
                if (serverFileResult.Success == false)
                {
                    CurrentStatus = EnumCopilotStatus.DownloadInterrupted;
                    return serverFileResult;
                }
                var remoteFileSize = serverFileResult.Data;
                // The stream below opens in Append mode, so a leftover .tmp would be extended
                // rather than replaced and the size check could never match.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
                request = (System.Net.HttpWebRequest)WebRequest.Create(dsConfig.DownloadUrl);
                string customMethodName = "CopilotStatusChanged";
                LogUtil.Logger.Info("Download start！");
                _emTypeInterrupted = null;
                if (_synchronizationContext == null)
                {
                    _synchronizationContext = SynchronizationContext.Current;
                }
                // Synchronous GET; HTTP errors and network failures throw into the outer catch,
                // which reports failure.
                using (System.Net.HttpWebResponse response =(HttpWebResponse) request.GetResponse())
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (FileStream fileStream = new FileStream(tempFilePath, FileMode.Append, FileAccess.Write))
                        {
                            long bytesDownloaded = 0;
                            byte[] buffer = new byte[4096];
                            IsCopilotLoading = true;
                            int tmpPercentage = 0;
                            CopilotDeployStatus downloadStatus = new CopilotDeployStatus()
                            {
                                Name = "EvritraCopilot",
                                FullName = "EvritraCopilot",
                                Status = EnumCopilotStatus.Downloading,
                                Percentage = 0,
                                IsCopilot=true
                            };
                            CurrentStatus = EnumCopilotStatus.Downloading;
                            int bytesRead;
                            while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fileStream.Write(buffer, 0, bytesRead);
                                bytesDownloaded += bytesRead;
                                // The check comes after the chunk is written, so an interrupted
                                // download leaves a partial .tmp file and the size comparison
                                // below fails.
                                if (_emTypeInterrupted == EnumCopilotStatus.Downloading)
                                {
                                    CurrentStatus = EnumCopilotStatus.DownloadInterrupted;
                                    LogUtil.Logger.Info($"Download interrupted, percent: {tmpPercentage}");
                                    break;
                                }
                                try
                                {
                                    // E.g. remote size 10,000,000: after 2,500,000 bytes this
                                    // gives 25.0. The next event fires only once 2,600,000 bytes
                                    // push the truncated value to 26, so at most about 100
                                    // progress events are sent.
                                    double percentage = ((bytesDownloaded * 1.0) / (remoteFileSize * 1.0));
                                    percentage *= 100;
                                    if (tmpPercentage != (int)percentage)
                                    {
                                        tmpPercentage = (int)percentage;
                                        ActionPercentage = tmpPercentage;
                                        downloadStatus.Percentage = tmpPercentage;
                                        customMethodName = "CopilotStatusChanged";
                                        await SendProgress(downloadStatus);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogUtil.Logger.Error($"Download Copilot File error, message is{ex.Message}");
                                }

                                // Runs only when the running total is an exact multiple of
                                // 1,000,000 bytes, which depends on how many bytes each Read
                                // returns.
                                if (bytesDownloaded % 1000000 == 0)
                                {
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();
                                }
                            }
                            // Exact byte equality is the only success criterion; an interrupt or a
                            // short stream both fail here.
                            result.Success = bytesDownloaded == remoteFileSize;
                            // The final event is built inline rather than through SendProgress:
                            // DownloadFinished with 100, or DownloadInterrupted with the last
                            // whole percent reached.
                            CopilotDeployStatus setupStatus = new CopilotDeployStatus() { Name = "EvritraCopilot", FullName = "EvritraCopilot" };
                            setupStatus.Status = result.Success ? EnumCopilotStatus.DownloadFinished : EnumCopilotStatus.DownloadInterrupted;
                            setupStatus.Percentage = result.Success ? 100 : tmpPercentage;
                            setupStatus.IsCopilot = true;
                            customMethodName = "CopilotStatusChanged";
                            var data = setupStatus;
                            ServiceRequestEnvelope<string, CopilotDeployStatus> envelope = new ServiceRequestEnvelope<string, CopilotDeployStatus>(customMethodName, data);
                            await CommonHelper.FireCustomEvent("serviceListenerHandle", envelope);
                        }
                    }
                }
                // Copies rather than moves, overwriting any older installer, then removes the .tmp
                // file after a short delay.
                if (result.Success)
                {
                    File.Copy(tempFilePath, _setupFilePath, true);
                    await Task.Delay(200);
                    File.Delete(tempFilePath);
                }
                LogUtil.Logger.Info("Download Copilot File " + (result.Success ? "succeed" : "failed"));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("DownloadCopilotFileWithResume failed, the msg is: " + ex.Message + ".");
                result.Message = "Copilot download failed, the msg is: " + ex.Message;
                result.Success = false;
            }
            finally
            {
                // Clears the loading guard on every path after the re-entry check. The percentage
                // goes to 100 on success, and the final status is derived only from
                // result.Success.
                IsCopilotLoading = false;
                ActionPercentage = result.Success ? 100 : ActionPercentage;
                request?.Abort();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                CurrentStatus = result.Success ? EnumCopilotStatus.DownloadFinished : EnumCopilotStatus.DownloadInterrupted;
            }
            return result;
        }

        /// <summary>
        /// Refuses to start while another install runs. Otherwise it reports Installed* at once if
        /// the product is already present, or NotInstalled if there is no installer file. If
        /// neither applies, it runs the installer hidden, waits for it to exit and re-checks the
        /// installation. The finally block always sends a last event and replaces result.Data with
        /// the final status name.
        /// </summary>
        public async Task<DataResultEx<string>> SilentSetupCopilot(CopilotDeployDto deployDto)
        {
            Random random = new Random();
            CopilotDeployStatus setupStatus = new CopilotDeployStatus() { IsCopilot=true,Status=EnumCopilotStatus.Installing, Name = "EvritraCopilot", FullName = "EvritraCopilot", Percentage = 0 };
            var result = new DataResultEx<string>() { Success = false, Data = EnumCopilotStatus.Installing.ToString() };
            if (IsCopilotDeploying)
            {
                CurrentStatus = EnumCopilotStatus.Installing;
                result.Code = (int)EnumCopilotStatus.Installing;
                result.Data = EnumCopilotStatus.Installing.ToString();
                return result;
            }
            EnumCopilotStatus? interruptStatus = null;
            CurrentStatus = interruptStatus;
            ActionPercentage = 0;
            IsCopilotDeploying = true;
            // Only Version is used here; the result may be null, and then an existing install is
            // classed as InstalledNotByCopilot.
            var dsConfig = GetCopilotConfigUrl();
            Process process = new Process();
            CancellationTokenSource cts = new CancellationTokenSource();
            try
            {
                (var isInstalled, var s) = IsCopilotInstalled();
                //check if copilot installed
                if (isInstalled)
                {
                    ActionPercentage = 100;
                    result.Data = EnumCopilotStatus.InstalledByCopilot.ToString(); 
                    LogUtil.Logger.Info($"Copilot Has installed.");
                    result.Success = true;
                    result.Percentage = ActionPercentage;
                    // The installed version must equal the server version exactly to count as
                    // InstalledByCopilot; the finally block then copies this status into
                    // result.Data.
                    CurrentStatus = (s == dsConfig?.Version) ? EnumCopilotStatus.InstalledByCopilot : EnumCopilotStatus.InstalledNotByCopilot;
                    return result;
                }
                //check setupfile ex
                if (!File.Exists(_setupFilePath))
                {
                    CurrentStatus = EnumCopilotStatus.NotInstalled;
                    LogUtil.Logger.Info($"The installation of BaiyingCopilot does not exist: {_setupFilePath}.");
                    result.Data = EnumCopilotStatus.NotInstalled.ToString();
                    return result;
                }
                // With this flag false, progress is simulated. It sends a random value of 1–9,
                // then one from the previous value up to 24, then up to 74 after launch (upper
                // bounds are exclusive), e.g. 6, 17, 52. Each lower bound stays below its cap, so
                // Random.Next never gets an inverted range.
                bool bUseRealPercentage = false;
                LogUtil.Logger.Info($"Remote version : {dsConfig?.Version}");

                if (!bUseRealPercentage)
                {
                    ActionPercentage = random.Next(1, 10);
                    setupStatus.Percentage = ActionPercentage;
                    await SendProgress(setupStatus);
                }

                string arguments = $"/VERYSILENT";
                if (!bUseRealPercentage)
                {
                    ActionPercentage = random.Next(setupStatus.Percentage, 25);
                    setupStatus.Percentage = ActionPercentage;
                    await SendProgress(setupStatus);
                }

                CurrentStatus = EnumCopilotStatus.Installing;
                if (_synchronizationContext == null)
                    _synchronizationContext = SynchronizationContext.Current;
                LogUtil.Logger.Info($"SilentSetup start: run {SetupFileName} process");
                process.StartInfo.FileName = _setupFilePath;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.UseShellExecute = false;
                process.Start();
                if (!bUseRealPercentage)
                {
                    ActionPercentage = random.Next(setupStatus.Percentage, 75);
                    setupStatus.Percentage = ActionPercentage;
                    await SendProgress(setupStatus);
                }
                else
                {
                    // Would relay installer-sent percentages through GetInstallProgress until the
                    // token is cancelled after exit.
                    Task t = Task.Run(async () =>
                    {
                        await GetInstallProgress(cts);
                    });
                }
                CurrentStatus = EnumCopilotStatus.Installing;
                // Blocks with no timeout until the installer exits. The exit code is not read;
                // success is judged only by IsCopilotInstalled below.
                process.WaitForExit();
                // Stops the GetInstallProgress loop if one was started.
                cts.Cancel();
                LogUtil.Logger.Info($"SilentSetup end:  {SetupFileName} process exits");
                (isInstalled, _) = IsCopilotInstalled();
                if (isInstalled)
                {
                    ActionPercentage = 100;
                    setupStatus.Percentage = 100;
                    result.Success = true;
                    result.Percentage = 100;
                    result.Message = "Copilot安装成功";
                    LogUtil.Logger.Info($"SilentSetupCopilot Finished(Successful).");
                }
                else
                {
                    // On failure, one more simulated step below 85 is sent, so the bar never
                    // reaches 100.
                    if (!bUseRealPercentage)
                    {
                        ActionPercentage = random.Next(setupStatus.Percentage, 85);
                        setupStatus.Percentage = ActionPercentage;
                    }
                }
                CurrentStatus = isInstalled ? EnumCopilotStatus.InstalledByCopilot : EnumCopilotStatus.InstallInterrupted;
                setupStatus.Status = (EnumCopilotStatus)CurrentStatus;
                await SendProgress(setupStatus);
                // The installer is deleted only after a successful install, so a failed install
                // can run again from the same file.
                if (isInstalled && File.Exists(_setupFilePath))
                {
                    File.Delete(_setupFilePath);
                }
                DeleteSetupTempFile();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"SilentSetupCopilot exception msg is: {ex.Message}.");
                // Only an Installing state becomes InstallInterrupted; any earlier status set
                // before the exception is kept.
                if (CurrentStatus == EnumCopilotStatus.Installing)
                {
                    CurrentStatus = EnumCopilotStatus.InstallInterrupted;
                }
                result.Success = false;
                result.Message = "Copilot安装失败: " + ex.Message;
            }
            finally
            {
                // A status still null here (e.g. an exception before any status was set) becomes
                // InstalledNotByCopilot, so the cast below never sees null.
                CurrentStatus = CurrentStatus ?? EnumCopilotStatus.InstalledNotByCopilot;
                result.Data = CurrentStatus.ToString();
                setupStatus.Status = (EnumCopilotStatus)CurrentStatus;
                // Cleared before the awaited send so a new call is no longer blocked while the
                // final event goes out.
                IsCopilotDeploying = false;
                await SendProgress(setupStatus);
                // cancellation
                cts.Dispose();
                process?.Close();
                process?.Dispose();

                LogUtil.Logger.Info($"Silent Setup Finished！");
            }
            return result;
        }

        /// <summary>
        /// Raises the interrupt flag, then waits for the running action to leave the given state.
        /// Cleanup runs only if it did leave: Installing deletes the install folder under Program
        /// Files (x86), and Downloading deletes the .tmp file.
        /// </summary>
        private async Task InterruptCurrentActionAsync(EnumCopilotStatus emTypeInterrupted)
        {
            LogUtil.Logger.Info("InterruptCurrentAction: " + emTypeInterrupted.ToString());
            _emTypeInterrupted = emTypeInterrupted;
            if (!await WaitActionInterrupt(emTypeInterrupted))
            {
                return;
            }
            if (emTypeInterrupted == EnumCopilotStatus.Installing)
            {
                try
                {
                    string installFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Evritra", "BaiyingOfficeAi");
                    if (Directory.Exists(installFolder))
                    {
                        Directory.Delete(installFolder, true);
                        LogUtil.Logger.Info($"InterruptCurrentAction: directory deleted");
                    }
                }
                catch (Exception)
                {
                    LogUtil.Logger.Warn("InterruptCurrentAction 'Installing' --- Delete Install Folder, failed");
                }
            }
            else if (emTypeInterrupted == EnumCopilotStatus.Downloading)
            {
                DeleteSetupTempFile();
            }
        }

        /// <summary>
        /// With no captured context this blocks until the interrupt finishes. Otherwise Send runs
        /// an async lambda, which returns to Send at its first await, so cleanup may still be
        /// running when this method returns.
        /// </summary>
        internal void InterruptCurrentAction(EnumCopilotStatus emTypeInterrupted)
        {
            if (_synchronizationContext == null)
            {
                InterruptCurrentActionAsync(emTypeInterrupted).GetAwaiter().GetResult();
            }
            else
            {
                _synchronizationContext?.Send(async c =>
                {
                    await InterruptCurrentActionAsync(emTypeInterrupted);

                }, null);
            }

        }
        /// <summary>
        /// Kills the process tree of any installer process whose main module is exactly the stored
        /// installer path, then every process named "BYCopilotSetup.tmp" whatever its path. One
        /// exception, e.g. when reading MainModule, ends both passes.
        /// </summary>
        private void KillSetupProcess()
        {
            //kill process
            try
            {
                string setupName = Path.GetFileNameWithoutExtension(SetupFileName);
                // Kill Setup execute file
                Process[] processes = Process.GetProcessesByName(setupName);
                LogUtil.Logger.Info($"KillSetupProcess: 1、Kill Setup execute file");
                foreach (Process process in processes)
                {
                    if (process?.MainModule?.FileName == _setupFilePath)
                    {
                        ProcessTool.KillTree(process);
                    }
                }
                // Kill Setup temp Process
                Process[] processes_2 = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(SetupFileName) + ".tmp");
                LogUtil.Logger.Info($"KillSetupProcess: 2、Kill temp Process");
                foreach (Process process in processes_2)
                {
                    ProcessTool.KillTree(process);
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Info($"KillSetupProcess Kill process failed");
            }
        }

        /// <summary>
        /// For Installing it kills the setup processes and sets CurrentStatus at once, so the loop
        /// is skipped and the method returns true. For other states it polls every 300 ms. With
        /// iTimes 4, iT runs 0..5 and the loop breaks after the sixth delay, about 1.8 s. The
        /// method returns true only when the status is non-null and has moved off the given type.
        /// </summary>
        private async Task<bool> WaitActionInterrupt(EnumCopilotStatus type, int iTimes = 4)
        {
            int iT = 0;
            if (type == EnumCopilotStatus.Installing)
            {
                KillSetupProcess();
                CurrentStatus = EnumCopilotStatus.InstalledNotByCopilot;
            }

            while (CurrentStatus == type)
            {
                await Task.Delay(300);
                if (iT > iTimes)
                {
                    break;
                }
                iT++;
            }
            return CurrentStatus != null && CurrentStatus != type;
        }

        /// <summary>
        /// Resets the percentage and loops until cancelled, treating each matching message's WParam
        /// as a percent. GetMessage blocks until a message arrives for the calling thread, so a
        /// cancel is noticed only after the next message returns.
        /// </summary>
        private static async Task GetInstallProgress(CancellationTokenSource cts)
        {
            ActionPercentage = 0;
            CopilotDeployStatus setupStatus = new CopilotDeployStatus() { IsCopilot = true, Status = EnumCopilotStatus.Installing, Name = "EvritraCopilot", FullName = "EvritraCopilot", Percentage = 0 };
            uint wFilterMin = 0;
            uint wFilterMax = 0;
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    if (BaiyingCopilotSetup.GetMessage(out var msg, WM_msg, wFilterMin, wFilterMax))
                    {
                        ActionPercentage = (int)msg.WParam;
                        setupStatus.Percentage = ActionPercentage;
                        await SendProgress(setupStatus);
                    }
                }
                catch (TaskCanceledException) { break; }
            }
        }

        /// <summary>
        /// Win32 GetMessage; the second parameter here receives WM_msg.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "GetMessage")]
        public static extern bool GetMessage(out MSG msg, int hWnd, uint wFilterMin, uint wFilterMax);

        /// <summary>
        /// Sequential layout keeps the field order that marshaling of MSG depends on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MSG
        {
            public IntPtr Hwnd;
            public uint Message;
            public IntPtr WParam;
            public IntPtr LParam;
            public uint Time;
        }

        /// <summary>
        /// Every progress update from the install path and GetInstallProgress, and the in-loop
        /// download updates, go out as this "CopilotStatusChanged" envelope on the
        /// "serviceListenerHandle" channel.
        /// </summary>
        private static async Task SendProgress(CopilotDeployStatus setupStatus)
        {
            string customMethodName = "CopilotStatusChanged";
            ServiceRequestEnvelope<string, CopilotDeployStatus> envelope = new ServiceRequestEnvelope<string, CopilotDeployStatus>(customMethodName, setupStatus);
            await CommonHelper.FireCustomEvent("serviceListenerHandle", envelope);
        }
        /// <summary>
        /// check baiying is installed or not
        /// </summary>
        /// <returns></returns>
        public static (bool, string) IsCopilotInstalled()
        {
            // An install counts only if the configured folder exists, an installed version is
            // known, that version's subfolder exists and it holds at least 16 top-level files. For
            // example, 15 files give (false, null). On success the version string is returned for
            // comparison with the server version.
            string installFolder = CopilotConsts.GetInstalledPath();
            if (string.IsNullOrWhiteSpace(installFolder) || !Directory.Exists(installFolder))
            {
                return (false, null);
            }
            string installedVersion = CopilotConsts.GetInstalledVersion();
            if (string.IsNullOrWhiteSpace(installedVersion))
            {
                return (false, null);
            }

            installFolder = Path.Combine(installFolder, installedVersion);
            if (!Directory.Exists(installFolder))
            {
                return (false, null);
            }
            var files = Directory.GetFiles(installFolder, "*", SearchOption.TopDirectoryOnly);
            if (files == null || files.Length < 16)
            {
                return (false, null);
            }

            return (true, installedVersion);
        }

        /// <summary>
        /// Returns an empty string for a missing file, otherwise the MD5 digest as 32 uppercase hex
        /// characters with BitConverter's dashes removed. The file is opened read-only and shared
        /// for reading.
        /// </summary>
        public static string GetFileMD5(string path)
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                {
                    return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "");
                }
            }
        }
    }
}
