/*
 * Reads and writes the update schedule XML kept in the add-in's session folder. ReadXMLOrDefault
 * validates a file against an XSD, deserializes it into a SetScheduleRequest and converts that to
 * UpdateScheduleXMLData, falling back to the default data. UpdateXml compares the requested data
 * with what the file already holds and rewrites it only when they differ, while CreateXML writes
 * unconditionally. Separately, the plugin's own schedule file can be copied next to the original.
 */
using ConfigScheduledTask;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities;
using System;
using System.Linq;
using System.Xml.Linq;
using Tvsu.Environment;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML
{
    public class ScheduleUpdateXMLReader : IScheduleUpdateXMLReader
    {
        private const string _PluginSessionRelativePath = @"Evritra\ImController\SystemPluginData\EvritraSystemUpdatePlugin\session\";
        private readonly string _AppDataFolder;
        private readonly IFileWrapper _File;
        private readonly IEnvironmentManager _EnvironmentManager;
        private readonly IConfigScheduleTaskSubscription _ConfigScheduleTaskSubscription;

        private readonly string _UpdateScheduleXmlPath;

        public ScheduleUpdateXMLReader(IFileWrapper file, IEnvironmentManager environmentManager, IConfigScheduleTaskSubscription configScheduleTaskSubscription)
        {
            _EnvironmentManager = environmentManager;
            this._File = file;
            _ConfigScheduleTaskSubscription = configScheduleTaskSubscription;
            _AppDataFolder = _EnvironmentManager.GetAppProgramDataFolder();
            // The target path is fixed at construction from the add-in data folder and reused by
            // every read and write.
            _UpdateScheduleXmlPath = System.IO.Path.Combine(_EnvironmentManager.GetAddinAppDataFolder(),
                @"session\UpdateSchedule.xml");
        }

        public string UpdateScheduleXmlPath
        {
            get { return _UpdateScheduleXmlPath; }
        }

        /// <summary>
        /// Copies the plugin's UpdateSchedule.xml to UpdateSchedule-copy.xml in the same folder,
        /// overwriting any earlier copy, and returns the copy's path. It returns an empty string
        /// when the original does not exist.
        /// </summary>
        public string GetUpdateScheduleXMLPluginPath()
        {
            var pluginSessionFolder = System.IO.Path.Combine(_AppDataFolder, _PluginSessionRelativePath);
            var filePath = System.IO.Path.Combine(pluginSessionFolder, "UpdateSchedule.xml");
            if (_File.Exists(filePath))
            {
                var extension = System.IO.Path.GetExtension(filePath);
                var fileName = System.IO.Path.GetFileName(filePath);
                // Replace removes every occurrence of the extension text in the name, not only the
                // ending. For UpdateSchedule.xml the result is UpdateSchedule.
                fileName = fileName.Replace(extension, "");
                var filePathCopy = System.IO.Path.Combine(pluginSessionFolder, fileName + "-copy" + extension);
                _File.Copy(filePath, filePathCopy, true);
                return filePathCopy;
            }
            return String.Empty;
        }

        public UpdateScheduleXMLData ReadXMLOrDefault(string xmlFile)
        {
            UpdateScheduleXMLData xmlData =UpdateScheduleXMLData.Default;
            // This is plain concatenation, so InstallDirectory must end with a path separator for
            // the schema path to be formed correctly.
            string xsdPath = EnvironmentManager.InstallDirectory + "UpdateScheduleSchema.xsd";

            // A missing file, or one that fails schema validation, makes the method return the
            // default data.
            if (_File.Exists(xmlFile) && Tvt.XmlPackageProcessor.PackageProcessor.ValidateDescriptor(xmlFile, xsdPath))
            {
                using (var fs = _File.Open(xmlFile, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.Read))
                {
                    // DTDs are ignored, no resolver is set and invalid characters are not
                    // rejected.
                    var xmlReaderSettings = new System.Xml.XmlReaderSettings()
                    {
                        DtdProcessing = System.Xml.DtdProcessing.Ignore,
                        XmlResolver = null,
                        CheckCharacters = false,
                        IgnoreWhitespace = true,
                    };

                    using (var xmlr = System.Xml.XmlReader.Create(fs, xmlReaderSettings))
                    {
                        xmlData = Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequestExtension.ToUpdateScheduleXMLData(Tvt.Util.Serializer.Deserialize<Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequest>(XDocument.Load(xmlr).ToString()));
                    }
                }
            }
            return xmlData;
        }

        public bool UpdateXml(UpdateScheduleXMLData updateScheduleXMLData)
        {
            if (updateScheduleXMLData == null)
            {
                return false;
            }

            var result = false;
            try
            {
                    GetUpdateScheduleXMLPluginPath();
                    // An existing file whose contents equal the request, by
                    // UpdateScheduleXMLData.Equals, skips the write and returns false, the same
                    // value as a failure.
                    if (_File.Exists(_UpdateScheduleXmlPath) && ReadXMLOrDefault(_UpdateScheduleXmlPath)
                        .Equals(updateScheduleXMLData))
                    {
                        LogUtil.Logger.Info(
                            "Settings in UpdateSchedule.xml is same with task, not need to update");
                        return result;
                    }

                // A null item sequence leaves ScheduleleItem null rather than failing here.
                var scheduleItems = updateScheduleXMLData.ToScheduleItems()?.ToArray();
                var req = new SetScheduleRequest
                {
                    ScheduleleItem = scheduleItems
                };
                LogUtil.Logger.Info(
                    $"ScheduleUpdateXMLReader - UpdateXml {req.ToIntentedJson()}");
                XDocument newXML = XDocument.Parse(Tvt.Util.Serializer.Serialize(req));
                newXML.Save(_UpdateScheduleXmlPath);
                result = true;
            }
            catch (Exception e)
            {
                // Any failure, including a write error, is logged at Info level and reported as
                // false.
                LogUtil.Logger.Info(
                    $"Exception while handling UpdateScheduleXml exception info:{e.Message.ToString()}");
            }

            return result;
        }

        /// <summary>
        /// Writes the schedule without comparing it to the existing file. Errors are not thrown but
        /// sent as a schedule subscription metric.
        /// </summary>
        public void CreateXML(UpdateScheduleXMLData xmlData)
        {
            try
            {
                var scheduleItems = xmlData.ToScheduleItems()?.ToArray();
                var req = new SetScheduleRequest
                {
                    ScheduleleItem = scheduleItems
                };
                XDocument newXML = XDocument.Parse(Tvt.Util.Serializer.Serialize(req));
                newXML.Save(_UpdateScheduleXmlPath);
            }
            catch (Exception e)
            {
                SystemUpdateAgent.SendScheduleSubscriptionMetric($"Exception while disabling Scheduler. Message: {e.Message}");
            }
        }
    }
}
