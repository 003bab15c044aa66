/*
 * Declares licence modes and ordered tiers. Bronze sits below Base at -1, and Full is highest at
 * 2.
 */
namespace ZalteRio {
    public enum LicenseMode {
        Trial,
        Licensed,
        Expired,
        Reseller
    }

    public enum LicenseTier {
        Bronze = -1,
        Base = 0,
        Advanced = 1,
        Full = 2
    }
}
