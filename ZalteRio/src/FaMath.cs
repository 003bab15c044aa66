using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The depreciation arithmetic, pure: integer piastre in, integer out.
    /// The books, the balance sheet and the statement have to agree, and "agree"
    /// means one function they all call.</summary>
    public static class FaMath
    {
        /// <summary>Round-half-up, the one rounding rule used throughout. Banker's
        /// rounding here would leave asset accounts that do not reconcile with the
        /// depreciation they charged.</summary>
        public static long Round(decimal x) { return (long)Math.Round(x, 0, MidpointRounding.AwayFromZero); }

        /// <summary>Every line the asset will ever be charged, in order. Deterministic:
        /// the same basis, the same result, so an asset that is not running yet can
        /// show a forecast without writing one row and the forecast can never drift
        /// from the months that are eventually posted — both read this.</summary>
        public static List<FaRow> Schedule(FaBasis b)
        {
            var o = new List<FaRow>();
            // No schedule at all for a missing basis, a non-positive life or a non-positive cost;
            // every caller then reads an accumulated figure of 0.
            if (b == null || b.Life <= 0 || b.Cost <= 0) return o;
            var acquired = b.Start.Date;
            int dim = DateTime.DaysInMonth(acquired.Year, acquired.Month);
            // The first month is charged for the days from acquisition to month end: acquired on
            // the 21st of a 30-day month gives 10/30, a third of a month.
            decimal firstFraction = (decimal)(dim - acquired.Day + 1) / dim, full = b.Life;
            decimal used = 0;                       // months charged, fractional
            long accum = 0, adj = 0;
            // Salvage can exceed cost, so the depreciable balance is clamped at zero rather than
            // going negative.
            decimal rateUsed = 0; long accumAtRate = 0, balance = Math.Max(0, b.Cost - b.Salvage);
            string first = FaDates.Month(acquired);
            // A revaluation is a fact about one month. One dated before the asset ever
            // ran belongs to the basis; any later one changes the balance in the month
            // it happened in, and only there.
            var adjByMonth = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var a in b.Adjust)
            {
                if (a == null || a.Amount == 0) continue;
                // Month ids are zero-padded "yyyy-MM", so an ordinal compare orders them by date.
                if (FaDates.Compare(a.Month, first) < 0) adj += a.Amount;   // before it ever ran
                else
                {
                    // Two adjustments filed against the same month are summed into one entry.
                    long x; adjByMonth.TryGetValue(a.Month, out x);
                    adjByMonth[a.Month] = x + a.Amount;
                }
            }
            // Recomputed because the pre-run adjustments gathered above raise or lower the
            // depreciable base.
            balance = Math.Max(0, b.Cost + adj - b.Salvage);
            // An asset taken on mid-life: every month up to and INCLUDING the opening
            // month is one rebooked lump, and the schedule continues after it from the
            // figure the books carry.
            bool opening = b.OpeningMonth.Length > 0 && FaDates.Compare(b.OpeningMonth, first) >= 0;
            // An opening month exactly one before acquisition has no loop month to sit on, so its
            // lump is written as a row of its own, with zero fraction, ahead of the loop.
            if (b.OpeningMonth.Length > 0 && b.OpeningMonth == FaDates.AddMonths(first, -1))
            {
                // The rebooked accumulated figure is capped at what the asset can ever be charged,
                // so the carrying amount never falls below salvage.
                accum = Math.Min(b.OpeningAccum, Math.Max(0, b.Cost + adj - b.Salvage));
                rateUsed = 0; accumAtRate = accum;
                balance = Math.Max(0, b.Cost + adj - accum - b.Salvage);
                o.Add(new FaRow { Month = b.OpeningMonth, Fraction = 0, FromDay = 1, ToDay = 1, Opening = true,
                                  Accum = accum, Nbv = b.Cost + adj - accum });
            }
            var month = new DateTime(acquired.Year, acquired.Month, 1);
            // The guard stops the loop even if fractional months never quite reach the full life;
            // the two extra turns allow for a partial first and last month.
            for (int guard = 0; used < full && guard < FaKeys.MaxLifeMonths + 2; guard++)
            {
                int dim2 = DateTime.DaysInMonth(month.Year, month.Month);
                // After a partial first month, the final month takes only the remainder: a life of
                // 12 with 1/3 used first leaves 2/3 for month 13.
                decimal f = guard == 0 ? Math.Min(firstFraction, full) : Math.Min(1, full - used);
                int from = guard == 0 ? acquired.Day : 1;
                // A partial last month ends the day before the acquisition day, so the life closes
                // on its anniversary; the first month always runs to month end.
                int to = f >= 1 || guard == 0 ? dim2 : Math.Max(1, Math.Min(dim2, acquired.Day - 1));
                used += f;
                bool last = used >= full;
                string m = FaDates.Month(month);
                var row = new FaRow { Month = m, Fraction = f, FromDay = from, ToDay = to };
                if (opening && FaDates.Compare(m, b.OpeningMonth) <= 0)
                {
                    // The opening lump carries these months, so nothing is charged in them.
                    row.Opening = true;
                    // The lump is also laid down on the last month of the life, so a life that
                    // ends before the opening month still carries the booked figure.
                    if (m == b.OpeningMonth || last)
                    {
                        // The lump is laid down here, and the line after it starts from it.
                        accum = Math.Min(b.OpeningAccum, Math.Max(0, b.Cost + adj - b.Salvage));
                        // Rebasing here makes the straight line spread only what the books have
                        // not yet charged over the months that remain.
                        rateUsed = used; accumAtRate = accum;
                        balance = Math.Max(0, b.Cost + adj - accum - b.Salvage);
                    }
                }
                else if (b.Method == FaKeys.Declining)
                {
                    // The declining carrying amount includes every adjustment applied so far, so a
                    // revaluation changes the next month's charge.
                    long nbvNow = b.Cost + adj - accum;
                    long floor = Math.Max(0, nbvNow - b.Salvage);
                    // The yearly rate applies to the carrying amount, month by month. The
                    // last row of the life closes the book down to salvage, so carrying +
                    // salvage = cost once the life is over.
                    long raw = last ? floor : Math.Min(floor, Math.Max(0,
                        Round((nbvNow * b.Rate) * f / 120000)));
                    row.Charge = raw; accum += raw;
                }
                else
                {
                    // The span is measured from the last rebase, so each adjustment or opening
                    // lump starts a fresh even spread.
                    decimal span = full - rateUsed;
                    // The target is the accumulated figure at the last rebase plus the
                    // balance's share of the months run since; the last month takes the
                    // whole balance.
                    long target = last || span <= 0 ? accumAtRate + balance
                        : accumAtRate + Round(balance * (used - rateUsed) / span);
                    // Charges come from the cumulative target rather than per-month rounding, so
                    // rounding never accumulates drift; a falling target gives zero, never a
                    // credit.
                    long raw = Math.Max(0, target - accum);
                    row.Charge = raw; accum += raw;
                }
                // The adjustment applies after the month's charge, so it first affects the
                // following months.
                if (adjByMonth.TryGetValue(m, out long built))
                {
                    adj += built;
                    row.Adjust = built;
                    // A built-in adjustment rebases the rest of the life on what the
                    // asset owes from this month on.
                    rateUsed = used; accumAtRate = accum;
                    balance = Math.Max(0, b.Cost + adj - accum - b.Salvage);
                }
                row.Accum = accum;
                // The carrying amount includes adjustments, so it may differ from cost less the
                // charges.
                row.Nbv = b.Cost + adj - accum;
                o.Add(row);
                month = month.AddMonths(1);
            }
            return o;
        }

        /// <summary>Accumulated depreciation up to and INCLUDING one month — the
        /// schedule's number for the last month charged.</summary>
        public static long AccumThrough(List<FaRow> rows, string month)
        {
            long a = 0;
            foreach (var r in rows)
            {
                // Rows are in month order, so the first later month ends the scan; a month before
                // the schedule gives 0.
                if (FaDates.Compare(r.Month, month) > 0) break;
                a = r.Accum;
            }
            return a;
        }
        /// <summary>Accumulated depreciation as the schedule stands — built-in
        /// adjustments included.</summary>
        public static long AccumThrough(FaBasis b, string month)
        {
            return AccumThrough(Schedule(b), month);
        }

        /// <summary>Built-in adjustments on the books up to and INCLUDING one month —
        /// the figure the carrying amount at a date is built from. An empty month
        /// takes the asset's whole history.</summary>
        public static long AdjustThrough(FaBasis b, string month)
        {
            long s = 0;
            foreach (var a in b.Adjust)
                if (a != null && (month.Length == 0 || FaDates.Compare(a.Month, month) <= 0)) s += a.Amount;
            return s;
        }

        /// <summary>Accumulated depreciation at one day: the months before it as
        /// scheduled, plus the day's share of its own month's charge. A month covered
        /// by an opening lump counts whole.</summary>
        public static long AccumAt(FaBasis b, DateTime day)
        {
            var rows = Schedule(b);
            string m = FaDates.Month(day);
            FaRow r = null;
            foreach (var x in rows) if (x.Month == m) { r = x; break; }
            // A day outside the schedule, or in an opening month, takes the accumulated figure
            // through that whole month.
            if (r == null || r.Opening) return AccumThrough(rows, m);
            long through = AccumThrough(rows, FaDates.AddMonths(m, -1));
            // The day share is taken over the days the row covers, so a partial first month is
            // prorated over its own days, not the calendar month.
            int dim = Math.Max(1, r.ToDay - r.FromDay + 1);
            int elapsed = Math.Max(0, Math.Min(dim, day.Day - r.FromDay + 1));
            return through + Round((decimal)r.Charge * elapsed / dim);
        }

        /// <summary>What the schedule owes through a month beyond what has been
        /// posted. <paramref name="month"/> is "yyyy-MM".</summary>
        public static long Charge(FaBasis b, long posted, string month)
        {
            // A negative result means more was posted than the schedule owes through that month.
            return AccumThrough(Schedule(b), month) - posted;
        }

        /// <summary>Cost plus every built-in adjustment, less accumulated depreciation
        /// as posted — the signed figure the balance sheet sums per asset account.</summary>
        public static long Carrying(FaBasis b, long posted)
        {
            // The empty month takes every adjustment, even one dated after the last posting.
            return b.Cost + AdjustThrough(b, "") - posted;
        }

        /// <summary>The amounts a disposal posts: cost and accumulated depreciation
        /// come off at their balances, additions raising the cost and reductions the
        /// accumulated depreciation; the difference against the net proceeds is the
        /// gain or loss on disposal.</summary>
        public static FaDisposalAmounts Disposal(FaBasis b, long posted, DateTime day, long proceedsNet)
        {
            var r = new FaDisposalAmounts();
            long addedCost = 0, removedAccum = 0;
            foreach (var a in b.Adjust)
                if (a != null) { if (a.Amount > 0) addedCost += a.Amount; else removedAccum -= a.Amount; }
            r.AccumAt = AccumAt(b, day);
            // Only what had not been charged until the day of sale; what was has been
            // posted already.
            r.DepDelta = r.AccumAt - posted;
            r.CostTotal = b.Cost + addedCost;
            r.AccumTotal = r.AccumAt + removedAccum;
            r.Nbv = r.CostTotal - r.AccumTotal;
            // Positive is a gain, negative a loss.
            r.Gain = proceedsNet - r.Nbv;
            return r;
        }

        /// <summary>Output VAT on a net amount at hundredths of a percent, rounded
        /// half-up.</summary>
        public static long Vat(long net, long rateHundredths)
        {
            // Rate is hundredths of a percent: 1,000 net at 1400 gives 140; a zero or negative net
            // or rate gives 0.
            return rateHundredths <= 0 || net <= 0 ? 0 : Round(net * (decimal)rateHundredths / 10000);
        }
    }

    /// <summary>Fixed-asset register: names, statuses, and the depreciation
    /// method.</summary>
    public static class FaKeys
    {
        public const string Module = "assets";
        public const string Plan = "assets";
        public const string Switch = "fa_on";
        public const string RightView = "assets_view";
        public const string RightManage = "assets_manage";
        public const string AlertWarranty = "fa_warranty";
        public const string AlertRun = "fa_run";
        public const string AlertCount = "fa_count";

        public const string StraightLine = "sl";
        public const string Declining = "db";
        public static bool KnownMethod(string m)
        {
            // A null method is looked up as empty and is not known.
            return Array.IndexOf(Methods, m ?? "") >= 0;
        }
        // In use / in store / being repaired keep depreciating; a disposed one does not.
        public const string InUse = "in_use", InStore = "in_store", Repair = "repair", Disposed = "disposed";
        public const string SrcBill = "bill", SrcPaid = "paid";
        /// <summary>An asset taken on mid-life, its depreciation already charged.</summary>
        public const string SrcBooks = "books";
        public static bool KnownStatus(string s)
        {
            return Array.IndexOf(Statuses, s ?? "") >= 0;
        }
        public static bool LiveStatus(string s)
        {
            return Array.IndexOf(LiveStatuses, s ?? "") >= 0;
        }
        public static bool KnownSource(string s)
        {
            return Array.IndexOf(Sources, s ?? "") >= 0;
        }

        public const string ProceedsNone = "none", ProceedsCash = "cash", ProceedsBank = "bank", ProceedsInvoice = "invoice";
        public static bool KnownProceeds(string s)
        {
            return Array.IndexOf(ProceedsModes, s ?? "") >= 0;
        }
        /// <summary>Who posted a book-ledger entry.</summary>
        public const string BooksSource = "fa.asset";
        public const string ErrMoved = "fa_moved";

        public const string KAuto = "auto";
        public const string KWarrantyDays = "warranty_days", KCountDays = "count_days";
        public const int WarrantyDaysDefault = 30, CountDaysDefault = 7;

        public static readonly string[] Methods = { StraightLine, Declining };
        public static readonly string[] Statuses = { InUse, InStore, Repair, Disposed };
        public static readonly string[] LiveStatuses = { InUse, InStore, Repair };
        public static readonly string[] Sources = { SrcBill, SrcPaid, SrcBooks };
        public static readonly string[] ProceedsModes = { ProceedsNone, ProceedsCash, ProceedsBank, ProceedsInvoice };
        public const int MaxName = 120;
        public const int MaxText = 500;                // note, reason, recipient — operator words
        public const int MaxSerial = 60;               // a maker's mark, not a description
        public const int MaxLocation = 80;
        // A Life of 0 divides by zero and a huge one would charge dust for ever.
        public const int MaxLifeMonths = 1200;
        // Ceilings to refuse runaway input, not operational limits.
        public const int MaxAssets = 3000, MaxCategories = 60, MaxCountLines = 3000;
        /// <summary>
        /// Amounts are integer piastre.
        /// </summary>
        public const long MaxAmount = 100000000000000L;    // a hundred trillion piastre

        public static string Tag(long no) { return "FA-" + no.ToString("D6", CultureInfo.InvariantCulture); }

        /// <summary>A no out of what an operator typed, or 0. Accepts the bare number, the stored
        /// prefix and any zero padding the printouts add — nothing else.</summary>
        public static long ParseTag(string code)
        {
            // Spaces and dashes are removed before the prefix is stripped, so "fa - 000042" parses
            // as 42.
            string s = (code ?? "").Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");
            if (s.StartsWith("FA", StringComparison.Ordinal)) s = s.Substring(2);
            // Twelve digits at most always fits a long; zero and blank read as 0, meaning no tag.
            if (s.Length == 0 || s.Length > 12) return 0;
            foreach (char ch in s) if (ch < '0' || ch > '9') return 0;
            long n;
            return long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > 0 ? n : 0;
        }

        /// <summary>Twice the straight line's yearly rate over the same life, at
        /// hundredths of a percent and capped at 100% — a 60-month machine rates at
        /// 4000 (40% a year).</summary>
        public static int DefaultRate(int lifeMonths)
        {
            if (lifeMonths <= 0) return 0;
            // 240000 is twice 10000 hundredths spread over years of 12 months: 60 months gives
            // 4000, and very short lives are capped at 10000.
            long raw = 240000L / lifeMonths;
            return (int)Math.Min(10000, Math.Max(1, raw));
        }
    }

    public sealed class FaSettings
    {
        public bool On;                            // the module's on/off switch
        public string Check()
        {
            // The first setting out of range is returned as its key; empty means valid.
            if (WarrantyDays < 1 || WarrantyDays > 365) return FaKeys.KWarrantyDays;
            if (CountDays < 1 || CountDays > 90) return FaKeys.KCountDays;
            return "";
        }
        public bool M8Imported;
        public bool Auto = true;
        public int WarrantyDays = FaKeys.WarrantyDaysDefault, CountDays = FaKeys.CountDaysDefault;
        public string LastRun = "";
    }
}
