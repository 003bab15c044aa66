using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace ZalteRio {
    // =======================================================================
    //  Deposit VAT — settings, arithmetic, numbering, per-document meaning.
    // =======================================================================
    public static class DvtKeys {
        // the whole feature: "1" on, "0" off
        public const string On = "dvt_on";
        // how a MARKUP (the '+' at the pack) is taxed: vat | exempt | cbe
        public const string MarkupTax = "dvt_markup_tax";
        // the CBE rate, hundredths of a percent; 0 = manual
        public const string CbeRate = "dvt_cbe_rate";
        // last day the responsible person answered the startup question
        public const string Confirmed = "dvt_confirmed";
        // acknowledgement of an "exempt" markup setting
        public const string ExemptAck = "dvt_exempt_ack";
        public const string AckVersion = "fx2-1"; // the acknowledgement's version
        public const string ModeAdvance = "adv";  // VAT on the take
        public const string ModeSecurity = "sec"; // no VAT yet — taxable at the supply
        // the markup marks, inside dvt_markup_tax: the whole markup value,
        // the taxable part left after the CBE interest, or fully exempt
        public const string MarkVat = "vat";
        public const string MarkExempt = "exempt";
        public const string MarkCbe = "cbe";
        // the two document series prefixes: advance invoices and credit notes
        public const string AdvanceSeries = "AV";
        public const string CreditSeries = "CN";
        // digits of a document number's sequence
        public const int Digits = 6;
        /// <summary>where the derivation lives.</summary>
        public const string DocPath = @"docs\deposits-vat.md";

        /// <summary>the acknowledgement line: version, the day, and who answered.</summary>
        public static string Ack(DateTime day, string who) {
            // A '|' in the name is replaced so the three-field line stays splittable.
            return AckVersion + "|" + Fmt.Date(day) + "|" + (who ?? "").Replace("|", " ").Trim();
        }

        /// <summary>Whether @m is one of the three markup marks.</summary>
        public static bool KnownMarkup(string m) {
            return m == MarkVat || m == MarkExempt || m == MarkCbe;
        }

        public static string Invalid(string key, string value) {
            string v = (value ?? "").Trim();
            // A blank value is always accepted, because blank means the setting is unset.
            if (v.Length == 0) return null;
            switch (key) {
                case On:
                    return (v == "1" || v == "0") ? null : "0 or 1";
                case MarkupTax:
                    return KnownMarkup(v) ? null : "vat, exempt or cbe";
                case CbeRate: {
                    long h = DvtMath.ParseRate(v);
                    // ParseRate returns -1 for unreadable text, and that is rejected here as out
                    // of range.
                    return (h < 0 || h > 10000) ? "a number from 0 to 100" : null;
                }
                case Confirmed:
                    // Fmt.ParseDate is taken to return MinValue for text it cannot read; that
                    // value is rejected.
                    return Fmt.ParseDate(v) == DateTime.MinValue ? "a day (yyyy-MM-dd)" : null;
                default:
                    return null;
            }
        }
    }

    // =======================================================================
    //  The feature as a whole: the VAT rate, the shop's ruling and whether it
    //  still has to be asked, read from the settings and the country pack.
    // =======================================================================
    public sealed class DvtPolicy {
        public bool On;
        public bool Decided;      // the ruling is on disk
        public bool NeedsConfirm; // no ruling yet, but the shop is already in use: ask
        public long VatPctH;      // hundredths of a percent
        public long CbeRateH;
        public string MarkupTax = "";  // vat | exempt | cbe
        public string Country = "";    // the country pack's code
        public string ExemptAck = "";             // dvt_exempt_ack, verbatim
        public bool ExemptUnacknowledged;          // an "exempt" stamp with no ack
        public string CountryDefaultMarkup = "vat"; // the country pack's default mark, cached
        public bool CountryDefaultOn;              // the country pack's own default
        public bool Charges { get { return On && VatPctH > 0; } }
        public bool MarkupCharges { get { return VatPctH > 0 && (MarkupTax == DvtKeys.MarkVat || MarkupTax == DvtKeys.MarkCbe); } }

        /// <summary>reads the policy from the settings. @inUse / @hasHistory: evidence
        /// that this shop was already working before the ruling was written.</summary>
        public static DvtPolicy Read(Func<string, string> setting, CountryPack country, bool inUse, bool hasHistory) {
            Func<string, string> read = delegate(string k) {
                try { string v = setting == null ? null : setting(k); return (v == null ? "" : v).Trim(); }
                catch (Exception) { return ""; } // a setting source that fails reads as missing
            };
            CountryPack cp = country ?? CountryPacks.Default;
            DvtPolicy p = new DvtPolicy { Country = cp.Code, CountryDefaultOn = cp.DepositVatByDefault,
                CountryDefaultMarkup = DvtKeys.KnownMarkup(cp.MarkupTaxDefault) ? cp.MarkupTaxDefault : DvtKeys.MarkVat };
            string on = read(DvtKeys.On), markup = read(DvtKeys.MarkupTax);
            // "1"/"0" is the ONLY written decision; anything else does not count.
            p.Decided = on == "1" || on == "0";
            // no written decision but evidence of earlier life — the
            // ruling is ASKED, never decided from the way a legacy ledger reads.
            p.NeedsConfirm = !p.Decided && (inUse || hasHistory);
            if (p.NeedsConfirm) {
                // nothing charged until the staff answers
                p.On = false; p.MarkupTax = DvtKeys.KnownMarkup(markup) ? markup : "";
            } else {
                p.On = p.Decided ? on == "1" : cp.DepositVatByDefault;
                p.MarkupTax = DvtKeys.KnownMarkup(markup) ? markup : p.CountryDefaultMarkup;
            }
            // an "exempt" mark without an acknowledgement falls back to the country
            // default and is flagged as unacknowledged.
            if (!p.NeedsConfirm && p.MarkupTax == DvtKeys.MarkExempt && read(DvtKeys.ExemptAck).Length == 0) {
                p.MarkupTax = p.CountryDefaultMarkup; p.ExemptUnacknowledged = true;
            }
            p.ExemptAck = read(DvtKeys.ExemptAck);
            // a stored rate of 100% or more is unusable and reads as none; an
            // unreadable one too.
            p.VatPctH = DvtMath.ParseRate(read("vat_percent"));
            // 10000 hundredths is 100%. Rates from there upward, and the -1 returned for
            // unreadable text, both become 0, so Charges is false.
            if (p.VatPctH < 0 || p.VatPctH >= 10000) p.VatPctH = 0;
            // An unreadable CBE rate reads as 0, and 0 means manual.
            p.CbeRateH = Math.Max(0, DvtMath.ParseRate(read(DvtKeys.CbeRate)));
            return p;
        }

        /// <summary>what a decision writes — the only setting values a SHOP's own
        /// startup question can produce: on + the country's markup mark, or off, in
        /// both cases with the day of the answer.</summary>
        public Dictionary<string, string> Answer(bool accept, DateTime today) {
            return new Dictionary<string, string> {
                [DvtKeys.On] = accept ? (CountryDefaultOn ? "1" : "0") : "0",
                [DvtKeys.MarkupTax] = CountryDefaultMarkup,
                [DvtKeys.Confirmed] = Fmt.Date(today) };
        }

        /// <summary>the settings of a shop that has never been asked: the country's
        /// own default and its default mark.</summary>
        public static Dictionary<string, string> NewShop(CountryPack country) {
            CountryPack cp = country ?? CountryPacks.Default;
            return new Dictionary<string, string> {
                [DvtKeys.On] = cp.DepositVatByDefault ? "1" : "0",
                [DvtKeys.MarkupTax] = DvtKeys.KnownMarkup(cp.MarkupTaxDefault) ? cp.MarkupTaxDefault : DvtKeys.MarkVat };
        }
    }

    // =======================================================================
    //  Arithmetic — integer amounts, decimal in between. Half away from zero.
    // =======================================================================
    public static class DvtMath {
        /// <summary>reads a rate as typed — "15,5", "15.5" or "15%" — in hundredths
        /// of a percent; 0 when blank, -1 when unreadable.</summary>
        public static long ParseRate(string s) {
            // Arabic and Latin decimal commas both become a dot before parsing; a trailing % is
            // allowed.
            s = (s ?? "").Trim().Replace('،', '.').Replace(',', '.').TrimEnd('%').Trim();
            if (s.Length == 0) return 0;
            decimal d;
            // Only digits and a decimal point are accepted, so a sign or thousands separators give
            // -1.
            return decimal.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d)
                ? Money.ToPctHundredths(d) : -1;
        }

        private static long R(decimal v) { return (long)Math.Round(v, 0, MidpointRounding.AwayFromZero); }

        /// <summary>VAT INCLUDED in a gross amount —
        /// part of the gross, never an addition to it.</summary>
        public static long VatIn(long gross, long rateH) {
            if (gross <= 0 || rateH <= 0) return 0;
            // The VAT contained in a gross amount. Example: gross 1150 at 1500 (15%) gives
            // 1150*1500/11500 = 150.
            return R(gross * (decimal)rateH / (10000 + rateH));
        }

        /// <summary>what one take carries: the planned VAT apportioned by amount.
        /// Without a plan, the plain gross rule.</summary>
        public static long TakeVat(long amount, long rateH, long plannedTotal, long plannedVat) {
            if (amount <= 0) return 0;
            // A planned VAT share is capped at the amount. Example: take 500 of a plan totalling
            // 2000 with VAT 260 gives 65.
            if (plannedTotal > 0 && plannedVat >= 0) return Math.Min(amount, R(amount * (decimal)plannedVat / plannedTotal));
            return VatIn(amount, rateH);
        }

        /// <summary>the VAT taken along with @amount out of @left: all of it when
        /// the amount takes the whole balance, else proportional.</summary>
        public static long Part(long left, long vatLeft, long amount) {
            if (amount <= 0 || vatLeft <= 0 || left <= 0) return 0;
            // Taking the whole balance, or more, returns all the VAT left, so rounded shares add
            // up to the exact total.
            if (amount >= left) return vatLeft;
            return Math.Min(vatLeft, R(amount * (decimal)vatLeft / left));
        }

        /// <summary>interest on @later at the CBE rate (@cbeRateH, hundredths of a
        /// percent a year) over @count weeks or months (@every).</summary>
        public static long CbeInterest(long later, long cbeRateH, int count, string every) {
            if (later <= 0 || cbeRateH <= 0 || count <= 0) return 0;
            // A week counts as 7/365 of a year; any other value of every counts as months of 1/12.
            decimal years = every == "week" ? count * 7m / 365 : count * 1m / 12;
            // Example: 10000 at 2000 (20%) for 6 months gives 10000*0.2*0.5 = 1000.
            return R(later * (cbeRateH / 10000m) * years);
        }
    }

    // =======================================================================
    //  A '+' markup's VAT, by the shop's mark: the whole fee, the fee less the
    //  CBE interest, or none.
    // =======================================================================
    public static class DvtMarkup {
        public static void Apply(InsPlan p, DvtPolicy pol) {
            // Nothing is stamped when there is no fee, no VAT rate, or a blank mark, which is the
            // state while the shop's question is pending.
            if (p == null || pol == null || p.Fee <= 0 || pol.VatPctH <= 0 || pol.MarkupTax.Length == 0) return;
            p.FeeTax = pol.MarkupTax;
            if (pol.MarkupTax == DvtKeys.MarkExempt) {
                p.FeeVat = 0; p.FeeTaxable = 0; p.FeeVatPctH = 0;
                return;
            }
            // cbe needs the CBE rate; without it the whole fee is taxable
            long interest = pol.MarkupTax == DvtKeys.MarkCbe && pol.CbeRateH > 0
                ? Math.Max(0, p.Fee - DvtMath.CbeInterest(p.Total - p.Down - p.Deposits, pol.CbeRateH, p.Count, p.Every)) : p.Fee;
            p.FeeTaxable = interest;
            p.FeeVat = DvtMath.VatIn(interest, pol.VatPctH);
            p.FeeVatPctH = p.FeeVat > 0 ? pol.VatPctH : 0;
            if (p.FeeVat == 0) p.FeeTaxable = interest;
        }
    }

    // =======================================================================
    //  A drawer's own series: the AV/CN letters followed by the drawer number.
    //  @tillNo 0 = the legacy bare series.
    // =======================================================================
    public static class DvtNumbers {
        public static string Series(string letters, int tillNo) {
            // A till number of 0 or less gives the bare series, so AV with till 0 is AV.
            return tillNo <= 0 ? letters : letters + tillNo.ToString(CultureInfo.InvariantCulture);
        }

        public static string Format(string series, long seq) {
            return ReceiptNumbers.Format(series, seq, DvtKeys.Digits);
        }

        /// <summary>"AV11-000097" -> "AV11" + 97; @series is the part before the
        /// last dash ("AV" historically, "AV11" / "CN2" for a drawer's series).
        /// Only an AV/CN prefix followed by digits is accepted.</summary>
        public static bool TryParse(string s, out string series, out long seq) {
            series = ""; seq = 0;
            s = (s ?? "").Trim();
            int dash = s.LastIndexOf('-');
            // The dash must leave at least two characters before it and at least one after it.
            if (dash < 2 || dash == s.Length - 1) return false;
            string p = s.Substring(0, dash);
            string num = s.Substring(dash + 1);
            if (!p.StartsWith("AV", StringComparison.Ordinal) && !p.StartsWith("CN", StringComparison.Ordinal)) return false;
            for (int i = 2; i < p.Length; i++) if (p[i] < '0' || p[i] > '9') return false;
            foreach (char c in num) if (c < '0' || c > '9') return false;
            // The twelve-digit limit keeps the sequence inside long. A sequence of zero is
            // rejected.
            if (num.Length > 12 || !long.TryParse(num, NumberStyles.None, CultureInfo.InvariantCulture, out seq) || seq <= 0) { seq = 0; return false; }
            series = p; return true;
        }

        /// <summary>drawer number encoded by a series: "AV11" -> 11, "AV" -> 0.</summary>
        public static int TillOf(string series) {
            int n;
            // Only the digits after the two letters are read; "AV" or unreadable text gives 0.
            return series != null && series.Length > 2 && int.TryParse(series.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : 0;
        }
    }

    // =======================================================================
    //  The shop block the document prints — name, address and
    //  the tax ID under its own label.
    // =======================================================================
    public sealed class DvtShop {
        public string Name = "";
        public string Address = "";
        public string TaxNo = "";
        public string TaxLabel = "";
    }

    // =======================================================================
    //  The per-receipt VAT record: the deposit applications a sale used and
    //  its markup fee, stamped on the sale and stored as JSON.
    // =======================================================================

    /// <summary>ONE application row: the doc it went into, the deposit it drew
    /// on, the amount and the VAT taken with it.</summary>
    public sealed class DvtUse {
        public string Doc = "";     // the deposit's document
        public string Deposit = ""; // the deposit id
        public long Amount;         // minor
        public long Vat;            // minor

        public JsonObj ToJson() {
            return JsonText.Obj().Set("doc", Doc).Set("dep", Deposit)
                .Set("amt", Amount).Set("vat", Vat);
        }

        public static DvtUse FromJson(object o) {
            if (o == null) return null;
            return new DvtUse { Doc = JsonText.Str(o, "doc"), Deposit = JsonText.Str(o, "dep"),
                                Amount = JsonText.Long(o, "amt"), Vat = JsonText.Long(o, "vat") };
        }

        /// <summary>From planned uses (deposit id, amount), looked up in the
        /// states BEFORE they went in (the remaining deposit amount and VAT —
        /// exact for one use per deposit). Skips what is not an advance
        /// deposit's use: a non-positive amount or an unknown deposit.</summary>
        public static List<DvtUse> Of(IEnumerable<KeyValuePair<string, long>> used, IEnumerable<DepositState> before) {
            List<DvtUse> res = new List<DvtUse>();
            if (used == null) return res;
            List<DepositState> all = before == null ? new List<DepositState>()
                : new List<DepositState>(before);
            foreach (KeyValuePair<string, long> kv in used) {
                DepositState st = Deposits.Find(all, kv.Key);
                // Each lookup uses the state as it was before any use. Two uses of the same
                // deposit both take their share from the same Left, which is why it is exact only
                // for one use per deposit.
                if (st == null || !st.Advance || kv.Value <= 0) continue;
                // the VAT PROPORTION a use carries: exactly what the use took.
                res.Add(new DvtUse { Doc = st.Doc, Deposit = st.Id, Amount = kv.Value,
                    Vat = DvtMath.Part(st.Left, st.VatLeft, kv.Value) });
            }
            return res;
        }
    }

    /// <summary>ONE sale's VAT writings — the stamp that travels
    /// with it.</summary>
    public sealed class DvtReceipt {
        public long Fee;
        public long FeeTaxable;
        public long FeeVat;
        public long FeeVatPctH;
        public bool Any { get {
            return Uses.Count > 0 || (Fee > 0 && FeeTax.Length > 0);
        } }

        /// <summary>the fee figures as a plan, for the renderers; null without a fee.</summary>
        public InsPlan PlanStub() {
            if (Fee <= 0 || FeeTax.Length == 0) return null;
            return new InsPlan { Fee = Fee, FeeTax = FeeTax, FeeTaxable = FeeTaxable,
                FeeVat = FeeVat, FeeVatPctH = FeeVatPctH };
        }

        /// <summary>the printed rows — the uses AND the fee line through ONE renderer
        /// (DvtText.ReceiptRows). saleVat -1 = absent.</summary>
        public List<string[]> Rows(long saleVat, Func<string, string> t) {
            return DvtText.ReceiptRows(Uses, PlanStub(), saleVat, t);
        }

        /// <summary>A captured set of uses, in the order given, plus the plan's fee
        /// figures; null when there is nothing to record.</summary>
        public static DvtReceipt Of(IEnumerable<DvtUse> uses, InsPlan plan) {
            DvtReceipt r = new DvtReceipt();
            if (uses != null) {
                // Zero-amount and null uses are dropped, so a receipt with only empty uses and no
                // fee comes out null.
                foreach (DvtUse u in uses) if (u != null && u.Amount > 0) r.Uses.Add(u);
            }
            if (plan != null && plan.Fee > 0 && plan.FeeTax.Length > 0) {
                r.Fee = plan.Fee; r.FeeTax = plan.FeeTax; r.FeeTaxable = plan.FeeTaxable;
                r.FeeVat = plan.FeeVat; r.FeeVatPctH = plan.FeeVatPctH;
            }
            return r.Any ? r : null;
        }

        /// <summary>Every application of an advance deposit that @isUse accepts,
        /// ordered by event id.</summary>
        public static DvtReceipt FromEvents(IEnumerable<DepositState> states, Func<InsDeposit, bool> isUse, InsPlan plan) {
            List<KeyValuePair<InsDeposit, DepositState>> hits = new List<KeyValuePair<InsDeposit, DepositState>>();
            if (states != null && isUse != null) {
                foreach (DepositState st in states) {
                    if (st == null) continue;
                    // only an advance deposit carries VAT into a sale
                    if (!st.Advance) continue;
                    foreach (InsDeposit e in st.Events) {
                        // Only apply events are gathered; unapplies do not remove applications
                        // from the stamp.
                        if (e.Kind == "apply" && isUse(e)) hits.Add(new KeyValuePair<InsDeposit, DepositState>(e, st));
                    }
                }
            }
            hits.Sort(delegate(KeyValuePair<InsDeposit, DepositState> a, KeyValuePair<InsDeposit, DepositState> b) {
                // Ledger ids sort by their L counter, others by the number after their last dash.
                // Ids with no number sort last and are tie-broken ordinally.
                long x = Order(a.Key.Id), y = Order(b.Key.Id);
                int c = x.CompareTo(y);
                return c != 0 ? c : string.CompareOrdinal(a.Key.Id, b.Key.Id);
            });
            List<DvtUse> uses = new List<DvtUse>();
            foreach (KeyValuePair<InsDeposit, DepositState> h in hits) {
                long v;
                // When no VAT was recorded for the event, Vat stays 0.
                h.Value.EventVat.TryGetValue(h.Key.Id, out v); // the VAT of THIS application
                uses.Add(new DvtUse { Doc = h.Value.Doc, Deposit = h.Value.Id, Amount = h.Key.Amount, Vat = v });
            }
            return Of(uses, plan);
        }

        // the sort key of an event id: a ledger-projected id ("L<n>-...") by its
        // counter, any other by the number after its last dash.
        private static long Order(string id) {
            id = id ?? "";
            if (id.StartsWith("L", StringComparison.Ordinal)) {
                int k = id.IndexOf('-');
                long x;
                // "LB..." ids fail the parse, since 'B' is not a digit, and fall back to the
                // number after the last dash.
                if (k > 1 && long.TryParse(id.Substring(1, k - 1), NumberStyles.None, CultureInfo.InvariantCulture, out x)) return x;
            }
            int at = id.LastIndexOf('-');
            long n;
            if (at >= 0 && long.TryParse(id.Substring(at + 1), NumberStyles.None, CultureInfo.InvariantCulture, out n)) return n;
            return long.MaxValue;
        }

        public JsonObj ToJson() {
            List<object> uses = new List<object>();
            foreach (DvtUse u in Uses) uses.Add(u.ToJson());
            JsonObj o = JsonText.Obj().Set("uses", uses);
            // The fee fields are written only when a mark is set, which matches what FromJson and
            // Any treat as a fee.
            if (FeeTax.Length > 0) o.Set("fee", Fee).Set("fee_tax", FeeTax).Set("fee_taxable", FeeTaxable)
                .Set("fee_vat", FeeVat).Set("fee_vat_pct", FeeVatPctH);
            return o;
        }

        public static DvtReceipt FromJson(object o) {
            if (o == null) return null;
            DvtReceipt r = new DvtReceipt();
            foreach (object e in (JsonText.Arr(o, "uses") ?? new List<object>())) {
                DvtUse u = DvtUse.FromJson(e);
                if (u != null && u.Amount > 0) r.Uses.Add(u);
            }
            r.FeeTax = JsonText.Str(o, "fee_tax");
            // An unknown mark is blanked, so the fee is ignored even if its figures were stored.
            if (!DvtKeys.KnownMarkup(r.FeeTax)) r.FeeTax = "";
            r.Fee = JsonText.Long(o, "fee"); r.FeeTaxable = JsonText.Long(o, "fee_taxable");
            r.FeeVat = JsonText.Long(o, "fee_vat"); r.FeeVatPctH = JsonText.Long(o, "fee_vat_pct");
            return r.Any ? r : null;
        }

        public readonly List<DvtUse> Uses = new List<DvtUse>();
        public string FeeTax = "";

        /// <summary>
        /// The weak table ties the stamp's lifetime to the Sale object, so it never keeps a sale
        /// alive. The lock makes remove-then-add a single step.
        /// </summary>
        private static readonly
            ConditionalWeakTable<Sale, DvtReceipt> _on = new ConditionalWeakTable<Sale, DvtReceipt>();
        // the stamp kept per sale object, for as long as the sale lives.
        public static void Attach(Sale s, DvtReceipt r) {
            if (s == null) return;
            // a null or empty stamp removes a previously held one.
            lock (_on) { _on.Remove(s); if (r != null && r.Any) _on.Add(s, r); }
        }
        public static DvtReceipt On(Sale s) {
            if (s == null) return null;
            lock (_on) {
                DvtReceipt r;
                return _on.TryGetValue(s, out r) ? r : null;
            }
        }
    }
}
