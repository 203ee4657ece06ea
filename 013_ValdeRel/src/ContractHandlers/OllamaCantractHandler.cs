/*
 * Static handlers that each take a JSON payload string and return a Response, handing the real
 * work to OllamaSetupDeepSeek. They cover downloading and silently installing the runtime, opening
 * and stopping model sessions, listing, setting up and uninstalling models, and reporting device
 * info. Before a download or install, a handler records a Downloading or Deploying status for a
 * named model that is not yet among the model files. DeepSeekList later merges those in-progress
 * entries with the files found on disk. When an operation is still running, its result code makes
 * the handler return ResponseType.Progress with a percentage instead of DownloadCompleted,
 * although ErrorCode is still Fail. No handler uses progressCallback.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using ValdeRel.Models;
using ValdeRel.FuncLogic;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using ValdeRel.Models.Ollama;
using System.Diagnostics;
using ValdeRel.Utils;

namespace ValdeRel.ContractHandlers
{
    /// <summary>
    /// This class is the contract handler used to interact with Ollama.
    /// </summary>
    public class OllamaCantractHandler
    {
        /// <summary>
        /// Override shared by SetDeepSeekDeviceInfo and DeepSeekDeviceInfo: while it is non-empty,
        /// DeepSeekDeviceInfo returns it verbatim instead of querying; null or empty means query.
        /// </summary>
        public static string DeepSeekDeviceInfoSetInfo = null;
        /// <summary>
        ///download Ollama
        /// </summary>
        /// <param name="payload">
        /// No payload required
        /// </param>
        /// <param name="progressCallback">
        /// not required and will be ignored
        /// </param>
        /// <returns>
        /// The response containing the requested queried data in the form of a JSON string.
        ///   {"ollamaDownComplete"}  Download completed.
        ///   {"ollamaDownFaild"}     Download failed.
        /// </returns>
        public static Response OllamaDownload(string payload, Action<Response> progressCallback = null)
        {
            string remarkMsg = string.Empty;
            // Stays "ollamaDownComplete" unless the download result fails, so both success paths
            // serialize the payload as {"resultCode":"ollamaDownComplete"}.
            var resultCode = "ollamaDownComplete";
            try
            {
                LogUtil.Logger.Info("Waiting for download Ollama result.");
                // If the runtime is already installed, completion is reported at once. Nothing is
                // downloaded, no status is recorded and Percentage is left unset.
                if (FuncLogic.OllamaSetupDeepSeek.IsInstalledOllama()) 
                {
                    var response = new { resultCode };
                    return new Response
                    {
                        ErrorCode = (int)ErrorCode.Success,
                        ErrorDesc = OllamaStatusEnum.DownloadFinished.ToString(),
                        Payload = JsonConvert.SerializeObject(response),
                        Type = ResponseType.DownloadCompleted
                    };
                }
                // Remains null when the payload is blank and is then passed to
                // DownloadFileWithResume as null. Malformed JSON throws here and is reported by
                // the outer catch.
                OllamaDeployDto deployDto = null;
                if (!string.IsNullOrWhiteSpace(payload))
                {
                    deployDto = JsonConvert.DeserializeObject<OllamaDeployDto>(payload);
                    if (deployDto != null && !string.IsNullOrEmpty(deployDto.SaveName))
                    {
                        var s = OllamaSetupDeepSeek.GetDcModelFileEx();
                        // A status is recorded only when the model listing succeeded and no listed
                        // file has the full name derived from SaveName. If the listing fails, or
                        // the model is already on disk, nothing is recorded.
                        if (s.Success && s.Data.FirstOrDefault(c => c.FullName == OllamaSetupDeepSeek.GetModelFullName(deployDto.SaveName))
                            == null)
                        {
                            OllamaSetupDeepSeek.SyncOllamaDeployStatus(OllamaSetupDeepSeek.GetModelFullName(deployDto.SaveName), OllamaStatusEnum.Downloading);
                        }
                    }
                }
                var ollamaConfig = OllamaSetupDeepSeek.GetOllamaConfigUrl();
                // The configured URL and the optional deploy info go to the resumable download.
                // Its Success, Code, Message and Percentage decide which of the responses below is
                // built.
                var result = OllamaSetupDeepSeek.Instance.DownloadFileWithResume(ollamaConfig, deployDto);
                if (result.Success)
                {
                    var response = new { resultCode };
                    return new Response 
                    {
                        ErrorCode = (int)ErrorCode.Success,
                        ErrorDesc = OllamaStatusEnum.DownloadFinished.ToString(),
                        Payload = JsonConvert.SerializeObject(response),
                        Type = ResponseType.DownloadCompleted,
                        Percentage = result.Percentage,
                    };
                }
                else
                {
                    resultCode = "ollamaDownFaild";
                    ResponseType responseType = ResponseType.DownloadCompleted;
                    // Worked case: Code 10 gives resultCode "ollamaDownloading" with Type
                    // Progress, and ErrorCode is still Fail. Any other failing code gives
                    // "ollamaDownFaild" with DownloadCompleted. A caller has to read Type to tell
                    // "still running" from "failed".
                    if (result.Code == 10)
                    {
                        resultCode = "ollamaDownloading";
                        responseType = ResponseType.Progress;
                    }
                    var response = new { resultCode };

                    return new Response
                    {
                        ErrorCode = (int)ErrorCode.Fail,
                        ErrorDesc = result.Message,
                        Payload = JsonConvert.SerializeObject(response),
                        Type = responseType,
                        Percentage = result.Percentage
                    };
                }
            }
            catch (Exception ex)
            {
                // Logs the whole exception, not only its message, and returns an empty JSON object
                // with no Percentage.
                LogUtil.Logger.Error(string.Format("Exception OllamaDownload, Exception is: {0}", ex));

                return new Response
                {
                    ErrorCode = (int)ErrorCode.Fail,
                    ErrorDesc = "Exception OllamaDownload,msg is :" + ex.Message,
                    Payload = "{}",
                    Type = ResponseType.DownloadCompleted
                };
            }
        }

        public static Response OllamaSetup(string payload, Action<Response> progressCallback = null)
        {
            // Install counterpart of OllamaDownload. It does the same status pre-marking (as
            // Deploying) and the same success/progress/failure mapping around SilentSetupOllama.
            // Unlike the download handler, it does not call IsInstalledOllama first.
            string remarkMsg = string.Empty;
            try
            {
                LogUtil.Logger.Info("Waiting for OllamaSetup result. payload is " + payload);
                OllamaDeployDto deployDto = null;
                if (!string.IsNullOrWhiteSpace(payload))
                {
                    // Deserialization errors are not caught locally; they end in the outer catch
                    // with an empty-object payload.
                    deployDto = JsonConvert.DeserializeObject<OllamaDeployDto>(payload);
                    if (deployDto != null && !string.IsNullOrEmpty(deployDto.SaveName))
                    {
                        var s = OllamaSetupDeepSeek.GetDcModelFileEx();
                        if (s.Success && s.Data.FirstOrDefault(c => c.FullName == OllamaSetupDeepSeek.GetModelFullName(deployDto.SaveName))
                            == null)
                        {
                            // Marked Deploying only when the listing succeeded and this model's
                            // full name is not yet among the files, mirroring the download
                            // handler.
                            OllamaSetupDeepSeek.SyncOllamaDeployStatus(OllamaSetupDeepSeek.GetModelFullName(deployDto.SaveName), OllamaStatusEnum.Deploying);
                        }
                    }
                }
                var result = OllamaSetupDeepSeek.Instance.SilentSetupOllama(deployDto);
                if (result.Success)
                {
                    // On success the payload says "ollamaInstallComplete", while ErrorDesc still
                    // carries DownloadFinished, as in the download handler.
                    var response = new { resultCode = "ollamaInstallComplete" };
                    return new Response
                    {
                        ErrorCode = (int)ErrorCode.Success,
                        ErrorDesc = OllamaStatusEnum.DownloadFinished.ToString(),
                        Payload = JsonConvert.SerializeObject(response),
                        Type = ResponseType.DownloadCompleted,
                        Percentage = result.Percentage,
                    };
                }
                else
                {
                    string resultCode = "ollamaInstallFaild";
                    ResponseType responseType = ResponseType.DownloadCompleted;
                    // Here Code 3, not 10, is the one mapped to the in-progress result
                    // "ollamaDeploying" with Type Progress. Every other failure gives
                    // "ollamaInstallFaild" with DownloadCompleted.
                    if (result.Code == 3)
                    {
                        resultCode = "ollamaDeploying";
                        responseType = ResponseType.Progress;
                    }
                    var response = new { resultCode };

                    return new Response
                    {
                        ErrorCode = (int)ErrorCode.Fail,
                        ErrorDesc = result.Message,
                        Payload = JsonConvert.SerializeObject(response),
                        Type = responseType,
                        Percentage = result.Percentage
                    };
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged here, unlike OllamaDownload, which logs the whole
                // exception.
                LogUtil.Logger.Error("Exception OllamaSetup, msg is: " + ex.Message);
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Fail,
                    ErrorDesc = "Exception OllamaSetup,msg is :" + ex.Message,
                    Payload = "{}",
                    Type = ResponseType.DownloadCompleted
                };
            }
        }

        public static Response DeepSeekDeviceInfo(string payload, Action<Response> progressCallback = null)
        {
            // A stored override short-circuits the query; the payload argument plays no part in
            // either branch.
            if (!string.IsNullOrEmpty(DeepSeekDeviceInfoSetInfo))
            {
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Success,
                    ErrorDesc = "Succeed",
                    Payload = DeepSeekDeviceInfoSetInfo,
                    Type = ResponseType.DownloadCompleted
                };
            }
            // Without an override, every call queries again: the serialized result is returned but
            // never written back to DeepSeekDeviceInfoSetInfo.
            var deviceInfo = OllamaSetupDeepSeek.Instance.GetDeepDeviceInfos();
            string jsonStr = JsonConvert.SerializeObject(deviceInfo);
            return new Response
            {
                ErrorCode = (int)ErrorCode.Success,
                ErrorDesc = "Succeed",
                Payload = jsonStr,
                Type = ResponseType.DownloadCompleted
            };
        }

        public static Response SetDeepSeekDeviceInfo(string payload, Action<Response> progressCallback = null)
        {
            // Stores the payload as-is with no validation and echoes it back. Passing null or an
            // empty string clears the override, so DeepSeekDeviceInfo queries again.
            DeepSeekDeviceInfoSetInfo = payload;
            return new Response
            {
                ErrorCode = (int)ErrorCode.Success,
                ErrorDesc = "Succeed",
                Payload = payload,
                Type = ResponseType.DownloadCompleted
            };
        }

        public static Response DeepSeekOpenSession(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("This DeepSeekOpenSession request");
            string dcModel = string.Empty;
            string isSetup = string.Empty;
            string version = string.Empty;
            // Starts as a default request so request.LoadReport can still be read when the payload
            // is empty or fails to deserialize.
            var request = new OllamaRequest();
            try
            {
                if (!string.IsNullOrEmpty(payload))
                {
                    // A malformed payload is only logged. The default request and an empty version
                    // are kept, and the handler carries on.
                    try
                    {
                        request = JsonConvert.DeserializeObject<OllamaRequest>(payload);
                        if (request != null)
                        {
                            version = request.ModelName;
                        }
                    }
                    catch (Exception ex2)
                    {
                        LogUtil.Logger.Error("load modelVersion error message is " + ex2.Message);
                    }
                }
                // The false flag and the two ref strings are filled by IsSetupDeepSeek. Only its
                // bool result decides whether a session may start, and dcModel supplies the
                // fallback version.
                var isSetDS = OllamaSetupDeepSeek.Instance.IsSetupDeepSeek(false, ref isSetup, ref dcModel);
                LogUtil.Logger.Info(String.Format("This DeepSeekOpenSession isSetup is {0} dcModel is {1}", isSetDS, dcModel));
                bool isOpen = false;
                if (isSetDS)
                {
                    // A ModelName given in the payload wins. Otherwise the version is derived from
                    // the dcModel string reported by IsSetupDeepSeek.
                    if (string.IsNullOrEmpty(version))
                    {
                        version = OllamaSetupDeepSeek.Instance.GetDCModelVersionByStr(dcModel);
                    }
                    LogUtil.Logger.Info("This DeepSeekOpenSession version is " + version);
                    // A session starts only when setup succeeded and a version was found.
                    // Otherwise isOpen stays false, yet the response is still Success.
                    if (!string.IsNullOrEmpty(version))
                    {
                        OllamaSetupDeepSeek.Instance.StartOllamaSession(version, request.LoadReport);
                        LogUtil.Logger.Info("This DeepSeekOpenSession StartOllamaSession is open");
                        isOpen = true;
                    }

                }
                // Doubled braces are literal braces in String.Format, and the booleans print as
                // "True"/"False". For example, installed but with no version gives {"issetup":
                // "True","isopen":"False"}.
                var response = String.Format("{{\"issetup\": \"{0}\",\"isopen\":\"{1}\"}}", isSetDS, isOpen);
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Success,
                    ErrorDesc = "Succeed",
                    Payload = response,
                    Type = ResponseType.DownloadCompleted
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception occurred, msg is: " + ex.Message);
                // The failure payload is whatever IsSetupDeepSeek had written to isSetup before
                // the exception, which may be empty.
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Fail,
                    ErrorDesc = "Exception occurred,msg is :" + ex.Message,
                    Payload = isSetup,
                    Type = ResponseType.DownloadCompleted
                };
            }
        }

        public static Response DeepSeekOpenSessionEx(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("This DeepSeekOpenSessionEx request payload:" + payload);
            string dcModel = string.Empty;
            string isSetup = string.Empty;
            string version = string.Empty;
            OllamaRequestEx request = null;
            // An empty payload is rejected before any work; isSetup is still empty here, so the
            // payload is "".
            if (string.IsNullOrEmpty(payload))
            {
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Fail,
                    ErrorDesc = "payload cannot be empty",
                    Payload = isSetup,
                    Type = ResponseType.DownloadCompleted
                };
            }
            try
            {
                // The full name derived from ModelName is used by both the start and the stop
                // path. If deserialization yields null, the property access throws and the catch
                // below answers.
                request = JsonConvert.DeserializeObject<OllamaRequestEx>(payload);
                string deepFullName = OllamaSetupDeepSeek.GetModelFullName(request.ModelName);
                if (request.IsOpenDeepSeek)
                {
                    // The running-status record is built before the setup check, with BeginTime
                    // stamped at request time.
                    var depolyStatus = new DeepSeekRunningStatus {
                        BeginTime = DateTime.Now, 
                        FullName = deepFullName, 
                        Name = request.ModelName
                    };
                    // Only the bool result of IsSetupDeepSeek is checked; the reported dcModel is
                    // logged but not compared with the requested model.
                    var isSetDS = OllamaSetupDeepSeek.Instance.IsSetupDeepSeek(false, ref isSetup, ref dcModel);
                    LogUtil.Logger.Info(String.Format("This DeepSeekOpenSession isSetup is {0} dcModel is {1}", isSetDS, dcModel));
                    if (!isSetDS)
                    {
                        return new Response
                        {
                            ErrorCode = (int)ErrorCode.Fail,
                            ErrorDesc = "This model is not installed." + request.ModelName,
                            Payload = "",
                            Type = ResponseType.DownloadCompleted
                        };
                    }
                    // Attaches the first running process with this name, or null when none is
                    // running, before the listener starts.
                    depolyStatus.Process = Process.GetProcessesByName("ElbeVo").FirstOrDefault();
                    OllamaSetupDeepSeek.Instance.RunDeepSeekListenerEx(depolyStatus);
                }
                else 
                {
                    // Stopping needs no setup check; only the derived full name is passed on.
                    OllamaSetupDeepSeek.Instance.StopDeepSeekListenerEx(deepFullName);
                }
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Success,
                    ErrorDesc = "Succeed",
                    Payload = "",
                    Type = ResponseType.DownloadCompleted
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception occurred, msg is: " + ex.Message);
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Fail,
                    ErrorDesc = "Exception occurred,msg is :" + ex.Message,
                    Payload = isSetup,
                    Type = ResponseType.DownloadCompleted
                };
            }
        }

        public static Response DeepSeekList(string payload, Action<Response> progressCallback = null)
        {
            // Files come out ordered by CreateTime, oldest first. In-progress entries from the
            // status list are appended after them.
            var fileNames = new List<string>();
            var dModel = OllamaSetupDeepSeek.GetDcModelFileEx();
            if (dModel.Success)
            {
                var names = dModel.Data.OrderBy(c => c.CreateTime).ToList();
                fileNames = names.Select(c => c.FullName).ToList();
                // Each Downloading or Deploying status whose FullName is not among the files
                // becomes an extra entry with its percentage. Adding its name to fileNames keeps a
                // repeated status from being appended twice.
                var statusList = OllamaSetupDeepSeek.DeepSeekStatusList;
                foreach (var item in statusList)
                {
                    if (item.Status == OllamaStatusEnum.Downloading || item.Status == OllamaStatusEnum.Deploying)
                    {
                        if (!fileNames.Contains(item.FullName))
                        {
                            var ss = new OllamaModeInfo
                            {
                                Name = item.Name,
                                FullName = OllamaSetupDeepSeek.GetModelFullName(item.Name),
                                Status = item.Status,
                                Percentage = item.Percentage,
                                IsOllama = item.IsOllama
                            };
                            names.Add(ss);
                            fileNames.Add(item.FullName);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(payload))
                {
                    try
                    {
                        var jo = JObject.Parse(payload);
                        // The flag is compared as lower-cased text, so both {"loadReport": true}
                        // and {"loadReport": "True"} turn on report loading.
                        if (jo.ContainsKey("loadReport") && jo["loadReport"].ToString().ToLower() == "true")
                        {
                            foreach (var item in names)
                            {
                                // Only Deployed entries get reports. Each one is read from config
                                // under "OllamaModeDeviceInfoKey-" plus its FullName, and a
                                // failure on one item is logged and skipped.
                                if (item.Status == OllamaStatusEnum.Deployed)
                                {
                                    try
                                    {
                                        var key = "OllamaModeDeviceInfoKey-" + item.FullName;
                                        var dReport = CommonHelper.ReadDataAccessConfig(key);
                                        if (!string.IsNullOrEmpty(dReport))
                                        {
                                            var oModeInfo = JsonConvert.DeserializeObject<OllamaModeInfo>(dReport);
                                            item.Report = oModeInfo.Report;
                                            item.ServerReport = oModeInfo.ServerReport;
                                            item.BeginTime = oModeInfo.BeginTime;
                                            item.EndTime = oModeInfo.EndTime;
                                        }
                                    }
                                    catch (Exception ex1)
                                    {
                                        LogUtil.Logger.Error("load mode report error message is " + ex1.Message);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        // A payload that is not valid JSON only drops the report loading; the list
                        // itself is still returned.
                        LogUtil.Logger.Error("Parse payload error message is " + ex2.Message + ",payload is " + payload);
                    }
                }
                string response = JsonConvert.SerializeObject(names);
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Success,
                    ErrorDesc = "",
                    Payload = response,
                    Type = ResponseType.DownloadCompleted
                };
            }
            else 
            {
                // A failed listing still returns Success, with an empty JSON array.
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Success,
                    ErrorDesc = "",
                    Payload = "[]",
                    Type = ResponseType.DownloadCompleted
                };
            }
        }

        public static Response DeepSeekCheckEnv(string payload, Action<Response> progressCallback = null)
        {
            try
            {
                LogUtil.Logger.Info("This DeepSeekCheckEnv request");
                string dcModel = string.Empty;
                string isSetup = string.Empty;
                // The refs are passed as (dcModel, isSetup), the reverse of the other handlers.
                // The payload is therefore what IsSetupDeepSeek writes to its second parameter,
                // and its bool result is ignored.
                OllamaSetupDeepSeek.Instance.IsSetupDeepSeek(true, ref dcModel, ref isSetup);
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Success,
                    ErrorDesc = "Succeed",
                    Payload = dcModel,
                    Type = ResponseType.DownloadCompleted
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception occurred, msg is:DeepSeekCheckEnv " + ex.Message);
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Fail,
                    ErrorDesc = "Exception occurred,msg is :" + ex.Message,
                    Payload = "{}",
                    Type = ResponseType.DownloadCompleted
                };
            }
        }

        public static Response DeepSeekSetup(string payload, Action<Response> progressCallback = null)
        {
            string result = "deepseekInstallComplete";
            string savename = string.Empty;
            try
            {
                // JObject.Parse throws on a null or invalid payload, which ends in the catch below
                // rather than the null check.
                var jObject = JObject.Parse(payload);
                if (jObject == null)
                {
                    LogUtil.Logger.Info("This is DeepSeekSetup jObject is null.");
                    return new Response
                    {
                        ErrorCode = (int)ErrorCode.Fail,
                        ErrorDesc = "DeepSeekSetup Payload is null",
                        Payload = "{}",
                        Type = ResponseType.DownloadCompleted
                    };
                }
                // The key is lowercase and the JObject lookup is case-sensitive, so the payload
                // must look like {"savename":"..."}.
                savename = jObject["savename"]?.ToString(); 
                if (string.IsNullOrWhiteSpace(savename))
                {
                    LogUtil.Logger.Info("This is DeepSeekSetup jObject Payload savename is null.");
                    return new Response
                    {
                        ErrorCode = (int)ErrorCode.Fail,
                        ErrorDesc = "DeepSeekSetup Payload savename is null",
                        Payload = "{}",
                        Type = ResponseType.DownloadCompleted
                    };
                }
                LogUtil.Logger.Info("This is installing Deepseek.");
                // The runtime must already be installed; this handler never installs it and fails
                // fast instead.
                if (!OllamaSetupDeepSeek.IsInstalledOllama())
                {
                    return new Response
                    {
                        ErrorCode = (int)ErrorCode.Fail,
                        ErrorDesc = "Exception DeepSeekSetup,ollama is not deployed",
                        Payload = "{}",
                        Type = ResponseType.DownloadCompleted
                    };
                }

                var oResult = OllamaSetupDeepSeek.Instance.OllamaRunDeepseek(savename);
                if (!oResult.Success)
                {
                    // On failure the result message replaces the completion code and is later sent
                    // as the raw Payload, not wrapped in JSON.
                    result = oResult.Message;
                }
                var o = new { resultCode = result };
                if (oResult.Success)
                {
                    LogUtil.Logger.Info("DeepSeekSetup operation has commpleted.");
                    return new Response
                    {
                        ErrorCode = (int)ErrorCode.Success,
                        ErrorDesc = "Succeed",
                        Payload = JsonConvert.SerializeObject(o),
                        Type = ResponseType.DownloadCompleted
                    };
                }
                else
                {
                    ResponseType responseType = ResponseType.DownloadCompleted;
                    string desc = "Succeed";
                    // Worked case: Code 10 or 2 gives Type Progress with the message as ErrorDesc.
                    // Any other failing code keeps ErrorDesc "Succeed" with DownloadCompleted.
                    // ErrorCode is Fail in both cases.
                    if (oResult.Code == 10 || oResult.Code == 2)
                    {
                        responseType = ResponseType.Progress;
                        desc = oResult.Message;
                    }
                    return new Response
                    {
                        ErrorCode = (int)ErrorCode.Fail,
                        ErrorDesc = desc,
                        Payload = result,
                        Type = responseType,
                        Percentage = oResult.Percentage
                    };
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception DeepSeekSetup, msg is: " + ex.Message);
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Fail,
                    ErrorDesc = "Exception DeepSeekSetup,msg is :" + ex.Message,
                    Payload = "{}",
                    Type = ResponseType.DownloadCompleted
                };
            }
        }

        public static Response DeepSeekUninstall(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("This DeepSeekUninstall request,payload is " + payload);
            try
            {
                // Same parsing rules as DeepSeekSetup: invalid JSON throws into the catch, and the
                // key "modelname" is case-sensitive.
                var jObject = JObject.Parse(payload);
                if (jObject == null)
                {
                    LogUtil.Logger.Info("This is DeepSeekUninstall jObject is null.");
                    return new Response
                    {
                        ErrorCode = (int)ErrorCode.Fail,
                        ErrorDesc = "DeepSeekUninstall Payload is null",
                        Payload = "{}",
                        Type = ResponseType.DownloadCompleted
                    };
                }
                string modelName = jObject["modelname"]?.ToString();
                if (string.IsNullOrWhiteSpace(modelName))
                {
                    LogUtil.Logger.Info("This is DeepSeekUninstall jObject Payload modelname is null.");
                    return new Response
                    {
                        ErrorCode = (int)ErrorCode.Fail,
                        ErrorDesc = "DeepSeekUninstall Payload modelname is null",
                        Payload = "{}",
                        Type = ResponseType.DownloadCompleted
                    };
                }
                LogUtil.Logger.Info("This is uninstalling Deepseek, model is " + modelName);

                string remarkMsg = string.Empty;
                int code = 0;
                // DeepseekUninstall returns an int and fills remarkMsg. Zero maps to Success and
                // any other value to Fail. The payload looks like
                // {"resultCode":0,"remarkMsg":"..."}, and remarkMsg is also used as ErrorDesc.
                var tmp = OllamaSetupDeepSeek.Instance.DeepseekUninstall(modelName,ref remarkMsg);
                LogUtil.Logger.Info("DeepSeekUninstall operation has commpleted, model is " + modelName);
                var o = new { resultCode = tmp, remarkMsg };
                if (tmp == 0)
                {
                    code = (int)ErrorCode.Success;
                }
                else 
                {
                    code = (int)ErrorCode.Fail;
                }
                return new Response
                {
                    ErrorCode = code,
                    ErrorDesc = remarkMsg,
                    Payload = JsonConvert.SerializeObject(o),
                    Type = ResponseType.DownloadCompleted
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception DeepSeekUninstall, msg is: " + ex.Message);
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Fail,
                    ErrorDesc = "Exception DeepSeekUninstall,msg is :" + ex.Message,
                    Payload = "{}",
                    Type = ResponseType.DownloadCompleted
                };
            }
        }
    }
}
