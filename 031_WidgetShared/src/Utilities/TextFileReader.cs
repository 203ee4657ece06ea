using System;
using System.IO;

namespace WidgetShared.Utilities
{

    public interface ITextFileReader
    {
        bool Exists(string file);

        /// <summary>
        /// Read all text in the file
        /// </summary>
        /// <param name="file"> full path of the file to read</param>
        /// <returns> all text in the file</returns>
        string ReadAllText(string file);
    }

    /// <summary>
    /// Checks its arguments before reading, so callers get an ArgumentException or
    /// FileNotFoundException instead of the framework's own error.
    /// </summary>
    public class TextFileReader : ITextFileReader
    {

        public bool Exists(string file)
        {
            return File.Exists(file);
        }

        public string ReadAllText(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                throw new ArgumentException("Parameter is null or empty");
            }

            // The file can still vanish between this check and the read, so File.ReadAllText may
            // still throw.
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("File " + file + " not exist");
            }

            return File.ReadAllText(file);
        }
    }
}
