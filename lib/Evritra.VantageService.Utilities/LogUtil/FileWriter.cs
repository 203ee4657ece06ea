using System;
using System.IO;

namespace Evritra.VantageService.Utilities.LogUtil
{
    /// <summary>
    /// A log file of its own: &lt;common app data&gt;/Evritra/Vantage/Logs/&lt;name&gt;/&lt;name&gt;.log, handed to
    /// <see cref="Logger.Setup(FileWriter, Logger.Level)"/>.
    /// </summary>
    public class FileWriter
    {
        public FileWriter(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Makes the folder and gives the file's path, or null when the folder can't be made (lines then go to stderr only).
        /// </summary>
        internal string Open()
        {
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "Vantage", "Logs", Name);
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, Name + ".log");
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
