using System;

namespace RenveVel.Model
{
    /// <summary>
    /// The Wi-Fi security feature's state: each part is null when not asked for.
    /// </summary>
    public class WiFiSecurityState
    {
        public bool? UserPreference { get; set; }

        public bool? HasEverUsed { get; set; }

        public bool? SystemPolicy { get; set; }

        public bool? IsSupported { get; set; }

        public bool? IsEnabled { get; set; }

        public bool? RequireLocationPermission { get; set; }

        public bool? SmartSwitch { get; set; }

        public Tuple<LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?> LocationPermission { get; set; }

        public Tuple<LocationPermission?, LocationPermission?, LocationPermission?> LocationPermissionPerApp { get; set; }
    }

    public class WiFiSecurityStateEventArgs : EventArgs
    {
        public WiFiSecurityStateEventArgs(WiFiSecurityState oldState, WiFiSecurityState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public WiFiSecurityState OldState { get; }

        public WiFiSecurityState NewState { get; }
    }

    public enum LocationPermission
    {
        Allow,
        Deny,
    }

    public enum AssessmentLevel
    {
        Green,
        Yellow,
        Red,
    }

    /// <summary>
    /// The parts of the state that decide whether networks are watched.
    /// </summary>
    public class SessionState
    {
        public bool? UserPreference { get; set; }

        public bool? SystemPolicy { get; set; }

        public bool? IsSupported { get; set; }

        public bool? IsEnabled { get; set; }

        public bool? RequireLocationPermission { get; set; }
    }

    /// <summary>
    /// When the promote toast was last shown, and after how many minutes it may come again (null: the next day).
    /// </summary>
    public class PromoteToastState
    {
        public DateTime? PromoteTime { get; set; }

        public int? Interval { get; set; }
    }
}
