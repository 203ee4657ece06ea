namespace Tvsu.Util
{
    public static class StringUtil
    {
        /// <summary>Whether the file's SHA-256 is the expected one.</summary>
        public static bool CheckFileCRC(string path, string crc) => Tvt.Util.EnvironmentUtilities.CheckCrc(path, crc);
    }
}
