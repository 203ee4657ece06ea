/*
 * Captures the primary screen into a bitmap of the same size and saves it as a PNG at one fixed
 * path under the common application data folder, overwriting the previous capture. SnapPng returns
 * that path, or "" if capturing or saving throws.
 */
using System;
using System.Drawing.Imaging;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System.Net.Http;
using System.Drawing;
using System.Windows.Forms;

namespace ValdeRel 
{
    public class SnapSendLogin 
    {
        public const string AbbrName = "baiying";
        private string elevatedRoot = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private string snapFileName = "screenshot.png";

        public string SnapPng() 
        {
            string snapPngPath = elevatedRoot + "\\Evritra\\baiying\\" + snapFileName;

            try
            {
                // Copying from (0, 0) starts at the primary screen's top-left corner, which is the
                // origin of Windows screen coordinates.
                Bitmap printscreen = new Bitmap(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
                Graphics graphics = Graphics.FromImage(printscreen as System.Drawing.Image);
                graphics.CopyFromScreen(0, 0, 0, 0, printscreen.Size);
                printscreen.Save(snapPngPath, ImageFormat.Png);
            }
            catch (Exception ex)
            {
                return "";
            }
            return snapPngPath;//截屏文件路径
        }
    }
}
