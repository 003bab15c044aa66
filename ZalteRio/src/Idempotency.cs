/*
 * Builds invoice idempotency keys as device, '#', and the invariant-culture sequence, and parses
 * them back by splitting at the last '#', so a device part may itself contain '#'.
 */
using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// Idempotency keys for pushed invoices.
    /// Builder and parser for the device#sequence key format.
    /// </summary>
    public static class Idempotency
    {
        public static string KeyFor(string device, long seq)
        {
            return device + "#" + seq.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string key, out string device, out long seq)
        {
            device = "";
            seq = 0;
            if (key == null)
            {
                return false;
            }
            int i = key.LastIndexOf('#');
            // A missing '#' (-1) or an empty device fails here, and so does an empty sequence.
            if (i <= 0 || i == key.Length - 1)
            {
                return false;
            }
            // NumberStyles.None takes digits only, so "a#+5" fails, and zero fails too; "pos-1#42"
            // gives device "pos-1" and seq 42.
            if (!long.TryParse(key.Substring(i + 1), NumberStyles.None, CultureInfo.InvariantCulture, out seq) || seq <= 0)
            {
                return false;
            }
            device = key.Substring(0, i);
            return device.Length > 0;
        }
    }
}
