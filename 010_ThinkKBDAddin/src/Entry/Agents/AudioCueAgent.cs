/*
 * Gives audible feedback for hotkey events. Per-event enable and play-type settings are kept as
 * bit masks under a current-user registry key. Each event is voiced either as an embedded WAV
 * resource or as localized text spoken by a Windows Runtime voice. HotkeyAudioCueRegistry turns
 * the three registry values into per-event items and merges edited items back.
 * SpeechHelper.PlayAudio consumes such items: it loads a localized string table once, looks up
 * text per event and hands it to Speak, which picks a OneCore voice token for the user's language,
 * remembers it under the same key, and plays synthesized audio through a temporary WAV. The
 * language tag is resolved once per process and kept in static fields shared by text lookup, voice
 * search and resource loading.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Reflection;
using Evritra.VantageService.Utilities.LogUtil;
using GarneVel.CleanYourDevice.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

namespace ThinkKBDAddin.Entry.Agents
{
    public class AudioCueAgent
    {
        /// <summary>
        /// Each flag's bit position equals the sub_id used by HotkeyAudioCueItem and the index into
        /// AudioAccessibilityKeyNames. For example, bit 3 (MICMUTE, value 8) pairs with sub_id 3
        /// and "mic_mute".
        /// </summary>
        [Flags]
        public enum AudioAccessibilityFlag : uint
        {
            SPEAKERMUTE = 1u << 0,
            SPEAKERVOLDOWN = 1u << 1,
            SPEAKERVOLUP = 1u << 2,
            MICMUTE = 1u << 3,
            BRIGHTNESSDOWN = 1u << 4,
            BRIGHTNESSUP = 1u << 5,
            POWERCONNECT = 1u << 6,
            POWERDISCONNECT = 1u << 7,
            POWEROFF = 1u << 8,
            BATTERY_LEVEL = 1u << 9
        }

        /// <summary>
        /// Current-user key holding EnableState, SubEnableState, PlayType and the remembered
        /// TTSToken; both the settings code and SpeechHelper read and write under it.
        /// </summary>
        private const string HotkeyAudioCueRegPath = @"Software\Evritra\HotkeyAudioCue";

        /// <summary>
        /// One cue entry as exchanged with callers: sub_id -1 is the master switch and 0 to 9 are
        /// the single flags. Enable counts as on when nonzero. In PlayAudio, type 0 plays a WAV
        /// resource and type 1 speaks localized text.
        /// </summary>
        public class HotkeyAudioCueItem
        {
            public int sub_id { get; set; }
            public int enable { get; set; }
            public int type { get; set; }
        }

        /// <summary>
        /// In-memory form of the three registry values: SubEnableState holds the per-event on bits,
        /// and PlayType holds the bits whose cue is spoken rather than played as a sound.
        /// </summary>
        public class HotkeyAudioCueSettings
        {
            public bool Enabled { get; set; }
            public AudioAccessibilityFlag SubEnableState { get; set; }
            public AudioAccessibilityFlag PlayType { get; set; }
        }

        public static class HotkeyAudioCueRegistry
        {
            private const string ValueEnableState = "EnableState";
            private const string ValueSubEnableState = "SubEnableState";
            private const string ValuePlayType = "PlayType";

            /// <summary>
            /// Starts from all-off defaults and overlays each registry value that is present and
            /// convertible, so a missing key, value or bad value leaves just that field at its
            /// default. Masks go through Int64 and are truncated to uint, so a DWORD stored as -1
            /// becomes all 32 bits set. Other failures are logged and whatever was filled so far is
            /// returned.
            /// </summary>
            public static HotkeyAudioCueSettings ReadFromRegistry()
            {
                var settings = new HotkeyAudioCueSettings
                {
                    Enabled = false,
                    SubEnableState = (AudioAccessibilityFlag)0,
                    PlayType = (AudioAccessibilityFlag)0
                };

                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(HotkeyAudioCueRegPath))
                    {
                        // No key yet means nothing was ever saved, so the all-off defaults are
                        // returned.
                        if (key == null) return settings;

                        var raw = key.GetValue(ValueEnableState);
                        // EnableState is read through its string form, so any integer value
                        // counts; any nonzero number, such as 1 or 5, gives true.
                        if (raw != null && int.TryParse(raw.ToString(), out int enable))
                        {
                            settings.Enabled = enable != 0;
                        }

                        var rawSub = key.GetValue(ValueSubEnableState);
                        if (rawSub != null)
                        {
                            try
                            {
                                // Convert.ToInt64 accepts the boxed int of a DWORD as well as
                                // numeric strings; if conversion throws, the inner catch keeps
                                // SubEnableState at zero.
                                long l = Convert.ToInt64(rawSub);
                                settings.SubEnableState = (AudioAccessibilityFlag)((uint)l);
                            }
                            catch { }
                        }

                        var rawPt = key.GetValue(ValuePlayType);
                        if (rawPt != null)
                        {
                            try
                            {
                                long l = Convert.ToInt64(rawPt);
                                settings.PlayType = (AudioAccessibilityFlag)((uint)l);
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("ReadFromRegistry error");
                }

                return settings;
            }

            /// <summary>
            /// Flattens the saved settings into eleven items: first the master switch as sub_id -1
            /// with type 0, then sub_id 0 to 9 with enable and type taken from the matching bits.
            /// Example: SubEnableState 5 and PlayType 4 give sub_id 0 enable 1 type 0, sub_id 2
            /// enable 1 type 1, and enable 0 for the rest.
            /// </summary>
            public static List<HotkeyAudioCueItem> GetAudioCueStatusList()
            {
                var cfg = ReadFromRegistry();
                var list = new List<HotkeyAudioCueItem>();

                list.Add(new HotkeyAudioCueItem { sub_id = -1, enable = cfg.Enabled ? 1 : 0, type = 0 });

                for (int i = 0; i <= 9; i++)
                {
                    var flag = (AudioAccessibilityFlag)(1 << i);
                    int enable = ((cfg.SubEnableState & flag) != 0) ? 1 : 0;
                    int playType = ((cfg.PlayType & flag) != 0) ? 1 : 0;
                    list.Add(new HotkeyAudioCueItem { sub_id = i, enable = enable, type = playType });
                }

                return list;
            }

            /// <summary>
            /// Merges the given items into the currently saved masks instead of replacing them, so
            /// ids not listed keep their bits, and for a repeated id the last item wins. Returns
            /// false for a null list, a key that cannot be created or any exception, and true once
            /// all three values are written.
            /// </summary>
            public static bool SetAudioCueStatus(List<HotkeyAudioCueItem> settings)
            {
                try
                {
                    if (settings == null) return false;

                    var current = ReadFromRegistry();

                    uint subMask = (uint)current.SubEnableState;
                    uint playMask = (uint)current.PlayType;
                    int enabled = current.Enabled ? 1 : 0;

                    foreach (var item in settings)
                    {
                        if (item == null) continue;

                        // sub_id -1 only changes the master switch; its type field is not looked
                        // at.
                        if (item.sub_id == -1)
                        {
                            enabled = item.enable != 0 ? 1 : 0;
                            continue;
                        }

                        // Other ids must fit a 32-bit mask. Anything outside 0 to 31 is skipped
                        // without error, while 10 to 31 are stored although no flag is named for
                        // them.
                        if (item.sub_id < 0 || item.sub_id > 31) continue;

                        // Example: sub_id 3 with enable 1 and type 0 sets bit value 8 in subMask
                        // and clears it in playMask.
                        uint bit = (uint)(1u << item.sub_id);
                        if (item.enable != 0) subMask |= bit; else subMask &= ~bit;
                        if (item.type != 0) playMask |= bit; else playMask &= ~bit;
                    }

                    using (var key = Registry.CurrentUser.CreateSubKey(HotkeyAudioCueRegPath))
                    {
                        if (key == null) return false;
                        key.SetValue(ValueEnableState, enabled, RegistryValueKind.DWord);
                        // Masks are cast to int for DWord storage, so a set bit 31 is written as a
                        // negative number; ReadFromRegistry's uint cast turns it back into the
                        // same bits.
                        key.SetValue(ValueSubEnableState, (int)subMask, RegistryValueKind.DWord);
                        key.SetValue(ValuePlayType, (int)playMask, RegistryValueKind.DWord);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("SetAudioCueStatus error: " + ex.Message);
                    return false;
                }
            }
        }

        // Helper class for speech and audio playback
        public static class SpeechHelper
        {
            /// <summary>
            /// Localized strings keyed by cue name, by text plus sub_id, or by "text". The table
            /// stays null until PrepareLocalizationResources finds and parses a resource, and
            /// PlayAudio tries loading again on each call while it is null.
            /// </summary>
            private static Dictionary<string, string> LanguageInfo;

            /// <summary>
            /// Play embedded sound resource by sub_id. Returns false if resource not found or playback fails.
            /// Resource names expected inside assembly (namespace suffix match):
            ///   speaker_mute.wav, vol_down.wav, vol_up.wav, mic_mute.wav, brightness_down.wav, brightness_up.wav,
            ///   power_connect.wav, power_disconnect.wav, power_off.wav, battery_level.wav
            /// mapping sub_id -> file:
            ///   0->speaker_mute.wav, 1->vol_down.wav, 2->vol_up.wav, 3->mic_mute.wav,
            ///   4->brightness_down.wav, 5->brightness_up.wav, 6->power_connect.wav,
            ///   7->power_disconnect.wav, 8->power_off.wav, 9->battery_level.wav
            /// </summary>
            public static bool PlaySoundResourceBySubId(int sub_id)
            {
                try
                {
                    // Only ids 0 to 9, the indexes of AudioAccessibilityKeyNames, can play; -1 and
                    // larger ids return false before any resource lookup.
                    if (sub_id < 0 || sub_id >= AudioAccessibilityKeyNames.Length) return false;
                    string targetFile = AudioAccessibilityKeyNames[sub_id] + ".wav";

                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    if (asm == null) return false;

                    var names = asm.GetManifestResourceNames();
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("Manifest resources: " + string.Join(", ", names));

                    // match by ending with the filename (case-insensitive)
                    string found = names.FirstOrDefault(n => n.EndsWith("." + targetFile, StringComparison.OrdinalIgnoreCase));
                    // The leading dot in the suffix test stops a name like "xvol_up.wav" from
                    // matching "vol_up.wav"; the first match in manifest order is used.
                    if (found == null) return false;

                    using (var stream = asm.GetManifestResourceStream(found))
                    {
                        if (stream == null) return false;
                        using (var sp = new SoundPlayer(stream))
                        {
                            // PlaySync blocks until the whole WAV has played, so the cues in one
                            // PlayAudio call are heard one after another.
                            sp.PlaySync();
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("PlaySoundResourceBySubId error: " + ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// Play audio items (a sound or TTS per item). Returns true if any playback/speak occurred.
            /// </summary>
            public static bool PlayAudio(HotkeyAudioCueItem[] items)
            {
                // Items are handled in order. Sound and speech failures are caught inside their
                // own helpers, but an exception escaping the loop ends the remaining items, and
                // playedAny still reports what played before it.
                bool playedAny = false;
                try
                {
                    if (items == null || items.Length == 0) return false;

                    // If loading finds no resource, LanguageInfo stays null, and every type 1 item
                    // gets no text and is skipped.
                    if (LanguageInfo == null)
                    {
                        PrepareLocalizationResources();
                    }

                    foreach (var item in items)
                    {
                        if (item == null) continue;
                        // type 0 plays the WAV for sub_id, type 1 speaks localized text, and any
                        // other type is passed over without effect.
                        if (item.type == 0)
                        {
                            // sound resource based on sub_id (wav files)
                            if (PlaySoundResourceBySubId(item.sub_id))
                                playedAny = true;
                        }
                        else if (item.type == 1)
                        {
                            // TTS: read localized text from language info
                            string text = null;
                            // Example lookup order for sub_id 4: key "brightness_down", then
                            // "text4", then "text". An out-of-range sub_id skips the first lookup.
                            if (LanguageInfo != null)
                            {
                                // three fallbacks:
                                // direct lookup by key name
                                if (item.sub_id >= 0 && item.sub_id < AudioAccessibilityKeyNames.Length)
                                    LanguageInfo.TryGetValue(AudioAccessibilityKeyNames[item.sub_id], out text);
                                // if key name not found
                                if (string.IsNullOrWhiteSpace(text)) {
                                    // Reached with text null or blank. A present but blank entry
                                    // for text plus sub_id ends the search, so "text" is consulted
                                    // only when that key is absent.
                                    if (!LanguageInfo.TryGetValue($"text{item.sub_id}", out text)) {
                                        // if still not found, use text
                                        LanguageInfo.TryGetValue("text", out text);
                                    }
                                }
                            }

                            Evritra.VantageService.Utilities.LogUtil.Logger.Info("text: " + text);

                            if (!string.IsNullOrEmpty(text))
                            {
                                // Prepare replacement for {0} placeholder based on cue type
                                int placeholderValue = int.MinValue;
                                // Volume ids 1 and 2 fill {0} with 75, brightness ids 4 and 5 with
                                // 80, and id 9 with 10. Other ids leave the text as is even if it
                                // contains {0}.
                                if (item.sub_id == 1 || item.sub_id == 2)
                                {
                                    placeholderValue = 75;
                                }
                                else if (item.sub_id == 4 || item.sub_id == 5)
                                {
                                    placeholderValue = 80;
                                }
                                else if (item.sub_id == 9)
                                {
                                    placeholderValue = 10;
                                }

                                // Formatting runs only when one of those ids got a value and {0}
                                // occurs. A string with further format items such as {1} throws a
                                // FormatException, which ends the loop in the outer catch.
                                if (placeholderValue != int.MinValue && text.Contains("{0}"))
                                {
                                    text = string.Format(CultureInfo.InvariantCulture, text, placeholderValue);
                                }

                                if (Speak(text))
                                {
                                    playedAny = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("PlayAudio error: " + ex.Message);
                }

                return playedAny;
            }

            /// <summary>
            /// Speak text using system TTS/Voice APIs (Windows Runtime SpeechSynthesizer).
            /// Returns true on success.
            /// </summary>
            public static bool Speak(string text, int rate = 0, int volume = 100)
            {
                // Blank text returns false before any registry or voice work.
                if (string.IsNullOrWhiteSpace(text)) return false;

                try
                {
                    // Determine preferred culture/tokenName and select a WinRT OneCore voice directly (no SAPI path)
                    if (string.IsNullOrEmpty(lang))
                    {
                        // lang is shared with PrepareLocalizationResources and
                        // SelectVoiceAndSyntesize. GetLanguage returns its process-wide cached
                        // tag; if it throws, lang is left empty and the next call tries again.
                        try { lang = GetLanguage(); } catch { lang = string.Empty; }
                    }

                    // Try to read previously saved tokenName from registry under our HotkeyAudioCue key
                    string storedToken = null;
                    try
                    {
                        using (var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(HotkeyAudioCueRegPath, false))
                        {
                            // TTSToken is the token saved by UpdateTTS on an earlier call; a
                            // missing key or a non-string value gives null.
                            storedToken = rk?.GetValue("TTSToken") as string;
                        }
                    }
                    catch { storedToken = null; }

                    string chosenToken = null;
                    if (!string.IsNullOrEmpty(storedToken))
                    {
                        try
                        {
                            // The saved token is reused only when its Language attribute resolves
                            // exactly to lang, so a different user language makes Speak search
                            // again.
                            if (TokenMatchesLanguage(storedToken, lang))
                                chosenToken = storedToken;
                        }
                        catch { }
                    }

                    if (string.IsNullOrEmpty(chosenToken))
                    {
                        // A new voice for lang is searched (exact culture, then same primary
                        // language, then display text) and saved when found.
                        chosenToken = FindOneCoreVoiceTokenName(lang);
                        if (!string.IsNullOrEmpty(chosenToken))
                        {
                            UpdateTTS(chosenToken);
                        }
                        else
                        {
                            if (TokenMatchesLanguage(storedToken, "en", true))
                            {
                                chosenToken = storedToken;
                            }

                            // With no voice for lang, an English voice found by
                            // FindOneCoreVoiceTokenName is used and saved instead.
                            chosenToken = FindOneCoreVoiceTokenName("en");
                            if (!string.IsNullOrEmpty(chosenToken))
                            {
                                UpdateTTS(chosenToken);
                            }
                        }
                    }

                    // Reached when neither lang nor English has an installed OneCore token; the
                    // call returns false and nothing is spoken.
                    if (string.IsNullOrEmpty(chosenToken))
                    {
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info("Speak: no OneCore tokenName for language '" + lang + "'");
                        return false;
                    }

                    return SelectVoiceAndSyntesize(text, chosenToken);
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("Speak error: " + ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// Stores the chosen token as the TTSToken string so the next Speak call can check it
            /// and reuse it without scanning every voice token.
            /// </summary>
            private static void UpdateTTS(string tokenName)
            {
                try
                {
                    using (var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(HotkeyAudioCueRegPath))
                    {
                        rk?.SetValue("TTSToken", tokenName, Microsoft.Win32.RegistryValueKind.String);
                    }
                }
                catch
                {
                    // swallow registry write errors but continue with TTS attempt
                }
            }

            /// <summary>
            /// Resolves tokenName to an installed WinRT voice, synthesizes text with it and plays
            /// the result synchronously. Returns false only when no voice at all can be picked;
            /// synthesis, file and playback errors propagate to Speak, which logs them and returns
            /// false.
            /// </summary>
            private static bool SelectVoiceAndSyntesize(string text, string tokenName)
            {
                using (var synth = new Windows.Media.SpeechSynthesis.SpeechSynthesizer())
                {
                    // fallback: pick specific voice by tokenName match
                    Windows.Media.SpeechSynthesis.VoiceInformation chosen = null;
                    try
                    {
                        // Matching goes from strictest to loosest, so a voice whose Id equals the
                        // token beats one whose Id merely contains it. When steps 1 to 4 all fail,
                        // the first installed voice is used, which may speak another language.
                        var voices = Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices;

                        // 1) exact match on Id
                        chosen = voices.FirstOrDefault(v => !string.IsNullOrEmpty(v.Id) && string.Equals(v.Id, tokenName, StringComparison.OrdinalIgnoreCase));

                        // 2) Id contains tokenName (case-insensitive)
                        if (chosen == null)
                        {
                            chosen = voices.FirstOrDefault(v => !string.IsNullOrEmpty(v.Id) && v.Id.IndexOf(tokenName, StringComparison.OrdinalIgnoreCase) >= 0);
                        }

                        // 3) DisplayName contains tokenName
                        if (chosen == null)
                        {
                            chosen = voices.FirstOrDefault(v => !string.IsNullOrEmpty(v.DisplayName) && v.DisplayName.IndexOf(tokenName, StringComparison.OrdinalIgnoreCase) >= 0);
                        }

                        // 4) match voice.Language to the preferred language
                        if (chosen == null && !string.IsNullOrEmpty(lang))
                        {
                            chosen = voices.FirstOrDefault(v => !string.IsNullOrEmpty(v.Language) && string.Equals(v.Language, lang, StringComparison.OrdinalIgnoreCase));
                        }
                        // 5) fallback to first available voice
                        if (chosen == null)
                        {
                            chosen = voices.FirstOrDefault();
                        }
                    }
                    catch (Exception ex)
                    {
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info("Speak: enumerate OneCore voices error: " + ex.Message);
                    }

                    // Only an empty voice list or an enumeration error leaves chosen null here.
                    if (chosen == null)
                    {
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info("Speak: no OneCore WinRT voice matches tokenName '" + tokenName + "'");
                        return false;
                    }

                    // apply resolved voice
                    synth.Voice = chosen;

                    Windows.Media.SpeechSynthesis.SpeechSynthesisStream mediaStream;

                    // Blocks on the asynchronous synthesis so this method, and the cue sequence in
                    // PlayAudio, stays synchronous.
                    mediaStream = synth.SynthesizeTextToStreamAsync(text).GetAwaiter().GetResult();

                    using (var managedStream = mediaStream.AsStreamForRead())
                    {
                        // write to temp file and play synchronously
                        string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".wav");
                        // Each call writes to a new GUID-named file in the temp folder. The file
                        // is closed before SoundPlayer opens it by path.
                        using (var fs = File.Create(tempFile))
                        {
                            managedStream.CopyTo(fs);
                        }

                        try
                        {
                            using (var simple = new System.Media.SoundPlayer(tempFile))
                            {
                                simple.PlaySync();
                            }
                        }
                        finally
                        {
                            // The temp file is deleted even if playback throws; a failed delete is
                            // ignored and leaves the file behind.
                            try { File.Delete(tempFile); } catch { }
                        }
                    }

                    return true;
                }
            }

            /// <summary>
            /// Check whether the given OneCore tokenName targets the given language.
            /// Reads HKLM\SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens\{tokenName}\Attributes Language (LCID hex/dec) and converts it to culture name via CultureInfo.
            /// </summary>
            private static bool TokenMatchesLanguage(string tokenName, string lang, bool fuzzy = false)
            {
                // Empty token or language gives false without touching the registry. Only the
                // 64-bit HKLM view is read, and a missing Attributes key also gives false.
                if (string.IsNullOrEmpty(tokenName) || string.IsNullOrEmpty(lang)) return false;

                string tokenBase = @"SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens\" + tokenName + @"\Attributes";
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var attrKey = baseKey.OpenSubKey(tokenBase))
                {
                    if (attrKey == null) return false;
                    var langVal = attrKey.GetValue("Language") as string;
                    if (!string.IsNullOrEmpty(langVal))
                    {
                        // parse token LCID
                        int tokenLcid;
                        // Hex is tried first, with or without a 0x prefix, so "409" and "0x409"
                        // both parse as 0x409. The result is mapped to a culture name and
                        // normalized before the case-insensitive compare with lang.
                        if (int.TryParse(langVal.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? langVal.Substring(2) : langVal, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out tokenLcid))
                        {
                            try
                            {
                                string cultureName = CultureNameFromLcid(tokenLcid);
                                if (cultureName != null) cultureName = NormalizeLocale(cultureName);

                                // An exact match on the normalized name returns true. With fuzzy
                                // set, only the part before the first hyphen must agree, so a
                                // token resolving to zh-tw matches lang zh-cn.
                                if (!string.IsNullOrEmpty(cultureName) && string.Equals(cultureName, lang, StringComparison.OrdinalIgnoreCase)) return true;

                                // fuzzy: match primary language subtag (e.g. zh-CN == zh)
                                if (fuzzy && !string.IsNullOrEmpty(cultureName) && string.Equals(cultureName.Split('-')[0], lang.Split('-')[0], StringComparison.OrdinalIgnoreCase)) return true;
                            }
                            catch { }
                        }

                        // also try direct compare without resolving to culture name
                        int tokenLcid2;
                        // The same text is also read as decimal, so a value like "1033" is checked
                        // both as 0x1033 and as 1033.
                        if (int.TryParse(langVal, out tokenLcid2))
                        {
                            try
                            {
                                string c2 = CultureNameFromLcid(tokenLcid2);
                                if (c2 != null) c2 = NormalizeLocale(c2);
                                if (!string.IsNullOrEmpty(c2) && string.Equals(c2, lang, StringComparison.OrdinalIgnoreCase)) return true;
                            }
                            catch { }
                        }

                        // fallback: try to interpret the string as a culture/locale name
                        try
                        {
                            // Last Language test: the value is read as a culture name. ci.Name is
                            // not passed through NormalizeLocale, so "zh-CN" matches lang "zh-cn"
                            // case-insensitively but "zh-HK" does not match "zh-tw".
                            var ci = new CultureInfo(langVal);
                            if (string.Equals(ci.Name, lang, StringComparison.OrdinalIgnoreCase)) return true;
                        }
                        catch { }
                    }

                    // If no language attribute or not matched, try DisplayName / Name fuzzy matching
                    var display = attrKey.GetValue("DisplayName") as string ?? attrKey.GetValue("Name") as string ?? string.Empty;
                    // When the Language tests fail or the value is absent, a token counts as a
                    // match if its DisplayName, or else Name, contains lang anywhere as a
                    // substring.
                    if (!string.IsNullOrEmpty(display))
                    {
                        // exact or contains-language tokens
                        if (display.IndexOf(lang, StringComparison.OrdinalIgnoreCase) >= 0) return true;

                        // if lang code like "it" match "it" inside display name
                        if (!string.IsNullOrEmpty(lang) && display.IndexOf(lang, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    }
                }

                return false;
            }

            // Convert LCID to a .NET culture name, returns null if unknown
            private static string CultureNameFromLcid(int lcid)
            {
                // All cultures are scanned first, returning the first one with this LCID and a
                // non-empty name. The CultureInfo constructor is the fallback, and null means
                // neither knows the LCID.
                try
                {
                    var cultures = CultureInfo.GetCultures(CultureTypes.AllCultures);
                    var found = cultures.FirstOrDefault(c => c.LCID == lcid && !string.IsNullOrEmpty(c.Name));
                    if (found != null) return found.Name;
                }
                catch { }

                try
                {
                    var c = new CultureInfo(lcid);
                    return c.Name;
                }
                catch { return null; }
            }

            // Look up OneCore tokenName by language tag (e.g. "zh-CN", "en-US")
            private static string FindOneCoreVoiceTokenName(string lang)
            {
                // Returns the first token name, in registry enumeration order, that matches lang,
                // or null for an empty lang or no match. Example for "zh-cn": pass 1 wants a
                // Language that resolves to zh-CN, pass 2 accepts any zh- culture such as zh-TW,
                // and pass 3 accepts display text containing "zh-cn" or "zh".
                if (string.IsNullOrEmpty(lang)) return null;
                string langBase = lang.Split('-')[0];

                // helper converts Language attribute (LCID hex/dec or name) to culture name
                Func<string, string> cultureFromToken = langAttr =>
                {
                    // Hex LCID is tried first. The decimal reading comes into play when the hex
                    // attempt yields no culture, and the culture-name reading is last; each
                    // failure falls through to the next.
                    if (string.IsNullOrEmpty(langAttr)) return null;
                    // try hex LCID like 0x0804
                    int lcid;
                    if (int.TryParse(langAttr.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? langAttr.Substring(2) : langAttr, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out lcid))
                    {
                        try { return new CultureInfo(lcid).Name; } catch { }
                    }
                    // try decimal LCID
                    if (int.TryParse(langAttr, out lcid))
                    {
                        try { return new CultureInfo(lcid).Name; } catch { }
                    }
                    // assume it's already a culture/locale name like "zh-CN"
                    try { return new CultureInfo(langAttr).Name; } catch { }
                    return null;
                };

                // check both native (Registry64) and WOW64 (Registry32) views
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        // The 64-bit view runs all three passes before the 32-bit view is opened,
                        // so even a loose 64-bit match wins over an exact match found only in the
                        // 32-bit view.
                        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        using (var tokens = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens"))
                        {
                            // A view without the Tokens key is skipped and the next view is tried.
                            if (tokens == null) continue;
                            var subKeys = tokens.GetSubKeyNames();

                            // 1) Prefer exact culture match on Language attribute
                            foreach (var tokenName in subKeys)
                            {
                                // Each token is opened inside its own try, so one unreadable token
                                // is skipped and the scan goes on.
                                try
                                {
                                    using (var tk = tokens.OpenSubKey(tokenName))
                                    using (var attr = tk?.OpenSubKey("Attributes"))
                                    {
                                        if (attr == null) continue;
                                        var langAttr = attr.GetValue("Language") as string;
                                        var cultureName = cultureFromToken(langAttr);
                                        if (!string.IsNullOrEmpty(cultureName) && string.Equals(cultureName, lang, StringComparison.OrdinalIgnoreCase))
                                            return tokenName;
                                    }
                                }
                                catch { }
                            }

                            // 2) Accept primary-language match (e.g. zh-CN -> zh)
                            foreach (var tokenName in subKeys)
                            {
                                try
                                {
                                    using (var tk = tokens.OpenSubKey(tokenName))
                                    using (var attr = tk?.OpenSubKey("Attributes"))
                                    {
                                        if (attr == null) continue;
                                        var langAttr = attr.GetValue("Language") as string;
                                        var cultureName = cultureFromToken(langAttr);
                                        // Requires a region after the primary subtag: lang "en"
                                        // accepts en-GB or en-US here, but a neutral culture named
                                        // just "en" can only be matched in pass 1.
                                        if (!string.IsNullOrEmpty(cultureName) && cultureName.StartsWith(langBase + "-", StringComparison.OrdinalIgnoreCase))
                                            return tokenName;
                                    }
                                }
                                catch { }
                            }

                            // 3) fuzzy match on DisplayName/Name containing language tag
                            foreach (var tokenName in subKeys)
                            {
                                try
                                {
                                    using (var tk = tokens.OpenSubKey(tokenName))
                                    using (var attr = tk?.OpenSubKey("Attributes"))
                                    {
                                        if (attr == null) continue;
                                        // When neither DisplayName nor Name is a string value, the
                                        // token name itself is searched. The test is a plain
                                        // substring check, so a short langBase such as "en"
                                        // matches wherever those letters appear.
                                        var display = attr.GetValue("DisplayName") as string ?? attr.GetValue("Name") as string ?? tokenName;
                                        if (!string.IsNullOrEmpty(display))
                                        {
                                            if (display.IndexOf(lang, StringComparison.OrdinalIgnoreCase) >= 0) return tokenName;
                                            if (display.IndexOf(langBase, StringComparison.OrdinalIgnoreCase) >= 0) return tokenName;
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }

                return null;
            }

            /// <summary>
            /// Localization helper used by AudioCueAgent.SpeechHelper
            /// </summary>
            private static FlowDirection _flowDirection = FlowDirection.LeftToRight;
            /// <summary>
            /// Normalized lowercase language tag shared by Speak, SelectVoiceAndSyntesize and
            /// PrepareLocalizationResources; it stays empty until one of them calls GetLanguage.
            /// </summary>
            static string lang = string.Empty;

            /// <summary>
            /// Loads the embedded XML string table for lang into LanguageInfo. For example, "de-de"
            /// loads the resource ending in "xml.de.xml", and a missing file falls back to en. If
            /// en is missing too, LanguageInfo is left as it was.
            /// </summary>
            public static void PrepareLocalizationResources()
            {
                Stream resourceStream = null;
                try
                {
                    // language
                    if (string.IsNullOrEmpty(lang))
                        lang = GetLanguage();

                    string targetLang = lang;
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("Preparing localization resources for language: " + lang);

                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    if (asm == null) return;

                    // norm
                    if (lang != "zh-cn" &&
                        lang != "zh-tw" && 
                        lang != "sr-latn" &&
                        lang != "pt-br")
                    {
                        // Only zh-cn, zh-tw, sr-latn and pt-br keep their second part; every other
                        // tag is cut to its primary subtag. The compare is case-sensitive and
                        // relies on lang being lowercase, as GetLanguage returns it; a tag without
                        // a hyphen, such as nb, passes through unchanged.
                        targetLang = lang.Split('-')[0];
                    }
                    resourceStream = asm.GetManifestResourceStream("ThinkKBDAddin.Resources.xml." + targetLang + ".xml");
                    if (resourceStream == null) {
                        targetLang = "en";
                        resourceStream = asm.GetManifestResourceStream("ThinkKBDAddin.Resources.xml." + targetLang + ".xml");
                    }
                    if (resourceStream != null)
                    {
                        // _flowDirection follows targetLang after the en fallback: right-to-left
                        // for ar and he, so a missing ar file leaves left-to-right.
                        if (string.Equals(targetLang, "ar", StringComparison.OrdinalIgnoreCase) || string.Equals(targetLang, "he", StringComparison.OrdinalIgnoreCase))
                        {
                            _flowDirection = FlowDirection.RightToLeft;
                        }
                        else
                        {
                            _flowDirection = FlowDirection.LeftToRight;
                        }
                        LanguageInfo = LanguageParser.ParseLanguageXML(resourceStream);
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info("Preparing localization resources for LanguageInfo: " + SerializeUtil.ToJson(LanguageInfo).ToString());
                    }
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("PrepareLocalizationResources error: " + ex.Message);
                }
                finally
                {
                    // Closing in finally releases the stream whether parsing succeeds or throws.
                    try { if (resourceStream != null) resourceStream.Close(); } catch { }
                }
            }

            /// <summary>
            /// Guards the one-time computation of _cachedLanguage so concurrent first callers see a
            /// single result.
            /// </summary>
            private static readonly object _langLock = new object();
            private static volatile string _cachedLanguage = null;

            /// <summary>
            /// Returns a lowercase tag from the user's first preferred Windows language. The tag is
            /// kept only when a OneCore voice exists for it or its primary subtag; otherwise, or on
            /// any failure, it is en-us. The first result, including the en-us fallback, is cached
            /// for the life of the process, so later language or voice changes are not picked up.
            /// </summary>
            public static string GetLanguage()
            {
                // Return persistent cached value if available
                lock (_langLock)
                {
                    if (!string.IsNullOrEmpty(_cachedLanguage))
                        return _cachedLanguage;

                    try
                    {
                        // Use Windows.System.UserProfile.GlobalizationPreferences
                        var langs = Windows.System.UserProfile.GlobalizationPreferences.Languages;
                        if (langs != null && langs.Count > 0)
                        {
                            string first = langs[0];
                            try
                            {
                                var parts = first.Split(new char[] { '-' });
                                // A four-letter second part is a script subtag and is dropped:
                                // "zh-Hant-TW" becomes "zh-TW", then zh-tw after normalizing, and
                                // "sr-Latn-RS" becomes "sr-RS", then sr-latn. Otherwise the first
                                // two parts are kept, and a bare "fr" stays as is.
                                if (parts.Length >= 3 && parts[1].Length == 4)
                                {
                                    first = parts[0] + "-" + parts[2];
                                }
                                else if (parts.Length >= 2)
                                {
                                    first = parts[0] + "-" + parts[1];
                                }
                            }
                            catch { }

                            if (!string.IsNullOrEmpty(first))
                            {
                                string norm = NormalizeLocale(first);
                                try
                                {
                                    // The voice search runs while the lock is held; for "fr-ca" it
                                    // already accepts any French regional voice, and the retry
                                    // with the primary subtag alone can also accept a neutral "fr"
                                    // voice.
                                    string token = FindOneCoreVoiceTokenName(norm);
                                    if (string.IsNullOrEmpty(token)) token = FindOneCoreVoiceTokenName(norm.Split('-')[0]);
                                    if (!string.IsNullOrEmpty(token))
                                    {
                                        _cachedLanguage = norm;
                                        return _cachedLanguage;
                                    }
                                }
                                catch { }

                                // A preferred language with no installed voice becomes en-us,
                                // which then drives both the string table and the voice choice.
                                _cachedLanguage = "en-us";
                                return _cachedLanguage;
                            }
                        }
                    }
                    catch { Evritra.VantageService.Utilities.LogUtil.Logger.Info("GetLanguage failed");  }

                    _cachedLanguage = "en-us";
                    return _cachedLanguage;
                }
            }

            // Normalize common locale strings into canonical forms e
            public static string NormalizeLocale(string locale)
            {
                // Lowercases first, so the case labels match any input casing. Null or empty
                // becomes en-us, and unmapped tags come back lowercased but otherwise unchanged.
                if (string.IsNullOrEmpty(locale)) return "en-us";
                locale = locale.ToLowerInvariant();

                switch (locale)
                {   // Chinese mappings
                    // Simplified Chinese forms collapse to zh-cn and traditional forms to zh-tw,
                    // the same names PrepareLocalizationResources keeps whole.
                    case "zh-cn":
                    case "zh-sg":
                    case "zh-hans-cn":
                    case "zh-hans":
                        return "zh-cn";

                    case "zh-tw":
                    case "zh-hk":
                    case "zh-mo":
                    case "zh-hant":
                        return "zh-tw";

                    // Norwegian mappings
                    case "no":
                        return "nb";

                    // Serbian mappings
                    case "sr-rs":
                    case "sr-latn-rs":
                    case "sr-latn":
                    case "sr":
                        // All four Serbian forms listed become sr-latn, another tag that
                        // PrepareLocalizationResources keeps whole.
                        return "sr-latn";

                    default:
                        return locale;
                }
            }
        }

        // PlaySoundResourceBySubId uses manifest resources named like "speaker_mute.wav" etc.
        private static readonly string[] AudioAccessibilityKeyNames = new[]
        {
            "speaker_mute",
            "vol_down",
            "vol_up",
            "mic_mute",
            "brightness_down",
            "brightness_up",
            "power_connect",
            "power_disconnect",
            "power_off",
            "battery_level"
        };

        public AudioCueAgent()
        {
        }
    }
}
