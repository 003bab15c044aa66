using System.Security.Cryptography;

namespace ZalteRio
{
    /// <summary>
    /// Everything needed to sign, and where to send it. A till becomes one by
    /// being paired.
    /// </summary>
    public sealed class CloudIdentity
    {
        public string ApiBase = "";
        public string Device = "";
        public string Tenant = "";
        public string Branch = "main";
        public string Role = "till";

        /// <summary>What the till says of itself.</summary>
        public string Name = "";
        public byte[] Secret = new byte[0];

        /// <summary>
        /// The key is derived from Secret every time it is read, so changing Secret changes the
        /// signing key.
        /// </summary>
        public byte[] Key { get { return TillSigning.SigningKey(Secret); } }

        /// <summary>
        /// True once the till holds everything signing needs: a device, a
        /// secret of at least 16 bytes, and an address to send to.
        /// </summary>
        public bool Paired { get { return Device.Length > 0 && Secret.Length >= 16 && ApiBase.Length > 0; } }
    }
}
