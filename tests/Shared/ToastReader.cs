using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ServiceTests.Shared
{
    /// <summary>
    /// Reads the toasts the toast stand-in writes to its folder, each file once and whole: one still being written is
    /// read when it is whole, and one the stand-in has removed before it was read is passed by.
    /// </summary>
    public static class ToastReader
    {
        private static readonly Dictionary<string, string> Read = new Dictionary<string, string>();

        /// <summary>The toast's XML; null while it is being written or when it is gone.</summary>
        public static string ReadToast(string file)
        {
            if (!Read.TryGetValue(file, out var xml))
            {
                try
                {
                    xml = File.ReadAllText(file);
                    new XmlDocument().LoadXml(xml);
                    Read[file] = xml;
                }
                catch (Exception e) when (e is IOException || e is XmlException)
                {
                    return null;
                }
            }

            return xml;
        }
    }
}
