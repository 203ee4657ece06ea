/*
 * Reports a version metric. The filter text from the UDCServiceFilter cloud setting is evaluated
 * by DeviceFilterHelper.CalcFilter into a version string, which EventFactory turns into an event
 * that EventLogger logs. A missing filter sends no metric at all, while an empty evaluated version
 * is sent as Not installed.
 */
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Shared.Telemetry;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using System;

namespace GenericMessagingAddin.Utilities
{
    public class UDCServiceCheckHelper
    {
        /// <summary>
        /// All exceptions, whether from filter evaluation or from logging, are caught and logged,
        /// so this method does not throw.
        /// </summary>
        public static void ReportUDCServiceVersionMetrics()
        {
            try
            {
                string filter = GetUDCServiceFilter();
                if (string.IsNullOrEmpty(filter))
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("Can not get UDCService Filter");
                    return;
                }
                string version = DeviceFilterHelper.CalcFilter<string>(filter);
                ReportMetrics(version);
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("Exception while ReportUDCServiceVersionMetrics. ErrMsg: " + ex.Message);
            }
        }

        private static void ReportMetrics(string version)
        {
            // Example: CalcFilter returns null or an empty string, so the metric carries Not
            // installed; a non-empty value is sent unchanged.
            if (string.IsNullOrEmpty(version))
            {
                version = "Not installed";
            }
            MetricEvent metrics = EventFactory.CreateUDCServiceCheckActionEvent(version);
            EventLogger.GetInstance().Log(metrics);
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("Send metrics for checking UDC service version. version: " + version);
        }

        /// <summary>
        /// A blank or whitespace value, missing CloudSettings, or an exception while reading them
        /// all give an empty string, and that stops reporting.
        /// </summary>
        private static string GetUDCServiceFilter()
        {
            try
            {
                if (AddinEnvironment.CloudSettings != null)
                {
                    string value = AddinEnvironment.CloudSettings["UDCServiceFilter"];
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("Get UDCServiceFilter In AddinManifest failed. exception: " + ex.Message);
            }
            return string.Empty;
        }
    }
}
