using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using ValdeRel.GlobalData;
using ValdeRel.Models;
using ValdeRel.Models.Consts;
using ValdeRel.Models.Device;
using ValdeRel.Models.Ollama;
using ValdeRel.Utils;

namespace ValdeRel.FuncLogic
{
    /// <summary>
    /// The local LLM runtime (Ollama) and its deepseek-r1 models as the addin sees them. The runtime is installed when
    /// its setup's uninstall key stands under the user's hive (its InstallLocation holds ollama.exe); its setup is
    /// downloaded, with resume, from the address the server's Ollama config names. Models are the manifests in the
    /// runtime's models folder; they are pulled, run in sessions and removed through the runtime's command line.
    /// Changes are told to listeners as OllamaStatusChange (the runtime), DeepSeekStatusChange (a model's deployment)
    /// and DeepSeekRunningStatusChange (a model's session).
    /// </summary>
    public class OllamaSetupDeepSeek
    {
        private const string Model = "deepseek-r1";

        private const string OllamaConfigPath = "/chatbot-server/modelCheck/getOllamaConfig";

        private static readonly object _lock = new object();

        private static readonly List<DeployStatus> _statusList = new List<DeployStatus>();

        private static readonly Dictionary<string, DeepSeekRunningStatus> _running = new Dictionary<string, DeepSeekRunningStatus>();

        private static readonly HashSet<string> _pulling = new HashSet<string>();

        private static int? _downloadPercentage;

        private static bool _deploying;

        public static OllamaSetupDeepSeek Instance { get; } = new OllamaSetupDeepSeek();

        /// <summary>
        /// The models being downloaded or deployed, and those whose deployment ended since.
        /// </summary>
        public static List<DeployStatus> DeepSeekStatusList
        {
            get
            {
                lock (_lock)
                {
                    return new List<DeployStatus>(_statusList);
                }
            }
        }

