using System;
using System.Net;
using System.Security.Cryptography;

namespace Tvt.Util
{
    /// <summary>The TLS versions the engine's web requests may use.</summary>
    public static class SecurityProtocolUtil
    {
        public static void SetSecurityProtocol()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }

    /// <summary>
    /// Keeps a value encrypted in memory between uses, with a key of this process (padded with zeros to the cipher's
    /// block size); the platform's own memory protection is not there under Mono.
    /// </summary>
    public static class SUMemoryProtecter
    {
        private static readonly byte[] Key = NewKey();

        public static void Protect(ref byte[] data, MemoryProtectionScope scope)
        {
            if (data == null)
            {
                return;
            }
            int padded = (data.Length + 15) / 16 * 16;
            if (padded != data.Length)
            {
                Array.Resize(ref data, padded);
            }
            Transform(data, true);
        }

        public static void UnProtect(ref byte[] data, MemoryProtectionScope scope)
        {
            if (data != null && data.Length % 16 == 0)
            {
                Transform(data, false);
            }
        }

        private static void Transform(byte[] data, bool encrypt)
        {
            if (data.Length == 0)
            {
                return;
            }
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (var transform = encrypt ? aes.CreateEncryptor(Key, null) : aes.CreateDecryptor(Key, null))
                {
                    transform.TransformBlock(data, 0, data.Length, data, 0);
                }
            }
        }

        private static byte[] NewKey()
        {
            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }
            return key;
        }
    }

    /// <summary>The user (or a caller for the user) canceled the engine's task.</summary>
    public class UserCancelException : Exception
    {
        public UserCancelException() : base("The user canceled the operation.")
        {
        }

        public UserCancelException(string message) : base(message)
        {
        }
    }
}
