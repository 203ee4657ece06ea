/*
 * A ContentControl that carries a corner radius, a background brush and a border brush for its
 * default style to draw around its content. The defaults are a radius of 8, a white background and
 * a transparent border.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TapToPairNotice.Control
{
    public class ShadowBackground : ContentControl
    {
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(ShadowBackground),
                new PropertyMetadata(new CornerRadius(8)));

        /// <summary>
        /// Brushes.White is a frozen shared brush, so every instance can share the one default.
        /// </summary>
        public static readonly DependencyProperty CustomizeBackgroundProperty =
            DependencyProperty.Register("CustomizeBackground", typeof(Brush), typeof(ShadowBackground),
                new PropertyMetadata(Brushes.White));

        public static readonly DependencyProperty CustomizeBorderColorProperty =
            DependencyProperty.Register("CustomizeBorderColor", typeof(Brush), typeof(ShadowBackground),
                new PropertyMetadata(Brushes.Transparent));

        static ShadowBackground()
        {
            // Points DefaultStyleKey at this type, so WPF uses the style keyed by ShadowBackground
            // rather than ContentControl's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ShadowBackground),
                new FrameworkPropertyMetadata(typeof(ShadowBackground)));
        }

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public Brush CustomizeBackground
        {
            get => (Brush)GetValue(CustomizeBackgroundProperty);
            set => SetValue(CustomizeBackgroundProperty, value);
        }

        public Brush CustomizeBorderColor
        {
            get => (Brush)GetValue(CustomizeBorderColorProperty);
            set => SetValue(CustomizeBorderColorProperty, value);
        }
    }
}
