// Stand-in for WinRT Windows.Media.SpeechSynthesis.VoiceInformation: one installed voice.
namespace Windows.Media.SpeechSynthesis
{
    public sealed class VoiceInformation
    {
        public string Id { get; internal set; }

        public string DisplayName { get; internal set; }

        /// <summary>
        /// The voice's language as a tag, e.g. en-US.
        /// </summary>
        public string Language { get; internal set; }
    }
}
