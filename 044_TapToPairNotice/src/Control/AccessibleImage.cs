/*
 * Shows an Image that stays hidden from UI Automation unless IsAccessible is true. When exposed,
 * its peer reports the Image role and takes the name from AccessibleText, or else from a lookup
 * keyed by the bitmap's source URI.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TapToPairNotice.Helper;

namespace TapToPairNotice.Control
{
    public class AccessibleImage : Image
    {
        public static readonly DependencyProperty IsAccessibleProperty =
            DependencyProperty.Register("IsAccessible", typeof(bool), typeof(AccessibleImage), new PropertyMetadata(false));

        public bool IsAccessible
        {
            get { return (bool)GetValue(IsAccessibleProperty); }
            set { SetValue(IsAccessibleProperty, value); }
        }

        public static readonly DependencyProperty AccessibleTextProperty =
            DependencyProperty.Register("AccessibleText", typeof(string), typeof(AccessibleImage), new PropertyMetadata(string.Empty));

        public string AccessibleText
        {
            get { return (string)GetValue(AccessibleTextProperty); }
            set { SetValue(AccessibleTextProperty, value); }
        }

        /// <summary>
        /// Static, so one case-insensitive table is shared by every AccessibleImage.
        /// </summary>
        public static Dictionary<string, string> ImageTextMap { get; } =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            if (!IsAccessible)
            {
                // With no peer, screen readers skip the image entirely.
                return null;
            }
            return new AccessibleImageAutomationPeer(this);
        }
    }

    public class AccessibleImageAutomationPeer : FrameworkElementAutomationPeer
    {
        public AccessibleImageAutomationPeer(AccessibleImage owner)
            : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Image;
        }

        protected override string GetNameCore()
        {
            var img = (AccessibleImage)Owner;

            if (!img.IsAccessible)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(img.AccessibleText))
                return img.AccessibleText;

            // Only BitmapImage sources with a UriSource are looked up. Other sources fall through
            // to the default name.
            if (img.Source is BitmapImage bitmap && bitmap.UriSource != null)
            {
                var text = AccessibleImageMapInitializer.GetTextForImage(bitmap.UriSource.ToString());
                if (text != null)
                {
                    return text;
                }

                // With no text mapped for the URI, the image switches itself off: later name
                // queries return empty at once, and the owner's OnCreateAutomationPeer would
                // return null if called again.
                img.IsAccessible = false;
                return string.Empty;
            }

            return base.GetNameCore();
        }
    }
}
