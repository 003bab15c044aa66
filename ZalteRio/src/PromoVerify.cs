using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // A single line in the proof table - one PROMO, matching how the checker groups lines.
    public sealed class PromoCheckRow
    {
        public string Id = "";
        public string Name = "";
        public decimal Posted;     // total posted saving attributed to it
        public decimal Allowed;    // what it may grant on this basket
        public decimal Excess;     // the overstatement; 0 when Posted <= Allowed
        public bool Known;         // does this build have this rule?
    }

    // The checker's answer for one posted sale.
    public sealed class PromoVerdict
    {
        // Why a sale failed, ranked for the client's receipt wording.
        public const string ReasonVersion = "version";
        public const string ReasonUnknown = "unknown_promo";
        public const string ReasonOver = "over_rule";
        public const string ReasonHits = "hits";

        public decimal Posted;
        public decimal Allowed;
        public decimal Excess;

        // To unverify a sale - strip the parts the build cannot reproduce - the
        // caller must know WHICH lines and WHICH promo overstated it, not just
        // that something did.
        //
        // Index-aligned with the SUBMITTED lines: PartExcess[i][promoId] is the
        // per-line amount of `id` line i the build cannot reproduce; LineExcess[i]
        // is the line's own overstatement - and Excess above is derived from
        // exactly these two. Empty/zero when the sale names no promo.
        public decimal[] LineExcess = new decimal[0];
        public List<Dictionary<string, decimal>> PartExcess =
            new List<Dictionary<string, decimal>>();

        // one per PROMO the sale names - what a cashier or an audit reads
        public readonly List<PromoCheckRow> Rows = new List<PromoCheckRow>();
        // distinct reasons, ranked for the one-line client message
        public readonly List<string> Reasons = new List<string>();

        public bool Ok { get { return Reasons.Count == 0; } }
        // Whether this sale carried any promo at all - hits or $0 parts alike
        // (a $0 part is still a claim).
        public bool Any { get { return Posted != 0m || Rows.Count > 0; } }

        public void Reason(string r) { if (!Reasons.Contains(r)) Reasons.Add(r); }

        // ---- wire shape ----
        public JsonObj ToJson()
        {
            var rows = new List<object>();
            foreach (PromoCheckRow row in Rows)
                rows.Add(JsonText.Obj()
                    .Set("id", row.Id)
                    .Set("name", row.Name ?? "")
                    .Set("posted", Money.ToMinor(row.Posted))
                    .Set("allowed", Money.ToMinor(row.Allowed))
                    .Set("excess", Money.ToMinor(row.Excess))
                    .Set("known", row.Known));

            return JsonText.Obj()
                .Set(PromoVerdict.ReasonVersion, Version ?? "")   // promoVersion of the check; "version" doubles as the reason tag
                .Set("posted", Money.ToMinor(Posted))
                .Set("allowed", Money.ToMinor(Allowed))
                .Set("excess", Money.ToMinor(Excess))
                .Set("reasons", new List<object>(Reasons.ToArray()))
                .Set("promos", rows);
        }

        // The promo version this check applied ("" until checked).
        public string Version = "";
    }

    // Checks the promotion savings a sale posted against what this build's own
    // rules grant on the same basket. CHECKS, never recomputes for the receipt:
    // nothing here stops a sale.
    public static class PromoVerify
    {
        // Reconstruction tolerance, in money.
        public const decimal Tolerance = 0.01m;

        // Whether the sale names any promo at all - a hit or a line part.
        public static bool Names(Sale s)
        {
            if (s == null) return false;
            if (s.Promos.Count > 0) return true;
            foreach (SaleLine l in s.Lines) if (!Fmt.IsBlank(l.Promo)) return true;
            return false;
        }

        // The highest price a line of this product may carry: the higher of its
        // two prices plus what the chosen modifiers add. Null when unknown or
        // when the modifiers do not resolve.
        public static decimal? Ceiling(Product p, string mods)
        {
            if (p == null) return null;
            decimal top = Math.Max(p.Price, p.Price2);
            if (Fmt.IsBlank(p.Modifiers)) return top;
            string label, key;
            decimal delta;
            // Any error from resolving the modifiers makes the ceiling unknown, so the price is
            // left uncapped.
            if (ModifierChoice.Resolve(p.Modifiers, ModifierChoice.Split(mods), out label, out delta, out key).Length > 0)
                return null;
            // A negative modifier delta never lowers the ceiling.
            return top + Math.Max(0m, delta);
        }

        // A fresh basket from the posted lines, prices capped at what the
        // product may carry, labels kept only where they still fit.
        public static Sale Basket(Sale posted, IList<Product> products)
        {
            Sale b = new Sale();
            b.Kind = "SALE";
            b.PriceLevel = posted.PriceLevel ?? "";
            b.CustomerId = posted.CustomerId ?? "";
            foreach (SaleLine src in posted.Lines)
            {
                SaleLine l = new SaleLine();
                l.ProductId = src.ProductId;
                l.Name = src.Name;
                l.Category = src.Category ?? "";
                l.Qty = src.Qty;
                l.Price = src.Price;
                l.Modifiers = src.Modifiers;
                l.Unit = src.Unit;
                Product p = CartPricing.Find(products, src.ProductId);
                if (p != null)
                {
                    l.Category = p.Category ?? "";
                    decimal? cap = Ceiling(p, src.Modifiers);
                    // Only a price above the ceiling is lowered. An unknown product or unresolved
                    // modifiers keep the posted price.
                    if (cap.HasValue && l.Price > cap.Value) l.Price = cap.Value;
                }
                // A label is carried over only if it still fits the capped price, since capping
                // can invalidate it.
                if (src.Label != 0m && SaleLine.LabelFits(src.Label, l.Qty, l.Price))
                    l.Label = src.Label;
                b.Lines.Add(l);
            }
            return b;
        }

        /// <summary>
        /// Merges repeated ids in one line's promo string into a single amount per id.
        /// </summary>
        static Dictionary<string, decimal> ById(string promo)
        {
            Dictionary<string, decimal> r = new Dictionary<string, decimal>();
            foreach (KeyValuePair<string, decimal> part in Promotions.Parts(promo))
            {
                decimal have;
                r.TryGetValue(part.Key, out have);
                r[part.Key] = have + part.Value;
            }
            return r;
        }

        /// <summary>
        /// Returns the row for id, creating it on first sight. Rows stay in first-seen order, and
        /// Known is fixed when the row is first made.
        /// </summary>
        static PromoCheckRow Row(PromoVerdict v, Dictionary<string, PromoCheckRow> rows, string id, IList<Promotion> rules)
        {
            PromoCheckRow row;
            if (rows.TryGetValue(id, out row)) return row;
            Promotion rule = Promotions.Find(rules, id);
            row = new PromoCheckRow();
            row.Id = id;
            row.Known = rule != null;
            row.Name = rule == null ? "" : (rule.Name ?? "");
            rows[id] = row;
            v.Rows.Add(row);
            return row;
        }

        // Reproduces the posted basket under the given rules and compares, per
        // line and per promo, what was posted against what the rules allow.
        // Null rules means this build does not have the sale's promo version.
        public static PromoVerdict Check(IList<Promotion> rules, Sale posted, PromoContext ctx)
        {
            PromoVerdict v = new PromoVerdict();
            if (posted == null) return v;
            int n = posted.Lines.Count;
            v.LineExcess = new decimal[n];
            for (int i = 0; i < n; i++) v.PartExcess.Add(new Dictionary<string, decimal>());
            // LineExcess and PartExcess are sized to the submitted lines before this early return,
            // so Unverify can index them even when the sale names no promo.
            if (!Names(posted)) return v;
            v.Version = posted.PromoVersion ?? "";

            IList<Product> products = ctx != null ? ctx.Products : null;
            Sale basket = null;
            if (rules != null)
            {
                // The basket is rebuilt from the posted lines, so basket.Lines[i] lines up with
                // posted.Lines[i] in the loop below.
                basket = Basket(posted, products);
                PromoContext bctx = new PromoContext();
                // With no context the rules are applied at DateTime.MinValue with no customer.
                bctx.Now = ctx != null ? ctx.Now : DateTime.MinValue;
                bctx.Customer = ctx != null ? ctx.Customer : null;
                bctx.Products = products;
                bctx.Level = basket.PriceLevel;
                Promotions.Apply(rules, basket, bctx);
            }
            else v.Reason(PromoVerdict.ReasonVersion);

            Dictionary<string, PromoCheckRow> rows = new Dictionary<string, PromoCheckRow>();
            for (int i = 0; i < n; i++)
            {
                // With no rules nothing is allowed, so every row's Allowed stays 0.
                Dictionary<string, decimal> allowed = basket != null
                    ? ById(basket.Lines[i].Promo) : new Dictionary<string, decimal>();
                foreach (KeyValuePair<string, decimal> part in ById(posted.Lines[i].Promo))
                {
                    PromoCheckRow row = Row(v, rows, part.Key, rules);
                    decimal may;
                    allowed.TryGetValue(part.Key, out may);
                    decimal over = part.Value - may;
                    decimal excess = 0m;
                    row.Posted += part.Value;
                    // Zero and negative parts still count toward Posted and open a row, but are
                    // never excess, so they cannot make a sale fail.
                    if (part.Value <= 0m) continue;
                    // Without the sale's promo version nothing can be reproduced, so every
                    // positive part counts as excess.
                    if (rules == null) excess = part.Value;
                    else if (!row.Known) { excess = part.Value; v.Reason(PromoVerdict.ReasonUnknown); }
                    else if (over > Tolerance) { excess = over; v.Reason(PromoVerdict.ReasonOver); }
                    if (excess <= 0m) continue;
                    v.PartExcess[i][part.Key] = excess;
                    v.LineExcess[i] += excess;
                    row.Excess += excess;
                    v.Excess += excess;
                }
                // Allowed is credited even to promos the sale never posted, so a row can show an
                // allowance with no posting.
                foreach (KeyValuePair<string, decimal> part in allowed)
                {
                    Row(v, rows, part.Key, rules).Allowed += part.Value;
                    v.Allowed += part.Value;
                }
            }
            // Posted is summed from the rows after the loop, so it includes zero and negative
            // parts.
            foreach (PromoCheckRow row in v.Rows) v.Posted += row.Posted;

            // the sale's hits must add up to its line parts
            Dictionary<string, decimal> hits = new Dictionary<string, decimal>();
            foreach (PromoHit h in posted.Promos)
            {
                decimal have;
                hits.TryGetValue(h.Id ?? "", out have);
                hits[h.Id ?? ""] = have + h.Saving;
            }
            foreach (KeyValuePair<string, decimal> hit in hits)
            {
                PromoCheckRow row;
                rows.TryGetValue(hit.Key, out row);
                decimal onLines = row != null ? row.Posted : 0m;
                // Tolerance grows with the line count, because each line's part may round by up to
                // Tolerance. Example: 4 lines allow a 0.04 gap between hits and line parts.
                if (Math.Abs(hit.Value - onLines) > Tolerance * Math.Max(1, n))
                    v.Reason(PromoVerdict.ReasonHits);
                // A hit with no line part behind it still gets a row, so an unknown id shows in
                // the table even when no line names it.
                if (row == null && !Row(v, rows, hit.Key, rules).Known && hit.Value > 0m)
                    v.Reason(PromoVerdict.ReasonUnknown);
            }
            // A promo with a positive amount on the lines but no hit at all is also a mismatch
            // between hits and parts.
            foreach (PromoCheckRow row in v.Rows)
                if (row.Posted > 0m && !hits.ContainsKey(row.Id)) v.Reason(PromoVerdict.ReasonHits);

            // Rules unknown to this build have no name, so the name is taken from the sale's own
            // hit where one exists.
            foreach (PromoCheckRow row in v.Rows)
            {
                if (row.Name.Length > 0) continue;
                foreach (PromoHit h in posted.Promos)
                    if (h.Id == row.Id) { row.Name = h.Name ?? ""; break; }
            }
            return v;
        }

        // Strips from a failed sale the parts the check could not reproduce and
        // rebuilds its hits from what is left; the stripped total is recorded.
        public static void Unverify(Sale s, PromoVerdict v)
        {
            // A sale that passed is left untouched.
            if (s == null || v == null || v.Ok) return;
            Dictionary<string, decimal> kept = new Dictionary<string, decimal>();
            List<string> order = new List<string>();
            for (int i = 0; i < s.Lines.Count; i++)
            {
                SaleLine line = s.Lines[i];
                // A verdict with fewer PartExcess entries than the sale has lines strips nothing
                // from the extra lines.
                Dictionary<string, decimal> strip = i < v.PartExcess.Count
                    ? v.PartExcess[i] : new Dictionary<string, decimal>();
                List<KeyValuePair<string, decimal>> parts = new List<KeyValuePair<string, decimal>>();
                foreach (KeyValuePair<string, decimal> part in ById(line.Promo))
                {
                    decimal cut;
                    strip.TryGetValue(part.Key, out cut);
                    decimal left = part.Value - cut;
                    // A part stripped to zero, or one already non-positive, is dropped from the
                    // line.
                    if (left <= 0m) continue;
                    parts.Add(new KeyValuePair<string, decimal>(part.Key, left));
                    decimal sum;
                    kept.TryGetValue(part.Key, out sum);
                    kept[part.Key] = sum + left;
                    if (!order.Contains(part.Key)) order.Add(part.Key);
                }
                line.Promo = Promotions.JoinParts(parts);
            }

            List<PromoHit> result = new List<PromoHit>();
            foreach (PromoHit h in s.Promos)
            {
                // Existing hits keep their order and name but take the kept amount. A repeated id
                // keeps only its first hit.
                if (h.Id == null || !kept.ContainsKey(h.Id) || result.Find(x => x.Id == h.Id) != null) continue;
                PromoHit hit = new PromoHit();
                hit.Id = h.Id;
                hit.Name = h.Name;
                hit.Saving = kept[h.Id];
                result.Add(hit);
            }
            // Ids left on lines but with no hit are added after them, named from the check row or
            // else by the id itself.
            foreach (string id in order)
            {
                if (result.Find(x => x.Id == id) != null) continue;
                PromoHit hit = new PromoHit();
                hit.Id = id;
                hit.Name = id;
                foreach (PromoCheckRow row in v.Rows)
                    if (row.Id == id && row.Name.Length > 0) hit.Name = row.Name;
                hit.Saving = kept[id];
                result.Add(hit);
            }
            s.Promos = result;
            // Records the full excess, the total stripped by the loop above.
            s.PromoUnverified = v.Excess;
        }
    }
}
