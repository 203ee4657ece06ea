using System;
using System.Linq;
using DirectShowStandIn;
using Microsoft.Win32;
using MultimediaAddin.PayloadTypes.Camera;

namespace MultimediaAddin.ContractHandlers.Camera
{
    /// <summary>
    /// The internal cameras (found among the video input devices) and their privacy mode. A missing camera is
    /// named "NULL". Privacy codes as in CameraRuntimeDefs; apps' camera access is the user's webcam consent.
    /// </summary>
    public class CameraDS
    {
        private const string WebcamConsent = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

        public static CameraDS Instance { get; } = new CameraDS();

        public string GetFrontInternalCameraName() => NameAt("front");

        public string GetRearInternalCameraName() => NameAt("rear");

        /// <summary>
        /// Answers 0 (privacy off) or 1 (on), -1 for no such camera or a camera disabled by the BIOS version.
        /// </summary>
        public int GetCameraPrivacy(string cameraName, bool versionDisabled, out CameraRuntimeDefs.PrivacyPermissionType permission)
        {
            permission = GetCameraPermission();
            var location = LocationOf(cameraName);
            return location == null || versionDisabled ? -1 : VideoInputDevices.GetPrivacy(location);
        }

        /// <summary>
        /// Answers 0 when set, -1 for no such camera, a disabled one or a state other than 0 and 1.
        /// </summary>
        public int SetCameraPrivacy(string cameraName, int state, bool versionDisabled)
        {
            var location = LocationOf(cameraName);
            if (location == null || versionDisabled || (state != 0 && state != 1))
            {
                return -1;
            }

            VideoInputDevices.SetPrivacy(location, state);
            return 0;
        }

        public CameraRuntimeDefs.PrivacyPermissionType GetCameraPermission()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(WebcamConsent))
            {
                return string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase)
                    ? CameraRuntimeDefs.PrivacyPermissionType.DeniedByUser
                    : CameraRuntimeDefs.PrivacyPermissionType.Allowed;
            }
        }

        private static string NameAt(string location) =>
            VideoInputDevices.List().TryGetValue(location, out var name) ? name : CameraConstants.NullStr;

        private static string LocationOf(string cameraName) =>
            VideoInputDevices.List().FirstOrDefault(c => c.Value == cameraName).Key;
    }
}
