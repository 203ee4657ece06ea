// Stand-in for WinRT Windows.Media.SpeechSynthesis.SpeechSynthesisStream: the synthesized speech, a WAV file's bytes.
namespace Windows.Media.SpeechSynthesis
{
    public sealed class SpeechSynthesisStream
    {
        internal SpeechSynthesisStream(byte[] wave)
        {
            Wave = wave;
        }

        internal byte[] Wave { get; }
    }
}
