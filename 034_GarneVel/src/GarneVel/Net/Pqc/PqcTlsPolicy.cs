/*
 * Holds one process-wide minimum TLS version in a static field, rejecting values that are not
 * defined members of PqcTlsVersion.
 */
using System;

namespace GarneVel.Net.Pqc
{
    public static class PqcTlsPolicy
    {
        public const PqcTlsVersion DefaultMinVersion = PqcTlsVersion.Tls12;

        private static PqcTlsVersion _min = PqcTlsVersion.Tls12;

        public static PqcTlsVersion MinVersion
        {
            get => _min;
            set
            {
                if (!Enum.IsDefined(typeof(PqcTlsVersion), value))
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown TLS version.");
                }

                _min = value;
            }
        }

        public static void ResetToDefault() => _min = PqcTlsVersion.Tls12;

        /// <summary>
        /// The enum member's numeric value is passed through unchanged as the curl value.
        /// </summary>
        internal static long ToCurlSslVersion() => (int)_min;
    }
}
