using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Tvt.DataTypes;
using Tvt.Util;

namespace GarneVel.SystemUpdateAddin.GeneralService
{
    /// <summary>
    /// Do-CommonDownloadAndInstall: downloads each application of the catalog in the payload (XML
    /// CommonDownloadAndInstallCatalog) to the addin's general download folder, checks its SHA-256 (the CRC given)
    /// and its signature, and runs it with its install command. While such a request runs the addin stays loaded.
    /// </summary>
    public class ContractAgent
    {
        private static int _runningRequests;

        public static string GeneralDownloadFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "Vantage", "AddinData", "EvritraSystemUpdateAddin", "GeneralDownload");

        /// <summary>Whether a request from another contract (a common download and install) is running.</summary>
        public static bool CheckThirdRequestRunning() => Volatile.Read(ref _runningRequests) > 0;

        public Response DoDownloadCommonApplication(string payload, Action<Response> progressCallback, CancellationToken token)
        {
            Interlocked.Increment(ref _runningRequests);
            try
            {
                CommonDownloadAndInstallCatalog catalog;
                using (var reader = new StringReader(payload ?? string.Empty))
                {
                    catalog = (CommonDownloadAndInstallCatalog)new XmlSerializer(typeof(CommonDownloadAndInstallCatalog)).Deserialize(reader);
                }

                var results = new List<Dictionary<string, string>>();
                for (var i = 0; i < catalog.Applications.Count && !token.IsCancellationRequested; i++)
                {
                    var app = catalog.Applications[i];
                    progressCallback?.Invoke(new Response { Type = ResponseType.Stage, Percentage = i * 100 / catalog.Applications.Count, Payload = app.ApplicationName });
                    results.Add(new Dictionary<string, string> { ["applicationName"] = app.ApplicationName, ["result"] = DownloadAndInstall(app) });
                }

                return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = JsonConvert.SerializeObject(results), Type = ResponseType.Final };
            }
            catch (Exception e)
            {
                Logger.Error("DoDownloadCommonApplication: " + e.Message);
                return new Response { ErrorCode = 1, ErrorDesc = e.Message, Type = ResponseType.Final };
            }
            finally
            {
                Interlocked.Decrement(ref _runningRequests);
            }
        }

        private static string DownloadAndInstall(CommonDownloadAndInstallCatalog.Application app)
        {
            Directory.CreateDirectory(GeneralDownloadFolder);
            var localFile = Path.Combine(GeneralDownloadFolder, Path.GetFileName(new Uri(app.Url).LocalPath));
            using (var client = new WebClient())
            {
                client.DownloadFile(app.Url, localFile);
            }

            if (!string.IsNullOrEmpty(app.CRC) && !string.Equals(CrcGenerator.GetSHA256Hash(localFile), app.CRC, StringComparison.OrdinalIgnoreCase))
            {
                return "CrcMismatch";
            }

            var trust = FileValidator.GetTrustStatus(localFile);
            if (trust != TrustStatus.Trusted)
            {
                Logger.Warn($"DoDownloadCommonApplication: {localFile} is {trust}, not installed");
                return trust.ToString();
            }

            using (var process = Process.Start(new ProcessStartInfo(localFile, app.InstallCommand ?? string.Empty) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode == 0 ? "Success" : "Failure:" + process.ExitCode;
            }
        }
    }
}
