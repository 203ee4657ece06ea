using System;
using System.Collections.Generic;
using System.IO;

namespace MultimediaAddin.PayloadTypes.Camera
{
    /// <summary>
    /// Camera names, states and permissions as the camera contract spells them. Privacy return codes: 0 privacy
    /// off (the camera streams), 1 privacy on, -1 no such camera, -2 no permission (app access denied).
    /// </summary>
    public static class CameraRuntimeDefs
    {
        public enum PrivacyPermissionType
        {
            Allowed = 0,
            DeniedByUser = 1,
            DeniedBySystem = 2,
        }

        public static readonly string AssemblyDir = Path.GetDirectoryName(typeof(CameraRuntimeDefs).Assembly.Location);

        public static readonly Dictionary<string, CameraLocation> Location =
            new Dictionary<string, CameraLocation>(StringComparer.OrdinalIgnoreCase)
            {
                ["all"] = CameraLocation.All,
                ["Front"] = CameraLocation.Front,
                ["Rear"] = CameraLocation.Rear,
            };

        public static readonly Dictionary<CameraLocation, string> LocationStr = new Dictionary<CameraLocation, string>
        {
            [CameraLocation.All] = "all",
            [CameraLocation.Front] = "Front",
            [CameraLocation.Rear] = "Rear",
        };

        public static readonly Dictionary<int, string> StateOnOff = new Dictionary<int, string>
        {
            [-2] = "NoPermission",
            [-1] = "NotSupported",
            [0] = "Off",
            [1] = "On",
            [0xFF] = "Error",
        };

        public static readonly Dictionary<string, int> State01 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Off"] = 0,
            ["On"] = 1,
            ["False"] = 0,
            ["True"] = 1,
            ["0"] = 0,
            ["1"] = 1,
        };
    }
}
