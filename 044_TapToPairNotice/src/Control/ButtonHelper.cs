/*
 * Defines attached properties that let any element carry an icon with its width and height, a text
 * label with font size and brush, a spacing value and an orientation, each with a typed get/set
 * pair. Only Narration has a change callback. When Narration changes on a UIElement, the value is
 * copied into the element's UI Automation Name and HelpText and the element's automation peer is
 * invalidated, so screen readers see the new text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace TapToPairNotice.Control
{
    public static class ButtonHelper
    {
        // 图标
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.RegisterAttached("Icon", typeof(ImageSource), typeof(ButtonHelper));

        /// <summary>
        /// No default is registered, so an element without an icon reads null; TextBrush behaves
        /// the same way.
        /// </summary>
        public static void SetIcon(DependencyObject d, ImageSource value) => d.SetValue(IconProperty, value);
        public static ImageSource GetIcon(DependencyObject d) => (ImageSource)d.GetValue(IconProperty);

        // 图标宽度
        public static readonly DependencyProperty IconWidthProperty =
            DependencyProperty.RegisterAttached("IconWidth", typeof(double), typeof(ButtonHelper),
                new PropertyMetadata(24.0));

        /// <summary>
        /// Unset elements read 24.0, and IconHeight has the same default.
        /// </summary>
        public static void SetIconWidth(DependencyObject d, double value) => d.SetValue(IconWidthProperty, value);
        public static double GetIconWidth(DependencyObject d) => (double)d.GetValue(IconWidthProperty);

        // 图标高度
        public static readonly DependencyProperty IconHeightProperty =
            DependencyProperty.RegisterAttached("IconHeight", typeof(double), typeof(ButtonHelper),
                new PropertyMetadata(24.0));

        public static void SetIconHeight(DependencyObject d, double value) => d.SetValue(IconHeightProperty, value);
        public static double GetIconHeight(DependencyObject d) => (double)d.GetValue(IconHeightProperty);

        // 文本
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text", typeof(string), typeof(ButtonHelper),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Unset elements read string.Empty rather than null.
        /// </summary>
        public static void SetText(DependencyObject d, string value) => d.SetValue(TextProperty, value);
        public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);

        // 文本字号
        public static readonly DependencyProperty TextSizeProperty =
            DependencyProperty.RegisterAttached("TextSize", typeof(double), typeof(ButtonHelper),
                new PropertyMetadata(14.0));

        /// <summary>
        /// Unset elements read 14.0.
        /// </summary>
        public static void SetTextSize(DependencyObject d, double value) => d.SetValue(TextSizeProperty, value);
        public static double GetTextSize(DependencyObject d) => (double)d.GetValue(TextSizeProperty);

        // 文本画刷
        public static readonly DependencyProperty TextBrushProperty =
            DependencyProperty.RegisterAttached("TextBrush", typeof(Brush), typeof(ButtonHelper));

        public static void SetTextBrush(DependencyObject d, Brush value) => d.SetValue(TextBrushProperty, value);
        public static Brush GetTextBrush(DependencyObject d) => (Brush)d.GetValue(TextBrushProperty);

        // 间距
        public static readonly DependencyProperty SpacingProperty =
            DependencyProperty.RegisterAttached("Spacing", typeof(double), typeof(ButtonHelper),
                new PropertyMetadata(6.0));

        /// <summary>
        /// Unset elements read 6.0.
        /// </summary>
        public static void SetSpacing(DependencyObject d, double value) => d.SetValue(SpacingProperty, value);
        public static double GetSpacing(DependencyObject d) => (double)d.GetValue(SpacingProperty);

        // 内部布局方向
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.RegisterAttached("Orientation", typeof(System.Windows.Controls.Orientation), typeof(ButtonHelper),
                new PropertyMetadata(System.Windows.Controls.Orientation.Horizontal));

        /// <summary>
        /// The type is fully qualified to the WPF Orientation enum, and the default is Horizontal.
        /// </summary>
        public static void SetOrientation(DependencyObject d, System.Windows.Controls.Orientation value) => d.SetValue(OrientationProperty, value);
        public static System.Windows.Controls.Orientation GetOrientation(DependencyObject d) => (System.Windows.Controls.Orientation)d.GetValue(OrientationProperty);

        /// <summary>
        /// Registered with OnNarrationChanged, so setting this property is what updates the
        /// automation properties; WPF raises no callback when the same value is set again.
        /// </summary>
        public static readonly DependencyProperty NarrationProperty =
            DependencyProperty.RegisterAttached("Narration", typeof(string), typeof(ButtonHelper),
                new PropertyMetadata(string.Empty, OnNarrationChanged));

        public static void SetNarration(DependencyObject d, string value) => d.SetValue(NarrationProperty, value);
        public static string GetNarration(DependencyObject d) => (string)d.GetValue(NarrationProperty);

        private static void OnNarrationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A target that is not a UIElement stores the value but gets no automation update.
            if (d is UIElement element)
            {
                // A null value is written as an empty string, which clears both Name and HelpText.
                var narration = e.NewValue as string ?? string.Empty;

                // 同时设置 Name 和 HelpText，保证屏幕阅读器能读到
                AutomationProperties.SetName(element, narration);
                AutomationProperties.SetHelpText(element, narration);

                // 强制刷新 AutomationPeer，确保读屏器感知到属性变更
                var peer = UIElementAutomationPeer.FromElement(element);
                // FromElement returns null when no peer has been created yet, and in that case
                // nothing is invalidated.
                peer?.InvalidatePeer();
            }
        }
    }
}
