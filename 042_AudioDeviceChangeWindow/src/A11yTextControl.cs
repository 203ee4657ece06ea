/*
 * Presents a clickable WPF button to UI Automation as text: the control hands out a nested peer
 * that inherits ButtonAutomationPeer and changes only the control type and class name it reports.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace AudioDeviceChangeWindow
{
    public class A11yTextControl : Button
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new A11yTextControlAutomationPeer(this);
        }

        private class A11yTextControlAutomationPeer : ButtonAutomationPeer
        {
            public A11yTextControlAutomationPeer(Button owner)
                : base(owner)
            {
            }

            /// <summary>
            /// Automation clients see Text instead of Button; every other peer member comes from
            /// the base peer.
            /// </summary>
            protected override AutomationControlType GetAutomationControlTypeCore()
            {
                return AutomationControlType.Text;
            }

            protected override string GetClassNameCore()
            {
                return "Text";
            }
        }
    }
}
