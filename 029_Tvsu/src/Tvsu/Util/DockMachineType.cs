/*
 * Serializable data holder with five public settable properties, four strings and one integer, and
 * no behavior of its own.
 */
using System;

namespace Tvsu.Util
{
    [Serializable]
    public class DockMachineType
    {
        public string device_name { get; set; }
        public string dock_identifier { get; set; }
        public string audio_identifier { get; set; }
        public string machine_type { get; set; }
        public int query_way { get; set; }
    }
}
