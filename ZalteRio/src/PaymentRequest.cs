using System;
using System.Globalization;

namespace ZalteRio
{
    public sealed class PaymentRequest
    {
        public string      Key = "";
        public PaymentKind Kind;
        public long        AmountMinor;
        public string      Currency = "";
        public string      OriginalRef = "";
        public string      OriginalKey = "";   // the attempt's own key — the only reference
                                               // a timed-out refund or void brings back home
        public string      Note = "";
        public int         TimeoutSec;
        public string      Payer = "";
        public string      ReturnUrl = "";

        // the seconds to wait, or the given default when none is set
        public int TimeoutOr(int def)
        {
            // Zero or a negative timeout both mean the default.
            return TimeoutSec > 0 ? TimeoutSec : def;
        }

        public PaymentRequest Copy()
        {
            return new PaymentRequest { Key = Key, Kind = Kind, AmountMinor = AmountMinor, Currency = Currency,
                OriginalRef = OriginalRef, OriginalKey = OriginalKey, Note = Note, TimeoutSec = TimeoutSec, Payer = Payer, ReturnUrl = ReturnUrl };
        }
    }

    // --- idempotency keys -------------------------------------------------------
    //
    // A sale key is the device plus its sale number; each attempt adds a kind and
    // a counter, so a sale, a refund and a void are different requests, while an
    // exact retry carries the same key and cannot charge twice.
    public static class PaymentKeys
    {
        // the device's number for THIS sale
        public static string Sale(string device, long seq)
        {
            return device + "#" + seq.ToString(CultureInfo.InvariantCulture);
        }

        // this attempt's disambiguator: the kind first — a void and a refund are
        // NOT the same request — then a per-sale counter
        public static string Attempt(string saleKey, PaymentKind kind, int n)
        {
            // Anything other than a void or a refund gets "p".
            string pre = kind == PaymentKind.Void ? "v" : kind == PaymentKind.Refund ? "r" : "p";
            // A counter below 1 is raised to 1, so n = 0 and n = 1 give the same key, e.g.
            // "till#42:p1".
            return saleKey + ":" + pre + Math.Max(1, n).ToString(CultureInfo.InvariantCulture);
        }

        // everything before the attempt disambiguator; a key without one is
        // returned unchanged
        public static string SaleOf(string key)
        {
            string k = key ?? "";
            int cut = k.LastIndexOf(':');
            // A colon at the start, or at the very end, means the key has no disambiguator.
            if (cut <= 0 || cut + 2 > k.Length) return k;
            char head = k[cut + 1];
            if (head != 'p' && head != 'r' && head != 'v') return k;
            for (int i = cut + 2; i < k.Length; i++)
                if (k[i] < '0' || k[i] > '9') return k;
            // A lone letter with no digits, such as "till#42:p", is left whole; "till#42:r3" gives
            // "till#42".
            return cut + 2 < k.Length ? k.Substring(0, cut) : k;
        }
    }
}
