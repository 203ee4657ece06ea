/*
 * Reads the plugin's deferred update task file from the plugin session folder and, if its trigger
 * start time still lies ahead, writes that time to the add-in's registry value. All the work sits
 * in one try block in MigrateTaskScheduler, so a missing file, bad XML or an absent element is
 * only logged and nothing is written.
 */
using System;
using System.Threading.Tasks;

using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;

using System.IO;
using System.Xml;

namespace GarneVel.Installer.PluginMigration
{
    internal static class DeferPluginMigration
    {
        /// <summary>
        /// Same folder as Constants.PluginSessionRelativePath, without the trailing backslash.
        /// </summary>
        private const string _PluginSessionRelativePath = @"Evritra\ImController\SystemPluginData\EvritraSystemUpdatePlugin\session";
        private const string HKLM_DEFER_PATH = @"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\Defer";
        private const string HKLM_NEED_CREATE_DEFER_TASK_SCHEDULER = @"NeedCreateTaskScheduler";

        public static void MigrateData()
        {
            LogUtil.Logger.Info("EvritraSystemUpdateAddin - DeferPluginMigration - MigrateData");
            MigrateTaskScheduler();
        }

        private static void MigrateTaskScheduler()
        {
            try
            {
                string filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            _PluginSessionRelativePath,
            "TVSUUpdateTask_Defer.xml");

                string xml = File.ReadAllText(filePath);

                XMLFileValidator validator = new XMLFileValidator();
                var xmlDocument = new System.Xml.XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                xmlDocument.LoadXml(xml);

                // Only a document the validator reports as unsigned is read further; any other
                // status writes nothing.
                if (validator.GetTrustStatus(xmlDocument) == TrustStatus.UNSIGNED)
                {
                    XmlElement root = xmlDocument.DocumentElement;
                    XmlNamespaceManager ns = new XmlNamespaceManager(xmlDocument.NameTable);
                    ns.AddNamespace("ns", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                    // If StartBoundary is absent, SelectSingleNode returns null and reading
                    // InnerText throws into the catch below.
                    string deferTime = root.SelectSingleNode("//ns:Task//ns:Triggers//ns:TimeTrigger//ns:StartBoundary", ns).InnerText;

                    LogUtil.Logger.Info($"EvritraSystemUpdateAddin - DeferPluginMigration - MigrateData - Plugin Defer Date {deferTime}");
                    // A value that fails to parse, or is not later than the current local time, is
                    // skipped; the raw string, not the parsed value, is what gets stored.
                    if (DateTime.TryParse(deferTime, out DateTime deferDateTime) && deferDateTime > DateTime.Now)
                    {
                        new RegistryHelper().WriteValue(HKLM_DEFER_PATH, HKLM_NEED_CREATE_DEFER_TASK_SCHEDULER, deferTime, false, RegistryValueType.String);
                    }
                }
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Error($"EvritraSystemUpdateAddin Migrating Plugin Data Defer Task Scheduler error: {ex.Message}");
            }
        }
    }
}
