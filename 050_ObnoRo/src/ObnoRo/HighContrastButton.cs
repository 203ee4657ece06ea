using System.Drawing;
using System.Windows.Forms;

namespace ObnoRo
{
    /// <summary>
    /// A flat button that keeps a visible border and the system's colours when Windows runs in high contrast.
    /// </summary>
    public class HighContrastButton : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (SystemInformation.HighContrast)
            {
                ControlPaint.DrawBorder(e.Graphics, ClientRectangle, Focused ? SystemColors.Highlight : SystemColors.ControlText, ButtonBorderStyle.Solid);
            }
        }
    }
}
