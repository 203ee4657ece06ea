namespace PelleRex.Utils
{
    internal class ConvertHelper
    {
        /// <summary>
        /// The sum wraps modulo 256, so 200 and 100 give 44. An empty array gives 0.
        /// </summary>
        public static byte CheckBytes(byte[] bytes)
        {
            byte b = 0;
            foreach (byte b2 in bytes)
            {
                b += b2;
            }
            return b;
        }
    }
}
