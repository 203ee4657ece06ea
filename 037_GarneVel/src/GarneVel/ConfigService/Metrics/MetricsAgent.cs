/*
 * Sends service telemetry through one shared static TelemetryLogger and tracks an auto-update
 * session across calls in the registry. LogAutoUpdateStartEvent stores a fresh session id and a
 * start file time under the service key. CheckAndLogAutoUpdateFinish later reads both back,
 * reports a finish event with the elapsed seconds, and removes the values only once that event has
 * logged. Five of the seven methods catch and log their own exceptions; LogUnhandledException and
 * LogComponentsInfo let them reach the caller.
 */
using System;
using GarneVel.RpcCommon;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.CryptographyUtil;
using Evritra.VantageService.Utilities.ExceptionUtil;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.TelemetryClient;
using Evritra.VantageService.Utilities.WinRTHelper;
using Evritra.CertificateValidation.PInvoke;

namespace GarneVel.ConfigService.Metrics
{
    public class MetricsAgent
    {
        /// <summary>
        /// Built once, when the type is first used, with the version from
        /// VantageSvcVersionDetector; every method here logs through this instance.
        /// </summary>
        public static TelemetryLogger TelemetryLogger { get; } =new TelemetryLogger("GarneVelService",VantageSvcVersionDetector.GetVantageSvcVersion(),"YOUR_TELEMETRY_APP_ID");

        private const string VantageServiceRegPath = @"HKLM\SOFTWARE\EVRITRA\VantageService";
        private const string AutoUpdateSessionRegKey = @"AutoUpdateSession";
        private const string LastSessionTime = @"LastSessionStartTime";

        /// <summary>
        /// LogUnhandledException uses this key to RSA-encrypt stack traces (3072-bit), so they
        /// leave the process only in encrypted form.
        /// </summary>
        private static readonly string StackTracePublicKey =
            "<RSAKeyValue>\r\n  <Exponent>AQAB</Exponent>\r\n  <Modulus>sF2mGWvEgu4eTDi0Aj8XdJceJnSuKN2XiU7qwx2Pvq2nzCi4leNFKqJWv4l5KVjKSPvbBjFA4BgdOpzSRmPdvQAGuDL5uLw53vKpBo7rLs82ObFcb5F+LZZ3ZIaDsjDFcE7med+Hdd/a7yJ0STrpEMxEeFmnZs81hF5meTFHlV0bZmcMb7SCHONZT7VqACR4AerIt+iWnTkksWz43odBcvU1lUfsAzWrHQJLH5MhBka2YSvy9QGb/SilgZZDFxLgYaHvEyk4oQ3pGKDCYiRKEjVby19C6TSBNyGequK5n32PZuMyvfggTwC0QKmmqgy6sCr0WHhWiUy+HrcJF6pRchIcAmpMmsWc4SzB6h2NvvErTUNX00Ej+AvJYYD8wMp074+pJ/BszQ6E7LtVtLDCW8lHXL2dLSgLgYpwZ1CIb3vjeVSq/HuU2Q4SoKjEyBQ4zZo8mA1k5E9KzfXgYZk7wKkkgGiizvNQIGuz1lNsKPAyEezqbLCZBOufnVE1AeqV</Modulus>\r\n</RSAKeyValue>";

        public static void LogDownloadException(string downloadUrl, string errorMsg, string errorType)
        {
            try
            {
                // The result of LogEvent is not waited on here, unlike in the auto-update methods,
                // so the catch sees only exceptions thrown by the call itself.
                TelemetryLogger.LogEvent("TaskActionV2", new
                {
                    aciton = "Download",
                    subaction = "exceptionHappened",
                    state = new {downloadUrl = downloadUrl},
                    errorType,
                    errorDetail = errorMsg
                });
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Failed to LogDownloadExceptionEvent " + e.Message);
            }
        }

        public static void LogPqcFallback(string url, string pqcErrorMsg, string pqcErrorType, string operation)
        {
            try
            {
                TelemetryLogger.LogEvent("TaskActionV2", new
                {
                    action = "PqcHttpFallback",
                    subaction = operation,
                    url = url,
                    errorType = pqcErrorType,
                    errorDetail = pqcErrorMsg
                });
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Failed to LogPqcFallback " + e.Message);
            }
        }

