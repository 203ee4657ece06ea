/*
 * Answers Copilot install requests by mapping the state of BaiyingCopilotSetup into a Response
 * whose ErrorDesc repeats a status name and whose Payload is JSON with a Status field.
 * CopilotStatus probes in a fixed order: an install or download in progress, an installed copy, a
 * finished setup file, then a leftover temp file. CopilotDownload and CopilotSetup block on the
 * asynchronous download and silent install, and map certain failure codes to in-progress states
 * with a Struct type. CopilotInterruptAction stops a running download or install and otherwise
 * falls back to CopilotStatus. None of the methods invoke their progressCallback.
 */
using Evritra.VantageService.Utilities.Contract;
using ValdeRel.FuncLogic;
using ValdeRel.Models;
using ValdeRel.Models.Copilot;
using ValdeRel.Utils;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;

namespace ValdeRel.ContractHandlers
{
    class CopilotContractHandler
    {
        /// <summary>
        /// Holds the last status computed by CopilotStatus or CopilotDownload. It is static, so
        /// every call shares one value, and each of those two methods overwrites it before doing
        /// anything else. CopilotInterruptAction and CopilotSetup do not touch it.
        /// </summary>
        private static EnumCopilotStatus CurrentStatus;


        /// <summary>
        /// 状态查询
        /// 1、查询Copilot 是否安装
        /// 2、查询Copilot 安装包是否下载
        /// 3、查询当前进度
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public static Response CopilotStatus(string payload, Action<Response> progressCallback = null)
        {
            // This is the default answer: if no probe below matches, the caller gets NotInstalled
            // with a String-typed payload.
            CurrentStatus = EnumCopilotStatus.NotInstalled;
            var resultMsg = CurrentStatus.ToString();

            var response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = resultMsg,
                Payload = JsonConvert.SerializeObject(new
                {
                    Status = resultMsg
                }),
                Type = ResponseType.String
            };

            try
            {


                //根据BaiyingCopilotSetup 的CurrentStatus 状态 返回当前进度
                if (BaiyingCopilotSetup.CurrentStatus == EnumCopilotStatus.Installing ||
                    BaiyingCopilotSetup.CurrentStatus == EnumCopilotStatus.Downloading)
                {
                    // An install or download in progress takes priority over every other probe.
                    // The response switches to Struct and carries the percentage both in
                    // Percentage and in the payload, e.g. Status Downloading with Percentage 40.
                    // Calling .Value cannot fail, because the comparison above only matches a
                    // non-null status.
                    resultMsg = BaiyingCopilotSetup.CurrentStatus.Value.ToString();


                    var result = new { Status = resultMsg, Percentage = BaiyingCopilotSetup.ActionPercentage };

                    response.Percentage = BaiyingCopilotSetup.ActionPercentage; ;
                    response.ErrorDesc = resultMsg;
                    response.Type = ResponseType.Struct;
                    response.Payload = JsonConvert.SerializeObject(result);
                    return response;
                }


                // The config is read before the install check because its Version decides which
                // installed state is reported.
                var configURL = BaiyingCopilotSetup.GetCopilotConfigUrl();

                LogUtil.Logger.Info("Waiting for CopilotStatus result.");


                //检测是否安装成功
                var (isSuccess, version) = BaiyingCopilotSetup.IsCopilotInstalled();

                if (isSuccess)
                {

                    // Only an exact match against a non-blank configured version counts as
                    // InstalledByCopilot. For example, config 1.2 with installed 1.2 gives
                    // InstalledByCopilot, while installed 1.1, a blank version or a null config
                    // all give InstalledNotByCopilot.
                    if (configURL != null && !string.IsNullOrWhiteSpace(configURL.Version) && configURL.Version == version)
                    {
                        CurrentStatus = EnumCopilotStatus.InstalledByCopilot;
                    }
                    else
                    {
                        CurrentStatus = EnumCopilotStatus.InstalledNotByCopilot;
                    }
                    resultMsg = CurrentStatus.ToString();

                    LogUtil.Logger.Info($"CopilotStatus： {resultMsg}");
                    response.ErrorDesc = resultMsg;
                    response.Payload = JsonConvert.SerializeObject(new
                    {
                        Status = resultMsg
                    });
                    return response;
                }

                //安装包是否安装包文件存在
                if (BaiyingCopilotSetup.IsSetupFileFromCopilot())
                {

                    // Copilot is not installed but a setup file is present, so the download is
                    // reported as finished.
                    CurrentStatus = EnumCopilotStatus.DownloadFinished;
                    resultMsg = CurrentStatus.ToString();

                    LogUtil.Logger.Info($"CopilotStatus：IsSetupFileFromCopilot {resultMsg}");
                    response.ErrorDesc = resultMsg;
                    response.Payload = JsonConvert.SerializeObject(new
                    {
                        Status = resultMsg
                    });
                    return response;
                }

                if (BaiyingCopilotSetup.IsTempSetupFileExisted())
                {
                    // A leftover temp file is deleted during the status check itself, and the
                    // state is reported as NotInstalled.
                    BaiyingCopilotSetup.DeleteSetupTempFile();
                    CurrentStatus = EnumCopilotStatus.NotInstalled;
                    resultMsg = CurrentStatus.ToString();

                    LogUtil.Logger.Info($"CopilotStatus： IsTempSetupFileExisted and {resultMsg}");
                    response.ErrorDesc = resultMsg;
                    response.Payload = JsonConvert.SerializeObject(new
                    {
                        Status = resultMsg
                    });
                    return response;
                }


            }
            catch (Exception e)
            {
                // Errors are only logged. The response built so far is returned, which is the
                // NotInstalled default unless a branch had already changed it.
                LogUtil.Logger.Error($"Exception CopilotStatus, Exception is: {e}");
            }
            return response;

        }


