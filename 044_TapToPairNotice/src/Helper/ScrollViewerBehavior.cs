/*
 * Provides an attached bool property. When it is set on a ScrollViewer, presses of Up, Down,
 * PageUp, PageDown, Home and End go to the innermost scroll viewer around the focused element that
 * can still move in that direction. The property-changed callback adds or removes a PreviewKeyDown
 * handler. The handler walks up from Keyboard.FocusedElement through visual and logical parents
 * and picks the first ScrollViewer that CanScroll accepts. It then scrolls that viewer and marks
 * the key as handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace TapToPairNotice.Helper
{
    public static class ScrollViewerBehavior
    {
        /// <summary>
        /// Defaults to false. Setting it on anything other than a ScrollViewer stores the value but
        /// attaches no handler.
        /// </summary>
        public static readonly DependencyProperty EnableArrowKeyScrollingProperty =
            DependencyProperty.RegisterAttached(
                "EnableArrowKeyScrolling",
                typeof(bool),
                typeof(ScrollViewerBehavior),
                new PropertyMetadata(false, OnEnableArrowKeyScrollingChanged));

        public static bool GetEnableArrowKeyScrolling(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnableArrowKeyScrollingProperty);
        }

        public static void SetEnableArrowKeyScrolling(DependencyObject obj, bool value)
        {
            obj.SetValue(EnableArrowKeyScrollingProperty, value);
        }

        private static void OnEnableArrowKeyScrollingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScrollViewer scrollViewer)
            {
                // Setting it to false removes the handler that an earlier true added.
                if ((bool)e.NewValue)
                {
                    scrollViewer.PreviewKeyDown += Scroll_PreviewKeyDown;
                }
                else
                {
                    scrollViewer.PreviewKeyDown -= Scroll_PreviewKeyDown;
                }
            }
        }

        private static void Scroll_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is ScrollViewer))
                return;

            // The search starts at the focused element, not at the ScrollViewer that raised the
            // event. A nested scroller that contains focus therefore wins over the outer one
            // whenever it can still move.
            var focusedElement = Keyboard.FocusedElement as DependencyObject;
            if (focusedElement == null)
                return;

            // This is null when no ancestor can move in that direction, for example Down at the
            // bottom of every scroller. The key then goes on unhandled to normal processing.
            var targetScrollViewer = FindFirstScrollableScrollViewer(focusedElement, e.Key);
            if (targetScrollViewer == null)
                return;

            switch (e.Key)
            {
                case Key.Up:
                    targetScrollViewer.LineUp();
                    break;
                case Key.Down:
                    targetScrollViewer.LineDown();
                    break;
                case Key.PageUp:
                    targetScrollViewer.PageUp();
                    break;
                case Key.PageDown:
                    targetScrollViewer.PageDown();
                    break;
                case Key.Home:
                    targetScrollViewer.ScrollToTop();
                    break;
                case Key.End:
                    targetScrollViewer.ScrollToBottom();
                    break;
                default:
                    // Left and Right can pass CanScroll but are not acted on here, so they stay
                    // unhandled.
                    return;
            }

            // Marking the key handled stops routing, so the focused control does not also act on
            // it.
            e.Handled = true;
        }

        private static ScrollViewer FindFirstScrollableScrollViewer(DependencyObject element, Key key)
        {
            while (element != null)
            {
                if (element is ScrollViewer scrollViewer && CanScroll(scrollViewer, key))
                    return scrollViewer;

                element = GetParent(element);
            }

            return null;
        }

        /// <summary>
        /// For Up, PageUp and Home, a scroller at VerticalOffset 0 is skipped. For Down, PageDown
        /// and End, one whose VerticalOffset equals ScrollableHeight is skipped. The search then
        /// moves outward to a parent that can still move.
        /// </summary>
        private static bool CanScroll(ScrollViewer scroll, Key key)
        {
            if ((key == Key.PageUp || key == Key.Up) && scroll.VerticalOffset > 0)
                return true;
            if ((key == Key.PageDown || key == Key.Down) && scroll.VerticalOffset < scroll.ScrollableHeight)
                return true;
            if (key == Key.Left && scroll.HorizontalOffset > 0)
                return true;
            if (key == Key.Right && scroll.HorizontalOffset < scroll.ScrollableWidth)
                return true;
            if (key == Key.Home && scroll.VerticalOffset > 0)
                return true;
            if (key == Key.End && scroll.VerticalOffset < scroll.ScrollableHeight)
                return true;
            return false;
        }

        /// <summary>
        /// Tries the visual parent first for Visual and Visual3D objects, then the logical parent,
        /// then FrameworkContentElement.Parent. Content elements such as text runs have no visual
        /// parent, and this order still lets them reach their containing scroller.
        /// </summary>
        private static DependencyObject GetParent(DependencyObject obj)
        {
            if (obj == null) return null;

            if (obj is Visual || obj is Visual3D)
            {
                var parent = VisualTreeHelper.GetParent(obj);
                if (parent != null)
                    return parent;
            }

            var result = LogicalTreeHelper.GetParent(obj);
            if (result != null)
                return result;

            if (obj is FrameworkContentElement fce)
                return fce.Parent;

            return null;
        }

        private static ScrollViewer GetContainingScrollViewer(DependencyObject element)
        {
            while (element != null)
            {
                if (element is ScrollViewer sv)
                    return sv;
                element = GetParent(element);
            }
            return null;
        }
    }
}
