using System;
using System.Runtime.InteropServices;

namespace Tvsu.ETW
{
    /// <summary>Writes the engine's messages to Windows event tracing (provider "Tvsu"); where advapi32 is absent the calls throw.</summary>
    public class ETWLib
    {
        private static readonly Guid ProviderId = new Guid("6c4e2b7e-3f0a-4d6e-9a51-2f1c0b8d7a15");

        private ulong _handle;

        [DllImport("advapi32.dll")]
        private static extern int EventRegister(ref Guid providerId, IntPtr enableCallback, IntPtr callbackContext, out ulong regHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int EventWriteString(ulong regHandle, byte level, ulong keyword, string message);

        public void Init()
        {
            Guid id = ProviderId;
            EventRegister(ref id, IntPtr.Zero, IntPtr.Zero, out _handle);
        }

        public void LogMessage(string message)
        {
            EventWriteString(_handle, 4, 0, message);
        }
    }
}
