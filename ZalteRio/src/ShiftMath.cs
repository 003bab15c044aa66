namespace ZalteRio
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The arithmetic behind the shift report. Every method here takes what it
    /// needs as arguments, so the totals can be checked without a till or a
    /// database.
    /// </summary>
    public static class ShiftMath
    {
        /// <summary>A "yyyy-MM-dd HH:mm:ss" stamp; an unreadable one gives the
        /// default date.</summary>
        public static System.DateTime T(string s)
        {
            System.DateTime t;
            // TryParseExact leaves t at DateTime.MinValue on failure, so an unreadable stamp sorts
            // before any shift start and is dropped by every "since" filter.
            System.DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", Fmt.Inv, System.Globalization.DateTimeStyles.None, out t);
            return t;
        }

        /// <summary>The tab-separated shift lines that have at least four
        /// fields.</summary>
        public static List<string[]> Rows(IEnumerable<string> lines)
        {
            var rows = new List<string[]>();
            foreach (var l in lines)
            {
                var p = l.Split('\t');
                // Lines with fewer than four fields are skipped here, so later code may index f[0]
                // to f[3] without a length check; only f[4] needs one.
                if (p.Length >= 4) rows.Add(p);
            }
            return rows;
        }

        /// <summary>How many card charges one sale counts for: a sale adds one,
        /// a void takes one back, anything else counts none.</summary>
        public static int CardCount(Sale s)
        {
            switch (s.Kind)
            {
                case "SALE":
                    return 1;
                case "VOID":
                    return -1;
                default:
                    return 0;
            }
        }

        /// <summary>The card breakdown rows of a summary: key, amount and count
        /// for each channel that has anything on it.</summary>
        public static List<string[]> CardRows(ShiftSummary s)
        {
            var rows = new List<string[]>();
            if (s == null) return rows;
            if (s.CardTerminal != 0m || s.CardTerminalCount != 0)
                rows.Add(new string[] { "z_card_terminal", Fmt.Money(s.CardTerminal), s.CardTerminalCount.ToString(Fmt.Inv) });
            if (s.CardQr != 0m || s.CardQrCount != 0)
                rows.Add(new string[] { "z_card_qr", Fmt.Money(s.CardQr), s.CardQrCount.ToString(Fmt.Inv) });
            if (s.CardManual != 0m || s.CardManualCount != 0)
                rows.Add(new string[] { "z_card_manual", Fmt.Money(s.CardManual), s.CardManualCount.ToString(Fmt.Inv) });
            return rows;
        }

        /// <summary>The shift still open after the last line: the latest OPEN
        /// with no CLOSE after it, or null.</summary>
        public static ShiftInfo Current(List<string[]> rows)
        {
            ShiftInfo open = null;
            foreach (var f in rows)
            {
                // Rows are read in file order, so a later OPEN replaces an earlier one and a CLOSE
                // clears whatever came before it.
                if (f[1] == "OPEN")
                {
                    open = new ShiftInfo();
                    open.Start = T(f[0]);
                    open.Cashier = f[2];
                    // An unreadable float amount falls back to 0.
                    open.Float = Fmt.ParseMoney(f[3], 0);
                }
                else if (f[1] == "CLOSE")
                {
                    open = null;
                }
            }
            return open;
        }

        /// <summary>The shift summary over every till.</summary>
        public static ShiftSummary Summarize(ShiftInfo shift, List<Sale> sales, List<CreditEntry> credit,
            List<string[]> rows, DateTime now, string cashier)
        {
            return Summarize(shift, sales, credit, rows, now, cashier, null, null);
        }

        /// <summary>The shift summary seen from one till: <paramref name="thisTill"/>
        /// names this register's sales, <paramref name="thisTillId"/> its credit
        /// payments. Null for either counts everything.</summary>
        public static ShiftSummary Summarize(ShiftInfo shift, List<Sale> sales, List<CreditEntry> credit,
            List<string[]> rows, DateTime now, string cashier, string thisTill, string thisTillId)
        {
            return Summarize(shift, sales, credit, rows, now, cashier, thisTill, thisTillId, null);
        }

        /// <summary>Like the overload above, plus the driver settlements.
        /// <paramref name="settlements"/> left null is passed on to
        /// <see cref="DeliveryMath"/> as it is.</summary>
        public static ShiftSummary Summarize(ShiftInfo shift, List<Sale> sales, List<CreditEntry> credit,
            List<string[]> rows, DateTime now, string cashier, string thisTill, string thisTillId,
            List<DriverSettlement> settlements)
        {
            var summary = new ShiftSummary();
            summary.Shift = shift ?? new ShiftInfo();
            if (shift == null)
            {
                // With no open shift the report covers the whole calendar day of now, from
                // midnight.
                summary.Shift.Start = now.Date; // no opening line: say so
                summary.Shift.Cashier = cashier;
            }
            summary.End = now;

            var since = summary.Shift.Start;
            var byTill = new Dictionary<string, TillTotal>();
            // The "" key is this till's own line and is always the first entry in Tills, even when
            // no sale lands on it.
            var sums = byTill[""] = new TillTotal();
            summary.Tills.Add(sums);

            foreach (var s in sales)
            {
                // Sales stamped before the shift start belong to an earlier shift and are left out
                // of every total.
                if (s.Time < since) continue;
                // A sale with no till, or made on this one, is ours; any other
                // till gets its own line.
                var till = thisTill == null || Fmt.IsBlank(s.Till) || s.Till == thisTill ? "" : s.Till;
                TillTotal t;
                if (!byTill.TryGetValue(till, out t))
                {
                    t = new TillTotal(); t.Name = till; byTill[till] = t; summary.Tills.Add(t);
                }
                t.Sales += s.Total;
                switch (s.Kind)
                {
                    // A void takes a receipt back off the books.
                    case "SALE": t.Receipts++; break;
                    // For example 5 sales and 1 void give 4 receipts on the till line.
                    case "VOID": t.Receipts -= 1; break;
                }
                if (s.Tender == "CREDIT") t.Credit += s.Total;
                else { t.Cash += s.CashPart; t.Card += s.CardPart; }
                // Everything below adds to the summary proper, so only this till's sales reach the
                // shift totals.
                if (till.Length > 0) continue; // another till's sales stay on its own line
                summary.Sales += s.Total;
                summary.Discounts += s.TotalDiscount;
                summary.Vat += s.Vat; summary.Service += s.Service; summary.Items += s.ItemCount;
                if (s.Tender == "CREDIT") summary.CreditSales += s.Total;
                else { summary.CashSales += s.CashPart; summary.CardSales += s.CardPart; }
                if (s.Tender != "CREDIT")
                {
                    var split = SalePayments.Split(s);
                    // The count is signed, so a void on a channel takes one charge back off that
                    // channel's count.
                    var n = CardCount(s);
                    summary.CardTerminal += split.Terminal;
                    summary.CardQr += split.Qr;
                    summary.CardManual += split.Manual;
                    // A channel only counts the sale if some amount went through it; a sale split
                    // over terminal and QR counts once on each.
                    if (split.Terminal != 0m) summary.CardTerminalCount += n;
                    if (split.Qr != 0m) summary.CardQrCount += n;
                    if (split.Manual != 0m) summary.CardManualCount += n;
                }
                summary.PointsSales += s.PointsPaid;

                // Voids and returns are counted apart from the receipts.
                switch (s.Kind)
                {
                    case "VOID":
                        summary.Voids++;
                        break;
                    case "RETURN":
                        summary.Returns++;
                        // A return's total is stored negative, and negating it gives a positive
                        // refund; a -12.50 return adds 12.50.
                        summary.Refunds += -s.Total;
                        break;
                    default:
                        // Plain sales and any other kind fall through to receipts here, so unlike
                        // the till line this count is never lowered by a void.
                        summary.Receipts++;
                        break;
                }
            }

            // This register's own sales of the shift, for the driver cash.
            var ourSales = new List<Sale>();
            foreach (var s in sales)
                if (s.Time >= since && (thisTill == null || Fmt.IsBlank(s.Till) || s.Till == thisTill))
                    ourSales.Add(s);
            DeliveryMath.Shift(ourSales, settlements, since, now, out summary.DriverCash, out summary.DriverIn);

            foreach (var c in credit)
            {
                // Only positive payments made since the shift start count; charges, refunds and
                // zero entries are ignored.
                if (c.Type != "PAYMENT" || c.Time < since || c.Amount <= 0) continue;
                // A payment stamped by another till belongs to that till; an
                // unstamped one counts here.
                if (thisTillId != null && c.Stamp != null && !Fmt.IsBlank(c.Stamp.Till) && c.Stamp.Till != thisTillId) continue;
                if (c.IsCash) summary.CreditPayments += c.Amount;
                else if (c.Tender == "CARD") summary.CreditPaymentsCard += c.Amount;
            }

            foreach (var f in rows)
            {
                var when = T(f[0]);
                // An unreadable stamp parses to MinValue and is always skipped here.
                if (when < since) continue;
                switch (f[1])
                {
                    case "IN":
                        summary.CashIn += Fmt.ParseMoney(f[3], 0);
                        // The amount is parsed twice; an unreadable amount shows and counts as 0.
                        // The fifth field is the note, blank when absent.
                        summary.Movements.Add(new string[] { Fmt.Time(when), "IN", Fmt.Money(Fmt.ParseMoney(f[3], 0)), f.Length > 4 ? f[4] : "" });
                        break;
                    case "OUT":
                        summary.CashOut += Fmt.ParseMoney(f[3], 0);
                        summary.Movements.Add(new string[] { Fmt.Time(when), "OUT", Fmt.Money(Fmt.ParseMoney(f[3], 0)), f.Length > 4 ? f[4] : "" });
                        break;
                }
            }
            return summary;
        }
    }
}