        public static void LogAutoUpdateStartEvent()
        {
            // A new id for each start; the finish event reports the same id read back from the
            // registry, which ties the two events together.
            string transcationId = Guid.NewGuid().ToString();

            IRegistryQuery helper = DeviceInformation.Device.Registry;

            try
            {
                // The result of this write is not checked; only the start-time write below decides
                // whether the event is sent.
                helper.WriteValue(VantageServiceRegPath, AutoUpdateSessionRegKey,
                    transcationId, false, RegistryValueType.String);
                // The && short-circuits: if the start time cannot be written, no start event is
                // logged at all. .Result blocks until logging completes, and uploading is switched
                // on only when it reports true.
                if (helper.WriteValue(VantageServiceRegPath, LastSessionTime,
                    DateTime.Now.ToFileTime(), false, RegistryValueType.QWord)
                    &&
                    TelemetryLogger.LogEvent("TaskActionV2",
                        new
                        {
                            action = "AutoUpdate",
                            subaction = "start",
                            updatesession = transcationId
                        }).Result)
                {
                    TelemetryLogger.ActivateUploading();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Failed to LogAutoUpdateStartEvent " + e.Message);
            }
        }

        public static void CheckAndLogAutoUpdateFinish()
        {
            IRegistryQuery helper = DeviceInformation.Device.Registry;

            try
            {
                // With no stored session (no start logged, or already finished), the string is
                // empty or null, no event is sent and nothing is deleted.
                string session = helper.QueryValue(VantageServiceRegPath, AutoUpdateSessionRegKey, false);
                // Computed before the session check, so it runs even when no event follows; a
                // missing start time gives 0.
                var updateDuration = GetUpdateDuration(helper);
                if (!string.IsNullOrEmpty(session)
                    &&
                    TelemetryLogger.LogEvent("TaskActionV2",
                        new
                        {
                            action = "AutoUpdate",
                            subaction = "finish",
                            updatesession = session,
                            updateDuration
                        }).Result
                    )
                {
                    // Deleting only after a successful log means a failed finish event is retried
                    // on a later call with the same session and original start time, so the
                    // reported duration grows.
                    helper.DeleteValue(VantageServiceRegPath, AutoUpdateSessionRegKey, false);
                    helper.DeleteValue(VantageServiceRegPath, LastSessionTime, false);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Failed to CheckAndLogAutoUpdateFinish " + e.Message);
            }
        }

        public static void LogUnhandledException(UnhandledExceptionEventArgs e)
        {
            // An ExceptionObject that is not an Exception is ignored.
            if (e.ExceptionObject is Exception exeption)
            {
                // DetailInfo joins processor architecture, process architecture and the message
                // translated to en-US with colons. There is no catch, so a failure in logging or
                // encryption propagates to the caller.
                if (TelemetryLogger.LogEvent("UnhandledException", new
                {
                    Type = exeption.GetType().FullName,
                    DetailInfo = $"{DeviceInformation.Device.Processor.ProcessorArchitecture}:{ProcessInfo.ProcessArchitecture}:{exeption.GetTranslatedExceptionMessage("en-US")}",
                    StackTrace = RsaHelper.Encrypt(exeption.GetStackTrace(), StackTracePublicKey, 3072)
                }).Result)
                    TelemetryLogger.ActivateUploading();
            }
        }

        public static void LogComponentsInfo(VantageComponent[] componentsInfo)
        {
            // Not waited on, so failures inside the logging task are not observed. arm64 is true
            // only when the architecture string equals "ARM" exactly.
            TelemetryLogger.LogEvent("GenericAction",
            new
            {
                action = "UpdateConfiguration",
                deviceisSMode = WinRtUtil.IsSmode(),
                arm64 = DeviceInformation.Device.Processor.ProcessorArchitecture == "ARM",
                components = componentsInfo
            });
        }

        private static long GetUpdateDuration(IRegistryQuery helper)
        {
            try
            {
                string initStartTimeSt =
                    helper.QueryValue(VantageServiceRegPath, LastSessionTime, false);
                // The stored value is a FILETIME from ToFileTime. A start written ten minutes ago
                // gives 600. A missing value makes long.Parse throw, which leads to the 0 below.
                var updateduration = DateTime.Now - DateTime.FromFileTime(long.Parse(initStartTimeSt));
                return (long)updateduration.TotalSeconds;

            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            // Reached only when the read or the parse failed.
            return 0;
        }
    }
}
