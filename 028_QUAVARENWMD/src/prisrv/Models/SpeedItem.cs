/*
 * Value type pairing 64-bit upload and download data counters.
 */
using System;

namespace QUAVAREN.WMD.prisrv.Models
{
    public struct SpeedItem
    {
        public Int64 upData;
        public Int64 downData;
    }
}
