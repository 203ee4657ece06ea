using Microsoft.Win32;
using System;
using ThinkKBDAddin.PayloadTypes;

namespace ThinkKBDAddin.Entry.Agents
{
    /// <summary>
    /// Keyboard capabilities: what the base utility driver (TPHKLOAD) reports, and the hidden keys, Fn+R, flip display
    /// and Copilot key flags from the driver's capability key (a DWORD named as the capability, nonzero = present).
    /// </summary>
    class KbdCapabilityAgent
    {
        private const string CapabilityNode = @"SYSTEM\CurrentControlSet\Services\EvritraFnAndFunctionKeys\Capbility";

        public KeyboardType KeyboardVersion { get; private set; } = KeyboardType.Other;
        public bool PrimaryFunction { get; private set; }
        public bool FnSticky { get; private set; }
        public bool FnLock { get; private set; }
        public bool FnCtrlSwap { get; private set; }
        public bool FnAsCtrl { get; private set; }
        public bool FnR { get; private set; }
        public bool FnHiddenKey { get; private set; }
        public bool UserDefinedKey { get; private set; }
        public bool FlipDisplay { get; private set; }
        public bool IsCopilotKeyboard { get; private set; }
        public bool KbdHiddenKeyBackLight { get; private set; }
        public bool KbdHiddenKeyMagnifier { get; private set; }
        public bool KbdHiddenKeyPerformanceMode { get; private set; }
        public bool KbdHiddenKeyPrivacyFilter { get; private set; }
        public bool KbdHiddenKeyUSBC { get; private set; }

        public void GetCapability()
        {
            var fnState = new FnStateAgent();
            if (fnState.GetFnCapability())
            {
                PrimaryFunction = fnState.FnPrimaryFunctionCapability;
                FnSticky = fnState.FnStickKeyCapability;
                FnLock = fnState.FnLockCapability;
            }

            var baseUtility = new BaseUtilityAgent();
            uint version = 0;
            if (baseUtility.GetKeyboardVersion(ref version) && Enum.IsDefined(typeof(KeyboardType), (int)version))
            {
                KeyboardVersion = (KeyboardType)version;
            }

            bool swapped = false;
            FnCtrlSwap = new FnCtrlAgent().GetFnKeyLocation(ref swapped);
            uint fnAsCtrl = 0;
            FnAsCtrl = baseUtility.GetFnAsCtrlSetting(ref fnAsCtrl);
            uint layoutOptions = 0;
            FnHiddenKey = baseUtility.GetKBDLayoutOptions(ref layoutOptions) && layoutOptions != 0;
            UserDefinedKey = baseUtility.GetF12Capability();

            var names = KBDManagerContractConstants.Get;
            FnR = ReadCapability(names.FnR);
            FlipDisplay = ReadCapability(names.UserDefinedFlipDisplayCapability);
            IsCopilotKeyboard = ReadCapability(names.IsCopilotKeyboard);
            KbdHiddenKeyBackLight = ReadCapability(names.KbdHiddenKeyBackLight);
            KbdHiddenKeyMagnifier = ReadCapability(names.KbdHiddenKeyMagnifier);
            KbdHiddenKeyPerformanceMode = ReadCapability(names.KbdHiddenKeyPerformanceMode);
            KbdHiddenKeyPrivacyFilter = ReadCapability(names.KbdHiddenKeyPrivacyFilter);
            KbdHiddenKeyUSBC = ReadCapability(names.KbdHiddenKeyUSBC);
        }

        /// <summary>
        /// The keyboard is one the driver knows (CS16 or Retro).
        /// </summary>
        public bool IsSupportKeyboardID()
        {
            uint version = (uint)KeyboardType.Other;
            return new BaseUtilityAgent().GetKeyboardVersion(ref version) && version != (uint)KeyboardType.Other;
        }

        private static bool ReadCapability(string name)
        {
            try
            {
                using (var node = Registry.LocalMachine.OpenSubKey(CapabilityNode))
                {
                    return Convert.ToInt32(node?.GetValue(name) ?? 0) != 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
