using System;
using System.Linq;

namespace ZalteRio
{
    /// <summary>
    /// What a claimed line's VAT may be recovered as, and the net/VAT split of a receipt.
    /// </summary>
    public static class ExpVat
    {
        public const string Ok = "ok";
        public const string NoVat = "no_vat";
        public const string Blocked = "blocked";
        public const string NotRegistered = "not_registered";
        public const string NoTrn = "no_trn";
        public const string NoTaxInvoice = "no_tax_invoice";

        public static string Digits(string s)
        {
            var b = new System.Text.StringBuilder();
            // Arabic-Indic digits (U+0660 to U+0669) and Eastern Arabic-Indic digits (U+06F0 to
            // U+06F9) become ASCII, and everything else is dropped. So "100-123 ٤٥٦" reads as
            // "100123456".
            foreach (var ch in s ?? "")
                if (ch >= '0' && ch <= '9') b.Append(ch);
                else if (ch >= '\u0660' && ch <= '\u0669') b.Append((char)('0' + (ch - '\u0660')));
                else if (ch >= '\u06F0' && ch <= '\u06F9') b.Append((char)('0' + (ch - '\u06F0')));
            return b.ToString();
        }

        /// <summary>UAE TRN: 15 digits beginning 100.</summary>
        public static bool TrnValid(string trn)
        {
            var d = Digits(trn);
            return d.Length == 15 && d.StartsWith("100", StringComparison.Ordinal);
        }

        /// <summary>EG taxpayer ID: 9 digits.</summary>
        public static bool EgTaxIdValid(string id)
        {
            return Digits(id).Length == 9;
        }

        /// <summary>What this line's VAT may come back as. `reason` is why not.
        /// UAE needs a valid TRN; EG needs a tax invoice or a valid taxpayer ID.</summary>
        public static long Recoverable(string country, ExpLine l, string catVat, bool shopVat, out string reason)
        {
            reason = NoVat;
            // Only receipts with a positive printed VAT and a positive gross can recover anything.
            // Mileage and per diem lines always give 0 with the reason no_vat.
            if (l == null || l.Kind != "receipt" || l.Vat <= 0 || l.Gross <= 0)
                return 0;
            if (catVat == Blocked || catVat == "none")
            {
                reason = Blocked;
                return 0;
            }
            if (!shopVat)
            {
                reason = NotRegistered;
                return 0;
            }
            // Only "AE" gets the TRN rule; every other country, null included, goes down the EG
            // branch.
            if (string.Equals(country, "AE", StringComparison.OrdinalIgnoreCase))
            {
                if (!TrnValid(l.Trn))
                {
                    reason = NoTrn;
                    return 0;
                }
            }
            else if (!l.TaxInvoice && !EgTaxIdValid(l.Trn))
            {
                reason = NoTaxInvoice;
                return 0;
            }
            reason = Ok;
            // Recovered VAT is capped at the gross, so a misprinted VAT larger than the total
            // can't come back larger.
            return Math.Min(l.Vat, l.Gross);
        }

        /// <summary>UAE only: a receipt under the threshold may be a simplified one.
        /// EG has no equivalent.</summary>
        public static bool Simplified(string country, long gross, long below)
        {
            // The test is strict, so a gross exactly equal to the threshold needs a full receipt.
            // A threshold of 0 turns it off.
            return string.Equals(country, "AE", StringComparison.OrdinalIgnoreCase)
                && below > 0 && gross > 0 && gross < below;
        }

        /// <summary>VAT-inclusive split into (net, vat, non-deductible).</summary>
        public static (long net, long vat, long nonDeductible) Split(long gross, long vat, long rateBp)
        {
            if (gross <= 0) return (0, 0, 0);
            if (vat <= 0 || rateBp <= 0) return (0, 0, gross);
            vat = Math.Min(vat, gross);
            // net from the printed VAT and the rate, then the VAT from that net.
            var net = ExpMath.Round((decimal)vat * 10000 / rateBp);
            var v = ExpMath.Round((decimal)net * rateBp / 10000);
            var nd = gross - net - v;
            // A negative nd means the printed VAT implies a net larger than the gross.
            if (nd < 0)
            {
                // a receipt that doesn't add up: derive net from the gross instead and keep
                // gross = net + vat + nd.
                net = ExpMath.Round((decimal)gross * 10000 / (10000 + rateBp));
                v = ExpMath.Round((decimal)net * rateBp / 10000);
                // Rounding can push net + v one minor unit past the gross, so that excess is taken
                // off net.
                if (net + v > gross) net -= net + v - gross;
                nd = Math.Max(0, gross - net - v);
            }
            return (net, v, nd);
        }
    }
}
