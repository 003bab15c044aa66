/*
 * Turns a built TaxReport into export forms: Sections lays out titled tables for the CSV and Excel
 * writers, and Thermal lays out label/value lines for a receipt printer. Every label passes
 * through T, which reads the thread-local locale set by In, so callers wrap an export in using
 * (In(locale)) and the previous locale comes back when the scope is disposed. Amounts arrive as
 * long piastres and leave either as decimal cells through M or as formatted text through Mt.
 * Thermal reuses AdvanceSection and StatusLines, so the printed paper and the files carry the same
 * advance rows and notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio {

    /// <summary>تصدير تقرير الضريبة بأشكاله: أقسام للملفات (CSV وExcel) وأسطر للطباعة الحرارية.
    /// يُبنى التقرير مرة واحدة وكل شكل قالب فوقه.
    ///
    /// الخزن: القيم مخزونة بالقرش، وتُحوّل بـMoney.FromMinor(long).</summary>
    public static class TaxExport {

        /// <summary>لغة التصدير المحلية لغير العربية (hi/ur/ml/bn)؛ null = نص L الثابت.
        /// يُلفّ داخل using(In(locale)) عند كل تصدير.</summary>
        [ThreadStatic] private static string _locale;

        /// <summary>
        /// Sets the locale for the current thread only, because the field is ThreadStatic. Any code
        /// outside hi/ur/ml/bn clears it to null. The returned Scope puts back the value that was
        /// there before, so nested scopes unwind correctly when they are disposed in reverse order.
        /// </summary>
        public static IDisposable In(string locale) {
            var before = _locale;
            _locale = locale == "hi" || locale == "ur" || locale == "ml" || locale == "bn"
                ? locale : null;
            return new Scope(before);
        }

        /// <summary>
        /// Non-Arabic output with a native locale first tries L.GetIn, and a missing native word
        /// falls back to L.Get. Arabic output always uses L.Get and ignores the locale.
        /// </summary>
        private static string Word(string key, bool ar) {
            if (!ar && _locale != null) {
                var native = L.GetIn(key, _locale);
                if (native != null) return native;
            }
            return L.Get(key, ar);
        }

        /// <summary>
        /// Falls back to the key itself when no text exists for it, so a missing translation shows
        /// up visibly instead of producing a null cell.
        /// </summary>
        private static string T(string key, bool ar) {
            return Word(key, ar) ?? key;
        }
        /// <summary>
        /// Formats with the invariant culture, so numeric arguments never pick up the machine's
        /// separators; the Ni/Mi/Di helpers pass ready-formatted strings anyway.
        /// </summary>
        private static string T(string key, bool ar, params object[] args) {
            return string.Format(CultureInfo.InvariantCulture, T(key, ar), args);
        }

        /// <summary>مآل المبالغ في التصدير: من القرش إلى قيمة دقيقة.</summary>
        public static decimal M(long piastres) { return Money.FromMinor(piastres); }
        /// <summary>للنصوص التفسيرية والصفوف النصية: المبلغ بتنسيق العرض.</summary>
        public static string Mt(long piastres) { return Fmt.Money(Money.FromMinor(piastres)); }

        /// <summary>نسبة الصنف كما تظهر؛ النسبة صفر تعني بلا ضريبة.</summary>
        public static string RateLabel(long pctH, bool ar) {
            // A zero rate prints the translated no-tax label instead of a 0% rate.
            return pctH == 0 ? T("tax_rate_none", ar) : TaxReport.RateText(pctH);
        }

        /// <summary>فترة الإقرار ومدى الأيام، للعناوين والتفسير.</summary>
        public static string PeriodText(TaxReport r) {
            // A single-day period shows one date, otherwise "from → to". The whole text is wrapped
            // LTR so the arrow and dates keep their order inside Arabic text.
            return Ltr(r.From == r.To ? Fmt.Date(r.From) : Fmt.Date(r.From) + " → " + Fmt.Date(r.To));
        }

        /// <summary>أقسام التقرير للملفات المصدّرة. الشكل الطباعي من Thermal().</summary>
        public static List<TaxSection> Sections(TaxReport r, TaxStatus st,
            IList<TaxSettlement> settlements, bool ar, bool allDays) {
            // Section order is fixed: summary, rates, days, then branches, categories, advances,
            // status and settlements only when they have content. Excel turns each section into
            // one sheet in this order.
            var list = new List<TaxSection>();
            var t = r.Total;

            var sum = new TaxSection { Key = "summary", Title = T("tax_summary", ar), Pairs = true };
            sum.Columns = new string[] { T("tax_period", ar), PeriodText(r) };
            // Counts are cast to long and amounts go through M as decimal; Cell and the Excel
            // writer tell the two apart by this type.
            sum.Rows.Add(new object[] { T("tax_receipts", ar), (long)t.Receipts });
            sum.Rows.Add(new object[] { T("tax_voids", ar), (long)t.Voids });
            sum.Rows.Add(new object[] { T("tax_returns", ar), (long)t.Returns });
            sum.Rows.Add(new object[] { T("tax_total_paid", ar), M(t.SalesTotal) });
            sum.Rows.Add(new object[] { T("tax_sales_before", ar), M(t.SalesBase) });
            sum.Rows.Add(new object[] { T("tax_vat_collected", ar), M(t.SalesVat) });
            sum.Rows.Add(new object[] { T("tax_service_collected", ar), M(t.SalesService) });
            // Back (void/return) amounts are negated so they read as deductions next to the sales
            // rows.
            sum.Rows.Add(new object[] { T("tax_back_base", ar), M(-t.BackBase) });
            sum.Rows.Add(new object[] { T("tax_back_vat", ar), M(-t.BackVat) });
            sum.Rows.Add(new object[] { T("tax_back_service", ar), M(-t.BackService) });
            sum.Rows.Add(new object[] { T("tax_net_base", ar), M(t.NetBase) });
            // Adds the index that the next row will take, so the row after it is bolded. Rows 0–9
            // come before this point and net base lands at 10, so 11 (net VAT) is recorded here
            // and 12 (net service) below.
            sum.BoldRows.Add(sum.Rows.Count);
            sum.Rows.Add(new object[] { T("tax_net_vat", ar), M(t.NetVat) });
            sum.BoldRows.Add(sum.Rows.Count);
            sum.Rows.Add(new object[] { T("tax_net_service", ar), M(t.NetService) });
            // The second cell is null, which Cell writes as an empty string, so the explanatory
            // sentence stands alone in its row.
            if (r.BackOfEarlier > 0)
                sum.Rows.Add(new object[] { T("tax_back_earlier", ar,
                    Ni(r.BackOfEarlier), Mi(r.BackOfEarlierVat)), null });
            // The four e-invoice status counts appear only when r.EtaOn is set.
            if (r.EtaOn) {
                // حالات تصديق الفواتير الأربع، صفاً لكل حالة
                sum.Rows.Add(new object[] { T("tax_eta", ar) + " — " + T("tax_eta_sent", ar), (long)r.EtaAccepted });
                sum.Rows.Add(new object[] { T("tax_eta", ar) + " — " + T("tax_eta_pending", ar), (long)r.EtaPending });
                sum.Rows.Add(new object[] { T("tax_eta", ar) + " — " + T("tax_eta_rejected", ar), (long)r.EtaRejected });
                sum.Rows.Add(new object[] { T("tax_eta", ar) + " — " + T("tax_eta_not", ar), (long)r.EtaNotSent });
            }
            list.Add(sum);

            var rates = new TaxSection { Key = "rates", Title = T("tax_by_rate", ar) };
            rates.Columns = new string[] {
                T("tax_rate", ar), T("tax_receipts", ar), T("tax_sales_before", ar),
                T("tax_vat_collected", ar), T("tax_back_vat_short", ar), T("tax_net_vat", ar),
                T("tax_net_service", ar) };
            // One row per rate key, in whatever order r.Rates enumerates.
            foreach (var kv in r.Rates)
                rates.Rows.Add(new object[] { RateLabel(kv.Key, ar), (long)kv.Value.Receipts,
                    M(kv.Value.NetBase), M(kv.Value.SalesVat), M(kv.Value.BackVat),
                    M(kv.Value.NetVat), M(kv.Value.NetService) });
            // The total row takes the period totals from r.Total and is not summed from the rows
            // above it.
            rates.TotalRow = new object[] { T("tax_total_row", ar),
                (long)t.Receipts, M(t.NetBase), M(t.SalesVat), M(t.BackVat), M(t.NetVat), M(t.NetService) };
            list.Add(rates);

            var days = new TaxSection { Key = "days", Title = T("tax_by_day", ar) };
            days.Columns = new string[] {
                T("tax_day_col", ar), T("tax_receipts", ar), T("tax_back_short", ar),
                T("tax_net_base", ar), T("tax_net_vat", ar), T("tax_net_service", ar) };
            foreach (var kv in r.Days) {
                // Without allDays, a day with no records, no sales and no back total is skipped.
                // With allDays every day in r.Days gets a row, even an empty one.
                if (!allDays && kv.Value.Records == 0 && kv.Value.SalesTotal == 0 && kv.Value.BackTotal == 0) continue;
                // Voids and returns share one "back" count column.
                days.Rows.Add(new object[] { kv.Key, (long)kv.Value.Receipts,
                    (long)(kv.Value.Voids + kv.Value.Returns),
                    M(kv.Value.NetBase), M(kv.Value.NetVat), M(kv.Value.NetService) });
            }
            days.TotalRow = new object[] { T("tax_total_row", ar),
                (long)t.Receipts, (long)(t.Voids + t.Returns),
                M(t.NetBase), M(t.NetVat), M(t.NetService) };
            list.Add(days);

            // A single-branch report would only repeat the totals, so the table needs at least two
            // branches.
            if (r.Branches.Count > 1) {
                var br = new TaxSection { Key = "branches", Title = T("tax_by_branch", ar) };
                br.Columns = new string[] { T("tax_branch", ar), T("tax_receipts", ar),
                    T("tax_net_base", ar), T("tax_net_vat", ar), T("tax_net_service", ar) };
                foreach (var kv in r.Branches) {
                    string name;
                    // A branch missing from BranchNames, or mapped to an empty name, shows its key
                    // instead.
                    if (!r.BranchNames.TryGetValue(kv.Key, out name) || string.IsNullOrEmpty(name))
                        name = kv.Key;    // فرع بلا اسم: المفتاح نفسه
                    br.Rows.Add(new object[] { name, (long)kv.Value.Receipts,
                        M(kv.Value.NetBase), M(kv.Value.NetVat), M(kv.Value.NetService) });
                }
                br.TotalRow = new object[] { T("tax_total_row", ar),
                    (long)t.Receipts, M(t.NetBase), M(t.NetVat), M(t.NetService) };
                list.Add(br);
            }

            if (r.WithCategories && r.Categories.Count > 0) {
                var cat = new TaxSection { Key = "categories", Title = T("tax_by_category", ar) };
                cat.Columns = new string[] { T("tax_category", ar), T("tax_net_base", ar),
                    T("tax_net_vat", ar), T("tax_net_service", ar) };
                // أكبر قاعدة أوّلاً: ترتيب مفاتيح القاموس غير معرّف والتصدير يجب أن يتكرر
                var names = new List<KeyValuePair<string, TaxTotals>>(r.Categories);
                // Sorts by net base, largest first, so the row order does not depend on the
                // dictionary.
                names.Sort((a, b) => b.Value.NetBase.CompareTo(a.Value.NetBase));
                foreach (var kv in names)
                    cat.Rows.Add(new object[] { CategoryName(kv.Key, ar), M(kv.Value.NetBase),
                        M(kv.Value.NetVat), M(kv.Value.NetService) });
                // المجموع هو إجمالي الفترة، لا جمع الأعمدة
                cat.TotalRow = new object[] { T("tax_total_row", ar),
                    M(t.NetBase), M(t.NetVat), M(t.NetService) };
                list.Add(cat);
            }

            // Null when the period has no advance movements, so no empty sheet is added.
            var adv = AdvanceSection(r, ar);
            if (adv != null) list.Add(adv);

            // الملاحظات قسماً مستقلاً
            if (st != null) {
                // Pairs with a null second cell: each note is one text row under the status title.
                var status = new TaxSection { Key = "status", Title = T("tax_status", ar), Pairs = true };
                foreach (var s in StatusLines(r, st, ar))
                    status.Rows.Add(new object[] { s, null });
                list.Add(status);
            }

            // Settlement rows cover all settlements passed in, including cancelled ones, which are
            // marked only in the status column.
            if (settlements != null && settlements.Count > 0) {
                var set = new TaxSection { Key = "settlements", Title = T("tax_settlements", ar) };
                set.Columns = new string[] { T("tax_from", ar), T("tax_to", ar), T("tax_paid_on", ar),
                    T("tax_amount", ar), T("tax_reference", ar), T("tax_note", ar),
                    T("tax_when_settled", ar) + " — " + T("tax_vat_short", ar),
                    T("tax_when_settled", ar) + " — " + T("tax_service_short", ar),
                    T("tax_status", ar) };
                // PaidOn goes through DateOrEmpty and Reference/Note are null-coalesced, so unpaid
                // or unreferenced rows still give empty cells.
                foreach (var s in settlements)
                    set.Rows.Add(new object[] { Fmt.Date(s.From), Fmt.Date(s.To), Fmt.DateOrEmpty(s.PaidOn),
                        M(s.Amount), s.Reference ?? "", s.Note ?? "", M(s.Vat), M(s.Service),
                        T(s.Cancelled ? "tax_st_cancelled" : "tax_st_paid", ar) });
                list.Add(set);
            }
            return list;
        }

        /// <summary>جدول العربون في الإقرار: قسم منفصل تحت مبيعات الفترة.
        /// null لو الفترة لا حركة عربون فيها.</summary>
        public static TaxSection AdvanceSection(TaxReport r, bool ar) {
            // Each row below is added only when its count is set. Deductions (uses, credit notes,
            // markup backs, exempt markup backs) are negated so they show as minus amounts.
            var a = r.Advances;
            if (!a.Any) return null;
            var sec = new TaxSection { Key = "advances", Title = T("dvt_tax_title", ar) };
            sec.Columns = new string[] { T("dvt_tax_what", ar), T("dvt_tax_count", ar),
                T("dvt_tax_amount", ar), T("dvt_tax_vat", ar) };
            if (a.Docs > 0) sec.Rows.Add(new object[] { T("dvt_tax_adv", ar), (long)a.Docs, M(a.Taken), M(a.TakenVat) });
            // Uses is tested with != 0 and not > 0 like the other counters.
            if (a.Uses != 0) sec.Rows.Add(new object[] { T("dvt_tax_used", ar), (long)a.Uses, M(-a.Used), M(-a.UsedVat) });
            if (a.Credits > 0) sec.Rows.Add(new object[] { T("dvt_tax_cn", ar), (long)a.Credits, M(-a.Refunded), M(-a.RefundedVat) });
            if (a.Forfeits > 0) sec.Rows.Add(new object[] { T("dvt_tax_forfeit", ar), (long)a.Forfeits, M(a.Forfeited), M(a.ForfeitedVat) });
            if (a.Markups > 0) sec.Rows.Add(new object[] { T("dvt_tax_markup", ar), (long)a.Markups, M(a.Markup), M(a.MarkupVat) });
            if (a.MarkupBacks > 0) sec.Rows.Add(new object[] { T("dvt_tax_markup_back", ar), (long)a.MarkupBacks, M(-a.MarkupBack), M(-a.MarkupBackVat) });
            // Exempt markups carry an amount but their VAT cell is written as an explicit zero.
            if (a.ExemptMarkups > 0) sec.Rows.Add(new object[] { T("fx2_tax_mk_exempt", ar), (long)a.ExemptMarkups, M(a.ExemptMarkup), M(0L) });
            if (a.ExemptMarkupBacks > 0) sec.Rows.Add(new object[] { T("fx2_tax_mk_exempt_back", ar), (long)a.ExemptMarkupBacks, M(-a.ExemptMarkupBack), M(0L) });
            // The net amount column is base plus VAT and the count cell is null. Thermal reads
            // column 3 of these rows as decimal, so the VAT must stay in that position.
            sec.TotalRow = new object[] { T("dvt_tax_net", ar), null, M(a.NetBase + a.NetVat), M(a.NetVat) };
            return sec;
        }

        /// <summary>اسم فئة الصنف كما يظهر في التطبيق: الفئات ذات النص الثابت تُترجم
        /// وغيرها كما كتبه الموظف.</summary>
        public static string CategoryName(string cat, bool ar) {
            // A null or empty category gets the translated no-category label.
            if (string.IsNullOrEmpty(cat)) return T("tax_no_category", ar);
            // Built-in categories have a "cat_" text entry. A category the staff typed has none,
            // and its raw name is used.
            return Word("cat_" + cat, ar) ?? cat;
        }
        /// <summary>عزل الاتجاه من اليسار إلى اليمين.</summary>
        public static string Ltr(string s) {
            // Wraps the text in U+202A (left-to-right embedding) and U+202C (pop directional
            // formatting). Empty or null input gives "" without the marks.
            return string.IsNullOrEmpty(s) ? "" : "\u202A" + s + "\u202C";
        }
        /// <summary>إزالة عزل الاتجاه — تخزين الخلايا/الأسطر يجب أن يبقى نصاً نظيفاً.</summary>
        public static string Plain(string s) {
            // Accepts null. CSV cells and Excel content go through this so the directional marks
            // are not stored in files.
            return (s ?? "").Replace("\u202A", "").Replace("\u202C", "");
        }
        /// <summary>نص للطباعة GDI: بلا علامات العزل، والسهم معكوس في العربية.</summary>
        public static string ForGdi(string s, bool arabic) {
            // The marks are stripped for GDI printing. In Arabic the arrow is swapped so the
            // period still reads from start to end in right-to-left drawing.
            s = Plain(s);
            return arabic ? s.Replace('→', '←') : s;
        }

        /// <summary>مبلغ معزول الاتجاه.</summary>
        public static string Mi(long piastres) { return Ltr(Mt(piastres)); }
        /// <summary>تاريخ معزول الاتجاه.</summary>
        public static string Di(DateTime d) { return Ltr(Fmt.DateOrEmpty(d)); }
        /// <summary>عدد معزول الاتجاه.</summary>
        public static string Ni(long n) {
            // Invariant culture keeps the digits and signs the same whatever the thread culture.
            return Ltr(n.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>ملاحظات حالة التوريد، كلٌّ بنوعه. StatusLines وThermal يأخذان نصوصها.</summary>
        public static List<TaxNote> Notes(TaxReport r, TaxStatus st, bool ar) {
            // The first note is exactly one of three: nothing settled yet, an unsettled stretch
            // from UnsettledSince with its VAT and service, or everything settled up to
            // LastSettled. UnsettledSince <= UnsettledTo is what marks an open stretch.
            var list = new List<TaxNote>();
            if (!st.AnySettled)
                list.Add(new TaxNote("none", T("tax_none_settled", ar)));
            else if (st.UnsettledSince <= st.UnsettledTo)
                list.Add(new TaxNote("unsettled", T("tax_unsettled_since", ar,
                    Di(st.UnsettledSince), Mi(st.UnsettledVat), Mi(st.UnsettledService))));
            else
                list.Add(new TaxNote("all_settled", T("tax_all_settled", ar, Di(st.LastSettled))));

            // Days that changed after settlement get a title note followed by one line per change.
            if (st.Changes.Count > 0) {
                list.Add(new TaxNote("changed_title", T("tax_changed_title", ar) + ": " + T("tax_changed_note", ar)));
                foreach (var c in st.Changes) list.Add(new TaxNote("changed", ChangeLine(c, ar)));
            }
            if (st.SettledDaysInRange > 0)
                list.Add(new TaxNote("settled", T("tax_in_settled", ar, Ni(st.SettledDaysInRange))));
            // Each settlement inside the range is listed after the settled-day count, and gaps
            // come last.
            foreach (var s in st.InRange)
                list.Add(new TaxNote("settled", SettledLine(s, ar)));
            foreach (var g in st.Gaps)
                list.Add(new TaxNote("gap", T("tax_gap", ar, Di(g.Key), Di(g.Value))));
            return list;
        }
        /// <summary>سطر توريدة في التفسير: الفترة وتاريخ الدفع والمبلغ والمرجع إن وُجد.</summary>
        public static string SettledLine(TaxSettlement s, bool ar) {
            // The reference part, with its separator, is added only when a reference exists.
            return T("tax_settled", ar) + ": " + Ltr(Fmt.Date(s.From) + " → " + Fmt.Date(s.To))
                + " · " + T("tax_paid_on", ar) + " " + Di(s.PaidOn) + " · " + Mi(s.Amount)
                + (string.IsNullOrEmpty(s.Reference) ? "" : " · " + s.Reference);
        }

        /// <summary>نصوص الملاحظات أسطراً — الحروف واحدة لكل الأشكال.</summary>
        public static List<string> StatusLines(TaxReport r, TaxStatus st, bool ar) {
            var list = new List<string>();
            // Only the note texts are kept and the kinds are dropped, so the files and the paper
            // show the same sentences.
            foreach (var n in Notes(r, st, ar)) list.Add(n.Text);
            return list;
        }

        /// <summary>سطر تغيير يوم بعد التوريدة — الحروف واحدة لكل الأشكال.</summary>
        public static string ChangeLine(TaxDayChange c, bool ar) {
            // The old and new record counts, VAT and service for the day are each wrapped LTR so
            // the numbers keep their order in Arabic.
            return T("tax_changed_line", ar, Ltr(c.Day), Ni(c.WasRecords), Ni(c.NowRecords), Mi(c.WasVat), Mi(c.NowVat), Mi(c.WasService), Mi(c.NowService));
        }

        /// <summary>أسطر الورقة الحرارية: سطر = {نص، قيمة، عريض}، وRule للفاصل.</summary>
        public static List<TaxLine> Thermal(TaxReport r, TaxStatus st, bool ar) {
            var lines = new List<TaxLine>();
            var t = r.Total;

            lines.Add(new TaxLine(T("tax_period", ar), PeriodText(r), true));
            // Receipts, voids and returns are packed into one formatted label with an empty value.
            lines.Add(new TaxLine(T("tax_receipts_line", ar, t.Receipts, t.Voids, t.Returns), "", false));
            lines.Add(new TaxLine(T("tax_total_paid", ar), Mt(t.SalesTotal), false));
            lines.Add(new TaxLine(T("tax_sales_before", ar), Mt(t.SalesBase), false));
            lines.Add(new TaxLine(T("tax_vat_collected", ar), Mt(t.SalesVat), false));
            lines.Add(new TaxLine(T("tax_service_collected", ar), Mt(t.SalesService), false));
            // The back VAT/service lines appear only when some void or return happened in the
            // period.
            if (t.BackTotal != 0) {
                lines.Add(new TaxLine(T("tax_back_vat", ar), Mt(-t.BackVat), false));
                lines.Add(new TaxLine(T("tax_back_service", ar), Mt(-t.BackService), false));
            }
            // A Rule line is a separator; its text and value are empty.
            lines.Add(new TaxLine("", "", false) { Rule = true });
            lines.Add(new TaxLine(T("tax_net_base", ar), Mt(t.NetBase), false));
            lines.Add(new TaxLine(T("tax_net_vat", ar), Mt(t.NetVat), true));
            lines.Add(new TaxLine(T("tax_net_service", ar), Mt(t.NetService), true));

            // The rate breakdown is shown when there are several rates or a single non-zero rate.
            // A report whose only rate is 0 skips it.
            if (r.Rates.Count > 1 || (r.Rates.Count == 1 && !r.Rates.ContainsKey(0))) {
                // النسبة والقاعدة معزولتا الاتجاه في كل سطر
                var h = new TaxLine(T("tax_by_rate", ar), "", true);
                lines.Add(h);
                foreach (var kv in r.Rates)
                    lines.Add(new TaxLine(Ltr(RateLabel(kv.Key, ar)) + " · " + T("tax_base_short", ar) + " " + Mi(kv.Value.NetBase),
                        Mt(kv.Value.NetVat), false));
            }
            if (r.BackOfEarlier > 0)
                lines.Add(new TaxLine(T("tax_back_earlier", ar,
                    Ni(r.BackOfEarlier), Mi(r.BackOfEarlierVat)), "", false));

            // العربون تحت مبيعات الفترة
            var adv = AdvanceSection(r, ar);
            // Advance rows are printed as the label (column 0) and the VAT (column 3) of
            // AdvanceSection, with the net row bold.
            if (adv != null) {
                lines.Add(new TaxLine(adv.Title, "", true));
                foreach (var row in adv.Rows)
                    lines.Add(new TaxLine(Convert.ToString(row[0], CultureInfo.InvariantCulture),
                        Fmt.Money((decimal)row[3]), false));
                lines.Add(new TaxLine(Convert.ToString(adv.TotalRow[0], CultureInfo.InvariantCulture),
                    Fmt.Money((decimal)adv.TotalRow[3]), true));
            }

            if (r.EtaOn) {
                lines.Add(new TaxLine(T("tax_eta", ar), "", true));
                lines.Add(new TaxLine(T("tax_eta_sent", ar), r.EtaAccepted.ToString(CultureInfo.InvariantCulture), false));
                lines.Add(new TaxLine(T("tax_eta_pending", ar), r.EtaPending.ToString(CultureInfo.InvariantCulture), false));
                lines.Add(new TaxLine(T("tax_eta_rejected", ar), r.EtaRejected.ToString(CultureInfo.InvariantCulture), false));
                lines.Add(new TaxLine(T("tax_eta_not", ar), r.EtaNotSent.ToString(CultureInfo.InvariantCulture), false));
            }

            if (st != null) {
                lines.Add(new TaxLine("", "", false) { Rule = true });
                foreach (var s in StatusLines(r, st, ar))
                    lines.Add(new TaxLine(s, "", false));
            }

            // التفصيل اليومي للورقة، وشهري في الفترات الطويلة
            bool anyDay = false;
            // Stops at the first day with records. Without any, and for a single-day period, the
            // breakdown is left out.
            foreach (var kv in r.Days) if (kv.Value.Records > 0) { anyDay = true; break; }
            if (anyDay && r.From != r.To) {
                lines.Add(new TaxLine("", "", false) { Rule = true });
                lines.Add(new TaxLine(T("tax_by_day", ar), T("tax_vat_short", ar) + " / "
                    + T("tax_service_short", ar), true));
                // The threshold is on TotalDays between From and To: a span of 31 days prints
                // daily lines, 32 days or more prints monthly lines.
                if ((r.To - r.From).TotalDays > 31) {
                    // أكثر من ٣١ يوماً: الشهر لا اليوم
                    var months = new SortedDictionary<string, TaxTotals>(StringComparer.Ordinal);
                    foreach (var kv in r.Days) {
                        // The first seven characters of the day key form the month group, and
                        // every day's totals are added to its group.
                        var m = kv.Key.Substring(0, 7);
                        TaxTotals g;
                        if (!months.TryGetValue(m, out g)) { g = new TaxTotals(); months[m] = g; }
                        g.AddAll(kv.Value);
                    }
                    // Months with no records are skipped, just like empty days in the daily
                    // branch.
                    foreach (var kv in months) if (kv.Value.Records > 0)
                        lines.Add(new TaxLine(kv.Key + " (" + kv.Value.Receipts.ToString(CultureInfo.InvariantCulture) + ")",
                            Mt(kv.Value.NetVat) + " / " + Mt(kv.Value.NetService), false));
                } else foreach (var kv in r.Days) if (kv.Value.Records > 0)
                    lines.Add(new TaxLine(kv.Key.Substring(5) + " (" + kv.Value.Receipts.ToString(CultureInfo.InvariantCulture) + ")",
                        Mt(kv.Value.NetVat) + " / " + Mt(kv.Value.NetService), false));
            }
            return lines;
        }
        /// <summary>خلية في الـcsv: المبالغ بتنسيق العرض، وغيرها نصاً بالثقافة الثابتة.</summary>
        public static string Cell(object v) {
            // Null gives an empty cell. Decimals are amounts and use the display money format, and
            // everything else uses the invariant culture.
            if (v == null) return "";
            if (v is decimal) return Fmt.Money((decimal)v);
            if (v is long) return Convert.ToString(v, CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static byte[] Csv(List<TaxSection> sections, string title) {
            // Sections are separated by a blank line, and each section starts with its title row,
            // then column headers, rows and the total row. Lines end in CRLF.
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(title))
                sb.Append(CsvCell(Plain(title))).Append("\r\n\r\n");
            foreach (var s in sections) {
                sb.Append(CsvCell(Plain(s.Title))).Append("\r\n");
                if (s.Columns.Length > 0) CsvRow(sb, s.Columns);
                foreach (var row in s.Rows) CsvRow(sb, row);
                if (s.TotalRow != null) CsvRow(sb, s.TotalRow);
                sb.Append("\r\n");
            }
            // UTF-8 مع BOM: Excel يقرأه عربياً
            var pre = Encoding.UTF8.GetPreamble();
            var body = Encoding.UTF8.GetBytes(sb.ToString());
            var all = new byte[pre.Length + body.Length];
            pre.CopyTo(all, 0); body.CopyTo(all, pre.Length);
            return all;
        }
        private static void CsvRow(StringBuilder sb, object[] cells) {
            for (int i = 0; i < cells.Length; i++) {
                if (i > 0) sb.Append(',');
                // Each cell is formatted, stripped of directional marks, then made CSV-safe and
                // quoted if needed.
                sb.Append(CsvCell(Plain(Cell(cells[i]))));
            }
            sb.Append("\r\n");
        }
        public static string CsvCell(string s) {
            if (s == null) return "";
            // CsvSafe.Cell runs before quoting, so quoting applies to its result.
            s = CsvSafe.Cell(s);
            // Quoting is needed only when the text has a comma, quote or line break; inner quotes
            // are doubled.
            if (s.IndexOfAny(new char[] { ',', '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>Excel: ورقة لكل قسم، والعنوان في رأس الورقة الأولى.</summary>
        public static byte[] Excel(List<TaxSection> sections, string title, bool ar) {
            var sheets = new List<XlsxSheet>();
            for (int i = 0; i < sections.Count; i++) {
                var s = sections[i];
                var sheet = new XlsxSheet(s.Title);
                // Only the first sheet gets the title, followed by an empty row.
                if (i == 0 && !string.IsNullOrEmpty(title)) {
                    sheet.Add(true, new object[] { title });
                    sheet.Add(false, Array.Empty<object>());
                }
                if (s.Columns.Length > 0) sheet.Add(true, ToObjects(s.Columns));
                // BoldRows holds indexes into s.Rows, not sheet rows, so the title and header rows
                // added above do not shift them.
                for (int row = 0; row < s.Rows.Count; row++)
                    sheet.Add(s.BoldRows.Contains(row), s.Rows[row]);
                if (s.TotalRow != null) sheet.Add(true, s.TotalRow);
                // Pairs sections (summary, status) get a wide label column and a narrow value
                // column. Other sheets pass null widths.
                sheet.Widths = s.Pairs ? new int[] { 60, 18 } : null;
                sheets.Add(sheet);
            }
            return Xlsx.Write(sheets, ar);
        }
        private static object[] ToObjects(string[] cells) {
            var result = new object[cells.Length];
            for (int i = 0; i < cells.Length; i++) result[i] = cells[i];
            return result;
        }

        /// <summary>اسم الملف بالفترة.</summary>
        public static string FileName(TaxReport r, string ext) {
            // The file name uses Fmt.Date for both ends, so a single-day report repeats the same
            // date.
            return "tax-" + Fmt.Date(r.From) + "-" + Fmt.Date(r.To) + "." + ext;
        }

        private sealed class Scope : IDisposable {
            private readonly string _before;
            public Scope(string before) { _before = before; }
            /// <summary>
            /// Restores the locale seen when the scope was opened. It writes on the disposing
            /// thread, which is the right one only if the scope is disposed on the thread that
            /// opened it.
            /// </summary>
            public void Dispose() { TaxExport._locale = _before; }
        }
    }
}
