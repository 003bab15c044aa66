using System;

namespace ZalteRio {
    // ====================== Table bill — payment order, confirmation, top-up ======================
    /// <summary>
    /// The decisions around a table bill — PURE. No widget, no lock, no audit row: the
    /// table screen asks these and acts.
    /// </summary>
    public static class TableBill {
        public const string PayEnd = "end", PayFirst = "first", PayDelivery = "delivery";
        public const string ConfirmEach = "confirm_each", ConfirmFirst = "confirm_first",
            Direct = "direct";

        /// <summary>Does pressing the order button need a confirmation first?
        ///
        /// <para>Always when paying first, always for `confirm_each`, whenever the order
        /// passes a set cap, and for `confirm_first` only while the bill has no rounds
        /// yet.</para>
        /// </summary>
        public static bool NeedsConfirmation(string pay, string route,
                bool billHasRounds, decimal orderTotal, decimal cap) {
            if (pay == PayFirst) return true;
            if (route == ConfirmEach) return true;
            // A cap of 0 or less means no cap.
            if (cap > 0 && orderTotal > cap) return true;
            return route == ConfirmFirst && !billHasRounds;
        }

        /// <summary>How much more is needed to reach the set per-person minimum for all
        /// guests — 0 when the items already add up to it. Rounded to two decimals.
        /// </summary>
        public static decimal MinimumTopUp(decimal itemsTotal, decimal perPerson, int guests) {
            if (perPerson <= 0 || guests <= 0) return 0;
            // For example, a minimum of 50 for 3 guests with 120 of items needs 30 more.
            decimal need = perPerson * guests - itemsTotal;
            if (need <= 0) return 0;
            return Math.Round(need, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>EVEN shares for a bill — `n` parts that add up to
        /// `total` to the last piastre: 100/3 → [33.34, 33.33, 33.33].
        ///
        /// <para>`n` is kept between 1 and 50.</para>
        /// </summary>
        public static decimal[] EvenShares(decimal total, int n) {
            if (n < 1) n = 1;
            if (n > 50) n = 50;
            // Rounded to whole piastres first, so the shares add up to the rounded total.
            long piastres = (long)Math.Round(total * 100, 0, MidpointRounding.AwayFromZero);
            // The leftover piastres, fewer than n, go one each to the first shares. For example,
            // 10000 piastres over 3 gives 3333 each plus 1 extra, which goes to share 0.
            long each = piastres / n, extra = piastres - each * n;
            var shares = new decimal[n];
            for (int i = 0; i < n; i++)
                shares[i] = (each + (i < extra ? 1 : 0)) / 100m;
            return shares;
        }
    }
}
