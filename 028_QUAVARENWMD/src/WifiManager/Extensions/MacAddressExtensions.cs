using System.Linq;

namespace WifiManager.Extensions
{
    public static class MacAddressExtensions
    {
        /// <summary>The BSSID as lower-case hex pairs joined by ':' ("02:00:5e:10:00:01").</summary>
        public static string ToMacString(this byte[] mac)
        {
            return mac == null ? "" : string.Join(":", mac.Select(b => b.ToString("x2")));
        }
    }
}
