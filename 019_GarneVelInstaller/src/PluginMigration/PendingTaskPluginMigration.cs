using System;
using System.Collections.Generic;
using System.Linq;

using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;

using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

// Sonar Qube rule to ignore warning for making class static
// NOTE: This static class will still be implemented the same way it was before
#pragma warning disable S1118

namespace GarneVel.Installer.PluginMigration
{
    /// <summary>
    /// Class to migrate pending install package Ids from SU Plugin to SU Addin
    /// </summary>
    internal static class PendingTaskPluginMigration
    {        
        /// <summary>
        /// Reads the plugin's update task list and stores the package IDs in the registry only
        /// while the plugin was downloading or installing.
        /// </summary>
        private const string UpdateTaskListXmlFile = "UpdateTaskList.xml";
        private const string SearchAndInstallRegKey = "SearchAndInstallOnce";

        // Set when schema validation reports an error
        private static bool ValidationErrors = false;

        /// <summary>
        /// The schema file is looked up next to the executing assembly, with a trailing separator
        /// added for simple concatenation.
        /// </summary>
        private static string InstallDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";

        #region Public Methods
        public static void MigrateData()
        {
            try
            {
                LogUtil.Logger.Info("SUAddin - PendingTaskPluginMigration - Starting Migration");

                // Get validated download results
                IEnumerable<String> packageIds = GetPluginUpdateTaskListIds();

                // A null or empty list writes nothing, so any existing registry value stays as it
                // is.
                if (packageIds != null && packageIds.Count() > 0)
                {
                    // Save to registry
                    SavePackageIdsToInstall(packageIds);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"SUAddin - PendingTaskPluginMigration - MigrateData: {ex.Message}");
            }
        }
        #endregion

        #region helper methods
        /// <summary>
        /// Joins the IDs with ';', so "A", "B", "C" becomes "A;B;C". Aggregate throws on an empty
        /// sequence, and the caller's count check prevents that.
        /// </summary>
        private static void SavePackageIdsToInstall(IEnumerable<String> packageIds)
        {
            // Concatenate providing packge ids
            string packageIdsConcatinated = packageIds.Aggregate((value1, value2) => value1 + ";" + value2);
            LogUtil.Logger.Info($"SUAddin - SavePackageIdsToInstall - PackageIds: {packageIdsConcatinated}");

            bool isSavedInRegistry = new RegistryHelper().WriteValue(
                Constants.PluginMigrationRegistryPath,
                SearchAndInstallRegKey,
                packageIdsConcatinated,
                false,
                RegistryValueType.String);

            LogUtil.Logger.Info(
                $"SUAddin - SavePackageIdsToInstall -\n" +
                $"Saved: {isSavedInRegistry}\nPackageIds: {packageIdsConcatinated}");
        }