        /// <summary>
        /// 下载Copilot 安装文件
        /// 1、Download CopilotConfig
        /// 2、Download Get setupFile
        /// 3、ChecksetupFileRightful by checksum
        /// 4、quitVantageCopilot  or   interruptemote
        /// 5、modify state
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public static Response CopilotDownload(string payload, Action<Response> progressCallback = null)
        {
            // The method defaults to DownloadFinished, which is exactly what the early return
            // below reports when a setup file already exists.
            CurrentStatus = EnumCopilotStatus.DownloadFinished;
            var resultMsg = CurrentStatus.ToString();


            // This call sits outside the try block, so an exception here reaches the caller
            // instead of becoming the error response below.
            var configURL = BaiyingCopilotSetup.GetCopilotConfigUrl();

            var result = new
            {
                Status = resultMsg,
            };

            var response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = resultMsg,
                Payload = JsonConvert.SerializeObject(result),
                Type = ResponseType.String
            };



            try
            {

                LogUtil.Logger.Info("Waiting for download Copilot result.");

                //安装包是否安装包文件存在
                if (BaiyingCopilotSetup.IsSetupFileFromCopilot())
                {

                    // A setup file is already present, so no download is started and the
                    // DownloadFinished default is returned.
                    result = new
                    {
                        Status = resultMsg,
                    };

                    response.ErrorDesc = resultMsg;
                    response.Payload = JsonConvert.SerializeObject(result);
                    return response;
                }


                // No deploy information is built, so DownloadFile receives null here.
                CopilotDeployDto copilotInfo = null;


                //Delete temp file
                if (BaiyingCopilotSetup.IsTempSetupFileExisted())
                {
                    // Any temp setup file is removed before the download begins.
                    BaiyingCopilotSetup.DeleteSetupTempFile();
                }

                // This blocks the calling thread until the download task ends.
                // GetAwaiter().GetResult() rethrows the task's own exception, which the catch
                // below turns into an ErrorCode 1 response.
                var downloadStatus = BaiyingCopilotSetup.Instance.DownloadFile(configURL, copilotInfo).GetAwaiter().GetResult();


                // The status is taken from BaiyingCopilotSetup after the download, falling back to
                // DownloadInterrupted when that status is null.
                CurrentStatus = BaiyingCopilotSetup.CurrentStatus ?? EnumCopilotStatus.DownloadInterrupted;

                if (downloadStatus.Success)
                {
                    resultMsg = CurrentStatus.ToString();


                    LogUtil.Logger.Info($"CopilotDownload status: {resultMsg}");

                    result = new
                    {
                        Status = resultMsg
                    };


                    response.ErrorDesc = resultMsg;
                    response.Payload = JsonConvert.SerializeObject(result);
                    response.Percentage = downloadStatus.Percentage;
                    return response;
                }
                else
                {
                    resultMsg = CurrentStatus.ToString();

                    LogUtil.Logger.Info($"CopilotDownload status: {resultMsg}");

                    ResponseType responseType = ResponseType.String;
                    // Failure code 16 is reported as CopilotDownloading with a Struct type instead
                    // of a plain failure. ErrorCode is still 1, and ErrorDesc carries the download
                    // message rather than the status.
                    if (downloadStatus.Code == 16)
                    {
                        resultMsg = "CopilotDownloading";
                        responseType = ResponseType.Struct;

                    }

                    result = new
                    {
                        Status = resultMsg,
                    };
                    var resultStr = JsonConvert.SerializeObject(result);

                    response.ErrorDesc = downloadStatus.Message;
                    response.Type = responseType;
                    response.ErrorCode = 1;
                    response.Payload = resultStr;
                    response.Percentage = downloadStatus.Percentage;

                    return response;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception CopilotDownload, Exception is: {ex}");

                // A fresh error response is returned with an empty JSON object as payload, so the
                // caller gets no status when an exception occurs.
                return new Response
                {
                    ErrorCode = 1,
                    ErrorDesc = "Exception CopilotDownload,msg is :" + ex.Message,
                    Payload = "{}",
                    Type = ResponseType.String
                };
            }
        }

