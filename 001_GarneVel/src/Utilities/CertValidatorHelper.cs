/*
 * Checks file signatures and URL certificate pins through a shared static instance. For each
 * listed DLL in the base directory, file checks ask the certificate-validation library for a trust
 * status. They run in parallel and report false if any file fails or throws, unless CvHelper says
 * to bypass checks. For URLs, ValidateCertificate starts a background pin check and stores its
 * task, and GetCertPinResultAsync later awaits it; calling the getter first yields false. Each pin
 * check's duration and result go out as a metric on a thread-pool thread.
 */
using Features.Metrics.Helper;
using GarneVel.Features.Metrics;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using static Evritra.CertificateValidation.FileValidator;
using GarneVel.Utilities.CVHelper.Validation;
using MetricEventCreator = GarneVel.Features.Metrics.MetricEventCreator;

namespace GarneVel.Utilities
{
    public class CertValidatorHelper
    {
        /// <summary>
        /// Settable, so the shared instance can be replaced; a stored pin task stays with the
        /// instance that started it.
        /// </summary>
        public static CertValidatorHelper Instance { get; set; } = new CertValidatorHelper();

        /// <summary>
        /// Paths are resolved against the base directory once, when the instance is created.
        /// </summary>
        private readonly List<string> _vantageNativeRpcLibFiles = new List<string>
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"VantageRpcClient.dll"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"VantageRpcServer.dll")
        };

        private readonly List<string> _nativeLibFiles = new List<string>
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"PowerRpcClient.dll"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"DolbyRpcClient.dll"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"DolbyFusionRpcClient.dll"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"SmartSenseRpcClient.dll"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"SmartStandbyRpcClient.dll")
        };

        public bool ValidateCertificate(string filePath)
        {
            if (CvHelper.ShouldBypassCv())
            {
                LogUtil.Logger.Info("Bypassing CV checks as per configuration.");
                return true;
            }

            // A null, empty or nonexistent path fails before the library is asked; any status
            // other than Success also counts as failure.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return false;
            }
            return Evritra.CertificateValidation.FileValidator.GetTrustStatus(filePath) == Evritra.CertificateValidation.TrustStatus.Success;
        }

        public bool ValidateNativeLibFiles()
        {
            if (CvHelper.ShouldBypassCv())
            {
                LogUtil.Logger.Info("Bypassing CV checks as per configuration.");
                return true;
            }

            bool isValid = true;

            // Stop only prevents new iterations from starting; checks already running finish, and
            // nothing sets isValid back to true after a failure.
            Parallel.ForEach(_nativeLibFiles, (file, state) =>
            {
                try
                {
                    if (!ValidateCertificate(file))
                    {
                        isValid = false;
                        state.Stop();
                    }
                }
                catch (Exception)
                {
                    // A throwing check counts as failure like an untrusted file, but is not logged
                    // here, unlike the RPC-library variant.
                    isValid = false;
                    state.Stop();
                }
            });

            return isValid;
        }
        public bool ValidateVantageRpcLibFiles()
        {
            if (CvHelper.ShouldBypassCv())
            {
                LogUtil.Logger.Info("Bypassing CV checks as per configuration.");
                return true;
            }
            bool isValid = true;

            // Same pattern over the two RPC libraries, except that a check which throws is logged
            // with its file path.
            Parallel.ForEach(_vantageNativeRpcLibFiles, (file, state) =>
            {
                try
                {
                    if (!ValidateCertificate(file))
                    {
                        isValid = false;
                        state.Stop();
                    }
                }
                catch (Exception)
                {
                    LogUtil.Logger.Error($"ValidateVantageRpcLibFiles failed for {file}");
                    isValid = false;
                    state.Stop();
                }
            });

            return isValid;
        }

        public async Task<bool> ValidateCertificateAsync(string url, int timeout = 1000)
        {
            // The stopwatch spans the whole CertValidator call, including any wait. With the
            // default 1000 ms and an unresponsive host, the metric would show about a second and
            // certOk false.
            var sw = new Stopwatch();
            sw.Start();

            var certOk = await new CertValidator().ValidateCertificate(url, timeout);

            sw.Stop();
            // Metric delivery is queued to the thread pool so the result returns without waiting
            // for it.
            ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithShell(MetricEventCreator.AppLaunchMetricsCreator.CreateCertPinDoneEvent(url,sw.ElapsedMilliseconds, certOk)));

            return certOk;
        }

        public void ValidateCertificate(string url, int timeout = 1000)
        {
            //higher priority task on ui thread, try to return ASAP.
            _certPinTask = Task.Run(async () => await ValidateCertificateAsync(url, timeout));
        }
        private Task<bool> _certPinTask = null;
        /// <summary>
        /// Returns false if no pin check was started; otherwise awaits the stored task, which may
        /// already be complete.
        /// </summary>
        public async Task<bool> GetCertPinResultAsync()
        {
            if (_certPinTask == null)
            {
                LogUtil.Logger.Info("GetCertPinResultAsync _certPinTask == null");
                return false;
            };
            return await _certPinTask;
        }
    }
}
