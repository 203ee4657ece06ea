// Stand-in for System.IO.WindowsRuntimeStreamExtensions (System.Runtime.WindowsRuntime): a WinRT stream read as a
// .NET stream.
using Windows.Media.SpeechSynthesis;

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this SpeechSynthesisStream stream) => new MemoryStream(stream.Wave, false);
    }
}