        /// <summary>
        /// Installing and Downloading state
        /// 1、Interrupt current operation。Any old action takes priority over a new one
        /// 2、interrupt current operation, quit Copilot or interrupt emote
        /// 3、return current status and perspectage
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public static Response CopilotInterruptAction(string payload, Action<Response> progressCallback = null)
        {

            //Installing,Downloading
            if (BaiyingCopilotSetup.CurrentStatus == EnumCopilotStatus.Installing ||
                BaiyingCopilotSetup.CurrentStatus == EnumCopilotStatus.Downloading)
            {
                // Only a running install or download is interrupted. Calling .Value cannot fail,
                // because the comparison above matched a non-null status.
                BaiyingCopilotSetup.Instance.InterruptCurrentAction(BaiyingCopilotSetup.CurrentStatus.Value);

                // The method waits 300 ms before reading the status again, so the response can
                // reflect a change made by the interrupt. If the status is null by then, both
                // ErrorDesc and the payload's Status are null.
                Task.Delay(300).Wait();

                string resultMsg = BaiyingCopilotSetup.CurrentStatus?.ToString();



                var resp = new Response()
                {
                    Percentage = BaiyingCopilotSetup.ActionPercentage,
                    ErrorDesc = resultMsg,
                    Type = ResponseType.String,
                    Payload = JsonConvert.SerializeObject(new
                    {
                        Status = resultMsg
                    }),
                };

                LogUtil.Logger.Info($"InterruptCurrentAction, Result : {resultMsg}");

                return resp;

            }

            LogUtil.Logger.Info("InterruptCurrentAction, neither in the Installing state， nor in the Downloading state。");

            // With nothing to interrupt, the answer is an ordinary status probe, which may also
            // delete a leftover temp file.
            return CopilotStatus(payload, progressCallback);
        }




        /// <summary>
        /// Copilot 静默安装
        /// 前提：
        /// 1、Copilot 安装包文件存在
        /// 2、Copilot 安装包文件校验
        /// 3、退出Copilot ，内容说话等
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public static Response CopilotSetup(string payload, Action<Response> progressCallback = null)
        {
            var resultMsg = string.Empty;

            try
            {

                LogUtil.Logger.Info("Waiting for CopilotSetup result. payload is " + payload);

                //安装参数。手动指定配置文件路径
                CopilotDeployDto copilotInfo = null;

                // This blocks until the silent install task ends and passes no deploy information.
                // A thrown exception ends up in the catch below.
                var setupResult = BaiyingCopilotSetup.Instance.SilentSetupCopilot(copilotInfo).GetAwaiter().GetResult();

                if (setupResult.Success)
                {

                    var dictResult = new
                    {
                        Status = EnumCopilotStatus.InstalledByCopilot.ToString(),
                    };


                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = EnumCopilotStatus.InstalledByCopilot.ToString(),
                        Payload = JsonConvert.SerializeObject(dictResult),
                        Type = ResponseType.String,
                        Percentage = setupResult.Percentage
                    };
                }
                else
                {
                    var resultStatus = EnumCopilotStatus.InstallInterrupted;
                    resultMsg = resultStatus.ToString();
                    ResponseType responseType = ResponseType.String;

                    // Code 2 is reported as Installing with a Struct type; every other failure is
                    // reported as InstallInterrupted. ErrorCode is 1 in both cases, and ErrorDesc
                    // holds the setup message.
                    if (setupResult.Code == 2)
                    {
                        resultStatus = EnumCopilotStatus.Installing;
                        resultMsg = resultStatus.ToString();
                        responseType = ResponseType.Struct;

                    }



                    var resultStr = JsonConvert.SerializeObject(new
                    {
                        Status = resultMsg
                    });

                    return new Response
                    {
                        ErrorCode = 1,
                        ErrorDesc = setupResult.Message,
                        Payload = resultStr,
                        Type = responseType,
                        Percentage = setupResult.Percentage
                    };
                }

            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, not the full exception.
                LogUtil.Logger.Error("Exception CopilotSetup, msg is: " + ex.Message);

                return new Response
                {
                    ErrorCode = 1,
                    ErrorDesc = "Exception CopilotSetup,msg is :" + ex.Message,
                    Payload = "{}",
                    Type = ResponseType.String
                };
            }

        }







    }
}
