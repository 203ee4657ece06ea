using Keyboard_Core.Interfaces;
using Vantage.Diagnostics.Framework.HAL.Devices;

namespace Keyboard_Core
{
    /// <summary>
    /// Sends each backlight call to the HID keyboard when a supported one is connected, else to the
    /// built-in keyboard.
    /// </summary>
    public class KeyboardBacklightAgent : IKeyboardBacklightAgent
    {
        /// <summary>
        /// BacklightMaxLevelType.TwoLevelsAuto: two levels plus automatic mode.
        /// </summary>
        private const int TwoLevelsAuto = 4;

        private readonly IKeyboardControl _keyboardControl;

        private readonly IHidKeyboardControl _hidKeyboardControl;

        public KeyboardBacklightAgent(IKeyboardControl keyboardControl, IHidKeyboardControl hidKeyboardControl)
        {
            _keyboardControl = keyboardControl;
            _hidKeyboardControl = hidKeyboardControl;
        }

        private bool UseHid
        {
            get
            {
                return _hidKeyboardControl != null && _hidKeyboardControl.HidKeyboardMachine;
            }
        }

        public bool GetNormalBacklightCapability()
        {
            int level = 0;
            return GetKeyboardBackLightLevel(ref level) && level != (int)KBDLIGHT_LEVEL.KBDLIGHT_NO_CAPABILITY;
        }

        public bool GetAutomaticBacklightCapability()
        {
            return !UseHid && _keyboardControl.GetAutomaticBacklightCapability();
        }

        public bool GetKeyboardBackLightLevel(ref int level)
        {
            if (UseHid)
            {
                return _hidKeyboardControl.GetKeyboardBackLightLevel(out level);
            }

            if (!_keyboardControl.GetKeyboardBackLightLevel(out level))
            {
                return false;
            }

            if (level == (int)KBDLIGHT_LEVEL.KBDLIGHT_MAX_LEVEL_IS_L2 && _keyboardControl.GetAutomaticBacklightCapability())
            {
                level = TwoLevelsAuto;
            }

            return true;
        }

        public bool GetKeyboardBackLightStatus(ref int status)
        {
            if (UseHid)
            {
                return _hidKeyboardControl.GetKeyboardBackLightStatus(out status);
            }

            var builtIn = new HidKbdData();
            return _keyboardControl.GetKeyboardBackLightStatus(out status, ref builtIn);
        }

        public bool SetKeyboardBacklightStatus(int status)
        {
            if (UseHid)
            {
                return _hidKeyboardControl.SetKeyboardBacklightStatus(status);
            }

            var builtIn = new HidKbdData();
            return _keyboardControl.SetKeyboardBackLightStatus(status, ref builtIn);
        }
    }
}
