/*
 * Converts money between decimals and whole minor units scaled by the host country, quantities to
 * and from thousandths, and percentages to and from hundredths. Every step to a whole number
 * rounds half away from zero.
 */
using System;

namespace ZalteRio
{
    /// <summary>Money in and out of whole minor units (piastres, bani), with
    /// quantities in thousandths and percentages in hundredths.</summary>
    public static class Money
    {
        /// <summary>
        /// Read on each call, so a change of Host.Country takes effect immediately.
        /// </summary>
        static decimal Scale
        {
            get
            {
                return Host.Country.MinorScale;
            }
        }

        public static decimal Round(decimal v)
        {
            return Math.Round(v, Host.Country.MinorDigits, MidpointRounding.AwayFromZero);
        }

        public static long ToMinor(decimal v)
        {
            // Example with a scale of 100: 12.345 becomes 1234.5 and then 1235, and -0.005 becomes
            // -0.5 and then -1.
            return (long)Math.Round(v * Scale, 0, MidpointRounding.AwayFromZero);
        }

        public static decimal FromMinor(long m)
        {
            return m / Scale;
        }

        /// <summary>
        /// Same as ToMinor; the piastre names are kept for callers.
        /// </summary>
        public static long ToPiastres(decimal v)
        {
            return ToMinor(v);
        }

        public static decimal FromPiastres(long p)
        {
            return FromMinor(p);
        }

        public static long ToThousandths(decimal q)
        {
            // For example, 1.2345 becomes 1234.5 and then 1235 thousandths.
            return (long)Math.Round(q * 1000m, 0, MidpointRounding.AwayFromZero);
        }

        public static decimal FromThousandths(long t)
        {
            return t / 1000m;
        }

        public static long ToPctHundredths(decimal pct)
        {
            return (long)Math.Round(pct * 100m, 0, MidpointRounding.AwayFromZero);
        }

        public static decimal FromPctHundredths(long h)
        {
            return h / 100m;
        }
    }
}
