using System;

namespace Common.tvt_util
{
    /// <summary>Native helpers the host may hand the engine; null when none is given.</summary>
    public static class DllImportWrapper
    {
        /// <summary>Ends the processes of the given image name.</summary>
        public static Action<string> KillProcessFunc { get; set; }
    }
}
