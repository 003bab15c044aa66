/*
 * Accumulates tax-advance records into per-kind counts and amounts. Add routes one advance by its
 * Kind string to a counter and an amount, plus VAT where that kind carries it. AddAll merges a
 * second instance field by field, and NetVat and NetBase are derived on each read from the stored
 * fields. ToJson, ToJsonAll and FromJson share one set of keys, so a renamed key must change in
 * all three.
 */
namespace ZalteRio
{
    /// <summary>Tax-advance totals: the take/use/credit/forfeit/markup
    /// counts and amounts a report shows, Add'ed per advance.</summary>
    public sealed class TaxAdvanceTotals
    {
        /// <summary>
        /// Uses can drop below zero because each use_back decrements it; the other counts only grow
        /// in Add.
        /// </summary>
        public int Docs, Uses, Credits, Forfeits, Markups, MarkupBacks;
        /// <summary>
        /// Each pair holds a gross amount and its VAT share; the base is the amount less its VAT,
        /// as NetBase computes it.
        /// </summary>
        public long Taken, TakenVat, Used, UsedVat, Refunded, RefundedVat,
                    Forfeited, ForfeitedVat;

        /// <summary>Exempt markup counts and amounts; written only by the
        /// full JSON.</summary>
        public int ExemptMarkups, ExemptMarkupBacks;
        /// <summary>
        /// Exempt markups carry no VAT, so only the amount is kept, and neither NetVat nor NetBase
        /// includes them.
        /// </summary>
        public long ExemptMarkup, ExemptMarkupBack;
        // Markup and markup-back amounts.
        public long Markup, MarkupVat, MarkupBack, MarkupBackVat;

        /// <summary>
        /// Uses is tested with != 0 because use_back can leave it negative. Amounts alone never
        /// make this true; it depends only on counts.
        /// </summary>
        public bool Any { get { return Uses != 0 || Docs + Credits + Forfeits + Markups + MarkupBacks + ExemptMarkups + ExemptMarkupBacks > 0; } }

        /// <summary>Net VAT the advances moved: taken less used and refunded,
        /// plus markups less markup backs. Forfeits are their own line
        /// (Forfeits/Forfeited), not here.</summary>
        public long NetVat { get { return TakenVat - UsedVat - RefundedVat + MarkupVat - MarkupBackVat; } }

        /// <summary>Net BASE (pre-tax) over the same lines (Total - Vat each).</summary>
        public long NetBase
        {
            // Example: a take of 110 with VAT 10 and a use of 55 with VAT 5 gives NetBase
            // (110-10)-(55-5) = 50 and NetVat 10-5 = 5.
            get { return (Taken - TakenVat) - (Used - UsedVat) - (Refunded - RefundedVat) + (Markup - MarkupVat) - (MarkupBack - MarkupBackVat); }
        }

        public void Add(TaxAdvance a)
        {
            // Kinds match exactly and case-sensitively. A null or unknown Kind falls to default
            // and leaves every field unchanged.
            switch (a.Kind)
            {
                case "take": Docs++; Taken += a.Total; TakenVat += a.Vat; break;
                case "use": Uses++; Used += a.Total; UsedVat += a.Vat; break;
                // A use_back reverses a use, so a use followed by its use_back nets the count and
                // both amounts to zero.
                case "use_back": Uses--; Used -= a.Total; UsedVat -= a.Vat; break;
                case "credit": Credits++; Refunded += a.Total; RefundedVat += a.Vat; break;
                case "forfeit": Forfeits++; Forfeited += a.Total; ForfeitedVat += a.Vat; break;
                case "markup": Markups++; Markup += a.Total; MarkupVat += a.Vat; break;
                case "markup_back": MarkupBacks++; MarkupBack += a.Total; MarkupBackVat += a.Vat; break;
                case "markup_exempt": ExemptMarkups++; ExemptMarkup += a.Total; break;
                case "markup_exempt_back": ExemptMarkupBacks++; ExemptMarkupBack += a.Total; break;
                default: break;
            }
        }

