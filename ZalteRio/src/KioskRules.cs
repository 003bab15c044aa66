using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // The kiosk's policies, in one place.
    public static class KioskRules
    {
        // The kiosk's pay methods. "counter" sends the customer to a cashier.
        public const string PayCard    = "card";
        public const string PayQr      = "qr";
        public const string PayCounter = "counter";

        // An empty basket has nothing to hand over.
        public static bool RemoveNeedsStaff(int itemsInBasket, ISettings s)
        {
            return itemsInBasket >= 1
                && (s == null || s.GetBool("kiosk_remove_needs_staff", true));
        }

        // Roughly one purchase in every N also goes to the table to be checked,
        // drawn at random from the host's random source rather than on a fixed pattern.
        public static bool BagCheck(ISettings s)
        {
            // Without settings the check falls back to one purchase in ten; a setting of 0 or
            // below turns checks off entirely.
            return BagCheck(s == null ? 10 : s.GetInt("kiosk_check_every", 10));
        }

        public static bool BagCheck(int every)
        {
            // Zero or a negative N never checks; N of 1 always checks without drawing any
            // randomness.
            if (every <= 0) return false;
            if (every == 1) return true;

            var b = new byte[4];
            Host.Random.GetBytes(b);
            // Four random bytes are assembled little-endian into an unsigned value spread evenly
            // over 0 to 2^32-1.
            uint pool = (uint)b[0] | (uint)b[1] << 8 | (uint)b[2] << 16 | (uint)b[3] << 24;

            long range = 4294967296L;                  // 2^32
            // For N = 10, cut is 429496729, so about one draw in ten falls below it; the integer
            // division leaves a bias of less than one part in 2^32.
            long cut   = range / every;                // a pool sized to give 1-in-N
            return pool < (uint)cut;
        }

        // Which categories cannot be had from the kiosk. Offering one routes the
        // sale through a cashier instead.
        public static bool NeedsStaff(string category, ISettings s)
        {
            if (Fmt.IsBlank(category) || s == null) return false;
            // Categories may be separated by pipes or newlines; blank entries and surrounding
            // spaces are ignored, and the match ignores case.
            string[] list = s.Get("kiosk_staff_categories", "").Split(new[] { '|', '\n', '\r' });
            for (int i = 0; i < list.Length; i++)
                if (list[i].Trim().Length > 0
                 && string.Equals(list[i].Trim(), category.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // A limit left blank, or 0, is NO limit.
        public static string OverLimit(decimal total, decimal items,
                                                        ISettings s, string maxTotalKey, string maxItemsKey)
        {
            // With no settings there are no limits, and the empty string means within limits.
            if (s == null) return "";

            decimal maxTotal = Fmt.ParseMoney(s.Get(maxTotalKey, "0"), 0M);
            int     maxItems = s.GetInt(maxItemsKey, 0);

            // The total is checked before the item count, so a basket over both limits reports
            // only kiosk_over_total.
            if (maxTotal > 0M && total      > maxTotal) return "kiosk_over_total";
            if (maxItems > 0  && items      > maxItems) return "kiosk_over_items";
            return "";
        }

        // The kiosk takes exactly one tender.
        public static bool TenderAllowed(string tender)
        {
            // The match is exact and case-sensitive, so "card" or "Card" is refused.
            return tender == "CARD";
        }

        // A card driver that is blank or manual is no card payment.
        public static bool CardDriverAllowed(string driver)
        {
            return !Fmt.IsBlank(driver) && driver != "manual";
        }

        // The kiosk_pay_methods setting says which methods this installation offers.
        // An absent setting means qr and counter; an unknown name is no method at all.
        public static List<string> PayMethods(ISettings s, PaySetup setup)
        {
            var methods = new List<string>();

            string raw = s == null ? "" : s.Get("kiosk_pay_methods", "");
            if (Fmt.IsBlank(raw)) raw = PayQr + "," + PayCounter;

            // Names are trimmed and lower-cased before matching, so " QR" counts as qr, and a name
            // listed twice is added once.
            foreach (string part in raw.Split(','))
            {
                string m = part.Trim().ToLowerInvariant();
                if (methods.Contains(m)) continue;

                // Card is offered only when a PaySetup is given and its card driver is neither
                // blank nor manual.
                if (m == PayCard && setup != null && CardDriverAllowed(setup.CardDriver))
                    methods.Add(m);
                // a QR button with no live provider is a button that leads nowhere
                else if (m == PayQr && setup != null && setup.QrIsLive)
                    methods.Add(m);
                else if (m == PayCounter)
                    methods.Add(m);
            }

            // never an EMPTY kiosk — the cashier is the way out
            if (methods.Count == 0) methods.Add(PayCounter);
            return methods;
        }
    }
}
