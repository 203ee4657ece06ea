/*
 * Carries a process name with a list of changed properties, each an integer key and a float value.
 */
using System.Collections.Generic;

namespace QUAVAREN.WMD.Models
{
    public class PropertyChangedArgs
    {
        public string ProcessName { get; set; }
        public List<Property> Propertys { get; set; }
    }

    public class Property
    {
        /// <summary>
        /// Key is a plain int, while PropertyKeys runs from Priority at 0 to DownloadSpeed at 4.
        /// </summary>
        public int Key { get; set; }
        public float PropertyValue { get; set; }
    }

    public enum PropertyKeys
    {
        Priority,
        TempPriority,
        Categroy,
        UploadSpeed,
        DownloadSpeed
    }
}
