/*
 * Stores name and value pairs in one XML file under the common application data folder, with a
 * static lock shared by all callers in this process. SetRecord loads the file if present, drops
 * the item with the same name, appends the new pair and saves the whole document. GetRecord loads
 * the file and returns the first value for a name. File access and XML loading go through the
 * injected wrappers, and conversion to and from SessionRecord goes through Tvt.Util.Serializer.
 */
using GarneVel.SystemUpdateAddin.Wrappers;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace GarneVel.SystemUpdateAddin.PayloadTypes
{
    [XmlRoot("SessionRecord", Namespace = null)]
    public sealed class SessionRecord : Serialization<SessionRecord>
    {
        [XmlArray("RecordList")]
        [XmlArrayItem("RecordItem")]
        public RecordItem[] RecordItems { get; set; }
        private static string SessionRecordPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
        @"Evritra\Vantage\AddinData\EvritraSystemUpdateAddin\session\SessionRecord.xml");

        /// <summary>
        /// Serializes reads and writes within this process so a save cannot interleave with another
        /// load of the same file.
        /// </summary>
        private static readonly object _fileLock = new object();
        public static void SetRecord(string name, string value, IFileWrapper _file,IXDocumentWrapper _xmlWrapper)
        {
            SessionRecord record = new SessionRecord();
            List<RecordItem> list = new List<RecordItem>();
            lock (_fileLock)
            {
                if (_file.Exists(SessionRecordPath))
                {
                    using (var fs = _file.Open(SessionRecordPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // DTDs are ignored and no resolver is set, so no external resources are
                        // fetched while reading. Invalid characters are not rejected.
                        var xmlReaderSettings = new System.Xml.XmlReaderSettings()
                        {
                            DtdProcessing = System.Xml.DtdProcessing.Ignore,
                            XmlResolver = null,
                            CheckCharacters = false,
                            IgnoreWhitespace = true,
                        };

                        using (var xmlr = System.Xml.XmlReader.Create(fs, xmlReaderSettings))
                        {
                            record = Tvt.Util.Serializer.Deserialize<SessionRecord>(_xmlWrapper.Load(xmlr).ToString());
                            // Remove the record with the same name
                            list = record.RecordItems.Where(item => item.name != name).ToList();
                        }
                    }
                }
                // Add a new record
                list.Add(new RecordItem { name = name, value = value });
                // Name matching is case-sensitive and the new pair goes last. With items a=1,b=2,
                // SetRecord("a","3") saves b=2,a=3.
                record.RecordItems = list.ToArray();
                XDocument newXML = _xmlWrapper.Parse(Tvt.Util.Serializer.Serialize(record));
                _xmlWrapper.Save(newXML, SessionRecordPath);
            }
        }
        public static string GetRecord(string name, IFileWrapper _file, IXDocumentWrapper _xmlWrapper)
        {
            // When the file does not exist, there is no record and null is returned.
            if (!_file.Exists(SessionRecordPath))
            {
                return null;
            }
            lock (_fileLock)
            {
                using (var fs = _file.Open(SessionRecordPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var xmlReaderSettings = new System.Xml.XmlReaderSettings()
                    {
                        DtdProcessing = System.Xml.DtdProcessing.Ignore,
                        XmlResolver = null,
                        CheckCharacters = false,
                        IgnoreWhitespace = true,
                    };

                    using (var xmlr = System.Xml.XmlReader.Create(fs, xmlReaderSettings))
                    {
                        var record = Tvt.Util.Serializer.Deserialize<SessionRecord>(_xmlWrapper.Load(xmlr).ToString());
                        // Returns null when the file holds no items or none has that name. With
                        // duplicate names, the first one wins.
                        return record?.RecordItems?.FirstOrDefault(item => item.name == name)?.value;
                    }

                }
            }
        }
    }

    public sealed class RecordItem
    {
        [XmlAttribute(AttributeName = "name")]
        public string name { get; set; }

        [XmlAttribute(AttributeName = "value")]
        public string value { get; set; }
    }

}
