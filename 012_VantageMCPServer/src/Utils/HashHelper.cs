using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;


namespace VantageMCPServer.Utils
{
    internal static class HashHelper
    {
        /// <summary>
        /// Returns the lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters. For example,
        /// "abc" gives "ba7816bf...15ad". A null input throws.
        /// </summary>
        public static string GetSha256Hex(this string input)
        {
            // 1. Specify the encoding to convert the string into bytes (UTF8 is recommended)
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);

            using (SHA256 sha256 = SHA256.Create())
            {
                // 2. Calculate the hash value and get the byte array (32 bytes)
                byte[] hashBytes = sha256.ComputeHash(inputBytes);

                // 3. Convert byte array to hexadecimal string (64 characters)
                StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("x2"));                    
                }
                return sb.ToString();
            }
        }
    }
}
