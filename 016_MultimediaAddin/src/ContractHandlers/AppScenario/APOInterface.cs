/*
 * Declares the audio scene categories, numbered 0 to 5, and two callback delegate shapes whose
 * string parameters marshal as UTF-16 pointers for native callers.
 */
using System.Runtime.InteropServices;

namespace MultimediaAddin.ContractHandlers.AppScenario
{
    internal enum SceneCategory
    {
        Movie = 0,
        Music = 1,
        Games = 2,
        Voip = 3,
        Personalize = 4,
        Dynamic = 5
    }

    public delegate void WinEventCallbackDelegate(int pid, [MarshalAs(UnmanagedType.LPWStr)] string processName, [MarshalAs(UnmanagedType.LPWStr)] string packageName);
    public delegate void AudioSessionCallbackDelegate(int value);
}
