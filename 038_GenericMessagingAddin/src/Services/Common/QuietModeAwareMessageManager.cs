using System;
using GenericMessagingAddin.Model;
using Microsoft.Win32;

namespace GenericMessagingAddin.Services.Common
{
    /// <summary>
    /// Quiet mode: the user turned toasts off for the whole system (do not disturb / focus, HKCU
    /// ...\Notifications\Settings NOC_GLOBAL_SETTING_TOASTS_ENABLED = 0). A message marked DndSensitive is then not shown.
    /// </summary>
    public class QuietModeAwareMessageManager
    {
        private static readonly Lazy<QuietModeAwareMessageManager> Instance = new Lazy<QuietModeAwareMessageManager>(() => new QuietModeAwareMessageManager());

        public static QuietModeAwareMessageManager GetInstance() => Instance.Value;

        public bool IsQuietModeOn()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings"))
            {
                return key?.GetValue("NOC_GLOBAL_SETTING_TOASTS_ENABLED") is int value && value == 0;
            }
        }

        public bool ShouldMessageBeSuppressed(Message message) => message.DndSensitive && IsQuietModeOn();
    }
}
