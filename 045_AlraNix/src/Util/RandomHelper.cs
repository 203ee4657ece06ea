/*
 * Builds one Int32 from four cryptographically random bytes, so any value, including a negative
 * one, can appear; the bytes FF FF FF FF give -1 on a little-endian machine.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace AlraNix.Util
{
    public static class RandomHelper
    {
        public static int GetRandomInt()
        {
            using (RandomNumberGenerator provider = RandomNumberGenerator.Create())
            {
                var randomBytes = new byte[4];
                provider.GetBytes(randomBytes);
                var value = BitConverter.ToInt32(randomBytes, 0);
                return value;
            }
        }
    }

}
