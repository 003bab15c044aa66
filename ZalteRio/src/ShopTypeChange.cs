using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What changing a shop's type changes once its settings are already
    /// on: what the new profile switches on, what it switches off, and which
    /// optional features are on that the profile does not mention.</summary>
    public static class ShopTypeChange
    {
        private static bool On(ISettings s, string key)
        {
            // A null settings object reads as every switch off.
            return s != null && s.GetBool(key, false);
        }

        /// <summary>What the profile switches on.</summary>
        public static List<string> TurnsOn(IDictionary<string, string> profile)
        {
            return TierGaps.TurnedOn(profile);
        }

        /// <summary>The switches that are on now and that the new profile sets
        /// to "0".</summary>
        public static List<string> TurnsOff(IDictionary<string, string> profile, ISettings s)
        {
            var names = new List<string>();
            if (profile == null) return names;
            foreach (var key in TierGaps.Switches)
            {
                string value;
                // Only an explicit "0" turns a switch off; a key the profile leaves out, or sets
                // to another value, is not listed.
                if (profile.TryGetValue(key, out value) && value == "0" && On(s, key)) names.Add(key);
            }
            return names;
        }

        /// <summary>The optional features that are on and that the profile does
        /// not mention at all.</summary>
        public static List<string> OthersOn(IDictionary<string, string> profile, ISettings s)
        {
            var names = new List<string>();
            foreach (var key in TradeOptional)
            {
                if (!On(s, key)) continue;
                // A null profile mentions nothing, so every feature that is on is listed.
                if (profile == null || !profile.ContainsKey(key)) names.Add(key);
            }
            return names;
        }

        /// <summary>The shop's optional feature switches.</summary>
        public static readonly string[] TradeOptional =
        {
            "feat_price_tiers", "feat_recipes", "feat_lots", "feat_purchasing", "feat_proc",
            "feat_delivery", "feat_staff", "feat_hr", "feat_instal", "feat_jobs", "feat_remind",
            "feat_pay_qr", "feat_cust_display"
        };
    }
}