        /// <summary>
        /// Returns null when the file is missing or fails the schema, when the stage does not
        /// match, or when an exception occurs. The result is a lazy projection over the
        /// deserialized array.
        /// </summary>
        private static IEnumerable<string> GetPluginUpdateTaskListIds()
        {
            // Stage comparison is exact and case-sensitive, so "Installing" would not match.
            IEnumerable<string> trxAndInstallingStages = new[] { "downloading", "installing" };
            IEnumerable<string> packageIds = null;
            string updateTaskListXmlFile = Path.Combine(Constants.PluginSessionDataFolder, UpdateTaskListXmlFile);
            try
            {
                LogUtil.Logger.Info($"SUAddin - GetPluginUpdateTaskListIds from file: {updateTaskListXmlFile}");
                if (File.Exists(updateTaskListXmlFile))
                {
                    // Validate XML file schema against xsd
                    if (ValidateDescriptor(updateTaskListXmlFile, InstallDirectory + "UpdateTaskListSchema.xsd"))
                    {
                        using (FileStream fileStream = File.Open(updateTaskListXmlFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // Validate XML file for encoding etc.
                            XmlReaderSettings settings = new XmlReaderSettings()
                            {
                                DtdProcessing = DtdProcessing.Ignore,
                                XmlResolver = null,
                                CheckCharacters = false,
                                IgnoreWhitespace = true
                            };

                            using (XmlReader xmlReader = XmlReader.Create(fileStream, settings))
                            {
                                // The file is loaded into a string and then deserialized again
                                // from that string.
                                var xmlString = XDocument.Load(xmlReader).ToString();

                                var updateTaskListInfo = DeserializeUpdateTaskListXML(xmlString);

                                LogUtil.Logger.Info($"SUAddin - PendingTaskPluginMigration - GetPluginUpdateTaskListIds - Stage: {updateTaskListInfo?.Stage}");
                                if (updateTaskListInfo != null && trxAndInstallingStages.Contains(updateTaskListInfo.Stage))
                                {
                                    // A missing UpdateStatusList gives null. Items without a
                                    // PackageId produce null entries, which then join as empty
                                    // segments.
                                    packageIds = updateTaskListInfo.UpdateStatusList?.Select(update => update.PackageID);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("InitUpdateTaskListDataBase exception!" + ex.Message);
            }

            return packageIds;
        }

        /// <summary>
        /// The element name must match the file's root element exactly as written, including its
        /// spelling.
        /// </summary>
        [XmlRoot(ElementName = "UpateTaskListInfo", Namespace = null)]
        public sealed class UpateTaskListInfo
        {
            [XmlAttribute(AttributeName = "Stage")]
            public String Stage { get; set; }

            [XmlArray("UpdateStatusList"), XmlArrayItem("Item")]
            public UpdateStatusItem[] UpdateStatusList { get; set; }

            public UpateTaskListInfo()
            {
                Init();
            }

            /// <summary>
            /// Resets to an empty Stage and no list. The serializer then sets only what the XML
            /// contains.
            /// </summary>
            public void Init()
            {
                Stage = String.Empty;
                UpdateStatusList = null;
            }
        }

        /// <summary>
        /// Status is read but not used when choosing package IDs. Only the overall Stage filters
        /// the list.
        /// </summary>
        public sealed class UpdateStatusItem
        {
            [XmlAttribute(AttributeName = "PackageId")]
            public String PackageID { get; set; }

            [XmlAttribute(AttributeName = "Status")]
            public String Status { get; set; }

            public UpdateStatusItem()
            {
            }
        }

        /// <summary>
        /// Methods to deserialize the update task list xml to object
        /// </summary>
        /// <param name="xml">the xml of update task list</param>
        /// <returns>update task list info</returns>
        private static UpateTaskListInfo DeserializeUpdateTaskListXML(string xml)
        {
            UpateTaskListInfo updateTaskListInfo = null;

            // Validate XML for encoding etc.
            XmlReaderSettings settings = new XmlReaderSettings()
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                CheckCharacters = false,
                IgnoreWhitespace = true
            };

            using (StringReader stringReader = new StringReader(xml))
            {
                using (XmlReader xmlReader = XmlReader.Create(stringReader, settings))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UpateTaskListInfo));
                    updateTaskListInfo = (UpateTaskListInfo)serializer.Deserialize(xmlReader);
                }
            }

            return updateTaskListInfo;
        }
        /// <summary>
        /// Validates a descriptor XML file against a descriptor schema file
        /// </summary>
        /// <param name="descriptorPath">The full path to the descriptor XML file</param>
        /// <param name="schemaPath">The full path to the descriptor schema file</param>
        /// <returns>True if the descriptor is valid, False otherwise</returns>
        public static bool ValidateDescriptor(string descriptorPath, string schemaPath)
        {
            bool isValid = false;
            // DTDs are prohibited here, so a file with a DOCTYPE fails validation instead of being
            // read.
            using (XmlTextReader reader = new XmlTextReader(descriptorPath) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
            {
                isValid = Validate(reader, schemaPath);
            }

            return isValid;
        }

        /// <summary>
        /// Validates a descriptor XML file against a descriptor schema file
        /// </summary>
        /// <param name="reader">The XML reader object containing the XML file in question</param>
        /// <param name="schemaPath">The full path to the descriptor schema file</param>
        /// <returns>True if the descriptor is valid, False otherwise</returns>
        public static bool Validate(XmlReader reader, string schemaPath)
        {
            XmlTextReader reader2 = null;
            XmlSchemaCollection schemaCollection = null;
            XmlValidatingReader validatingReader = null;

            try
            {
                //Load schema App
                reader2 = new XmlTextReader(schemaPath);
                schemaCollection = new XmlSchemaCollection();
                // The schema is registered with an empty target namespace, so it applies to
                // elements that have no namespace.
                schemaCollection.Add(string.Empty, reader2);

                //Validator Reader creation
                validatingReader = new XmlValidatingReader(reader);
                validatingReader.Schemas.Add(schemaCollection);

                // interested in schema validation errors only.
                validatingReader.ValidationType = ValidationType.Schema;
                validatingReader.ValidationEventHandler += new ValidationEventHandler(ValidationHandler);
                // The flag is reset after the handler is attached and before reading, so errors
                // from earlier calls do not carry over.
                ValidationErrors = false;

                //Streaming read from the Document
                while (validatingReader.Read()) { }
                validatingReader.Close();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("An error ocurred while validating the XML Descriptor. ExceptionMessage: " + ex.Message);
                ValidationErrors = true;
            }
            finally
            {
                // Only the schema reader is closed here. The descriptor reader belongs to the
                // caller.
                if (reader2 != null)
                {
                    reader2.Close();
                }
            }
            return !ValidationErrors;
        }

        /// <summary>
        /// Prints out a descriptor validation error in the log file
        /// </summary>
        /// <param name="sender">The object that raised the callback with the validation error</param>
        /// <param name="args">The validation error details</param>
        private static void ValidationHandler(object sender, ValidationEventArgs args)
        {
            LogUtil.Logger.Error("Error validating XML descriptor: Severity: " + args.Severity.ToString() + " Message : " + args.Message);
            // Sets the shared flag that Validate returns through its final return.
            ValidationErrors = true;
        }
        #endregion
    }
}
#pragma warning restore S1118
