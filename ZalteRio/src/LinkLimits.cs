/*
 * Sets body size caps: FormBodyMax is 8 × 1024 = 8192 bytes, and LinkBodyMax is 1024 × 1024 =
 * 1048576 bytes.
 */
namespace ZalteRio {
    public static class LinkLimits {
        public const int FormBodyMax = 8 * 1024;
        public const int LinkBodyMax = 1024 * 1024;
    }
}
