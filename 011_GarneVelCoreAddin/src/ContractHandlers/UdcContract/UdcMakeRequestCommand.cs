/*
 * Forwards a JSON command to a UdcClient chosen by target id and name. One client per target is
 * cached in a process-wide concurrent dictionary. When a call fails, it checks two prerequisites:
 * an extension-support registry flag, and the UDCService service running. If either fails, that
 * error is returned; otherwise the cached client is replaced with a fresh one and the request is
 * retried once. An exception anywhere becomes error 498.
 */
using System;
using System.Collections.Concurrent;
using GarneVel.CoreAddin.ContractHandlers.UdcContract.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.UdcContract
{
    public class UdcMakeRequestCommand
    {
        /// <summary>
        /// Keyed by the lowercased "TargetId_TargetName" and kept for the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, UdcClient> UdcClients = new ConcurrentDictionary<string, UdcClient>();

        public static Response MakeRequestHandle(string payload, Action<Response> progressCallback)
        {
            try
            {
                var udcRequest = Serialization<UdcRequest>.FromJson(payload);
                // A missing command returns 404 before any client is looked up or created.
                if (string.IsNullOrEmpty(udcRequest.Command))
                {
                    return new Response() { ErrorCode = 404, ErrorDesc = "Udc.MakeRequest exception: Request command is missing or empty!" };
                }

                // For example, TargetId "Abc" and TargetName "Svc" give "abc_svc"; null parts
                // concatenate as empty, so both null give "_".
                var originalKey = (udcRequest.TargetId + "_" + udcRequest.TargetName).ToLowerInvariant();

                if (!UdcClients.TryGetValue(originalKey, out var udcClient))
                {
                    // Create new client & cached it.
                    udcClient = new UdcClient(udcRequest.TargetId, udcRequest.TargetName);
                    UdcClients[originalKey] = udcClient;
                }

                var firstResponse = ExecuteRequest(udcClient, udcRequest);
                if (firstResponse.ErrorCode != 0)
                {
                    // Prerequisites are checked only after a failure, so a successful call never
                    // does the registry and service lookups.
                    var prerequisiteResponse = ValidateUdcPrerequisites();
                    if (prerequisiteResponse != null)
                    {
                        return prerequisiteResponse;
                    }

                    LogUtil.Logger.Info($@"Udc request failed, retry with new client. Error: {firstResponse.ErrorDesc}");
                    var udcClientNew = new UdcClient(udcRequest.TargetId, udcRequest.TargetName);
                    // The failed client is replaced before the retry, so later requests use the
                    // new client even if this retry fails too.
                    UdcClients[originalKey] = udcClientNew;

                    var mightBeCachedClientMissing = ExecuteRequest(udcClientNew, udcRequest);
                    if (mightBeCachedClientMissing.ErrorCode == 0)
                    {
                        return mightBeCachedClientMissing;
                    }

                    LogUtil.Logger.Warn("Udc request retry failed, check prerequisites again.");
                    // A prerequisite failure found now takes priority; otherwise the retry's own
                    // error is returned.
                    firstResponse = ValidateUdcPrerequisites() ?? mightBeCachedClientMissing;
                }

                return firstResponse;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
                return new Response() { ErrorCode = 498, ErrorDesc = "Udc.MakeRequest exception: " + ex.Message };
            }
        }

        /// <summary>
        /// ServiceController.Status throws if the service does not exist, and that exception
        /// reaches the catch in MakeRequestHandle as error 498.
        /// </summary>
        private static bool IsUdcSvcRunning()
        {
            using var serviceController = new System.ServiceProcess.ServiceController("UDCService");
            return serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Running;
        }

        private static Response ValidateUdcPrerequisites()
        {
            var x64 = new RegistryHelper().QueryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\udc", "extension-support", true);
            var x86 = new RegistryHelper().QueryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\udc", "extension-support", false);
            // The flag counts as enabled if either query returns exactly "1"; any other value,
            // including null, counts as disabled.
            if (x64 != "1" && x86 != "1")
            {
                return new Response { ErrorCode = 498, ErrorDesc = "UDC.RegistryConfigurationException: UDC extension support registry key is missing or not enabled (value != 1)." };
            }

            if (!IsUdcSvcRunning())
            {
                return new Response { ErrorCode = 498, ErrorDesc = "UDC.ServiceUnavailableException: UDC is not Running!" };
            }

            return null;
        }

        /// <summary>
        /// Converts the client result into a Response: a nonzero client code is copied with its
        /// message, and success returns MessageId and Data serialized as a UdcResponse.
        /// </summary>
        private static Response ExecuteRequest(UdcClient udcClient, UdcRequest requestArgs)
        {
            var udcResponse = udcClient.MakeRequest(requestArgs.Command, requestArgs.Data, requestArgs.Timeout);
            if (udcResponse.ErrorCode != 0)
            {
                return new Response() { ErrorCode = udcResponse.ErrorCode, ErrorDesc = "Udc.MakeRequest exception: " + udcResponse.ErrorMessage };
            }

            return new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = SerializeUtil.ToJson(new UdcResponse() { MessageId = udcResponse.MessageId, ResponseData = udcResponse.Data })
            };
        }
    }
}
