/*
 * Names the price checker's setting keys and device file, and holds its numeric limits.
 */
using System.Security.Cryptography;
namespace ZalteRio
{
    public static class PriceCheckKeys
    {
        public const string Capability = "price_checker";
        public const string Switch = "checker_enabled";
        public const string IdleSeconds = "checker_idle_seconds";
        public const string SecondLanguage = "checker_second_lang";
        public const string PinSalt = "checker_pin_salt";
        public const string PinHash = "checker_pin_hash";
        public const string DevicesFile = "price-checkers.json";
        public const int DefaultIdle = 8, MinIdle = 3, MaxIdle = 120, MaxCode = 64, MaxDevices = 50, PairMinutes = 10;
        /// <summary>
        /// A null settings object gives 8. A stored value is clamped to 3..120, so 1 becomes 3 and
        /// 500 becomes 120.
        /// </summary>
        public static int Idle(ISettings s) { int v = s == null ? DefaultIdle : s.GetInt(IdleSeconds, DefaultIdle); return v < MinIdle ? MinIdle : (v > MaxIdle ? MaxIdle : v); }
    }
}
