/*
 * Loads CoreInfo once from coreinfo.xml in AssemblyDir and hands the same object to every caller.
 * Lazy creates the instance on first access to Instance. The constructor catches every load
 * failure, so GetCoreInfo returns null when the file is missing or does not deserialize.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.LogUtil;
using static MultimediaAddin.PayloadTypes.Camera.CameraRuntimeDefs;
using MultimediaAddin.PayloadTypes.Camera;

namespace MultimediaAddin.ContractHandlers.Camera
{
    public sealed class CoreInfoSingleton
    {
        static readonly Lazy<CoreInfoSingleton> lazy = new Lazy<CoreInfoSingleton>(() => new CoreInfoSingleton());
        public static CoreInfoSingleton Instance
        {
            get
            {
                try
                {
                    // If creation throws, Lazy caches the exception, so each later access logs and
                    // returns null again.
                    return lazy.Value;
                }
                catch
                {
                    Logger.Error("CoreInfoSingleton  GetInstance null");
                    return null;
                }
            }
        }

        MultimediaAddin.PayloadTypes.Camera.CoreInfo ci;

        private CoreInfoSingleton()
        {
            XmlSerializer serializer = null;
            XmlReader reader = null;
            try
            {
                serializer = new XmlSerializer(typeof(CoreInfo));
                // DTDs are ignored and no resolver is set, so external entities are not fetched.
                // Invalid characters are not checked, and whitespace is skipped.
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                    XmlResolver = null,
                    CheckCharacters = false,
                    IgnoreWhitespace = true
                };
                reader = XmlReader.Create(AssemblyDir + "\\coreinfo.xml", settings);
                ci = (CoreInfo)serializer.Deserialize(reader);
            }
            catch (Exception)
            {
                ci = null;
            }
        }

        public CoreInfo GetCoreInfo()
        {
            return ci;
        }
    }
}
