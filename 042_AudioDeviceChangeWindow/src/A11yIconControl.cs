/*
 * Presents a clickable WPF button to UI Automation as an image: the control hands out a nested
 * peer that inherits ButtonAutomationPeer and changes only the control type and class name it
 * reports.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace AudioDeviceChangeWindow
{
    public class A11yIconControl : Button
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new A11yIconControlAutomationPeer(this);
        }

        private class A11yIconControlAutomationPeer : ButtonAutomationPeer
        {
            public A11yIconControlAutomationPeer(Button owner)
                : base(owner)
            {
            }

            /// <summary>
            /// Automation clients see Image instead of Button; every other peer member comes from
            /// the base peer.
            /// </summary>
            protected override AutomationControlType GetAutomationControlTypeCore()
            {
                return AutomationControlType.Image;
            }

            protected override string GetClassNameCore()
            {
                return "Image";
            }
        }
    }
}
