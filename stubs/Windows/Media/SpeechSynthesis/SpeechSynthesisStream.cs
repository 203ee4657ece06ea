// Stand-in for WinRT Windows.Media.SpeechSynthesis.SpeechSynthesisStream: the synthesized speech, a WAV file's bytes.
using System;

namespace Windows.Media.SpeechSynthesis
{
    public sealed class SpeechSynthesisStream : IDisposable
    {
        internal SpeechSynthesisStream(byte[] wave)
        {
            Wave = wave;
        }

        internal byte[] Wave { get; }

        public void Dispose()
        {
        }
    }
}
