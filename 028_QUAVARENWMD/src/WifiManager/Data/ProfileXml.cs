using System.Security;
using WifiManager.Wireless;

namespace WifiManager.Data
{
    /// <summary>Builds the WLANProfile documents (and EAP user data) that the WLAN service stores as profiles.</summary>
    public static class ProfileXml
    {
        public static string Build(string ssid, uint authAlgorithm, uint cipherAlgorithm, string key, bool useOneX)
        {
            string name = SecurityElement.Escape(ssid);
            string security = "<authEncryption><authentication>" + Authentication(authAlgorithm) + "</authentication><encryption>"
                + Encryption(cipherAlgorithm) + "</encryption><useOneX>" + (useOneX ? "true" : "false") + "</useOneX></authEncryption>";
            if (key != null)
            {
                security += "<sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>" + SecurityElement.Escape(key)
                    + "</keyMaterial></sharedKey>";
            }
            if (useOneX)
            {
                security += "<OneX xmlns=\"http://www.microsoft.com/networking/OneX/v1\"><authMode>user</authMode></OneX>";
            }
            return "<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\"><name>" + name
                + "</name><SSIDConfig><SSID><name>" + name + "</name></SSID></SSIDConfig><connectionType>ESS</connectionType>"
                + "<connectionMode>manual</connectionMode><MSM><security>" + security + "</security></MSM></WLANProfile>";
        }

        public static string EapUserData(string userName, string password)
        {
            return "<EapHostUserCredentials xmlns=\"http://www.microsoft.com/provisioning/EapHostUserCredentials\"><Credentials><Username>"
                + SecurityElement.Escape(userName) + "</Username><Password>" + SecurityElement.Escape(password) + "</Password></Credentials></EapHostUserCredentials>";
        }

        private static string Authentication(uint algorithm)
        {
            switch ((Dot11AuthAlgorithm)algorithm)
            {
                case Dot11AuthAlgorithm.DOT11_AUTH_ALGO_80211_SHARED_KEY: return "shared";
                case Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA: return "WPA";
                case Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA_PSK: return "WPAPSK";
                case Dot11AuthAlgorithm.DOT11_AUTH_ALGO_RSNA:
                case Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA2:
                case Dot11AuthAlgorithm.DOT11_AUTH_ALGO_8021X: return "WPA2";
                case Dot11AuthAlgorithm.DOT11_AUTH_ALGO_RSNA_PSK:
                case Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA2_PSK:
                case Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA2NONE_PSK: return "WPA2PSK";
                case Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA3_SAE: return "WPA3SAE";
                case Dot11AuthAlgorithm.DOT11_AUTH_ALGO_OWE: return "OWE";
                default: return "open";
            }
        }

        private static string Encryption(uint cipher)
        {
            switch (cipher)
            {
                case 1:
                case 5: return "WEP";
                case 2: return "TKIP";
                case 4: return "AES";
                case 8:
                case 9: return "GCMP256";
                default: return "none";
            }
        }
    }
}
