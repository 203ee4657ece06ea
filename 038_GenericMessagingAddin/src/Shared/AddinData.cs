using System;
using System.IO;
using Evritra.VantageService.Utilities;

namespace GenericMessagingAddin.Shared
{
    /// <summary>
    /// Where the addin keeps its state (messages seen, transactions, notifications, preferences): a folder under the
    /// service's configuration root; and where its shipped files stand (beside the dll).
    /// </summary>
    public static class AddinData
    {
        public const string AddinName = "GenericMessagingAddin";

        public static string Folder
        {
            get
            {
                var folder = Path.Combine(VantageConfigUtil.ConfigurationRoot, "Messaging");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static string ShippedFolder => Path.GetDirectoryName(new Uri(typeof(AddinData).Assembly.CodeBase).LocalPath);

        public static string GetSetting(string name)
        {
            if (Evritra.VantageService.Utilities.Addin.AddinEnvironment.CloudSettings == null)
            {
                Evritra.VantageService.Utilities.Addin.AddinEnvironment.Setup(AddinName);
            }

            string value = null;
            Evritra.VantageService.Utilities.Addin.AddinEnvironment.CloudSettings?.TryGetValue(name, out value);
            return value;
        }
    }
}
