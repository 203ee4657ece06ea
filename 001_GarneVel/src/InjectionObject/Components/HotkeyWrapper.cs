/*
 * Script reports key presses by calling OnKeyDown with a JSON string; it is deserialized into
 * VantageKeyEventArgs and raised as the internal KeyDown event, which does nothing without
 * subscribers.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Runtime.InteropServices;

namespace GarneVel.InjectionObject.Components
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class HotkeyWrapper
    {
        internal event EventHandler<VantageKeyEventArgs> KeyDown;

        public class VantageKeyEventArgs : Serialization<VantageKeyEventArgs>
        {
            public string Key { get; set; }
            public int KeyCode { get; set; }
            public bool CtrlKey { get; set; }
            public bool AltKey { get; set; }
            public bool ShiftKey { get; set; }
        }

        public void OnKeyDown(string args)
        {
            KeyDown?.Invoke(this, VantageKeyEventArgs.FromJson(args));
        }
    }
}
