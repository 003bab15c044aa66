using System;

namespace ZalteRio
{
    // Identifiers for everything the app creates on the fly.  Sequential numbers
    // cannot be generated offline, on several devices at once, without two of them
    // ever colliding.  16 characters: 10 of time, then 6 random characters.
    public static class Ids
    {
        /// <summary>
        /// There are 32 symbols of 5 bits each, in ascending ordinal order, so ids compare as
        /// strings in the order they were made.
        /// </summary>
        public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        public const int TimeChars = 10, RandomChars = 6, Length = 16;
        const long RandomSpace = 1L << 30;   // 30 bits fit one 32-bit draw with no bias

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        static readonly object _lock = new object();
        static long _lastMs = -1, _lastRand = 0;

        public static string New() { return New(Host.Clock.UtcNow); }

        // Tests prove the algorithm one clock value at a time, and the thirty bits
        // on the end cannot be proved - so the two that depend on what happened
        // before are reset here instead.
        internal static void ResetForTests() { lock (_lock) { _lastMs = -1; _lastRand = 0; } }

        public static string New(DateTime utc)
        {
            // Times before the epoch become 0. Fifty bits of milliseconds last more than 35,000
            // years.
            long ms = (long)(utc.ToUniversalTime() - Epoch).TotalMilliseconds;
            if (ms < 0) ms = 0;
            long rand;
            lock (_lock)
            {
                // A clock that stands still or goes back keeps the last millisecond and counts the
                // random part up by one, so ids from this process keep rising. When the count
                // would reach 2^30, the millisecond moves forward instead.
                if (ms <= _lastMs)
                {
                    ms = _lastMs;
                    rand = _lastRand + 1;
                    if (rand >= RandomSpace)
                    {
                        ms = _lastMs + 1;
                        rand = Random30();
                    }
                }
                else rand = Random30();
                _lastMs = ms;
                _lastRand = rand;
            }
            char[] c = new char[Length];
            // Most significant bits come first, so the last character holds the lowest five.
            for (int i = TimeChars - 1; i >= 0; i--) { c[i] = Alphabet[(int)(ms & 31)]; ms >>= 5; }
            for (int i = Length - 1; i >= TimeChars; i--) { c[i] = Alphabet[(int)(rand & 31)]; rand >>= 5; }
            return new string(c);
        }

        static long Random30()
        {
            byte[] b = new byte[4];
            Host.Random.GetBytes(b);
            return BitConverter.ToUInt32(b, 0) & (RandomSpace - 1);
        }

        // A sequential number starts with its year and a slash, so the two shapes
        // can never be confused.
        public static bool IsNew(string id)
        {
            // Case matters, because lowercase letters are not in the alphabet.
            if (id == null || id.Length != Length) return false;
            foreach (char c in id) if (Alphabet.IndexOf(c) < 0) return false;
            return true;
        }

        public static DateTime TimeOf(string id)
        {
            if (!IsNew(id)) return DateTime.MinValue;
            long ms = 0;
            for (int i = 0; i < TimeChars; i++) ms = ms << 5 | Alphabet.IndexOf(id[i]);
            return Epoch.AddMilliseconds(ms);
        }
    }
}
