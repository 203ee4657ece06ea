using System.Windows.Controls;

namespace GarneVel.Controls
{
    /// <summary>The spinning progress ring shown while the web UI loads. (WPF control: compiles here, not rebuilt.)</summary>
    public class CircularProgressControl : ProgressBar
    {
        public CircularProgressControl()
        {
            IsIndeterminate = true;
        }
    }
}
