using System.Runtime.InteropServices;

namespace Utilities
{
    /// <summary>The user32 calls ProcessUtil makes (the served Vanara packages have no User32).</summary>
    internal static class User32
    {
        [DllImport("user32.dll")]
        public static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    }
}
