/*
 * A Border used as a modal layer that starts collapsed. When it becomes visible, it takes keyboard
 * focus, raises an automation focus event and disables every sibling in its parent Panel except
 * other ModalOverlays; when it is hidden, those siblings are re-enabled. Its peer presents it to
 * UI Automation as a Window named by AccessibleText.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Media;

namespace TapToPairNotice.Control
{
    public class ModalOverlay : Border
    {
        public static readonly DependencyProperty AccessibleTextProperty =
            DependencyProperty.Register("AccessibleText", typeof(string), typeof(ModalOverlay),
                new PropertyMetadata(""));

        public string AccessibleText
        {
            get { return (string)GetValue(AccessibleTextProperty); }
            set { SetValue(AccessibleTextProperty, value); }
        }

        public UIElement? FocusElement { get; set; }

        public ModalOverlay()
        {
            // Focusable, so the Focus() call in the visibility handler can succeed.
            Focusable = true;
            IsHitTestVisible = true;
            Visibility = Visibility.Collapsed;
            IsVisibleChanged += ModalOverlay_IsVisibleChanged;
        }

        private void ModalOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility == Visibility.Visible)
            {
                Focus();
                // CreatePeerForElement returns the existing peer or makes one, so the event can be
                // raised the first time the overlay appears.
                var peer = UIElementAutomationPeer.CreatePeerForElement(this);
                peer?.RaiseAutomationEvent(AutomationEvents.AutomationFocusChanged);
                DisableParentSiblings();
            }
            else
            {
                EnableParentSiblings();
            }
        }

        private void DisableParentSiblings()
        {
            // Only a Panel parent is handled; under any other parent nothing is disabled.
            if (VisualTreeHelper.GetParent(this) is Panel parent)
            {
                foreach (UIElement child in parent.Children)
                {
                    // Other overlays are skipped so that stacked overlays stay usable.
                    if (child != this && !(child is ModalOverlay))
                    {
                        child.IsEnabled = false;
                        // Each disabled sibling is marked as on-screen for UI Automation, and
                        // EnableParentSiblings restores Default.
                        AutomationProperties.SetIsOffscreenBehavior(child, IsOffscreenBehavior.Onscreen);
                    }
                }
            }
        }

        private void EnableParentSiblings()
        {
            if (VisualTreeHelper.GetParent(this) is Panel parent)
            {
                foreach (UIElement child in parent.Children)
                {
                    if (child != this && !(child is ModalOverlay))
                    {
                        // Every sibling is set to enabled, including ones that were already
                        // disabled before the overlay appeared.
                        child.IsEnabled = true;
                        AutomationProperties.SetIsOffscreenBehavior(child, IsOffscreenBehavior.Default);
                    }
                }
            }
        }

        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return new ModalOverlayAutomationPeer(this);
        }
    }
    public class ModalOverlayAutomationPeer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer
    {
        private readonly ModalOverlay _owner;

        public ModalOverlayAutomationPeer(ModalOverlay owner) : base(owner) => _owner = owner;

        /// <summary>
        /// AccessibleText defaults to "", which is not null, so the base name is used only when the
        /// text is explicitly null.
        /// </summary>
        protected override string GetNameCore() => _owner.AccessibleText ?? base.GetNameCore();

        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
            => System.Windows.Automation.Peers.AutomationControlType.Window;

        protected override System.Collections.Generic.List<System.Windows.Automation.Peers.AutomationPeer> GetChildrenCore()
            => base.GetChildrenCore();
    }
}
