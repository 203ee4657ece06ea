using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace SmartPanelAddin.ContractHandlers
{
    /// <summary>
    /// Panel timing controller SDK. Status returns are 0 for success, 1 for a middleware error and
    /// 2 for a TCON error.
    /// </summary>
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Need to keep name in sync with back-end")]
    public class TconAgent:MarshalByRefObject
    {
        private const string NativeDllName = "TconSDK.dll";

        /// <summary>
        /// Initialize TCON plugin, call it before API invokation.
        /// </summary>
        [DllImport(NativeDllName)]
        public static extern UInt64 Init(ref UInt64 ability, bool bIsInWhiteList);

        /// <summary>
        /// Release TCON plugin, call it when quiting the application.
        /// </summary>
        [DllImport(NativeDllName)]
        public static extern bool Uninit();

        /// <summary>
        /// Get Dynamic OD Control element value from TCON.
        /// </summary>
        /// <param name="lvl">OD Control element value get from TCON, valid value: 0, 1, 2, 3, 4, 5.</param>
        /// <returns>
        /// 0: Get OD Control element value successfully.
        /// 1: Error occurs in the middleware.
        /// 2: Error occurs in TCON.
        /// </returns>
        [DllImport(NativeDllName)]
        public static extern UInt64 GetDynamicOD(ref UInt64 lvl);

        /// <summary>
        /// Set Dynamic OD Control element value to TCON.
        /// </summary>
        /// <param name="lvl">OD Control element value set to TCON, valid value: 0, 1, 2, 3, 4, 5.</param>
        /// <returns>
        /// 0: Set OD Control element value successfully.
        /// 1: Error occurs in the middleware.
        /// 2: Error occurs in TCON.
        /// </returns>
        [DllImport(NativeDllName)]
        public static extern UInt64 SetDynamicOD(UInt64 lvl);

        /// <summary>
        /// Get Gamut Range Control element value from TCON.
        /// </summary>
        /// <param name="type">Gamut Range Control element value get from TCON, valid value:
        /// 0: Full
        /// 1: sRGB
        /// 2: BT709
        /// 3: AdobeRGB
        /// </param>
        /// <returns>
        /// 0: Get Gamut Range Control element value successfully.
        /// 1: Error occurs in the middleware.
        /// 2: Error occurs in TCON.
        /// </returns>
        [DllImport(NativeDllName)]
        public static extern UInt64 GetGamutType(ref UInt64 type);

        /// <summary>
        /// Set Gamut Range Control element value to TCON.
        /// </summary>
        /// <param name="type">Gamut Range Control element value set to TCON, valid value:
        /// 0: Full
        /// 1: sRGB
        /// 2: BT709
        /// 3: AdobeRGB
        /// </param>
        /// <returns>
        /// 0: Set Gamut Range Control element value successfully.
        /// 1: Error occurs in the middleware.
        /// 2: Error occurs in TCON.
        /// </returns>
        [DllImport(NativeDllName)]
        public static extern UInt64 SetGamutType(UInt64 type);

        /// <summary>
        /// Get Shadow Boost Control element value from TCON.
        /// </summary>
        /// <param name="lvl">Shadow Boost Control element value get from TCON, valid value: 0, 1, 2, 3, 4.</param>
        /// <returns>
        /// 0: Get Shadow Boost Control element value successfully.
        /// 1: Error occurs in the middleware.
        /// 2: Error occurs in TCON.
        /// </returns>
        [DllImport(NativeDllName)]
        public static extern UInt64 GetShadowBoost(ref UInt64 lvl);

        /// <summary>
        /// Set Shadow Boost Control element value to TCON.
        /// </summary>
        /// <param name="lvl">Shadow Boost Control element value set to TCON, valid value: 0, 1, 2, 3, 4.</param>
        /// <returns>
        /// 0: Set Shadow Boost Control element value successfully.
        /// 1: Error occurs in the middleware.
        /// 2: Error occurs in TCON.
        /// </returns>
        [DllImport(NativeDllName)]
        public static extern UInt64 SetShadowBoost(UInt64 lvl);

        /// <summary>
        /// Get Beyond Vision Control element value from TCON.
        /// </summary>
        /// <param name="state">Beyond Vision Control element value get from TCON, valid value: false, true.</param>
        /// <returns>
        /// 0: Get Beyond Vision Control element value successfully.
        /// 1: Error occurs in the middleware.
        /// 2: Error occurs in TCON.
        /// </returns>
        [DllImport(NativeDllName)]
        public static extern UInt64 GetBeyondVision(ref bool state);

        /// <summary>
        /// Set Beyond Vision Control element value to TCON.
        /// </summary>
        /// <param name="state">BeyondVision Control element value set to TCON, valid value: false, true.</param>
        /// <returns>
        /// 0: Set Beyond Vision Control element value successfully.
        /// 1: Error occurs in the middleware.
        /// 2: Error occurs in TCON.
        /// </returns>
        [DllImport(NativeDllName)]
        public static extern UInt64 SetBeyondVision(bool state);

        /// <summary>
        /// Get Displaymode element value from TCON.
        /// </summary>
        /// <param name="type">Dylaymode Control element value get from TCON.
        /// 2: Pro
        /// 3: Eyecare
        /// 5: AMD FreeSync
        /// 6: AMD FreeSync Premium
        /// 7: NVIDIA G-SYNC Compatible
        /// </param>
        /// <returns>
        /// 0: Get Dylaymode Control element value successfully.
        /// 1: Error occurs in the middleware.
        /// 2: Error occurs in TCON.
        /// </returns>
        [DllImport(NativeDllName)]
        public static extern UInt64 GetDisplayMode(ref UInt64 type);

        /// <summary>
        /// Set Displaymode element value to TCON.
        /// </summary>
        /// <param name="type">Dylaymode Control element value set to TCON.</param>
        /// <returns>
        /// 0: Set Dylaymode Control element value successfully.
        /// 1: Error occurs in the middleware.
        /// 2: Error occurs in TCON.
        /// </returns>
        [DllImport(NativeDllName)]
        public static extern UInt64 SetDisplayMode(UInt64 type);
    };    
}
