using System;
using Microsoft.Win32;
using RenveVel.Utilities;

namespace RenveVel.Services
{
    public interface IStateAgent : IDisposable
    {
        event EventHandler UserPreferenceChanged;
        event EventHandler EnabledChanged;
        event EventHandler PolicyChanged;
        event EventHandler LocationServiceStateChanged;
        event EventHandler SwitchStatusChanged;

        bool GetUserPreference();
        void SetUserPreference(bool value);
        bool GetHasEverUsed();
        bool GetPolicy();
        bool GetEnabled();
        bool IsWindowsOSRequired();
        LocationServiceState GetLocationServiceState();
        bool GetSwitchStatus();
        void SetSwitchStatus(bool value);
    }

    /// <summary>
    /// Whether location is on for the system, for apps, for desktop apps and for the companion app.
    /// </summary>
    public class LocationServiceState
    {
        public bool LocationService { get; set; }
        public bool AppsAccessLocation { get; set; }
        public bool DesktopAppsAccessLocation { get; set; }
        public bool VantageAppsAccessLocation { get; set; }
    }

    /// <summary>
    /// The feature's switches: the user's choice and the smart switch (HKCU, the addin's key), the system policy
    /// (HKLM policies: Disabled=1 turns the feature off), whether the feature is enabled on this machine (the addin's
    /// HKLM data key: Enabled=0 turns it off) and the Windows location consent. One key at a time (a lock), as Mono's
    /// registry loses values a key opened from several threads at once.
    /// </summary>
    public class StateAgent : IStateAgent
    {
        public static StateAgent Instance { get; } = new StateAgent();

        private const string PolicyKey = @"SOFTWARE\Policies\Evritra\WiFiSecurity";
        private const string MachineKey = @"SOFTWARE\Evritra\VantageService\AddinData\RenveVel";
        private const string LocationKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location";

        private readonly object _lock = new object();

        public event EventHandler UserPreferenceChanged;
        public event EventHandler EnabledChanged;
        public event EventHandler PolicyChanged;
        public event EventHandler LocationServiceStateChanged;
        public event EventHandler SwitchStatusChanged;

        public bool GetUserPreference() => Read(Registry.CurrentUser, PluginConstants.Get.WiFiSecurityRegistryKey, "UserPreference") == "1";

        public void SetUserPreference(bool value)
        {
            Write("UserPreference", value);
            if (value)
            {
                Write("HasEverUsed", true);
            }

            UserPreferenceChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool GetHasEverUsed() => Read(Registry.CurrentUser, PluginConstants.Get.WiFiSecurityRegistryKey, "HasEverUsed") == "1";

        public bool GetPolicy() => Read(Registry.LocalMachine, PolicyKey, "Disabled") != "1";

        public bool GetEnabled() => Read(Registry.LocalMachine, MachineKey, "Enabled") != "0";

        /// <summary>
        /// Windows 11 24H2 and later let an app scan Wi-Fi only with location permission.
        /// </summary>
        public bool IsWindowsOSRequired() =>
            Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Build >= 26100;

        public LocationServiceState GetLocationServiceState()
        {
            return new LocationServiceState
            {
                LocationService = Read(Registry.LocalMachine, LocationKey, "Value") != "Deny",
                AppsAccessLocation = Read(Registry.CurrentUser, LocationKey, "Value") != "Deny",
                DesktopAppsAccessLocation = Read(Registry.CurrentUser, LocationKey + @"\NonPackaged", "Value") != "Deny",
                VantageAppsAccessLocation = Read(Registry.CurrentUser, LocationKey + @"\" + PluginConstants.Get.AssociatedApp, "Value") != "Deny",
            };
        }

        public bool GetSwitchStatus() => Read(Registry.CurrentUser, PluginConstants.Get.WiFiSecurityRegistryKey, "SmartSwitch") == "1";

        public void SetSwitchStatus(bool value)
        {
            Write("SmartSwitch", value);
            SwitchStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            UserPreferenceChanged = null;
            EnabledChanged = null;
            PolicyChanged = null;
            LocationServiceStateChanged = null;
            SwitchStatusChanged = null;
        }

        private string Read(RegistryKey root, string path, string name)
        {
            lock (_lock)
            {
                try
                {
                    using (var key = root.OpenSubKey(path))
                    {
                        return key?.GetValue(name)?.ToString();
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn($"read {path}\\{name}: {e.Message}");
                    return null;
                }
            }
        }

        private void Write(string name, bool value)
        {
            lock (_lock)
            {
                using (var key = Registry.CurrentUser.CreateSubKey(PluginConstants.Get.WiFiSecurityRegistryKey))
                {
                    key.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
                    key.Flush();
                }
            }
        }
    }
}
