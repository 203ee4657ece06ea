/*
 * Downloads an image from a URL and loads it as a GDI+ Image, or re-encodes it as a PNG data URI.
 * An SVG response is not drawn; the base64 payload of its first embedded image element is decoded
 * and loaded instead.
 */
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace ValdeRel.Utils
{
    class ImageUtil
    {
        public static Image UrlToImage(string url)
        {
            WebClient webClient = new WebClient();
            var bytes = webClient.DownloadData(url);
            // The header must match this string exactly; any other value sends the downloaded
            // bytes straight to Image.FromStream.
            if (webClient.ResponseHeaders["Content-Type"] == "image/svg+xml")
            {
                using (TextReader tr = new StringReader(Encoding.UTF8.GetString(bytes)))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // With no resolver, loading fetches no external DTDs or entities that the SVG
                    // refers to.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(tr);
                    var xnl = xmlDoc.GetElementsByTagName("image");
                    if (xnl.Count > 0)
                    {
                        var src = xnl.Item(0).Attributes["href"].Value;
                        // The start index lands just past the comma, so
                        // "data:image/png;base64,AAAA" leaves "AAAA" to decode.
                        bytes = System.Convert.FromBase64String(src.Substring(src.IndexOf("base64,") + "base64".Length + 1));
                    }
                }
            }
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                return Image.FromStream(ms);
            }
        }

        public static string UrlToBase64(string url)
        {
            var img = new Bitmap(UrlToImage(url));
            img.MakeTransparent();//这一步是关键，一定不能少，否则qq图标会横向拉伸，具体的我也不知道为什么
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            // Saving as PNG in memory means the returned data URI is always labelled image/png,
            // whatever format was downloaded.
            img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            byte[] bt = new byte[ms.Length];
            ms.Position = 0;
            ms.Read(bt, 0, (int)ms.Length);
            ms.Close();
            return "data:image/png;base64,"+System.Convert.ToBase64String(bt);
        }
    }
}
