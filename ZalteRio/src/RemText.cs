using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The wording of reminders and the shaping of an account, statement
    ///   and collections report, kept in one place so that the till's message and
    ///   what the portal renders come out the same.</summary>
    public static class RemText
    {
        /// <summary>One PO string with numbered placeholders filled. The raw text
        ///   is returned when the arguments do not fit it.</summary>
        public static string F(Func<string, string> t, string key, params object[] args)
        {
            // An empty or missing text comes back as an empty string, never null, so callers can
            // append to it without a check.
            var s = t(key);
            if (string.IsNullOrEmpty(s) || args == null || args.Length == 0) return s ?? "";
            // Invariant culture keeps numbers in the placeholders from taking the machine's
            // separators. A translation whose braces do not match its arguments throws
            // FormatException, and the untranslated text is shown instead of failing the reminder.
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, s, args); }
            catch (FormatException) { return s; }
        }

        /// <summary>Which of the built-in lines a stage and a tone map to. A
        ///   promise is asked about plainly whatever the tone said - being asked
        ///   is what the promise was made for.</summary>
        public static string MessageKey(string stage, string tone)
        {
            // The final tone outranks every stage, so a promise on a final notice still gets the
            // final wording.
            if (tone == "final") return "rem_msg_final";
            if (stage == "promise") return "rem_msg_promise";
            if (stage == "before") return "rem_msg_before";
            if (stage == "due") return "rem_msg_due";
            // Any stage not named above, such as an overdue one, falls to the tone alone.
            return tone == "firm" ? "rem_msg_firm" : "rem_msg_friendly";
        }

        public static readonly string[] Placeholders = { "{name}", "{amount}",
            "{due}", "{link}", "{shop}" };

        /// <summary>A template with the placeholders filled. Sequentially indexed
        ///   ones work too.</summary>
        public static string Fill(string template, string name, string amount, string due,
            string link, string shop)
        {
            var s = template ?? "";
            s = s.Replace("{name}", name ?? "").Replace("{amount}", amount ?? "")
                .Replace("{due}", due ?? "").Replace("{link}", link ?? "")
                .Replace("{shop}", shop ?? "");
            // Numbered placeholders follow the same order as the named ones: {0} name, {1} amount,
            // {2} due, {3} link, {4} shop. This lets a PO line written with numbers be used as a
            // template too.
            s = s.Replace("{0}", name ?? "").Replace("{1}", amount ?? "")
                .Replace("{2}", due ?? "").Replace("{3}", link ?? "").Replace("{4}", shop ?? "");
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            // A line that ended in a removed value would otherwise keep a trailing space before
            // its break.
            return s.Replace(" \n", "\n").Trim();
        }

        /// <summary>The part of a name a friend says: the first word.</summary>
        public static string FirstName(string name)
        {
            var n = (name ?? "").Trim();
            int sp = n.IndexOf(' ');
            // Only a space counts as a separator, and only when it is not the first character.
            // After the trim a one-word name comes back whole.
            return sp > 0 ? n.Substring(0, sp) : n;
        }

        /// <summary>The text for one stage and tone, in the shopper's locale. The
        ///   shop's voice is used where there is one; the link is added only when
        ///   the template did not put it there, and dropped when there is none,
        ///   because a reminder with an empty link line looks unfinished.</summary>
        public static string Message(RemSettings s, string locale, string stage, string tone,
            string name, long amount, DateTime due, string statementUrl, string shop,
            Func<long, string> money, Func<DateTime, string> date)
        {
            var loc = L.For(locale);
            var link = string.IsNullOrEmpty(statementUrl) ? "" : loc.T("rem_msg_link", statementUrl);
            // A promise is answered in the firm custom voice unless the tone is final, just as the
            // built-in lines ask about it plainly.
            var custom = s == null ? null
                : s.Custom(tone == "final" ? "final"
                    : tone == "firm" || stage == "promise" ? "firm"
                    : "friendly", L.Canonical(locale));
            if (custom != null)
            {
                // A custom template gets the bare address in {link}. The built-in lines get the
                // translated link sentence instead.
                var filled = Fill(custom, FirstName(name), money(amount),
                    due == DateTime.MinValue ? "" : date(due), statementUrl ?? "", shop);
                // The link is appended only when the template has no {link} of its own, so it is
                // never shown twice.
                if (!string.IsNullOrEmpty(statementUrl) && custom.IndexOf("{link}", StringComparison.Ordinal) < 0)
                    filled = filled + "\n" + link;
                return filled;
            }
            var key = RemText.MessageKey(stage, tone);
            return Fill(loc.T(key), FirstName(name), money(amount),
                due == DateTime.MinValue ? "" : date(due), link, shop);
        }

        /// <summary>The subject for a reminder email.</summary>
        public static string Subject(string locale, string shop)
        {
            return L.For(locale).T("rem_mail_subject", shop ?? "");
        }

        /// <summary>What the shift is told it did, as plain lines.</summary>
        public static string Nudge(string locale, int queued, long amount, int emailed,
            string listUrl, Func<long, string> money)
        {
            var loc = L.For(locale);
            var parts = new System.Text.StringBuilder();
            // An empty part adds no line at all, so a shift with nothing queued and nothing
            // emailed gets only the list link, or an empty string.
            if (queued > 0) parts.Append("📒 ")
                    .Append(loc.T("rem_nudge", queued, money(amount))).Append('\n');
            if (emailed > 0) parts.Append("✉ ")
                    .Append(loc.T("rem_nudge_mail", emailed)).Append('\n');
            if (!string.IsNullOrEmpty(listUrl)) parts.Append(listUrl);
            return parts.ToString().Trim();
        }

        /// <summary>How a line of the statement reads. One place, because the
        ///   public page and the printout must not disagree about a payment.</summary>
        public static string Describe(CreditEntry e, Func<string, string> t)
        {
            // An instalment wording, when there is one, takes precedence over the plain entry
            // type.
            var s = InsText.Describe(e, t);
            if (s.Length > 0) return s;
            switch (e.Type)
            {
                case "PAYMENT": return t("rem_st_payment");
                case "VOID": return t("rem_st_void");
                case "RETURN": return t("rem_st_return");
                // Any type not named above reads as a charge.
                default: return t("rem_st_charge");
            }
        }

        /// <summary>The statement a friend opens: what is owed, what has been paid
        ///   lately, the open instalment plans, and where to pay.</summary>
        public static JsonObj PublicView(RemAccount a, IList<CreditEntry> entries,
            IList<InsPlan> plans, string name, string payTo,
            DateTime today, Func<string, string> t, Func<long, string> money,
            Func<DateTime, string> date)
        {
            var open = new List<object>();
            foreach (var d in a.Open)
                open.Add(JsonText.Obj()
                    .Set("dated", date(d.Dated)).Set("due", date(d.Due))
                    .Set("receipt", d.Receipt).Set("instalment", d.Instalment)
                    .Set("amount", d.Amount).Set("left", d.Left)
                    .Set("left_text", money(d.Left)).Set("overdue", d.Overdue(today))
                    .Set("what", d.Instalment > 0 ? F(t, "rem_st_instalment_n", d.Instalment)
                        : d.Plan.Length > 0 ? t("rem_st_down") : t("rem_st_charge")));

            var paid = new List<object>();
            // Only payments from the last 180 days are listed, newest first, with at most 30 of
            // them. With 40 such payments the 30 latest are shown.
            var since = today.Date.AddDays(-180);
            if (entries != null)
                for (int i = entries.Count - 1; i >= 0 && paid.Count < 30; i--)
                {
                    var e = entries[i];
                    // Null entries and entries that do not reduce the balance are skipped.
                    if (e == null || !e.Reduces || e.Time.Date < since) continue;
                    var v = InsBook.Minor(e.Amount);
                    paid.Add(JsonText.Obj()
                        .Set("day", date(e.Time.Date)).Set("amount", v)
                        .Set("amount_text", money(v)).Set("what", Describe(e, t)));
                }

            var shown = new List<object>();
            if (plans != null)
                foreach (var ps in InsBook.Of(a.Customer, entries, plans, today).Plans)
                {
                    // Void and finished plans are left out, so the page shows only plans that
                    // still want money.
                    if (ps.Plan.IsVoid || ps.Done) continue;
                    var items = new List<object>();
                    foreach (var it in ps.Items)
                        items.Add(JsonText.Obj().Set("no", it.Item.No).Set("due", date(it.Item.DueDate))
                            .Set("amount_text", money(it.Item.Amount)).Set("left_text", money(it.Left))
                            .Set("state", it.State).Set("state_text", InsText.State(it, t)));
                    shown.Add(JsonText.Obj().Set("receipt", ps.Plan.Receipt)
                        .Set("left_text", money(ps.Left)).Set("items", items));
                }

            return JsonText.Obj()
                .Set("name", name ?? "").Set("first_name", RemText.FirstName(name)).Set("today", date(today))
                .Set("balance", a.Balance).Set("balance_text", money(Math.Abs(a.Balance)))
                .Set("in_credit", a.Balance < 0).Set("owed", a.Owed).Set("owed_text", money(a.Owed))
                .Set("overdue", a.Overdue).Set("overdue_text", money(a.Overdue))
                .Set("open", open).Set("payments", paid).Set("plans", shown)
                .Set("pay_to", (payTo ?? "").Trim());
        }

        /// <summary>One account as a row of the who-to-chase list, with its
        ///   reminder profile and credit limit.</summary>
        public sealed class Row
        {
            public RemAccount A;
            public RemProfile P;
            /// <summary>
            /// Any negative limit is shown blank on the sheet, not only -1.
            /// </summary>
            public long Limit = -1;      // -1 means none was given
        }

        /// <summary>Major units, for the numeric column.</summary>
        public static decimal M(long minor) { return Money.FromMinor(minor); }

        /// <summary>A date the sheet can use, or blank.</summary>
        static string D(DateTime d, Func<DateTime, string> date)
        {
            return d == DateTime.MinValue ? "" : date(d);
        }

        /// <summary>The who-to-chase list as it is shown.</summary>
        public static List<TaxSection> BookSections(IList<RemText.Row> rows,
            RemBook.Totals totals, DateTime today, Func<string, string> t, Func<DateTime, string> date)
        {
            var s = new TaxSection { Key = "book",
                Title = t("rem_book_title") + " — " + date(today) };
            s.Columns = new[] { t("rem_col_name"), t("rem_col_phone"), t("rem_col_owed"),
                t("rem_col_overdue"), t("rem_col_oldest"), t("rem_col_days"),
                t(RemKeys.AgeKeys[0]), t(RemKeys.AgeKeys[1]), t(RemKeys.AgeKeys[2]), t(RemKeys.AgeKeys[3]),
                t("rem_col_last_pay"), t("rem_col_last_rem"), t("rem_col_promise"), t("rem_col_limit") };
            foreach (var r in rows)
                s.Rows.Add(new object[] { r.A.Name, r.A.Phone, M(r.A.Owed), M(r.A.Overdue),
                    D(r.A.OldestUnpaid, date), r.A.DaysOverdue, M(r.A.Ageing[0]), M(r.A.Ageing[1]),
                    M(r.A.Ageing[2]), M(r.A.Ageing[3]), D(r.A.LastPayment, date),
                    r.P == null ? "" : D(r.P.LastDate, date),
                    r.P == null || !r.P.HasPromise ? "" : D(Fmt.ParseDate(r.P.PromiseDay), date),
                    r.Limit < 0 ? "" : M(r.Limit) });
            // Each total sits under its own column, so this row must keep the same 14 cells as the
            // header.
            s.TotalRow = new object[] { t("rem_total"), "", M(totals.Owed), M(totals.Overdue),
                "", "", M(totals.Ageing[0]), M(totals.Ageing[1]), M(totals.Ageing[2]),
                M(totals.Ageing[3]), "", "", "", "" };
            return new List<TaxSection> { s };
        }

        /// <summary>The collections report: a pairs block of totals for the
        ///   printer, then the amounts by cashier and by day.</summary>
        public static List<TaxSection> ReportSections(RemReport r, Func<string, string> t,
            Func<DateTime, string> date)
        {
            var list = new List<TaxSection>();

            var s = new TaxSection { Key = "summary",
                Title = t("rem_report_title") + " — " + date(r.From) + " → " + date(r.To), Pairs = true };
            s.Rows.Add(new object[] { t("rem_rep_collected"), M(r.Collected) });
            s.Rows.Add(new object[] { t("rem_rep_cash"), M(r.CollectedCash) });
            s.Rows.Add(new object[] { t("rem_rep_card"), M(r.CollectedCard) });
            s.Rows.Add(new object[] { t("rem_rep_other"), M(r.CollectedOther) });
            s.Rows.Add(new object[] { t("rem_rep_reminded"), r.Reminded });
            s.Rows.Add(new object[] { F(t, "rem_rep_paid_after", r.Days), r.PaidAfter });
            s.Rows.Add(new object[] { t("rem_rep_paid_amount"), M(r.PaidAfterAmount) });
            s.Rows.Add(new object[] { t("rem_rep_promises"), r.Promises });
            s.Rows.Add(new object[] { t("rem_rep_kept"), r.PromisesKept });
            s.Rows.Add(new object[] { t("rem_rep_broken"), r.PromisesBroken });
            list.Add(s);

            s = new TaxSection { Key = "cashiers", Title = t("rem_rep_by_cashier"),
                Columns = new[] { t("rem_col_cashier"), t("rem_col_amount") } };
            foreach (var kv in r.ByCashier)
                s.Rows.Add(new object[] { kv.Key.Length == 0 ? t("rem_rep_unknown") : kv.Key, M(kv.Value) });
            // Both breakdowns total to the whole collected amount rather than summing their own
            // rows.
            s.TotalRow = new object[] { t("rem_total"), M(r.Collected) };
            list.Add(s);

            s = new TaxSection { Key = "days", Title = t("rem_rep_by_day"),
                Columns = new[] { t("rem_col_day"), t("rem_col_amount") } };
            foreach (var kv in r.ByDay)
                s.Rows.Add(new object[] { date(Fmt.ParseDate(kv.Key)), M(kv.Value) });
            s.TotalRow = new object[] { t("rem_total"), M(r.Collected) };
            list.Add(s);

            return list;
        }

        /// <summary>The statement as it is printed: a head block, the open items
        ///   and every line with a running balance.</summary>
        public static List<TaxSection> StatementSections(string name, RemAccount a,
            IList<CreditEntry> entries, string payTo,
            DateTime today, Func<string, string> t, Func<DateTime, string> date)
        {
            var list = new List<TaxSection>();

            var s = new TaxSection { Key = "head",
                Title = t("rem_st_title") + " — " + name, Pairs = true };
            s.Rows.Add(new object[] { t("rem_st_today"), date(today) });
            s.Rows.Add(new object[] { a.Balance >= 0 ? t("rem_st_balance") : t("rem_st_credit"),
                M(Math.Abs(a.Balance)) });
            if (a.Overdue > 0) s.Rows.Add(new object[] { t("rem_col_overdue"), M(a.Overdue) });
            if (!Fmt.IsBlank(payTo)) s.Rows.Add(new object[] { t("rem_st_pay_how"), payTo.Trim() });
            list.Add(s);

            s = new TaxSection { Key = "open", Title = t("rem_st_open"),
                Columns = new[] { t("rem_st_date"), t("rem_st_what"), t("rem_st_due"),
                    t("rem_st_amount"), t("rem_st_left") } };
            foreach (var d in a.Open)
                s.Rows.Add(new object[] { date(d.Dated),
                    (d.Instalment > 0 ? F(t, "rem_st_instalment_n", d.Instalment)
                     : t("rem_st_charge")) + (d.Receipt > 0 ? " #" + d.Receipt.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""),
                    date(d.Due), M(d.Amount), M(d.Left) });
            s.TotalRow = new object[] { t("rem_total"), "", "", "", M(a.Owed) };
            list.Add(s);

            s = new TaxSection { Key = "lines", Title = t("rem_st_lines"),
                Columns = new[] { t("rem_st_date"), t("rem_st_what"), t("rem_st_charged"),
                    t("rem_st_paid"), t("rem_st_running") } };
            // The running balance starts at zero, so it equals the account balance only when
            // entries holds the whole history, in order.
            long run = 0;
            if (entries != null)
                foreach (var e in entries)
                {
                    var v = InsBook.Minor(e.Amount);
                    // Payments and other reducing entries lower the running total. Everything else
                    // raises it.
                    run += e.Reduces ? -v : v;
                    s.Rows.Add(new object[] { date(e.Time.Date),
                        Describe(e, t) + (e.ReceiptNo > 0 ? " #" + e.ReceiptNo.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""),
                        e.Reduces ? "" : M(v), e.Reduces ? M(v) : "", M(run) });
                }
            list.Add(s);
            return list;
        }
    }
}
