/*
 * Splits a table bill among 2 to 50 guests in one of three modes: by items, where guests take
 * exact fractions of bill lines; equally; or by fixed amounts in minor units. Validate checks a
 * plan and returns an error code, and Share throws on any error before calling Compute. Compute
 * turns the plan into per-line weights, spreads each line's gross, discount and quantity over the
 * guests plus an unallocated slot with Spread, then spreads the bill-level discount, service and
 * VAT. Money is handled as whole minor units and weights as Fraction values, so every split adds
 * back exactly to its source. Due and MergeGuests work on plans and results after a split.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace ZalteRio
{
    // تقسيم فاتورة الطاولة على الضيوف: حسب الأصناف بكسور دقيقة، أو بالتساوي،
    // أو بمبالغ محددة. الخصم والخدمة والضريبة تتوزع بالنسبة نفسها.
    public static class BillShares
    {
        public const string ErrGuests = "split_guests";
        public const string ErrItem = "split_bad_line";
        public const string ErrFraction = "split_bad_fraction";
        public const string ErrOver = "split_over_allocated";
        public const string ErrEmpty = "split_empty_share";
        public const string ErrAmounts = "split_bad_amounts";
        public const string ErrMode = "split_bad_mode";
        public const string ErrIncomplete = "split_unallocated";
        public const string ErrPaid = "split_paid";
        /// <summary>
        /// Largest denominator accepted for one guest's share of a line.
        /// </summary>
        public const long MaxDen = 50000;
        public static string Validate(Sale bill, SharePlan plan, out int bad)
        {
            // bad stays −1 unless the error belongs to one guest, in which case it holds that
            // guest's index; a return of "" means the plan is accepted.
            bad = -1;
            if (bill == null || plan == null || plan.Guests == null)
            {
                return ErrGuests;
            }
            // A null Mode is read as ByItems, here and in Compute.
            string mode = plan.Mode ?? SharePlan.ByItems;
            if (mode != SharePlan.ByItems && mode != SharePlan.Equally
                && mode != SharePlan.Amounts)
            {
                return ErrMode;
            }
            int n = plan.Guests.Count;
            if (n < 2 || n > 50)
            {
                return ErrGuests;
            }
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            for (int g = 0; g < n; g++)
            {
                ShareGuest gg = plan.Guests[g];
                if (gg == null)
                {
                    bad = g;
                    return ErrGuests;
                }
                // Empty Ids are not checked for repeats; Due adds up the guests that share one.
                if (!string.IsNullOrEmpty(gg.Id) && !ids.Add(gg.Id))
                {
                    bad = g;
                    return ErrGuests;
                }
            }
            // Guest checks run before this, so a bad guest list is reported even when the bill is
            // empty.
            if (bill.Total <= 0m)
            {
                return ErrEmpty;
            }
            if (mode == SharePlan.Amounts)
            {
                List<decimal> amts = new List<decimal>();
                foreach (ShareGuest gg in plan.Guests)
                {
                    amts.Add(Money.FromMinor(gg.Amount));
                }
                return BillSplit.ValidateAmounts(bill.Total, amts);
            }
            if (mode == SharePlan.Equally)
            {
                // Money.ToMinor of the total must be at least the guest count, so every guest can
                // receive at least one minor unit.
                return Money.ToMinor(bill.Total) >= n ? "" : ErrEmpty;
            }
            // التقسيم حسب الأصناف — المجموع بكسور دقيقة لا بفواصل عشرية.
            Fraction[] got = new Fraction[bill.Lines.Count];
            // A new Fraction array holds default values with a zero denominator, and adding to one
            // would throw, so each slot is first set to Zero.
            for (int i = 0; i < got.Length; i++)
            {
                got[i] = Fraction.Zero;
            }
            for (int g = 0; g < n; g++)
            {
                ShareGuest gg = plan.Guests[g];
                if (gg.Items == null || gg.Items.Count == 0)
                {
                    bad = g;
                    return ErrEmpty;
                }
                foreach (ShareItem it in gg.Items)
                {
                    if (it == null || it.Line < 0 || it.Line >= bill.Lines.Count)
                    {
                        bad = g;
                        return ErrItem;
                    }
                    // Each share must lie in (0, 1] with a denominator up to MaxDen. Several
                    // guests may share a line as long as their sum stays within one.
                    if (it.Num <= 0 || it.Den <= 0 || it.Den > MaxDen || it.Num > it.Den)
                    {
                        bad = g;
                        return ErrFraction;
                    }
                    // Because sums are exact, three shares of 1/3 add to exactly One and pass,
                    // while a fourth 1/3 on that line is rejected at once.
                    got[it.Line] = got[it.Line]
                        + new Fraction(it.Num, it.Den);
                    // لا يوزَّع من السطر أكثر من كله.
                    if (got[it.Line].CompareTo(Fraction.One) > 0)
                    {
                        bad = g;
                        return ErrOver;
                    }
                }
            }
            // ضيف لا يخصه شيء بعد الحساب يُرفض.
            ShareResult rr = Compute(bill, plan);
            // The full computation is run so that a guest whose share is wiped out by discounts is
            // caught; result guests keep plan order, so bad is the plan index.
            for (int i = 0; i < rr.Guests.Count; i++)
            {
                if (rr.Guests[i].Total <= 0m)
                {
                    bad = i;
                    return ErrEmpty;
                }
            }
            return "";
        }

        public static ShareResult Share(Sale bill, SharePlan plan)
        {
            int bad;
            // Validate's guest index is dropped here; callers that need it call Validate
            // themselves.
            string err = Validate(bill, plan, out bad);
            if (err.Length > 0)
            {
                throw new ArgumentException(err);
            }
            return Compute(bill, plan);
        }

        private static ShareResult Compute(Sale bill, SharePlan plan)
        {
            string mode = plan.Mode ?? SharePlan.ByItems;
            int n = plan.Guests.Count;
            // Results keep plan order, with null Ids and Names turned into "".
            ShareResult r = new ShareResult { Mode = mode, BillTotal = bill.Total };
            for (int g = 0; g < n; g++)
            {
                r.Guests.Add(new GuestShare
                {
                    Id = plan.Guests[g].Id ?? "",
                    Name = plan.Guests[g].Name ?? ""
                });
            }
            int L = bill.Lines.Count;
            // نسبة كل ضيف من كل سطر.
            Fraction[,] w = new Fraction[L, n];
            // w[l, g] is guest g's fraction of line l; like the array in Validate, it must be
            // filled with Zero before any addition.
            for (int l = 0; l < L; l++)
            {
                for (int g = 0; g < n; g++)
                {
                    w[l, g] = Fraction.Zero;
                }
            }
            long mMinor = Money.ToMinor(bill.Total);
            long[] amts = null; // مبلغ كل ضيف بالقروش (بالتساوي أو بالمبالغ)
            if (mode == SharePlan.ByItems)
            {
                for (int g = 0; g < n; g++)
                {
                    foreach (ShareItem it in plan.Guests[g].Items)
                    {
                        if (it != null && it.Line >= 0 && it.Line < L && it.Den > 0)
                        {
                            // Items on the same line add up, and items Validate would reject are
                            // skipped here instead of thrown on.
                            w[it.Line, g] = w[it.Line, g]
                                + new Fraction(it.Num, it.Den);
                        }
                    }
                }
            }
            else
            {
                amts = new long[n];
                if (mode == SharePlan.Equally)
                {
                    // Equal amounts come from TableBill.EvenShares; both fixed modes then take the
                    // amounts path below for the totals.
                    decimal[] eq = TableBill.EvenShares(bill.Total, n);
                    for (int g = 0; g < n; g++)
                    {
                        amts[g] = Money.ToMinor(eq[g]);
                    }
                }
                else
                {
                    for (int g = 0; g < n; g++)
                    {
                        amts[g] = plan.Guests[g].Amount;
                    }
                }
                for (int l = 0; l < L; l++)
                {
                    for (int g = 0; g < n; g++)
                    {
                        // Equally gives each guest 1/n of every line; Amounts weights each line by
                        // the guest's amount over the bill total in minor units, with Max guarding
                        // a zero total. These weights only shape the per-line pieces shown to
                        // guests.
                        w[l, g] = mode == SharePlan.Equally
                            ? new Fraction(1, n)
                            : new Fraction(amts[g], System.Math.Max(1, mMinor));
                    }
                }
            }
            // كل سطر يُقسم بنسب الضيوف، والباقي غير الموزع في الخانة الأخيرة.
            long[] taken = new long[n + 1];
            // taken[g] collects slot g's line gross minus line discount in minor units across all
            // lines, and the last slot collects the unallocated part.
            for (int l = 0; l < L; l++)
            {
                SaleLine sl = bill.Lines[l];
                Fraction[] wt = new Fraction[n + 1];
                Fraction sum = Fraction.Zero;
                for (int g = 0; g < n; g++)
                {
                    wt[g] = w[l, g];
                    sum = sum + wt[g];
                }
                // The unallocated slot gets whatever the guests leave of the line. Example: shares
                // of 1/2 and 1/4 on a line of 1000 minor units give 500, 250, and 250 unallocated.
                wt[n] = sum.CompareTo(Fraction.One) >= 0
                    ? Fraction.Zero : (Fraction.One - sum);
                long[] gs = Spread(Money.ToMinor(sl.Gross), wt);
                long[] ds = Spread(Money.ToMinor(sl.Discount), wt);
                // Quantities are spread in thousandths, so fractional quantities split by the same
                // weights as the money.
                long[] qs = Spread(Money.ToThousandths(sl.Qty), wt);
                for (int g = 0; g <= n; g++)
                {
                    // Zero-weight slots get no piece, so a guest's Lines holds only the lines they
                    // share.
                    if (wt[g].IsZero)
                    {
                        continue;
                    }
                    ShareLine piece = new ShareLine
                    {
                        Line = l,
                        Num = (long)wt[g].Num,
                        Den = (long)wt[g].Den,
                        Qty = Money.FromThousandths(qs[g]),
                        Gross = Money.FromMinor(gs[g]),
                        Discount = Money.FromMinor(ds[g]),
                        Name = sl.Name, Modifiers = sl.Modifiers ?? "", Unit = sl.Unit ?? ""
                    };
                    if (g < n)
                    {
                        r.Guests[g].Lines.Add(piece);
                    }
                    else
                    {
                        r.Unallocated.Add(piece);
                    }
                    taken[g] += gs[g] - ds[g];
                }
            }
            long discM = Money.ToMinor(bill.Discount);
            long svcM = Money.ToMinor(bill.Service);
            long vatM = Money.ToMinor(bill.Vat);
            long[] gDisc;
            long[] gSvc;
            long[] gVat;
            long[] gNet = new long[n + 1];
            long[] gTotal = new long[n + 1];
            if (amts == null)
            {
                // الخصم ثم الخدمة ثم الضريبة: بنسبة ما أخذه كل ضيف، والباقي
                // غير الموزع يحمل نصيبه من كل بند.
                gDisc = Spread(discM, Weights(taken));
                // Net is goods less the discount share; service then follows net and VAT follows
                // net plus service, so each slot carries each charge in proportion to what it
                // took.
                for (int g = 0; g <= n; g++)
                {
                    gNet[g] = taken[g] - gDisc[g];
                }
                gSvc = Spread(svcM, Weights(gNet));
                long[] gVatW = new long[n + 1];
                for (int g = 0; g <= n; g++)
                {
                    gVatW[g] = gNet[g] + gSvc[g];
                }
                gVat = Spread(vatM, Weights(gVatW));
                for (int g = 0; g <= n; g++)
                {
                    // VAT joins the total only when bill.VatAdded; otherwise gVat is still
                    // reported but not added.
                    gTotal[g] = gNet[g] + gSvc[g] + (bill.VatAdded ? gVat[g] : 0);
                }
            }
            else
            {
                // المبالغ المحددة: الخدمة والضريبة والخصم بنسبة مبلغ كل ضيف.
                long[] given = new long[n + 1];
                // The unallocated slot of given stays 0, so every unit of service, VAT and
                // discount goes to a guest.
                for (int g = 0; g < n; g++)
                {
                    given[g] = amts[g];
                }
                Fraction[] wA = Weights(given);
                gSvc = Spread(svcM, wA);
                gVat = Spread(vatM, wA);
                gDisc = Spread(discM, wA);
                for (int g = 0; g < n; g++)
                {
                    gTotal[g] = given[g];
                    // The fixed amount is the guest's total, and net and goods are worked back
                    // from it. Example: amount 5000, service 500, VAT not added, discount 200
                    // gives net 4500 and goods 4700.
                    gNet[g] = given[g] - gSvc[g] - (bill.VatAdded ? gVat[g] : 0);
                }
                for (int g = 0; g < n; g++)
                {
                    taken[g] = gNet[g] + gDisc[g];
                }
                // Fixed amounts leave nothing unallocated, so this slot is zeroed here, and the
                // unallocated pieces are cleared below.
                taken[n] = 0;
            }
            for (int g = 0; g < n; g++)
            {
                GuestShare gs = r.Guests[g];
                gs.Goods = Money.FromMinor(taken[g]);
                gs.Discount = Money.FromMinor(gDisc[g]);
                gs.Net = Money.FromMinor(gNet[g]);
                gs.Service = Money.FromMinor(gSvc[g]);
                gs.Vat = Money.FromMinor(gVat[g]);
                gs.Total = Money.FromMinor(gTotal[g]);
                // Rounding is the gap between this share and what Alone computes for the same
                // goods and discount billed by themselves.
                gs.Rounding = gs.Total - Alone(bill, gs);
            }
            r.UnallocatedGoods = Money.FromMinor(taken[n]);
            r.UnallocatedDiscount = Money.FromMinor(gDisc[n]);
            r.UnallocatedService = Money.FromMinor(gSvc[n]);
            r.UnallocatedVat = Money.FromMinor(gVat[n]);
            r.UnallocatedTotal = amts == null ? Money.FromMinor(gTotal[n]) : 0m;
            if (amts != null)
            {
                r.Unallocated.Clear();
            }
            return r;
        }

        // ما كان الضيف سيدفعه لو حُسبت حصته فاتورةً وحدها.
        private static decimal Alone(Sale bill, GuestShare gs)
        {
            // Builds a one-line Sale priced at the guest's goods, with the guest's discount at
            // bill level and the bill's VAT and service settings, and returns that sale's Total.
            Sale one = new Sale { VatPercent = bill.VatPercent, VatAdded = bill.VatAdded,
                ServicePercent = bill.ServicePercent };
            one.Lines.Add(new SaleLine
            {
                Qty = 1m, Price = gs.Goods, Discount = 0m
            });
            one.Discount = gs.Discount;
            return one.Total;
        }

        // أوزان بنسبة المبالغ؛ إن كان المجموع صفراً فالوزن كله للأول.
        private static Fraction[] Weights(long[] amounts)
        {
            // Summing in BigInteger keeps many long amounts from overflowing. Example: 300 and 100
            // give weights 3/4 and 1/4.
            BigInteger sum = 0;
            foreach (long a in amounts)
            {
                sum += a;
            }
            Fraction[] w = new Fraction[amounts.Length];
            for (int i = 0; i < w.Length; i++)
            {
                w[i] = sum == 0 ? (i == 0 ? Fraction.One : Fraction.Zero)
                    : new Fraction(amounts[i], sum);
            }
            return w;
        }

        // يوزع المبلغ على الأوزان بلا ضياع: الأجزاء الصحيحة أولاً، ثم الوحدات
        // الباقية لأكبر الكسور.
        public static long[] Spread(long amount, Fraction[] weights)
        {
            int n = weights.Length;
            long[] outc = new long[n];
            if (n == 0 || amount == 0)
            {
                return outc;
            }
            // Works on the absolute amount and restores the sign at the end, so a negative amount
            // splits as the mirror of the positive one.
            int sgn = amount < 0 ? -1 : 1;
            BigInteger a = BigInteger.Abs(amount);
            BigInteger usedSum = 0;
            Fraction[] rem = new Fraction[n];
            for (int i = 0; i < n; i++)
            {
                Fraction wgt = weights[i];
                // Zero and negative weights receive nothing, neither a floor share nor a leftover
                // unit.
                if (wgt.IsZero || wgt.Num < 0)
                {
                    rem[i] = Fraction.Zero;
                    continue;
                }
                BigInteger portion = a * wgt.Num;
                BigInteger fl = BigInteger.Divide(portion, wgt.Den);
                outc[i] = (long)fl;
                usedSum += fl;
                // rem keeps each slot's fractional part, measured in units, to rank the slots for
                // leftover units.
                rem[i] = new Fraction(portion - fl * wgt.Den, wgt.Den);
            }
            // Example: 10 over three weights of 1/3 gives floors of 3, 3 and 3 with 1 unit left;
            // the remainders tie, so the first slot wins, giving 4, 3, 3. When the weights sum to
            // one, fewer units are left than there are positive weights, so each slot gains at
            // most one.
            long left = (long)(a - usedSum);
            for (int k = 0; k < left; k++)
            {
                int best = -1;
                for (int i = 0; i < n; i++)
                {
                    if (weights[i].IsZero || weights[i].Num < 0)
                    {
                        continue;
                    }
                    if (best < 0 || rem[i].CompareTo(rem[best]) > 0)
                    {
                        best = i; // عند التعادل يفوز الأسبق
                    }
                }
                if (best < 0)
                {
                    // لا وزن صالح: الباقي للأخير
                    best = n - 1;
                }
                outc[best] += 1;
                rem[best] = Fraction.Zero - Fraction.One; // لا يأخذ وحدة ثانية
            }
            if (sgn < 0)
            {
                for (int i = 0; i < n; i++)
                {
                    outc[i] = -outc[i];
                }
            }
            return outc;
        }

        // ما بقي على كل ضيف لم يدفع بعد، بنسبة حصته، بعد طرح ما دُفع.
        // يرجع null إن غطى المدفوع الفاتورة وبقي ضيوف لم يدفعوا.
        public static Dictionary<string, long> Due(ShareResult r,
            decimal billTotal, IDictionary<string, long> paid)
        {
            Dictionary<string, long> due = new Dictionary<string, long>(StringComparer.Ordinal);
            long settled = 0;
            List<int> open = new List<int>();
            // A guest counts as paid when paid holds a positive amount for their Id; every guest
            // with that Id is then recorded as owing 0.
            for (int g = 0; g < r.Guests.Count; g++)
            {
                long p;
                if (paid != null && paid.TryGetValue(r.Guests[g].Id, out p) && p > 0)
                {
                    // Guests sharing one Id are one payer, so their payment counts once.
                    if (!due.ContainsKey(r.Guests[g].Id))
                    {
                        settled += p;
                    }
                    due[r.Guests[g].Id] = 0;
                }
                else
                {
                    open.Add(g);
                }
            }
            // remain is the bill total in minor units less all payments, spread over the open
            // guests by their own Totals. Example: a bill of 10000 with one payment of 6000 and
            // open totals 3000 and 1000 leaves dues of 3000 and 1000.
            long remain = Money.ToMinor(billTotal) - settled;
            if (open.Count == 0)
            {
                return due;
            }
            if (remain <= 0)
            {
                return null;
            }
            long[] wts = new long[open.Count];
            for (int i = 0; i < open.Count; i++)
            {
                // Negative totals weigh zero; if every weight is zero, Weights puts the whole
                // remainder on the first open guest.
                wts[i] = Math.Max(0, Money.ToMinor(r.Guests[open[i]].Total));
            }
            long[] shares = Spread(remain, Weights(wts));
            for (int i = 0; i < open.Count; i++)
            {
                long prev;
                due.TryGetValue(r.Guests[open[i]].Id, out prev);
                // Open guests that share an Id have their dues added together under that Id.
                due[r.Guests[open[i]].Id] = prev + shares[i];
            }
            return due;
        }

        // دمج ضيف في آخر: أصنافه ومبلغه تنتقل إلى الهدف ويخرج من التقسيم.
        public static SharePlan MergeGuests(SharePlan plan, ShareResult shared,
            string from, string into)
        {
            // التقسيم بالتساوي يصير أولاً مبالغ ثابتة من نتيجته.
            if (plan != null && plan.Mode == SharePlan.Equally && shared != null)
            {
                // Guests are paired with the shared result by index, up to the shorter of the two
                // lists.
                SharePlan amt = new SharePlan { Mode = SharePlan.Amounts };
                for (int g = 0; g < plan.Guests.Count && g < shared.Guests.Count; g++)
                {
                    amt.Guests.Add(new ShareGuest
                    {
                        Id = plan.Guests[g].Id, Name = plan.Guests[g].Name,
                        Amount = Money.ToMinor(shared.Guests[g].Total)
                    });
                }
                plan = amt;
            }
            // A null plan, from equal to into, or an Id found in no guest all throw with
            // ErrGuests.
            if (plan == null || from == into)
            {
                throw new ArgumentException(ErrGuests);
            }
            ShareGuest src = null, dst = null;
            foreach (ShareGuest g in plan.Guests)
            {
                if (g.Id == from) { src = g; }
                if (g.Id == into) { dst = g; }
            }
            if (src == null || dst == null)
            {
                throw new ArgumentException(ErrGuests);
            }
            SharePlan merged = new SharePlan { Mode = plan.Mode };
            foreach (ShareGuest g in plan.Guests)
            {
                if (g == src)
                {
                    continue; // يغادر التقسيم تماماً
                }
                ShareGuest copy = new ShareGuest
                {
                    Id = g.Id, Name = g.Name, Amount = g.Amount
                };
                // The copy gets a new list, but it holds the input plan's ShareItem objects;
                // merging swaps items rather than changing them, so the input plan is left
                // unchanged.
                copy.Items.AddRange(g.Items);
                if (g == dst)
                {
                    copy.Amount += src.Amount;
                    foreach (ShareItem it in src.Items)
                    {
                        // يُجمع مع حصة الهدف من السطر نفسه في كسر واحد.
                        ShareItem same = null;
                        // If the target has several items on this line, only the last of them is
                        // combined with the source's item.
                        foreach (ShareItem mine in copy.Items)
                        {
                            if (mine.Line == it.Line)
                            {
                                same = mine;
                            }
                        }
                        if (same == null)
                        {
                            copy.Items.Add(new ShareItem(it.Line, it.Num, it.Den));
                        }
                        else
                        {
                            // Example: 1/3 from the target plus 1/6 from the source becomes one
                            // item of 1/2.
                            Fraction sum = new Fraction(same.Num, same.Den)
                                + new Fraction(it.Num, it.Den);
                            copy.Items.Remove(same);
                            copy.Items.Add(new ShareItem(it.Line,
                                (long)sum.Num, (long)sum.Den));
                        }
                    }
                }
                merged.Guests.Add(copy);
            }
            return merged;
        }

        /// <summary>
        /// Each of k guests sharing a line equally takes 1/k; a k of zero or less gives the whole
        /// line.
        /// </summary>
        public static ShareItem Equal(int line, int k)
        {
            return new ShareItem(line, 1, Math.Max(1, k));
        }

        /// <summary>
        /// Example: taking 1 of a line quantity of 3 gives 1000/3000 in thousandths, which Fraction
        /// reduces to 1/3; a zero line quantity falls back to a denominator of 1.
        /// </summary>
        public static ShareItem OfQty(int line, decimal q, decimal qty)
        {
            // الكسر = الكمية المأخوذة على كمية السطر.
            Fraction f = new Fraction(Money.ToThousandths(q),
                Math.Max(1, Money.ToThousandths(Math.Abs(qty))));
            return new ShareItem(line, (long)f.Num, (long)f.Den);
        }

        // سطر سجل لكل تقسيم.
        public static string Audit(ShareResult r, string by, DateTime when)
        {
            // Passes the kind "guests", the mode, the guest count as invariant text and the bill
            // total to BillSplit.Audit.
            return BillSplit.Audit("guests", r.Mode,
                r.Guests.Count.ToString(CultureInfo.InvariantCulture),
                r.BillTotal, by, when);
        }
    }
}
