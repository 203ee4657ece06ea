/*
 * A Grid whose IsModalActive flag hides its children from UI Automation. While the flag is true,
 * its peer reports an empty child list. On each change of the flag the peer is invalidated and
 * raises StructureChanged.
 */
using System.Collections.Generic;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace TapToPairNotice.Control
{
    public class ModalHostGrid : Grid
    {
        private bool _isModalActive;

        public bool IsModalActive
        {
            get { return _isModalActive; }
            set
            {
                // Only real changes notify; setting the same value again does nothing.
                if (_isModalActive != value)
                {
                    _isModalActive = value;
                    // The cast is needed because the peer's InvalidatePeer hides the base method
                    // rather than overriding it. FromElement is null when no peer exists yet, and
                    // then nothing is raised.
                    var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(this) as ModalHostGridAutomationPeer;
                    peer?.InvalidatePeer();
                }
            }
        }

        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return new ModalHostGridAutomationPeer(this);
        }
    }
    /// <summary>
    /// 控制窗口时，自动化的窗口范围仍然是整个窗口，
    /// 此类通过重写GetChildrenCore实现该功能，
    /// 返回空列表，屏蔽掉其子元素。
    /// </summary>
    public class ModalHostGridAutomationPeer : FrameworkElementAutomationPeer
    {
        private readonly ModalHostGrid _owner;

        public ModalHostGridAutomationPeer(ModalHostGrid owner) : base(owner) { _owner = owner; }

        protected override List<System.Windows.Automation.Peers.AutomationPeer> GetChildrenCore()
        {
            if (_owner.IsModalActive)
                return new List<System.Windows.Automation.Peers.AutomationPeer>();

            return base.GetChildrenCore();
        }

        public void InvalidatePeer()
        {
            base.InvalidatePeer();
            // StructureChanged tells screen readers that the reported children changed.
            this.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.StructureChanged);
        }
    }
}
