/*
 * Build-time brand constants: a name, a flag, two byte arrays decoded from Base64 when the class
 * is first used, and a 64-digit hex string.
 */
namespace ZalteRio
{
    internal static class BrandSecrets
    {
        internal const string Brand = "melnodor";
        internal const bool Embedded = true;
        internal static readonly byte[] LicenseSecret = System.Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
        internal static readonly byte[] StatePepper = System.Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
        internal const string MasterKeyHashHex = "0000000000000000000000000000000000000000000000000000000000000000";
    }
}
