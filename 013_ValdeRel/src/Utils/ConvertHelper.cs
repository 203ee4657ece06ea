/*
 * Provides small static conversions: a file read whole into Base64, an object's handle value as
 * hex, URL escaping that touches only five characters, and a millisecond count turned into a
 * DateTime from a fixed start.
 */
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ValdeRel.Utils
{
    public class ConvertHelper
    {
        public static string ImageToBase64(string fileName)
        {
            // Reads the whole file into memory, and a missing file throws.
            byte[] imageBytes = File.ReadAllBytes(fileName);
            string base64String = Convert.ToBase64String(imageBytes);
            return base64String;
        }
        public static string GetObjectAddress(object data)
        {
            // The handle is allocated only to read its address and is freed before returning.
            GCHandle handle = GCHandle.Alloc(data);
            try
            {
                // The string is the hex text of the handle value returned by GCHandle.ToIntPtr.
                return GCHandle.ToIntPtr(handle).ToString("X");
            }
            finally
            {
                handle.Free();
            }
        }
 
        public static string ConvertToUrlEncode(string str)
        {
            char[] exludeChars = new char[] { '+', ' ', '!', '(', ')' };
            var sb = new StringBuilder();

            // Example: a b+c becomes a%20b%2Bc. Every other character, including & and =, is
            // copied unchanged.
            foreach (var c in str)
            {
                if (exludeChars.Contains(c))
                {
                    // with our exception characters, we want the encoded version
                    var encodedVersion = Uri.EscapeDataString(c.ToString());
                    sb.Append(encodedVersion);
                }
                else
                {
                    // else we want the raw char
                    sb.Append(c.ToString());
                }
            }

            return sb.ToString();
        }

        public static DateTime StampToDateTime(Int64 unixTimeStamp)
        {
            // The start carries an 8-hour offset and Unspecified kind, and no time zone conversion
            // is done. Adding 1000 moves the result one second past that start.
            DateTime dateTimeStart = new DateTime(1970, 1, 1, 8, 0, 0);
            return dateTimeStart.AddMilliseconds(unixTimeStamp);
        }
    }
}
