using System.Windows;
using System.Windows.Controls;

namespace GarneVel.Controls
{
    /// <summary>A button drawn from an SVG file; Source is the file's pack path. (WPF control: compiles here, not rebuilt.)</summary>
    public class SvgButton : Button
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(string), typeof(SvgButton));

        public string Source
        {
            get => (string)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }
    }
}
