/*
 * Provides small COM-visible helpers for script. GetHash hashes a string's UTF-8 bytes with the
 * named algorithm and returns hex, and GetDateTimeFormater wraps a template in a Windows
 * DateTimeFormatter.
 */
namespace GarneVel.InjectionObject.Components
{
    using Windows.Globalization.DateTimeFormatting;
    using Windows.Security.Cryptography.Core;
    using Windows.Security.Cryptography;
    using Windows.Storage.Streams;

    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class MiscWrapper
    {
        public string GetHash(string source, string algorithm)
        {
            IBuffer buffUtf8Msg = CryptographicBuffer.ConvertStringToBinary(source, BinaryStringEncoding.Utf8);
            // The algorithm name, such as "SHA256", is passed through unchanged, and nothing here
            // catches errors from opening it.
            HashAlgorithmProvider objAlgProv = HashAlgorithmProvider.OpenAlgorithm(algorithm);
            IBuffer buffHash = objAlgProv.HashData(buffUtf8Msg);
            return CryptographicBuffer.EncodeToHexString(buffHash);
        }

        public DateTimeFormatter GetDateTimeFormater(string template)
        {
            // Any error the constructor raises for the template goes straight to the caller.
            return new DateTimeFormatter(template);
        }
    }
}
