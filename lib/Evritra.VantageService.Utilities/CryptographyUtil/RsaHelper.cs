using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Evritra.VantageService.Utilities.CryptographyUtil
{
    public static class RsaHelper
    {
        /// <summary>
        /// Encrypts text with an RSA public key given as &lt;RSAKeyValue&gt; XML (OAEP padding), in blocks the key
        /// size allows; the blocks are joined as base64 separated by '|'.
        /// </summary>
        public static string Encrypt(string text, string publicKeyXml, int keySize)
        {
            using (var rsa = new RSACryptoServiceProvider(keySize))
            {
                rsa.FromXmlString(publicKeyXml);
                var data = Encoding.UTF8.GetBytes(text ?? string.Empty);
                var blockSize = keySize / 8 - 42;
                return string.Join("|", Enumerable.Range(0, (data.Length + blockSize - 1) / blockSize)
                    .Select(i => Convert.ToBase64String(rsa.Encrypt(data.Skip(i * blockSize).Take(blockSize).ToArray(), true))));
            }
        }
    }
}
