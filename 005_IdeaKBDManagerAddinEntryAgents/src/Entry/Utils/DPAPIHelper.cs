using System.Security.Cryptography;
using System.Text;

namespace IdeaKBDManagerAddin.Entry.Utils
{
    /// <summary>
    /// Seals data with the data protection API, under the machine's or the user's key.
    /// </summary>
    static class DPAPIHelper
    {
        public enum KeyType
        {
            UserKey,
            MachineKey,
        }

        public static byte[] Encrypt(KeyType keyType, string text)
        {
            var scope = keyType == KeyType.MachineKey ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
            return ProtectedData.Protect(Encoding.Unicode.GetBytes(text), null, scope);
        }
    }
}
