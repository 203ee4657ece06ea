/*
 * Turns a Windows icon into a base64 PNG string, and turns such a string back into a bitmap.
 * Encoding draws the icon centred on a transparent square of maxSize pixels, scaled to fit while
 * keeping its aspect ratio. It then saves that square as PNG to memory and base64-encodes the
 * bytes. ConvertAppToPngBase64 wraps IconToPngBase64 and also disposes the icon it is given.
 * Decoding is separate from the encoding path and yields a bitmap the caller owns.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace QUAVAREN.WMD.SRV.prisrv
{
    public class ImageHelper
    {
        /// <summary>
        /// Returns null for a null icon instead of throwing. The using block disposes the caller's
        /// icon after encoding, so the caller must not use that icon afterwards.
        /// </summary>
        public static string ConvertAppToPngBase64(Icon icon, int maxSize = 64) {
       
            if (icon == null) return null;
            using (icon)
            {
                return IconToPngBase64(icon, maxSize);
            }
        }


        /// <summary>
        /// 将Icon转换为PNG格式的Base64字符串
        /// </summary>
        /// <param name="icon">原始Icon对象</param>
        /// <param name="maxSize">输出图像最大尺寸（像素），默认64x64</param>
        /// <returns>Base64编码的PNG字符串</returns>
        /// <exception cref="ArgumentNullException">icon参数为空时抛出</exception>
        public static string IconToPngBase64(Icon icon, int maxSize = 64)
        {
            try
            {
                // 参数校验
                if (icon == null)
                    throw new ArgumentNullException(nameof(icon));


                // 1. 创建目标Bitmap并调整Icon尺寸
                using (var bitmap = ResizeIconToBitmap(icon, maxSize))
                {
                    // 2. 转换为PNG并编码为Base64
                    using (var ms = new MemoryStream())
                    {
                        // PNG keeps the alpha channel, so the transparent border around the scaled
                        // icon survives encoding.
                        bitmap.Save(ms, ImageFormat.Png);
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }


            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 调整Icon尺寸（保持比例，适配最大尺寸）
        /// </summary>
        /// <param name="icon">原始Icon</param>
        /// <param name="maxSize">最大尺寸</param>
        /// <returns>尺寸调整后的Bitmap</returns>
        private static Bitmap ResizeIconToBitmap(Icon icon, int maxSize)
        {
            // 创建目标Bitmap（透明背景）
            var outputBitmap = new Bitmap(maxSize, maxSize);
            using (var g = Graphics.FromImage(outputBitmap))
            {
                // 设置高质量插值
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                // 填充透明背景
                g.Clear(Color.Transparent);

                // 计算保持宽高比的目标区域
                float scale = Math.Min((float)maxSize / icon.Width, (float)maxSize / icon.Height);
                // Example: a 48x32 icon with maxSize 64 gives scale = min(64/48, 64/32) = 1.333.
                // The target is then 64x42.67 with xOffset 0 and yOffset 10.67, and the int casts
                // truncate this to the rectangle (0, 10, 64, 42). A 32x32 icon is scaled up by 2
                // to fill the square.
                float targetWidth = icon.Width * scale;
                float targetHeight = icon.Height * scale;
                float xOffset = (maxSize - targetWidth) / 2f;
                float yOffset = (maxSize - targetHeight) / 2f;

                // 绘制Icon到目标Bitmap
                g.DrawIcon(icon, new Rectangle((int)xOffset, (int)yOffset, (int)targetWidth, (int)targetHeight));
            }

            // The caller owns the returned bitmap and must dispose it.
            return outputBitmap;
        }

        /// <summary>
        /// 将PNG格式的Base64字符串转换为Bitmap对象
        /// </summary>
        /// <param name="base64Png">PNG格式的Base64字符串</param>
        /// <returns>解码后的Bitmap对象</returns>
        /// <exception cref="ArgumentException">输入字符串为空或格式错误时抛出</exception>
        public static Bitmap PngBase64ToBitmap(string base64Png)
        {
            // 1. 参数校验
            if (string.IsNullOrEmpty(base64Png))
                throw new ArgumentException("Base64字符串不能为空", nameof(base64Png));

            // GDI+ needs its source stream to stay open for the bitmap's lifetime, so the decoded
            // image is copied before this stream is disposed.
            try
            {
                // 2. Base64解码为字节数组
                byte[] imageBytes = Convert.FromBase64String(base64Png);

                // 3. 字节数组转换为MemoryStream
                using (var ms = new MemoryStream(imageBytes))
                {
                    // 4. 从MemoryStream创建Bitmap（自动识别PNG格式）
                    using (var decoded = new Bitmap(ms))
                    {
                        // The caller owns the returned copy and must dispose it.
                        return new Bitmap(decoded);
                    }
                }
            }
            catch (Exception ex)
            {
                // Invalid base64, or bytes that do not decode as an image, arrive here and are
                // wrapped in InvalidOperationException. A null or empty input is rejected earlier
                // with ArgumentException, outside the try.
                throw new InvalidOperationException("Base64转换PNG失败", ex);
            }
        }
    }

}
