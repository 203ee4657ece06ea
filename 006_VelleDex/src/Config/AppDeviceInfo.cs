/*
 * Plain settable record describing one application: its executable, related device names, UWP
 * identity, registry display name, directory and remarks; Relatedevice starts as an empty list
 * rather than null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace VelleDex.Config
{
    public class AppDeviceInfo
    {
        public string App { get; set; }
        public string Exe_name { get; set; }
        public List<string> Relatedevice { get; set; } = new List<string>();

        public string Uwp_appid { get; set; }
        public string Registry_display_name { get; set; }
        public bool Is_uwp { get; set; } 
        public string Directory { get; set; }
        public string Remarks { get; set; }
    }
}