        /// <summary>
        /// TaxReport.FromJson calls this to load parsed totals into its readonly Advances instance,
        /// which cannot be replaced.
        /// </summary>
        public void AddAll(TaxAdvanceTotals o)
        {
            Docs += o.Docs; Uses += o.Uses; Credits += o.Credits; Forfeits += o.Forfeits;
            Markups += o.Markups; MarkupBacks += o.MarkupBacks;
            Taken += o.Taken; TakenVat += o.TakenVat; Used += o.Used; UsedVat += o.UsedVat;
            Refunded += o.Refunded; RefundedVat += o.RefundedVat;
            Forfeited += o.Forfeited; ForfeitedVat += o.ForfeitedVat;
            Markup += o.Markup; MarkupVat += o.MarkupVat; MarkupBack += o.MarkupBack;
            MarkupBackVat += o.MarkupBackVat;
            ExemptMarkups += o.ExemptMarkups; ExemptMarkupBacks += o.ExemptMarkupBacks;
            ExemptMarkup += o.ExemptMarkup; ExemptMarkupBack += o.ExemptMarkupBack;
        }

        /// <summary>JSON for the advance totals.</summary>
        public JsonObj ToJson()
        {
            // Counts are widened to long. net_vat is written for readers only, because FromJson
            // skips it and NetVat recomputes it. The base is not written.
            return JsonText.Obj()
                .Set("docs", (long)Docs).Set("uses", (long)Uses).Set("credits", (long)Credits)
                .Set("forfeits", (long)Forfeits).Set("markups", (long)Markups)
                .Set("markup_backs", (long)MarkupBacks)
                .Set("taken", Taken).Set("taken_vat", TakenVat)
                .Set("used", Used).Set("used_vat", UsedVat)
                .Set("refunded", Refunded).Set("refunded_vat", RefundedVat)
                .Set("forfeited", Forfeited).Set("forfeited_vat", ForfeitedVat)
                .Set("markup", Markup).Set("markup_vat", MarkupVat)
                .Set("markup_back", MarkupBack).Set("markup_back_vat", MarkupBackVat)
                .Set("net_vat", NetVat);
        }

        /// <summary>The full JSON, adding the exempt markup tallies when
        /// there are any.</summary>
        public JsonObj ToJsonAll()
        {
            JsonObj o = ToJson();
            // The exempt keys are written only when a count is nonzero, so exempt amounts with
            // zero counts are not written.
            if (ExemptMarkups + ExemptMarkupBacks > 0)
                o.Set("exempt_markups", (long)ExemptMarkups).Set("exempt_markup", ExemptMarkup)
                 .Set("exempt_markup_backs", (long)ExemptMarkupBacks).Set("exempt_markup_back", ExemptMarkupBack);
            return o;
        }

        public static TaxAdvanceTotals FromJson(object o)
        {
            TaxAdvanceTotals t = new TaxAdvanceTotals();
            // A null source yields all-zero totals and does not throw.
            if (o == null) return t;
            t.Docs = JsonText.Int(o, "docs", 0); t.Uses = JsonText.Int(o, "uses", 0);
            t.Credits = JsonText.Int(o, "credits", 0); t.Forfeits = JsonText.Int(o, "forfeits", 0);
            t.Markups = JsonText.Int(o, "markups", 0); t.MarkupBacks = JsonText.Int(o, "markup_backs", 0);
            t.Taken = JsonText.Long(o, "taken"); t.TakenVat = JsonText.Long(o, "taken_vat");
            t.Used = JsonText.Long(o, "used"); t.UsedVat = JsonText.Long(o, "used_vat");
            t.Refunded = JsonText.Long(o, "refunded"); t.RefundedVat = JsonText.Long(o, "refunded_vat");
            t.Forfeited = JsonText.Long(o, "forfeited"); t.ForfeitedVat = JsonText.Long(o, "forfeited_vat");
            t.Markup = JsonText.Long(o, "markup"); t.MarkupVat = JsonText.Long(o, "markup_vat");
            t.MarkupBack = JsonText.Long(o, "markup_back"); t.MarkupBackVat = JsonText.Long(o, "markup_back_vat");
            // These keys may be absent because ToJsonAll can skip them, so the counts default to
            // 0.
            t.ExemptMarkups = JsonText.Int(o, "exempt_markups", 0);
            t.ExemptMarkup = JsonText.Long(o, "exempt_markup");
            t.ExemptMarkupBacks = JsonText.Int(o, "exempt_markup_backs", 0);
            t.ExemptMarkupBack = JsonText.Long(o, "exempt_markup_back");
            return t;
        }
    }
}
