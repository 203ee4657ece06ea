/*
 * Lists selectable TLS versions; callers use their explicit numbers, not their declaration order.
 */
namespace GarneVel.Net.Pqc
{
    public enum PqcTlsVersion
    {
        Tls10 = 4,

        Tls11 = 5,

        Tls12 = 6,

        Tls13 = 7,
    }
}
