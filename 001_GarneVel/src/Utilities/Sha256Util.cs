using System.Security.Cryptography;
using System.Text;

namespace GarneVel.Utilities
{
    public static class Sha256Util
    {
        /// <summary>The SHA-256 of the text's UTF-8 bytes, as lower-case hex.</summary>
        public static string ComputeSHA256(string text)
        {
            using var sha = SHA256.Create();
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)).Select(b => b.ToString("x2")));
        }
    }
}
