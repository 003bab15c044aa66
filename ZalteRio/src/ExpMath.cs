using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio
{
    public static class ExpMath
    {
        /// <summary>AwayFromZero, not ToEven: .5 means .5 for an accountant.</summary>
        public static long Round(decimal v)
        {
            // For example, 12.5 rounds to 13 and -12.5 rounds to -13.
            return (long)Math.Round(v, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>km is milli-km (36.421 km ⇒ 36421) so it takes the same minor-unit
        /// path as money — no floats anywhere near a claim.</summary>
        public static long Mileage(long kmThousandths, long ratePerKm)
        {
            // For example, 36421 milli-km at a rate of 50 gives 36421 × 50 / 1000 = 1821.05, which
            // rounds to 1821.
            return kmThousandths > 0 && ratePerKm > 0 ? Round((decimal)kmThousandths * ratePerKm / 1000m) : 0;
        }

        public static long PerDiem(int days, long rate)
        {
            // An overflow throws OverflowException instead of wrapping to a wrong amount.
            return days > 0 && rate > 0 ? checked(days * rate) : 0;
        }

        /// <summary>A line's claimed amount: the amount on a receipt/toll, computed for the other two.</summary>
        public static long Amount(ExpLine l)
        {
            if (l == null)
                return 0;
            switch (l.Kind)
            {
                case "mileage":
                    return Mileage(l.Km, l.Rate);
                case "per_diem":
                    return PerDiem(l.Days, l.Rate);
                default:
                    // Every kind except mileage and per_diem uses Gross, with a negative value
                    // clamped to 0.
                    return Math.Max(0, l.Gross);
            }
        }

        /// <summary>(gross, paid by company card, personal). Personal = gross − card.</summary>
        public static (long gross, long card, long personal) Totals(IEnumerable<ExpLine> lines)
        {
            long gross = 0, card = 0;
            if (lines != null)
                foreach (var l in lines)
                {
                    var a = Amount(l);
                    gross += a;
                    // This reads l.Card from every line, so a null line throws here even though
                    // Amount returns 0 for it.
                    if (l.Card)
                        card += a;
                }
            return (gross, card, gross - card);
        }

        /// <summary>Which rules a claim breaks, and who needs to approve it.</summary>
        public static ExpCheck Check(ExpSettings s, IList<ExpLine> lines, DateTime today)
        {
            var c = new ExpCheck();
            // A null or empty list is blocked with one "empty" breach, and the claim limit is
            // still checked after the loop.
            if (lines == null || lines.Count == 0)
                c.Breaches.Add(new ExpBreach { Kind = "empty" });
            long total = 0;
            if (lines != null)
                foreach (var l in lines)
                {
                    var amount = Amount(l);
                    total += amount;
                    if (amount <= 0)
                        c.Breaches.Add(new ExpBreach { Kind = "no_amount", Line = l.Id });
                    var p = s.Category(l.Category);
                    if (p.Limit > 0 && amount > p.Limit)
                        c.Breaches.Add(new ExpBreach { Kind = "cat_limit", Line = l.Id, Category = l.Category, Amount = amount, Limit = p.Limit });
                    // Only the "receipt" kind needs an attachment. The limit test is strictly
                    // greater-than, so an amount equal to ReceiptAbove passes.
                    if (l.Kind == "receipt" && l.Files == 0 && amount > s.ReceiptAbove)
                        c.Breaches.Add(new ExpBreach { Kind = "no_receipt", Line = l.Id, Amount = amount, Limit = s.ReceiptAbove });
                    // A Day that doesn't parse as yyyy-MM-dd is skipped without a breach. A future
                    // day gives a negative age and is never flagged.
                    if (DateTime.TryParseExact(l.Day ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
                        && (today - d).TotalDays > s.CutoffDays)
                        c.Breaches.Add(new ExpBreach { Kind = "old", Line = l.Id, Days = (int)(today - d).TotalDays, Limit = s.CutoffDays });
                    if ((l.Dup ?? "").Length > 0)
                        c.Breaches.Add(new ExpBreach { Kind = "duplicate", Line = l.Id, Dup = l.Dup });
                }
            // A ClaimLimit of 0 turns this check off.
            if (s.ClaimLimit > 0 && total > s.ClaimLimit)
                c.Breaches.Add(new ExpBreach { Kind = "claim_limit", Amount = total, Limit = s.ClaimLimit });
            c.Steps.AddRange(Approvers(s, c.NeedsOwner));
            return c;
        }

        /// <summary>Approver order: manager then owner with two steps, otherwise a single
        /// approver — the owner when needed or configured first.</summary>
        public static List<string> Approvers(ExpSettings s, bool needsOwner)
        {
            // With two steps both approvers always sign. If the owner is configured first, it
            // falls back to a single approver.
            if (s.Steps == 2 && s.First != "owner")
                return new List<string> { "manager", "owner" };
            return new List<string> { needsOwner || s.First == "owner" ? "owner" : "manager" };
        }
    }
}
