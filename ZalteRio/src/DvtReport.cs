using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// Document wording and receipt lines for advances taken as deposits.
    ///
    /// What is printed comes from the deposit itself: its kind, wording and
    /// number. The same slip can print again later, because the deposit record
    /// keeps the document's number and the details of the operation.
    /// </summary>
    public static class DvtText
    {
        private static string M(long minor) { return Fmt.Money(Money.FromMinor(minor)); }

        private static string F(Func<string, string> t, string key, params object[] args)
            { return InsText.F(t, key, args); }

        public static string Rate(long pctH) { return TaxReport.RateText(pctH); }

        /// <summary>
        /// The document described by a deposit line, or null when the line carries
        /// none.
        ///
        /// A security deposit prints the ordinary deposit slip with its own note. An
        /// advance with tax prints its own wording and its own tax rate. A refund of
        /// such an advance prints a credit note, and a forfeit prints its own slip.
        /// </summary>
        public static InsSlip Document(InsDeposit d, DepositState st, DvtShop shop, Func<string, string> t, Func<DateTime, string> date, bool provisional)
        {
            // Without a deposit or its state there is nothing to print; a missing shop is replaced
            // by an empty one so the header rows below can read it.
            if (d == null || st == null) return null;
            DvtShop h = shop ?? new DvtShop();

            DateTimeOffset mo = d.Moment;
            // The time is always written with the invariant culture as 24-hour "HH:mm", whatever
            // the language of the date text.
            string when = date(mo.DateTime) + " " + mo.ToString("HH:mm", CultureInfo.InvariantCulture);

            if (d.Kind == "take" && d.VatMode == "sec")
            {
                InsSlip s = InsText.DepositSlip(d, st, t, date);
                s.Notes.Insert(0, t("dvt_doc_sec_note"));
                return s;
            }

            // An advance whose tax worked out to zero falls through and prints nothing here; only
            // a positive tax gets the advance document.
            if (d.Kind == "take" && d.VatMode == "adv" && st.Vat > 0)
            {
                InsSlip a = new InsSlip { Title = t("dvt_doc_adv_title"), Subtitle = h.Name };
                Header(a, h, t);
                // A provisional print, or a deposit with no document number yet, shows the
                // provisional wording instead of a number.
                a.Row(t("dvt_doc_no"), provisional || d.Doc.Length == 0 ? t("dvt_doc_provisional") : ReceiptNumbers.Ltr(d.Doc));
                a.Row(t("dvt_doc_date"), when);
                a.Row(t("dvt_doc_customer"), d.Name + (Fmt.IsBlank(d.Phone) ? "" : "  ·  " + d.Phone));
                a.Row(t("dvt_doc_desc"), Fmt.IsBlank(st.Held) ? t("dvt_doc_desc_any") : F(t, "dvt_doc_desc_for", st.Held));
                // The net is the amount taken less its tax, so net plus tax always equals the
                // total printed below; for example 11500 taken with 1500 tax shows 10000 net.
                a.Row(t("dvt_doc_net"), M(st.Taken - st.Vat));
                a.Row(F(t, "dvt_doc_vat", Rate(st.VatPctH)), M(st.Vat));
                a.Row(t("ins_paid_by"), InsText.Tender(d.Tender, t));
                a.TotalLabel = t("dvt_doc_received");
                a.TotalValue = M(st.Taken);
                a.Notes.Add(t("dvt_doc_adv_note"));
                return a;
            }

            if (d.Kind == "refund" && st.Vat > 0)
            {
                // The tax this refund gives back is looked up by the refund's own id; when the
                // state has no entry for it, taxBack stays zero and the whole refund shows as net.
                long taxBack;
                st.EventVat.TryGetValue(d.Id, out taxBack);

                InsSlip c = new InsSlip { Title = t("dvt_doc_cn_title"), Subtitle = h.Name };
                Header(c, h, t);
                c.Row(t("dvt_doc_no"), provisional || d.Doc.Length == 0 ? t("dvt_doc_provisional") : ReceiptNumbers.Ltr(d.Doc));
                c.Row(t("dvt_doc_date"), when);
                c.Row(t("dvt_doc_customer"), d.Name + (Fmt.IsBlank(d.Phone) ? "" : "  ·  " + d.Phone));
                c.Row(t("dvt_doc_cn_ref"), ReceiptNumbers.Ltr(st.Doc) + "  " + date(st.Moment.DateTime));
                // The amount before this refund is what was taken less every earlier non-take
                // event; events at the same moment are put in order by id so each refund sees a
                // fixed "was".
                long was = st.Taken - SumBefore(st, d);
                long now = was - d.Amount;
                c.Row(t("dvt_doc_cn_was"), M(was));
                c.Row(t("dvt_doc_cn_now"), M(now));
                // The difference row is the refund without its tax, so difference plus tax equals
                // the total; for example 2300 refunded with 300 tax shows 2000.
                c.Row(t("dvt_doc_cn_diff"), M(d.Amount - taxBack));
                c.Row(F(t, "dvt_doc_vat", Rate(st.VatPctH)), M(taxBack));
                c.Row(t("dvt_doc_cn_why"), t("dvt_doc_cn_why_refund"));
                c.Row(t("ins_paid_by"), InsText.Tender(d.Tender, t));
                c.TotalLabel = t("dvt_doc_cn_total");
                c.TotalValue = M(d.Amount);
                return c;
            }

            if (d.Kind == "forfeit")
            {
                long taxBack;
                st.EventVat.TryGetValue(d.Id, out taxBack);

                // A forfeit slip carries no shop header and is titled with the customer's name;
                // the reference row appears only when the advance has a document number.
                InsSlip f = new InsSlip { Title = t("dvt_doc_forfeit_title"), Subtitle = d.Name };
                f.Row(t("dvt_doc_date"), when);
                if (st.Doc.Length > 0) f.Row(t("dvt_doc_cn_ref"), ReceiptNumbers.Ltr(st.Doc));
                f.Bold(t("dvt_doc_forfeit_amount"), M(d.Amount));
                if (taxBack > 0) f.Row(F(t, "dvt_doc_vat", Rate(st.VatPctH)), M(taxBack));
                f.Notes.Add(t("dvt_doc_forfeit_note"));
                return f;
            }

            return null;
        }

        /// <summary>
        /// Sums every event other than takings, and other than the given one, that comes before it
        /// by moment and then by ordinal id; used for the "was" amount on a credit note.
        /// </summary>
        private static long SumBefore(DepositState st, InsDeposit d)
        {
            long sum = 0;
            foreach (InsDeposit e in st.Events)
            {
                // Takings are left out because the state's Taken already holds them.
                if (e.Kind == "take" || e.Id == d.Id) continue;
                int c = e.Moment.CompareTo(d.Moment);
                if (c < 0 || c == 0 && string.CompareOrdinal(e.Id, d.Id) < 0) sum += e.Kind == "unapply" ? -e.Amount : e.Amount;
            }
            return sum;
        }

        private static void Header(InsSlip s, DvtShop sh, Func<string, string> t)
        {
            if (!Fmt.IsBlank(sh.Address)) s.Row(t("dvt_doc_address"), sh.Address);
            // A shop's own tax label is used when it has one; otherwise the standard label is
            // printed.
            if (!Fmt.IsBlank(sh.TaxNo)) s.Row(Fmt.IsBlank(sh.TaxLabel) ? t("dvt_doc_trn") : sh.TaxLabel, ReceiptNumbers.Ltr(sh.TaxNo));
        }

        /// <summary>
        /// Lines for a sale that drew advances down, in the same layout as the rest
        /// of a receipt's money column: label, amount, style.
        ///
        /// Each advance puts its own amount, its own tax and the number it was
        /// taken under; the tax still due follows, and then the markup with its own
        /// tax at its own rate.
        /// </summary>
        public static List<string[]> ReceiptRows(IList<DvtUse> uses, InsPlan plan, long saleVat, Func<string, string> t)
        {
            List<string[]> rows = new List<string[]>();
            long taken = 0, used = 0;

            if (uses != null)
            {
                foreach (DvtUse u in uses)
                {
                    // Empty or non-positive uses are skipped, so they neither print nor count
                    // toward the tax still due.
                    if (u == null || u.Amount <= 0) continue;
                    rows.Add(new[] { F(t, "dvt_r_less_adv", ReceiptNumbers.Ltr(u.Doc)), "-" + M(u.Amount), "" });
                    rows.Add(new[] { t("dvt_r_adv_vat"), "-" + M(u.Vat), "" });
                    // Both the amount and the tax of each use are printed as negatives and added
                    // up, so the tax still due below is the sale's tax less the tax already paid
                    // on the advances.
                    taken += u.Vat;
                    used += u.Amount;
                }
            }

            // The "tax due" line appears only when at least one advance was used; for example 1800
            // sale tax with 300 from advances shows 1500 due.
            if (used > 0) rows.Add(new[] { t("dvt_r_vat_due"), M(saleVat - taken), "b" });

            // Markup lines need a positive fee and a tax mode; a fee with an empty mode prints
            // nothing.
            if (plan != null && plan.Fee > 0 && plan.FeeTax.Length > 0)
            {
                if (plan.FeeTax == "exempt")
                {
                    rows.Add(new[] { t("fx2_r_markup_exempt"), M(plan.Fee), "" });
                }
                else
                {
                    rows.Add(new[] { t("dvt_r_markup"), M(plan.Fee), "" });
                    // The taxable part is shown only when it differs from the whole markup.
                    if (plan.FeeTaxable != plan.Fee) rows.Add(new[] { t("dvt_r_markup_taxable"), M(plan.FeeTaxable), "" });
                    rows.Add(new[] { F(t, "dvt_r_markup_vat", Rate(plan.FeeVatPctH)), M(plan.FeeVat), "" });
                }
            }

            return rows;
        }
    }

    /// <summary>
    /// The advance and markup events of a period, kept apart from the sales so that
    /// the tax report can add them on their own.
    /// </summary>
    public static class DvtReport
    {
        /// <summary>
        /// An unreadable stamp becomes DateTime.MinValue, so that entry falls before any period.
        /// </summary>
        private static DateTime Day(string iso)
        {
            DateTimeOffset t;
            return Stamps.TryParseIso(iso, out t) ? t.DateTime.Date : DateTime.MinValue;
        }

        /// <summary>
        /// An empty branch counts as "main", both for the filter and when matching against it.
        /// </summary>
        private static string Br(string b) { return string.IsNullOrEmpty(b) ? "main" : b; }

        /// <summary>
        /// The advance and markup events, optionally for one branch.
        ///
        /// Each advance gives its taking and then every later event of its own:
        /// use, credit, use undone or forfeit, each on its own day. A markup gives
        /// its taking and, when the plan was voided, its return on the day of the
        /// voiding.
        /// </summary>
        public static List<TaxAdvance> Entries(System.Collections.Generic.IEnumerable<DepositState> deposits, System.Collections.Generic.IEnumerable<InsPlan> plans, string branch)
        {
            List<TaxAdvance> es = new List<TaxAdvance>();

            if (deposits != null)
            {
                foreach (DepositState st in deposits)
                {
                    if (st == null || !st.Advance) continue;
                    // With a branch filter, entries carry the filter's name; without one they keep
                    // the record's raw branch, which may be empty.
                    if (branch != null && Br(st.Branch) != branch) continue;
                    string b = branch ?? st.Branch;

                    es.Add(new TaxAdvance { Kind = "take", Day = Day(st.At), Branch = b, Doc = st.Doc, VatPctH = st.VatPctH, Total = st.Taken, Vat = st.Vat });

                    foreach (InsDeposit d in st.Events)
                    {
                        if (d.Kind == "take") continue;
                        long v;
                        st.EventVat.TryGetValue(d.Id, out v);
                        // Any event kind not listed here is reported as a forfeit.
                        string k = d.Kind == "apply" ? "use"
                                 : d.Kind == "refund" ? "credit"
                                 : d.Kind == "unapply" ? "use_back"
                                 : "forfeit";
                        // A refund carries its own document number; everything else
                        // carries the receipt it was used on.
                        es.Add(new TaxAdvance { Kind = k, Day = Day(d.At), Branch = b, Doc = d.Kind == "refund" ? d.Doc : d.Receipt, Ref = st.Doc, VatPctH = st.VatPctH, Total = d.Amount, Vat = v });
                    }
                }
            }

            if (plans != null)
            {
                foreach (InsPlan p in plans)
                {
                    if (p == null) continue;

                    // Exempt markup carries no rate and no tax, but it is still
                    // recorded, with its return on the day the plan was voided.
                    if (p.Fee > 0 && p.FeeTax == "exempt" && (branch == null || Br(p.Branch) == branch))
                    {
                        string b = branch ?? p.Branch;
                        es.Add(new TaxAdvance { Kind = "markup_exempt", Day = p.Day, Branch = b, Doc = p.Receipt, VatPctH = 0, Total = p.Fee, Vat = 0 });
                        if (p.IsVoid && p.VoidAt.Length > 0)
                            es.Add(new TaxAdvance { Kind = "markup_exempt_back", Day = Day(p.VoidAt), Branch = b, Doc = p.Receipt,
                                VatPctH = 0, Total = p.Fee, Vat = 0 });
                        continue;
                    }

                    // A taxed markup whose tax is not positive gives no entry at all, which is
                    // unlike an exempt markup, which is always recorded.
                    if (p.FeeVat <= 0) continue;
                    if (branch != null && Br(p.Branch) != branch) continue;
                    string branch2 = branch ?? p.Branch;

                    // The total of a taxed markup is its taxable part, not the whole fee.
                    es.Add(new TaxAdvance { Kind = "markup", Day = p.Day, Branch = branch2, Doc = p.Receipt, VatPctH = p.FeeVatPctH, Total = p.FeeTaxable, Vat = p.FeeVat });
                    if (p.IsVoid && p.VoidAt.Length > 0)
                        es.Add(new TaxAdvance { Kind = "markup_back", Day = Day(p.VoidAt), Branch = branch2, Doc = p.Receipt, VatPctH = p.FeeVatPctH, Total = p.FeeTaxable, Vat = p.FeeVat });
                }
            }

            return es;
        }

        /// <summary>Adds the entries to a tax report.</summary>
        public static void AddTo(TaxReport r, IEnumerable<TaxAdvance> entries)
        {
            if (r == null || entries == null) return;
            foreach (TaxAdvance e in entries) r.AddAdvance(e);
        }

        /// <summary>
        /// One accounting event per entry that carries tax, by day and branch, at
        /// the entry's own rate. Kept apart from <see cref="Entries"/> so that the
        /// caller chooses the period.
        /// </summary>
        public static System.Collections.Generic.List<AccEvent> AccEvents(IEnumerable<TaxAdvance> entries)
        {
            System.Collections.Generic.List<AccEvent> es = new System.Collections.Generic.List<AccEvent>();
            if (entries == null) return es;
            foreach (TaxAdvance e in entries)
            {
                // Entries with no tax, or whose sign is zero, give no accounting event; the sign
                // alone decides between a tax event and a tax return, while the amount stays as
                // given.
                if (e == null || e.Vat == 0 || e.Sign == 0) continue;
                es.Add(new AccEvent { Kind = e.Sign > 0 ? "advance_vat" : "advance_vat_back", Day = e.Day, Time = e.Day, Amount = e.Vat, VatPctH = e.VatPctH, Name = "", Note = e.Doc, Branch = e.Branch ?? "" });
            }
            return es;
        }
    }
}
