using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.IOWrappers;
using Evritra.VantageService.Utilities;
using Tvsu.Beans;
using Tvsu.Nls;
using Tvt.XmlPackageProcessor;

namespace Tvsu.Util
{
    /// <summary>
    /// The texts of the engine's notifications and dialogs. They come from the NLS repository: one file per
    /// language, <c>nls\&lt;language&gt;.txt</c> in the addin's folder, lines <c>KEY=text</c>; a key missing there is
    /// looked up in the English file, and a key found nowhere is shown as itself.
    /// </summary>
    public static class NotificationManager
    {
        private static readonly Dictionary<string, Dictionary<string, string>> _repositories = new Dictionary<string, Dictionary<string, string>>();

        public static string GetCurrentLocale()
        {
            return NlsResources.Instance.ActiveLanguage;
        }

        public static string GetStringFromNLSRepository(string key)
        {
            string text;
            if (Repository(GetCurrentLocale()).TryGetValue(key, out text) || Repository("en").TryGetValue(key, out text))
            {
                return text;
            }
            return key;
        }

        private static Dictionary<string, string> Repository(string language)
        {
            lock (_repositories)
            {
                Dictionary<string, string> texts;
                if (!_repositories.TryGetValue(language, out texts))
                {
                    texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string path = Path.Combine(Tvsu.Environment.EnvironmentManager.InstallDirectory, "nls", language + ".txt");
                    if (File.Exists(path))
                    {
                        foreach (string line in File.ReadAllLines(path).Where(l => l.Contains("=")))
                        {
                            int at = line.IndexOf('=');
                            texts[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim().Replace("\\n", "\n");
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Info("NotificationManager: no NLS repository " + path);
                    }
                    _repositories[language] = texts;
                }
                return texts;
            }
        }

        /// <summary>The name of the customized company logo (the first image in the addin's CustomizedLogo folder), or empty.</summary>
        public static string GetCustomizedLogoName(DirectoryWrapper directory)
        {
            string folder = Path.Combine(Tvsu.Environment.EnvironmentManager.InstallDirectory, "CustomizedLogo");
            if (!directory.Exists(folder))
            {
                return string.Empty;
            }
            string logo = directory.GetFiles(folder, "*.png").Concat(directory.GetFiles(folder, "*.ico")).FirstOrDefault();
            return logo == null ? string.Empty : Path.GetFileName(logo);
        }

        public static string GetForceRebootMessage(int timeOut)
        {
            return string.Format(GetStringFromNLSRepository("FORCE_REBOOT_MESSAGE"), timeOut);
        }

        public static string GetForceRebootCountingMessage()
        {
            return GetStringFromNLSRepository("FORCE_REBOOT_COUNTING_MESSAGE");
        }

        /// <summary>
        /// The message asking to install the given updates: the text (their titles, with the defer allowance
        /// when deferring is offered), the title, whether one of them needs a restart, and the restart hint.
        /// </summary>
        public static (string text, string title, bool hasRestartUpdate, string rebootTime) GetUpdateMessage(string[] updateIds,
            Dictionary<string, Update> availableUpdates, bool supportDefer, bool supportLater, uint? deferTime, uint? deferLimit,
            uint? deferCounter, bool onlyShowRebootPackage, bool noReboot = false)
        {
            var updates = (updateIds ?? new string[0]).Where(id => availableUpdates != null && availableUpdates.ContainsKey(id))
                .Select(id => availableUpdates[id]).ToList();
            var rebootUpdates = updates.Where(NeedsReboot).ToList();
            var shown = onlyShowRebootPackage && rebootUpdates.Count > 0 ? rebootUpdates : updates;
            string text = GetStringFromNLSRepository(rebootUpdates.Count > 0 && !noReboot ? "UPDATE_MESSAGE_REBOOT" : "UPDATE_MESSAGE")
                + "\n" + string.Join("\n", shown.Select(u => "- " + u.Title));
            if (supportDefer && deferTime.HasValue)
            {
                text += "\n" + string.Format(GetStringFromNLSRepository("DEFER_MESSAGE"), deferTime.Value, deferCounter ?? deferLimit ?? 0);
            }
            string title = GetStringFromNLSRepository(shown.Any(u => u.Package?.Severity?.Type == SeverityType.CRITICAL) ? "CRITICAL_UPDATES_TITLE" : "UPDATES_TITLE");
            string rebootTime = rebootUpdates.Count > 0 && !noReboot ? GetStringFromNLSRepository(supportLater ? "REBOOT_LATER_HINT" : "REBOOT_NOW_HINT") : null;
            return (text, title, rebootUpdates.Count > 0 && !noReboot, rebootTime);
        }

        private static bool NeedsReboot(Update update)
        {
            var type = update.Package?.Reboot?.Type ?? RebootType.NONE;
            return type == RebootType.Forced || type == RebootType.Reboot || type == RebootType.Delayed || type == RebootType.Forcedshutdown;
        }
    }
}
