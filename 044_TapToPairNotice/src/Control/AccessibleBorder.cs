/*
 * Provides a focusable Border that behaves as a keyboard- and screen-reader-accessible list item.
 * It joins the tab order and swallows Up/Down. When ShowSelectableText is true, Enter or Space
 * raise a synthetic left-button press, so keyboard users reach the same handlers as a click. Its
 * peer reports AccessibleName as the automation name and ListItem as the role, and adds peers for
 * logical children to the child list.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;

namespace TapToPairNotice.Control
{
    public class AccessibleBorder : Border
    {
        /// <summary>
        /// The peer reads this as the accessible name; it defaults to empty, and a null value is
        /// reported as empty.
        /// </summary>
        public static readonly DependencyProperty AccessibleNameProperty =
            DependencyProperty.Register("AccessibleName", typeof(string), typeof(AccessibleBorder), new PropertyMetadata(""));

        public string AccessibleName
        {
            get { return (string)GetValue(AccessibleNameProperty); }
            set { SetValue(AccessibleNameProperty, value); }
        }

        public static readonly DependencyProperty ItemIndexProperty =
            DependencyProperty.Register("ItemIndex", typeof(int), typeof(AccessibleBorder), new PropertyMetadata(0));

        public int ItemIndex
        {
            get { return (int)GetValue(ItemIndexProperty); }
            set { SetValue(ItemIndexProperty, value); }
        }

        public static readonly DependencyProperty TotalCountProperty =
            DependencyProperty.Register("TotalCount", typeof(int), typeof(AccessibleBorder), new PropertyMetadata(0));

        public int TotalCount
        {
            get { return (int)GetValue(TotalCountProperty); }
            set { SetValue(TotalCountProperty, value); }
        }

        public AccessibleBorder()
        {
            // A Border is not focusable by default, and KeyDown below only arrives with focus.
            // Local tab navigation cycles Tab within the children, and turning off directional
            // navigation keeps arrow keys from moving focus away.
            Focusable = true;
            KeyboardNavigation.SetIsTabStop(this, true);
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Local);
            KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.None);
            KeyDown += AccessibleBorder_KeyDown;
        }
        public static readonly DependencyProperty ShowSelectableTextProperty =
            DependencyProperty.Register("ShowSelectableText", typeof(bool), typeof(AccessibleBorder), new PropertyMetadata(true));

        public bool ShowSelectableText
        {
            get { return (bool)GetValue(ShowSelectableTextProperty); }
            set { SetValue(ShowSelectableTextProperty, value); }
        }

        private void AccessibleBorder_KeyDown(object sender, KeyEventArgs e)
        {
            // Marked handled whatever ShowSelectableText is, so these arrow keys never bubble to a
            // parent list or scroll viewer.
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                    e.Handled = true;
            }
            if (ShowSelectableText)
            {
                if (e.Key == Key.Enter || e.Key == Key.Space)
                {
                    // The raised press carries timestamp 0 and this element as source, so
                    // MouseLeftButtonDown handlers run as for a click; marking the key handled
                    // stops Enter/Space going further.
                    this.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                    {
                        RoutedEvent = MouseLeftButtonDownEvent,
                        Source = this
                    });
                    e.Handled = true;
                }
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A focused child inside the border keeps its focus on click; only a click outside any
            // focused descendant moves focus to the border.
            if (!IsKeyboardFocusWithin)
            {
                this.Focus();
            }
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AccessibleBorderAutomationPeer(this);
        }
    }

    public class AccessibleBorderAutomationPeer : FrameworkElementAutomationPeer
    {
        private readonly AccessibleBorder _owner;

        public AccessibleBorderAutomationPeer(AccessibleBorder owner)
            : base(owner)
        {
            _owner = owner;
        }

        protected override string GetNameCore()
        {
            return _owner.AccessibleName ?? "";
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.ListItem;
        }

        /// <summary>
        /// Adds peers for logical children on top of the base visual-tree peers, skipping any
        /// element that is already listed.
        /// </summary>
        protected override List<AutomationPeer> GetChildrenCore()
        {
            // The base list may be null; starting from an empty list still lets logical children
            // be appended.
            var children = base.GetChildrenCore() ?? new List<AutomationPeer>();

            if (_owner == null) return children;

            // 遍历容器的所有逻辑子元素
            foreach (var child in LogicalTreeHelper.GetChildren(_owner))
            {
                // Logical children that are not UIElements, such as plain strings, get no peer and
                // are skipped.
                if (child is UIElement uiChild)
                {
                    var peer = UIElementAutomationPeer.CreatePeerForElement(uiChild);
                    // CreatePeerForElement hands back an element's existing peer, so the Contains
                    // check drops children the base visual walk already listed.
                    if (peer != null && !children.Contains(peer))
                    {
                        children.Add(peer);
                    }
                }
            }

            return children;
        }
    }
}
