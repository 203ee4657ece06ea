using System.Drawing;
using System.Windows.Forms;

namespace ObnoRo.Utilities
{
    public static class WindowHelper
    {
        /// <summary>
        /// The screen's scale against 96 DPI (1.5 at 144 DPI).
        /// </summary>
        public static float GetScreenScaleRatio()
        {
            using (var graphics = Graphics.FromHwnd(System.IntPtr.Zero))
            {
                return graphics.DpiX / 96f;
            }
        }

        public static int GetCurrentScreenHeight()
        {
            return Screen.FromPoint(Cursor.Position).WorkingArea.Height;
        }
    }
}
