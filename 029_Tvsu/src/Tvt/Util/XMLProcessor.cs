namespace Tvt.Util
{
    /// <summary>Names used when reading the engine's XML settings.</summary>
    public static class XMLProcessor
    {
        /// <summary>The product (SKU) the engine runs for.</summary>
        public enum IFIXCONTEXT_SKU
        {
            Vantage,
            Baiying,
        }
    }
}