        public static bool IsInstalledOllama()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(OllamaConsts._ollamaRegistySubPath))
            {
                return key != null;
            }
        }

        public static void RegistrChange(RegistryChangeEventArgs eventArgs)
        {
            var installed = IsInstalledOllama();
            FireOllamaStatus(installed ? OllamaStatusEnum.Deployed : OllamaStatusEnum.NotDeployed, installed ? 100 : 0);
        }

        /// <summary>
        /// The runtime's name of a model: a deepseek-r1 tag ("7b") becomes "deepseek-r1:7b"; a name with its model part
        /// is kept.
        /// </summary>
        public static string GetModelFullName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            name = name.Trim().ToLowerInvariant();
            return name.Contains(":") ? name : Model + ":" + name;
        }

        /// <summary>
        /// The deepseek-r1 models the runtime holds: one manifest file a tag, under OLLAMA_MODELS when it is set, else
        /// under the user's profile.
        /// </summary>
        public static DataResult<List<OllamaModeInfo>> GetDcModelFileEx()
        {
            var result = new DataResult<List<OllamaModeInfo>> { Data = new List<OllamaModeInfo>() };
            try
            {
                var models = Environment.GetEnvironmentVariable(OllamaConsts._envPath_OLLAMA_MODELS);
                var folder = (string.IsNullOrEmpty(models)
                    ? Path.Combine(Environment.GetEnvironmentVariable(OllamaConsts._envPath_USERPROFILE) ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), OllamaConsts._envPath_USERPROFILE_Url)
                    : Path.Combine(models, OllamaConsts._envPath_OLLAMA_MODELS_Url)).Replace('\\', Path.DirectorySeparatorChar);
                if (Directory.Exists(folder))
                {
                    result.Data = Directory.GetFiles(folder).Select(file => new OllamaModeInfo
                    {
                        Name = Path.GetFileName(file),
                        FullName = GetModelFullName(Path.GetFileName(file)),
                        CreateTime = File.GetCreationTime(file),
                        Status = OllamaStatusEnum.Deployed,
                        Percentage = 100,
                        IsOllama = true,
                    }).ToList();
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
                LogUtil.Logger.Error("GetDcModelFileEx error, message is " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Records a model's deployment status and tells it to listeners.
        /// </summary>
        public static void SyncOllamaDeployStatus(string fullName, OllamaStatusEnum status, int percentage = 0, string message = null)
        {
            string json;
            lock (_lock)
            {
                var item = _statusList.FirstOrDefault(c => c.FullName == GetModelFullName(fullName));
                if (item == null)
                {
                    item = new DeployStatus { FullName = fullName, IsOllama = true };
                    item.Name = item.FullName.Substring(item.FullName.IndexOf(':') + 1);
                    _statusList.Add(item);
                }

                item.Status = status;
                item.Percentage = percentage;
                item.Message = message;
                json = JsonConvert.SerializeObject(item);
            }

            CommonHelper.FireCustomEventJson(OllamaConsts._deepSeekStatusEventName, json);
        }

        /// <summary>
        /// The server's Ollama config (the setup's address, size and MD5), or null when it cannot be read.
        /// </summary>
        public static DSConfig GetOllamaConfigUrl()
        {
            var url = GlobalSetting.GetAssignEnvData().ServerUrl + OllamaConfigPath;
            try
            {
                using (var client = new HttpClient())
                {
                    return JsonConvert.DeserializeObject<BaiyingResult<DSConfig>>(client.GetStringAsync(url).GetAwaiter().GetResult())?.Data;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetOllamaConfigUrl {url} error, message is {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Downloads the runtime's setup to OllamaSetupFilePath through a .tmp file that a later call resumes (a server
        /// that sends the whole file again starts it over); the file is kept when its size and MD5 are the config's.
        /// Code 10 (Downloading) while another download runs.
        /// </summary>
        public DataResultEx<string> DownloadFileWithResume(DSConfig dsConfig, OllamaDeployDto deployDto)
        {
            var result = new DataResultEx<string> { Data = OllamaConsts.OllamaSetupFilePath };
            var model = GetModelFullName(deployDto?.SaveName);
            if (string.IsNullOrEmpty(dsConfig?.Ollama))
            {
                result.Message = "The Ollama config is not found";
                return result;
            }

            lock (_lock)
            {
                if (_downloadPercentage != null)
                {
                    result.Code = (int)OllamaStatusEnum.Downloading;
                    result.Percentage = _downloadPercentage.Value;
                    result.Message = $"Ollama is downloading, percentage is {result.Percentage}";
                    return result;
                }

                _downloadPercentage = 0;
            }

            var tempFile = OllamaConsts.OllamaSetupFilePath + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(tempFile));
                long done = File.Exists(tempFile) ? new FileInfo(tempFile).Length : 0;
                if (dsConfig.Size <= 0 || done < dsConfig.Size)
                {
                    var request = (HttpWebRequest)WebRequest.Create(dsConfig.Ollama);
                    if (done > 0)
                    {
                        request.AddRange(done);
                    }

                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    {
                        done = response.StatusCode == HttpStatusCode.PartialContent ? done : 0;
                        var total = dsConfig.Size > 0 ? dsConfig.Size : done + response.ContentLength;
                        LogUtil.Logger.Info($"Download Ollama from {dsConfig.Ollama}, {done} of {total} bytes present");
                        using (var file = new FileStream(tempFile, done > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                        {
                            var buffer = new byte[4096];
                            int read;
                            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                file.Write(buffer, 0, read);
                                done += read;
                                var percentage = total > 0 ? (int)(done * 100 / total) : 0;
                                if (percentage != result.Percentage)
                                {
                                    _downloadPercentage = result.Percentage = percentage;
                                    ReportProgress(OllamaStatusEnum.Downloading, percentage, model);
                                }
                            }
                        }
                    }
                }

                if (dsConfig.Size > 0 && done < dsConfig.Size)
                {
                    // Kept for the next call to resume.
                    result.Message = $"The Ollama download stopped at {done} of {dsConfig.Size} bytes";
                }
                else
                {
                    result.Success = (dsConfig.Size <= 0 || done == dsConfig.Size)
                        && (string.IsNullOrEmpty(dsConfig.Md5) || string.Equals(BaiyingCopilotSetup.GetFileMD5(tempFile), dsConfig.Md5, StringComparison.OrdinalIgnoreCase));
                    if (result.Success)
                    {
                        File.Copy(tempFile, OllamaConsts.OllamaSetupFilePath, true);
                        result.Percentage = 100;
                    }
                    else
                    {
                        result.Message = "The downloaded Ollama setup is not the one the config names";
                    }

                    File.Delete(tempFile);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("DownloadFileWithResume failed, the msg is: " + ex.Message);
                result.Message = "Ollama download failed, the msg is: " + ex.Message;
            }
            finally
            {
                lock (_lock)
                {
                    _downloadPercentage = null;
                }
            }

            ReportProgress(result.Success ? OllamaStatusEnum.DownloadFinished : OllamaStatusEnum.DownloadError, result.Percentage,
                result.Success ? null : model);
            return result;
        }

        /// <summary>
        /// Runs the downloaded setup silently and waits for it; the runtime is then installed when its key stands, and the
        /// setup file is deleted. Code 3 (Deploying) while another setup runs.
        /// </summary>
        public DataResultEx<string> SilentSetupOllama(OllamaDeployDto deployDto)
        {
            var result = new DataResultEx<string>();
            var model = GetModelFullName(deployDto?.SaveName);
            if (IsInstalledOllama())
            {
                result.Success = true;
                result.Percentage = 100;
                return result;
            }

            lock (_lock)
            {
                if (_deploying)
                {
                    result.Code = (int)OllamaStatusEnum.Deploying;
                    result.Message = "Ollama is deploying";
                    return result;
                }

                _deploying = true;
            }

            try
            {
                if (!File.Exists(OllamaConsts.OllamaSetupFilePath))
                {
                    result.Code = (int)OllamaStatusEnum.NotDeployed;
                    result.Message = "The Ollama setup is not downloaded";
                    return result;
                }

                ReportProgress(OllamaStatusEnum.Deploying, 0, model);
                using (var process = Process.Start(new ProcessStartInfo(OllamaConsts.OllamaSetupFilePath, "/VERYSILENT")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                }))
                {
                    process.WaitForExit();
                    LogUtil.Logger.Info("SilentSetupOllama: the setup exited with " + process.ExitCode);
                }

                result.Success = IsInstalledOllama();
                if (result.Success)
                {
                    result.Percentage = 100;
                    File.Delete(OllamaConsts.OllamaSetupFilePath);
                }
                else
                {
                    result.Message = "The Ollama setup ended without installing it";
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SilentSetupOllama exception msg is: " + ex.Message);
                result.Message = "Ollama setup failed: " + ex.Message;
            }
            finally
            {
                lock (_lock)
                {
                    _deploying = false;
                }
            }

            ReportProgress(result.Success ? OllamaStatusEnum.Deployed : OllamaStatusEnum.DeployError, result.Percentage, result.Success ? null : model);
            return result;
        }

        /// <summary>
        /// This device's facts (model, processor, memory, disks, graphics) that decide which model it can run.
        /// </summary>
        public ComputerSystemInfo GetDeepDeviceInfos()
        {
            using (var timeout = new CancellationTokenSource(15000))
            {
                return DeviceHelper.GetComputeInfo(timeout.Token);
            }
        }

        /// <summary>
        /// True when the runtime and a model are installed. dcModel receives the installed models' names (oldest
        /// first, comma separated); setupInfo the environment as JSON. With checkEnv the runtime is also run, so one
        /// that does not start counts as not installed.
        /// </summary>
        public bool IsSetupDeepSeek(bool checkEnv, ref string setupInfo, ref string dcModel)
        {
            var models = GetDcModelFileEx().Data.OrderBy(c => c.CreateTime).Select(c => c.FullName).ToList();
            var ollama = IsInstalledOllama();
            string version = null;
            if (checkEnv && ollama)
            {
                ollama = RunOllama("--version", out version) == 0;
            }

            dcModel = string.Join(",", models);
            var deepseek = ollama && models.Count > 0;
            setupInfo = JsonConvert.SerializeObject(new { ollama, version, deepseek, models });
            return deepseek;
        }

        /// <summary>
        /// The tag of the first model in a list IsSetupDeepSeek gave ("deepseek-r1:7b,..." gives "7b").
        /// </summary>
        public string GetDCModelVersionByStr(string dcModel)
        {
            var first = dcModel?.Split(',').FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));
            return first == null ? string.Empty : first.Substring(first.IndexOf(':') + 1);
        }

        /// <summary>
        /// Starts a session on the model; with loadReport its Running event carries the model's stored report.
        /// </summary>
        public void StartOllamaSession(string version, bool loadReport)
        {
            var fullName = GetModelFullName(version);
            var report = loadReport ? CommonHelper.ReadDataAccessConfig(OllamaConsts._ollamaModeDeviceInfoKey + "-" + fullName) : null;
            StartSession(new DeepSeekRunningStatus { Name = version, FullName = fullName, BeginTime = DateTime.Now }, report);
        }

        /// <summary>
        /// Starts a session on status.FullName (`ollama run`) unless one runs, and listens on a thread of its own until the
        /// session ends, StopFlag is set or status.Process (the app using it) exits; the session is then stopped.
        /// </summary>
        public void RunDeepSeekListenerEx(DeepSeekRunningStatus status)
        {
            StartSession(status, null);
        }

        /// <summary>
        /// Stops the session on the model, if one runs, and waits for it to end.
        /// </summary>
        public void StopDeepSeekListenerEx(string fullName)
        {
            DeepSeekRunningStatus status;
            lock (_lock)
            {
                _running.TryGetValue(GetModelFullName(fullName), out status);
            }

            if (status != null)
            {
                status.StopFlag = true;
                status.CurrentThread.Join(10000);
            }
        }

        /// <summary>
        /// Deploys the model (`ollama pull`), telling its progress; once deployed its report (this device's facts and the
        /// deployment's times) is stored. Code 10 (Downloading) while the model is already being pulled; on failure the
        /// message is the runtime's.
        /// </summary>
        public DataResultEx<string> OllamaRunDeepseek(string savename)
        {
            var result = new DataResultEx<string>();
            var fullName = GetModelFullName(savename);
            lock (_lock)
            {
                if (!_pulling.Add(fullName))
                {
                    result.Code = (int)OllamaStatusEnum.Downloading;
                    result.Percentage = _statusList.FirstOrDefault(c => c.FullName == fullName)?.Percentage ?? 0;
                    result.Message = fullName + " is downloading";
                    return result;
                }
            }

            try
            {
                var begin = DateTime.Now;
                SyncOllamaDeployStatus(fullName, OllamaStatusEnum.Downloading);
                var code = RunOllama("pull " + fullName, out var output, line =>
                {
                    var match = Regex.Match(line, @"(\d+)%");
                    if (match.Success && int.Parse(match.Groups[1].Value) != result.Percentage)
                    {
                        result.Percentage = int.Parse(match.Groups[1].Value);
                        SyncOllamaDeployStatus(fullName, OllamaStatusEnum.Downloading, result.Percentage);
                    }
                });
                result.Success = code == 0;
                result.Message = output.Split('\n').Last();
                if (result.Success)
                {
                    result.Data = fullName;
                    result.Percentage = 100;
                    CommonHelper.WriteDataAccessConfig(OllamaConsts._ollamaModeDeviceInfoKey + "-" + fullName, JsonConvert.SerializeObject(new OllamaModeInfo
                    {
                        Name = savename,
                        FullName = fullName,
                        Status = OllamaStatusEnum.Deployed,
                        Percentage = 100,
                        BeginTime = begin,
                        EndTime = DateTime.Now,
                        Report = GetDeepDeviceInfos(),
                        IsOllama = true,
                    }));
                }

                SyncOllamaDeployStatus(fullName, result.Success ? OllamaStatusEnum.Deployed : OllamaStatusEnum.DeployError, result.Percentage, result.Message);
            }
            finally
            {
                lock (_lock)
                {
                    _pulling.Remove(fullName);
                }
            }

            return result;
        }

        /// <summary>
        /// Stops the model's session and removes the model (`ollama rm`) and its report; the runtime's exit code (0 when
        /// removed, -1 when the runtime is not installed), its message in remarkMsg.
        /// </summary>
        public int DeepseekUninstall(string modelName, ref string remarkMsg)
        {
            var fullName = GetModelFullName(modelName);
            StopDeepSeekListenerEx(fullName);
            var code = RunOllama("rm " + fullName, out var output);
            remarkMsg = output.Split('\n').Last();
            if (code == 0)
            {
                AddinSetting.LocalMachine.Delete(OllamaConsts._ollamaModeDeviceInfoKey + "-" + fullName);
                SyncOllamaDeployStatus(fullName, OllamaStatusEnum.NotDeployed);
            }

            return code;
        }

        private static void FireOllamaStatus(OllamaStatusEnum status, int percentage)
        {
            CommonHelper.FireCustomEvent(OllamaConsts._ollamaStatusEventName, new { Status = status, Percentage = percentage });
        }

        /// <summary>
        /// Tells the runtime's download or setup progress, and the waiting model's when one is named.
        /// </summary>
        private static void ReportProgress(OllamaStatusEnum status, int percentage, string model)
        {
            FireOllamaStatus(status, percentage);
            if (!string.IsNullOrEmpty(model))
            {
                SyncOllamaDeployStatus(model, status, percentage);
            }
        }

        /// <summary>
        /// The runtime's command line, found where its setup's key says it is installed, or null.
        /// </summary>
        private static string OllamaExe()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(OllamaConsts._ollamaRegistySubPath))
            {
                var location = key?.GetValue("InstallLocation") as string;
                var exe = string.IsNullOrEmpty(location) ? null : Path.Combine(location, OllamaConsts._ollamaExe);
                return File.Exists(exe) ? exe : null;
            }
        }

        /// <summary>
        /// Runs the runtime's command line and waits for it, handing each line it writes to onLine; its exit code (-1 when
        /// the runtime is not installed) and what it wrote.
        /// </summary>
        private static int RunOllama(string arguments, out string output, Action<string> onLine = null)
        {
            var exe = OllamaExe();
            if (exe == null)
            {
                output = "ollama is not deployed";
                return -1;
            }

            var lines = new List<string>();
            using (var process = new Process { StartInfo = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } })
            {
                DataReceivedEventHandler read = (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (lines)
                        {
                            lines.Add(e.Data);
                        }

                        onLine?.Invoke(e.Data);
                    }
                };
                process.OutputDataReceived += read;
                process.ErrorDataReceived += read;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                output = string.Join("\n", lines);
                LogUtil.Logger.Info($"ollama {arguments}: exit code {process.ExitCode}, {output}");
                return process.ExitCode;
            }
        }

        private static void StartSession(DeepSeekRunningStatus status, string report)
        {
            Process session;
            lock (_lock)
            {
                if (_running.TryGetValue(status.FullName, out var current))
                {
                    current.Process = status.Process ?? current.Process;
                    return;
                }

                var exe = OllamaExe();
                if (exe == null)
                {
                    LogUtil.Logger.Warn("No session on " + status.FullName + ": ollama is not deployed");
                    return;
                }

                status.CommandFileName = exe;
                status.CommandArg = "run " + status.FullName;
                session = Process.Start(new ProcessStartInfo(exe, status.CommandArg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true });
                status.PID = session.Id;
                status.CurrentThread = new Thread(() => Listen(status, session, report)) { IsBackground = true };
                _running[status.FullName] = status;
            }

            status.CurrentThread.Start();
        }

        private static void Listen(DeepSeekRunningStatus status, Process session, string report)
        {
            FireRunningStatus(status, OllamaStatusEnum.Running, report);
            while (!status.StopFlag && !session.HasExited && (status.Process == null || !status.Process.HasExited))
            {
                Thread.Sleep(500);
            }

            if (!session.HasExited)
            {
                RunOllama("stop " + status.FullName, out _);
                if (!session.WaitForExit(5000))
                {
                    session.Kill();
                }
            }

            LogUtil.Logger.Info($"The session on {status.FullName} ended with {session.ExitCode}");
            session.Dispose();
            lock (_lock)
            {
                _running.Remove(status.FullName);
            }

            FireRunningStatus(status, OllamaStatusEnum.Stoped, null);
        }

        private static void FireRunningStatus(DeepSeekRunningStatus status, OllamaStatusEnum running, string report)
        {
            CommonHelper.FireCustomEvent(OllamaConsts._deepSeekRuinngEventName, new
            {
                status.Name,
                status.FullName,
                Status = running,
                status.BeginTime,
                status.PID,
                Report = report == null ? null : JsonConvert.DeserializeObject<OllamaModeInfo>(report).Report,
            });
        }
    }
}
