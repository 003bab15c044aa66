namespace ZalteRio
{
    /// <summary>How the catalogue's own crypto keys travel with the licence.</summary>
    public static class CatalogKeys
    {
        /// <summary>The pack key, or null if the code has nothing.</summary>
        public static byte[] Unwrap(string hex, string machineCode, string version)
        {
            byte[] w = CatalogPack.FromHex(hex);
            if (w == null) return null;
            // The same machine code and version must be given here as to Wrap, or the result is a
            // different key that Open refuses as the wrong one.
            byte[] m = LicenseKeys.CatalogMask(machineCode, version);
            byte[] k = new byte[CatalogPack.KeyBytes];
            // XOR with the mask undoes Wrap, because masking twice with the same bytes returns the
            // original.
            for (int i = 0; i < k.Length; i++) k[i] = (byte)(w[i] ^ m[i]);
            return k;
        }

        /// <summary>32 bytes, masked, as 64 hex characters.</summary>
        public static string Wrap(byte[] key, string machineCode, string version)
        {
            byte[] m = LicenseKeys.CatalogMask(machineCode, version);
            byte[] w = new byte[CatalogPack.KeyBytes];
            // Assumes key holds at least 32 bytes; a shorter array throws here.
            for (int i = 0; i < w.Length; i++) w[i] = (byte)(key[i] ^ m[i]);
            return CatalogPack.Hex(w);
        }
    }
}
