/*
 * Holds an app package's MD5 string and its download URL.
 */
namespace ValdeRel.Models.App
{
    public class AppResult
    {
        public string Md5 { get; set; }

        public string DownloadUrl { get; set; }
    }
}
