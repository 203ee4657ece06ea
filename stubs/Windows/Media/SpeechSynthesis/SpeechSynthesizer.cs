// Stand-in for WinRT Windows.Media.SpeechSynthesis.SpeechSynthesizer: the voices are the OneCore voice tokens this
// machine lists (HKLM\SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens\<token>: default value the display name,
// Attributes\Language an LCID in hex); the text is spoken into a WAV by espeak-ng (Debian package espeak-ng) in the
// voice's language.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.Foundation;

namespace Windows.Media.SpeechSynthesis
{
    public sealed class SpeechSynthesizer : IDisposable
    {
        private const string TokensNode = @"SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens";

        public static IReadOnlyList<VoiceInformation> AllVoices
        {
            get
            {
                var voices = new List<VoiceInformation>();
                using (var tokens = Registry.LocalMachine.OpenSubKey(TokensNode))
                {
                    foreach (var name in tokens?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var token = tokens.OpenSubKey(name))
                        using (var attributes = token.OpenSubKey("Attributes"))
                        {
                            string language = null;
                            if (int.TryParse(attributes?.GetValue("Language") as string, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var lcid))
                            {
                                try { language = new CultureInfo(lcid).Name; } catch (CultureNotFoundException) { }
                            }
                            voices.Add(new VoiceInformation
                            {
                                Id = @"HKEY_LOCAL_MACHINE\" + TokensNode + @"\" + name,
                                DisplayName = token.GetValue(null) as string ?? name,
                                Language = language,
                            });
                        }
                    }
                }
                return voices;
            }
        }

        public VoiceInformation Voice { get; set; } = AllVoices.FirstOrDefault();

        public IAsyncOperation<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text)
        {
            var language = Voice?.Language ?? "en";
            return Task.Run(() =>
            {
                var wave = Path.GetTempFileName();
                try
                {
                    var start = new ProcessStartInfo("espeak-ng", "-v " + language.ToLowerInvariant() + " -w \"" + wave + "\" \"" + text.Replace("\"", "\\\"") + "\"")
                    {
                        UseShellExecute = false,
                        RedirectStandardError = true,
                    };
                    using (var espeak = Process.Start(start))
                    {
                        var error = espeak.StandardError.ReadToEnd();
                        espeak.WaitForExit();
                        if (espeak.ExitCode != 0)
                            throw new InvalidOperationException("espeak-ng: " + error);
                    }
                    return new SpeechSynthesisStream(File.ReadAllBytes(wave));
                }
                finally
                {
                    File.Delete(wave);
                }
            }).AsAsyncOperation();
        }

        public void Dispose()
        {
        }
    }
}
