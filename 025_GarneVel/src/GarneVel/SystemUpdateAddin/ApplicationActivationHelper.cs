using System;
using Windows.System;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>How a store app is activated (the values of the activation manager's options).</summary>
    public enum ActivateOptions
    {
        ActivationOptionNone = 0,
        DesignMode = 1,
    }

    /// <summary>
    /// Activates a store app by its app user model id ("&lt;family&gt;!App") with arguments: a protocol argument is
    /// launched for that app's family, no argument opens the app itself.
    /// </summary>
    public static class ApplicationActivationHelper
    {
        public static bool ActivateApplication(string appUserModelId, string arguments, ActivateOptions options, out uint processId)
        {
            processId = 0;
            try
            {
                var family = appUserModelId.Split('!')[0];
                var uri = Uri.IsWellFormedUriString(arguments, UriKind.Absolute) ? new Uri(arguments) : new Uri("shell:AppsFolder/" + appUserModelId);
                return Launcher.LaunchUriAsync(uri, new LauncherOptions { TargetApplicationPackageFamilyName = family }).Result;
            }
            catch (Exception e)
            {
                Logger.Warn($"ActivateApplication {appUserModelId} ({options}): {e.Message}");
                return false;
            }
        }
    }
}
