namespace WifiManager.Wireless
{
    /// <summary>
    /// Authentication algorithms: the values wlanapi reports (DOT11_AUTH_ALGORITHM), and the WPA2 names the wrapper
    /// keeps for profiles (no network reports those; they have values of their own).
    /// </summary>
    public enum Dot11AuthAlgorithm : uint
    {
        DOT11_AUTH_ALGO_80211_OPEN = 1,
        DOT11_AUTH_ALGO_80211_SHARED_KEY = 2,
        DOT11_AUTH_ALGO_WPA = 3,
        DOT11_AUTH_ALGO_WPA_PSK = 4,
        DOT11_AUTH_ALGO_WPA_NONE = 5,
        DOT11_AUTH_ALGO_RSNA = 6,
        DOT11_AUTH_ALGO_RSNA_PSK = 7,
        DOT11_AUTH_ALGO_WPA3 = 8,
        DOT11_AUTH_ALGO_WPA3_SAE = 9,
        DOT11_AUTH_ALGO_OWE = 10,
        DOT11_AUTH_ALGO_WPA3_ENT = 11,
        DOT11_AUTH_ALGO_8021X = 0x101,
        DOT11_AUTH_ALGO_WPA2 = 0x106,
        DOT11_AUTH_ALGO_WPA2_PSK = 0x107,
        DOT11_AUTH_ALGO_WPA2NONE = 0x105,
        DOT11_AUTH_ALGO_WPA2NONE_PSK = 0x108,
        DOT11_AUTH_ALGO_IHV_START = 0x80000000,
        DOT11_AUTH_ALGO_IHV_END = 0xffffffff
    }
}
