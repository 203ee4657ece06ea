using System.IO.Compression;
using System.Windows.Media;

namespace GarneVel.Utilities
{
    /// <summary>
    /// Fonts shipped in Fonts.zip beside the app: the font file is extracted to the local app data folder once and
    /// loaded from there (null when the zip or the font is missing).
    /// </summary>
    public static class FontLoaderHelper
    {
        public static FontFamily? LoadFontFromZip(string fontFileName)
        {
            try
            {
                var zip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts.zip");
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "baiying", "Fonts");
                var target = Path.Combine(folder, fontFileName);
                if (!File.Exists(target))
                {
                    using var archive = ZipFile.OpenRead(zip);
                    var entry = archive.Entries.FirstOrDefault(e => e.Name.Equals(fontFileName, StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                    {
                        return null;
                    }
                    Directory.CreateDirectory(folder);
                    entry.ExtractToFile(target, true);
                }
                var families = Fonts.GetFontFamilies(new Uri(folder + Path.DirectorySeparatorChar));
                return families.FirstOrDefault();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"LoadFontFromZip({fontFileName}) failed: {ex.Message}");
                return null;
            }
        }
    }
}
