using System;
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace SmartColorAddin.ContractHandlers
{
    /// <summary>
    /// The colour manager behind every SmartColorResponder handler. The colour scenery (0 none, 1 web, 2 photo,
    /// 3 gaming/video, 4 factory reset, 7 off) is kept as user_current_scenery under the addin's Color key, which
    /// the scenario addin watches, and applied to the panel as a TCON gamut (TconSDK.dll).
    /// </summary>
    public class SmartColorManagerAgent
    {
        private const string ColorKey = @"SOFTWARE\Evritra\SmartDisplayAddin\Color";

        private const string SceneryValue = "user_current_scenery";

        /// <summary>
        /// Gamut for each scenery: none and factory reset Full (0), web BT709 (2), photo AdobeRGB (3), gaming sRGB (1).
        /// </summary>
        private static readonly ulong[] SceneryToGamut = { 0, 2, 3, 1, 0 };

        private static readonly int[] GamutToScenery = { 4, 3, 1, 2 };

        private static readonly object Sync = new object();

        private static SmartColorManagerAgent _instance;

        private readonly ulong _ability;

        private SmartColorManagerAgent()
        {
            var ret = Init(ref _ability, true);
            Logger.Info("SmartColorManagerAgent TCON init " + ret + ", ability 0x" + _ability.ToString("x"));
        }

        public static SmartColorManagerAgent GetInstance()
        {
            lock (Sync)
            {
                return _instance ?? (_instance = new SmartColorManagerAgent());
            }
        }

        private bool ColorControl => (_ability & 0x08UL) != 0;

        public string GetAbility()
        {
            return new JObject
            {
                ["ability"] = ColorControl ? 1 : 0,
                ["Gamingvideo"] = (_ability & 0x100UL) != 0 ? 1 : 0,
                ["Webbrowsing"] = (_ability & 0x200UL) != 0 ? 1 : 0,
                ["Photobrowsing"] = (_ability & 0x400UL) != 0 ? 1 : 0,
            }.ToString();
        }

        /// <summary>
        /// Windows 11 24H2 is build 26100.
        /// </summary>
        public string GetIs24H2OrLater()
        {
            var os = Environment.OSVersion;
            var later = os.Platform == PlatformID.Win32NT && os.Version.Major >= 10 && os.Version.Build >= 26100;
            return new JObject { ["result"] = later ? 1 : 0 }.ToString();
        }

        /// <summary>
        /// X-Rite colour management (type 1) where the panel's TCON offers colour control, else 0.
        /// </summary>
        public string GetColorManagerType()
        {
            return new JObject { ["color_type"] = ColorControl ? 1 : 0 }.ToString();
        }

        /// <summary>
        /// ColorState is the scenery set; ColorTypeDetail the panel's colour control, gaming and web gamut bits ("111").
        /// </summary>
        public string GetColorManagerSettings()
        {
            ulong gamut = 0;
            GetGamutType(ref gamut);
            var detail = (ColorControl ? "1" : "0") + ((_ability & 0x100UL) != 0 ? "1" : "0") + ((_ability & 0x200UL) != 0 ? "1" : "0");
            return new JObject
            {
                ["ColorState"] = ReadScenery(),
                ["ColorTypeDetail"] = detail,
                ["GamutType"] = gamut,
            }.ToString();
        }

        public void SetColorManagerState(int scenery)
        {
            if (scenery < 0 || scenery > 7)
            {
                throw new ArgumentOutOfRangeException(nameof(scenery), scenery, "no such colour scenery");
            }

            if (scenery < SceneryToGamut.Length)
            {
                var ret = SetGamutType(SceneryToGamut[scenery]);
                if (ret != 0)
                {
                    throw new InvalidOperationException("TCON SetGamutType failed: " + ret);
                }
            }

            using (var key = Registry.CurrentUser.CreateSubKey(ColorKey))
            {
                key.SetValue(SceneryValue, scenery.ToString());
            }
        }

        public void SetTconSettings(string gamut)
        {
            SetGamutType(ulong.Parse(gamut));
        }

        /// <summary>
        /// UI_CHECK: a gamut changed on the panel outside the addin becomes the scenery the UI shows.
        /// </summary>
        public void NotifyPluginEvent(PLUGIN_EVENT_TYPE eventType)
        {
            Logger.Info("NotifyPluginEvent " + eventType);
            ulong gamut = 0;
            if (eventType == PLUGIN_EVENT_TYPE.UI_CHECK && GetGamutType(ref gamut) == 0 && gamut < (ulong)GamutToScenery.Length)
            {
                var scenery = ReadScenery();
                if (scenery >= SceneryToGamut.Length || SceneryToGamut[scenery] != gamut)
                {
                    SetColorManagerState(GamutToScenery[gamut]);
                }
            }
        }

        /// <summary>
        /// Display mode 2 (Pro) is the one in which the panel follows the colour profile.
        /// </summary>
        public void SwitchDisplayMode2EnableColorSync()
        {
            var ret = SetDisplayMode(2);
            Logger.Info("SwitchDisplayMode2EnableColorSync: " + ret);
        }

        public void UnInstall()
        {
            Uninit();
        }

        private static int ReadScenery()
        {
            var value = Registry.CurrentUser.OpenSubKey(ColorKey)?.GetValue(SceneryValue);
            return int.TryParse(value?.ToString(), out var scenery) ? scenery : 0;
        }

        private const string TconSdk = "TconSDK.dll";

        [DllImport(TconSdk)]
        private static extern ulong Init(ref ulong ability, bool isInWhiteList);

        [DllImport(TconSdk)]
        private static extern bool Uninit();

        [DllImport(TconSdk)]
        private static extern ulong GetGamutType(ref ulong type);

        [DllImport(TconSdk)]
        private static extern ulong SetGamutType(ulong type);

        [DllImport(TconSdk)]
        private static extern ulong SetDisplayMode(ulong type);
    }
}
