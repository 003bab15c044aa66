/*
 * Validates fixed assets, builds their monthly depreciation schedule and produces posting lines
 * for a monthly charge or a disposal. Schedule recomputes every month from Start on each call.
 * Next picks the one month after LastMonth and checks the stored Accumulated against the
 * recomputed opening, and Depreciation then turns that row into lines. Disposal requires
 * depreciation to be booked up to the month before the disposal day. Amounts are long minor units,
 * rounded half away from zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalteRio.Suite;

namespace ZalteRio.Books
{
    public sealed class BooksAsset
    {
        public string Id="", Name="", Branch="main", Acquired="", Start="", Method="straight_line", Note="",
            AssetAccount="", AccumulatedAccount="", ExpenseAccount="", LastMonth="", Disposed="", SourceJournal="",
            SourceLine="", OpeningJournal="", OpeningLine="";
        public long Cost, Residual, OpeningDepreciation, Accumulated, AnnualRate, Version;
        public int LifeMonths = 60;
        public bool Active = true;
    }
    public sealed class BooksDepreciation { public string Month=""; public long Opening,Charge,Closing,Accumulated; }
    public sealed class BooksAssetDisposal {
        public string Day="", Account="", GainAccount="", LossAccount="", Reference="", Journal="";
        public long Proceeds,Carrying,Gain;
    }
    public static class BooksAssets
    {
        public static void Validate(BooksAsset? a)
        {
            // The amounts must satisfy 0 ≤ Residual ≤ Cost and OpeningDepreciation ≤ Accumulated ≤
            // Cost − Residual, and the three accounts must be distinct identifiers.
            if (a == null || !BooksKeys.Identifier(a.Id) || !BooksKeys.Identifier(a.Branch) || string.IsNullOrWhiteSpace(a.Name) || a.Name.Length>200 || (a.Note??"").Length>2000 ||
                a.Cost <= 0 || a.Residual < 0 || a.Residual > a.Cost || a.OpeningDepreciation<0 ||
                a.OpeningDepreciation>a.Cost-a.Residual || a.Accumulated<a.OpeningDepreciation || a.Accumulated>a.Cost-a.Residual ||
                a.LifeMonths < 1 || a.LifeMonths > 1200 || (a.Method != "straight_line" && a.Method != "declining_balance") ||
                (a.Method=="declining_balance" && (a.AnnualRate<1 || a.AnnualRate>10000)) ||
                !BooksKeys.Identifier(a.AssetAccount) || !BooksKeys.Identifier(a.AccumulatedAccount) ||
                !BooksKeys.Identifier(a.ExpenseAccount) || a.AssetAccount == a.AccumulatedAccount ||
                a.AssetAccount == a.ExpenseAccount || a.AccumulatedAccount == a.ExpenseAccount)
                throw new BooksException("bks_invalid_entry");
            a.LastMonth=a.LastMonth??""; a.Disposed=a.Disposed??""; a.Note=a.Note??"";
            var acquired=BooksKeys.ParseDay(a.Acquired); var start=BooksKeys.ParseMonth(a.Start);
            if (BooksKeys.ParseMonth(BooksKeys.Month(acquired))>start) throw new BooksException("bks_invalid_date");
            if (start.Year < 2 || acquired.Year<2) throw new BooksException("bks_invalid_date");
            // AddMonths is tried only so that a life running past the calendar's range is rejected
            // as a date error.
            try{start.AddMonths(a.LifeMonths);}catch(ArgumentOutOfRangeException){throw new BooksException("bks_invalid_date");}
            // LastMonth may be as early as the month before Start, and from that value Next also
            // expects Start.
            if (a.LastMonth.Length>0 && BooksKeys.ParseMonth(a.LastMonth)<start.AddMonths(-1)) throw new BooksException("bks_invalid_date");
            if (a.Disposed.Length>0) BooksKeys.ParseDay(a.Disposed);
        }
        public static List<BooksDepreciation> Schedule(BooksAsset a, string through)
        {
            Validate(a); var start=BooksKeys.ParseMonth(a.Start); var end=BooksKeys.ParseMonth(through);
            // Counts the months from Start through the given month inclusive and caps them at
            // LifeMonths; a through month before Start gives an empty list.
            var count=(end.Year-start.Year)*12+end.Month-start.Month+1; var rows=new List<BooksDepreciation>();
            if (count<=0) return rows; count=Math.Min(count,a.LifeMonths);
            var acc=a.OpeningDepreciation; var basis=checked(a.Cost-a.Residual-a.OpeningDepreciation); long alloc=0;
            for (var i=0;i<count;i++)
            {
                var month=start.AddMonths(i);
                if(a.Disposed.Length>0 && string.CompareOrdinal(BooksKeys.Month(month),a.LastMonth)>0) break;
                var opening=a.Cost-acc;
                // Straight line allocates cumulatively: each charge is the rounded total due by
                // month i+1 minus what earlier months took, so a basis of 1000 over 3 months gives
                // 333, 334 and then the remainder. Declining balance takes opening × AnnualRate /
                // 10000 / 12, so an opening of 12000 at rate 2000 gives 200, and the charge never
                // takes the value below Residual.
                var charge=a.Method=="straight_line"
                    ? Round((decimal)basis*(i+1)/a.LifeMonths)-alloc
                    : Math.Min(opening-a.Residual, Round((decimal)opening*a.AnnualRate/120000m));
                // The final life month absorbs every rounding leftover, so Closing lands exactly
                // on Residual.
                if (i==a.LifeMonths-1) charge=opening-a.Residual;
                acc=checked(acc+charge); if(a.Method=="straight_line") alloc=Round((decimal)basis*(i+1)/a.LifeMonths);
                rows.Add(new BooksDepreciation{Month=BooksKeys.Month(month),Opening=opening,Charge=charge,Closing=a.Cost-acc,Accumulated=acc});
            }
            return rows;
        }
        public static BooksDepreciation Next(BooksAsset a, string month)
        {
            Validate(a); BooksKeys.ParseMonth(month); if(!a.Active || a.Disposed.Length>0) throw new BooksException("bks_invalid_entry");
            var expected=a.LastMonth.Length==0?a.Start:BooksKeys.Month(BooksKeys.ParseMonth(a.LastMonth).AddMonths(1));
            if(month!=expected) throw new BooksException("bks_invalid_date");
            var rows=Schedule(a,month);
            if(rows.Count==0||rows[rows.Count-1].Month!=month) throw new BooksException("bks_invalid_date");
            var row=rows[rows.Count-1];
            // A recomputed opening that differs from Cost − Accumulated means the stored asset and
            // its schedule disagree, and this is reported as bks_retry.
            if(row.Opening!=a.Cost-a.Accumulated) throw new BooksException("bks_retry");
            return row;
        }
        public static List<PostingLine> Depreciation(BooksAsset a, BooksDepreciation row)
        {
            if (row.Charge == 0) return new List<PostingLine>();
            return new List<PostingLine> {
                new PostingLine{AccountKey="id:"+a.ExpenseAccount,Debit=row.Charge,Branch=a.Branch},
                new PostingLine{AccountKey="id:"+a.AccumulatedAccount,Credit=row.Charge,Branch=a.Branch}};
        }
        public static List<PostingLine> Disposal(BooksAsset a, BooksAssetDisposal? d)
        {
            Validate(a); if(d==null || d.Proceeds<0 || (d.Reference??"").Length>200 || a.Disposed.Length>0 || !a.Active ||
               !BooksKeys.Identifier(d.GainAccount) || !BooksKeys.Identifier(d.LossAccount) || (d.Proceeds>0 && !BooksKeys.Identifier(d.Account)))
                throw new BooksException("bks_invalid_entry");
            var day=BooksKeys.ParseDay(d.Day);
            if(day<BooksKeys.ParseDay(a.Acquired)) throw new BooksException("bks_invalid_date");
            // Depreciation is a whole-month ledger. Disposal may complete the immediately previous
            // month from day 1, but never skip an unaccounted month or cross the already-booked cutover.
            var month=BooksKeys.Month(day);
            if(a.LastMonth.Length>0 && string.CompareOrdinal(a.LastMonth,month)>0) throw new BooksException("bks_invalid_date");
            var earliestGap=BooksKeys.Month(BooksKeys.ParseMonth(month).AddMonths(-1));
            var lastScheduled=BooksKeys.Month(BooksKeys.ParseMonth(a.Start).AddMonths(a.LifeMonths-1));
            var cutover=string.CompareOrdinal(earliestGap,lastScheduled)>0?lastScheduled:earliestGap;
            // For a disposal in month M, cutover is M−1 capped at the final life month. If the
            // cutover is not before Start, LastMonth must reach it. An empty LastMonth compares
            // lower than any month, so it fails this check.
            if(string.CompareOrdinal(cutover,a.Start)>=0 && string.CompareOrdinal(a.LastMonth,cutover)<0)
                throw new BooksException("bks_invalid_date");
            // When month M itself is already booked, disposal is allowed only on its last day, so
            // no booked depreciation falls after the disposal.
            if(a.LastMonth==month && day.Day!=DateTime.DaysInMonth(day.Year,day.Month)) throw new BooksException("bks_invalid_date");
            // Carrying and Gain are written back onto d. The lines balance because Proceeds +
            // Accumulated + loss = Cost + gain: a cost of 1000 with 600 accumulated and proceeds
            // of 300 gives carrying 400 and a loss debit of 100.
            d.Carrying=checked(a.Cost-a.Accumulated); d.Gain=checked(d.Proceeds-d.Carrying);
            var lines=new List<PostingLine>();
            if(d.Proceeds>0) lines.Add(new PostingLine{AccountKey="id:"+d.Account,Debit=d.Proceeds,Branch=a.Branch});
            if(a.Accumulated>0) lines.Add(new PostingLine{AccountKey="id:"+a.AccumulatedAccount,Debit=a.Accumulated,Branch=a.Branch});
            lines.Add(new PostingLine{AccountKey="id:"+a.AssetAccount,Credit=a.Cost,Branch=a.Branch});
            if(d.Gain>0) lines.Add(new PostingLine{AccountKey="id:"+d.GainAccount,Credit=d.Gain,Branch=a.Branch});
            if(d.Gain<0) lines.Add(new PostingLine{AccountKey="id:"+d.LossAccount,Debit=0-d.Gain,Branch=a.Branch});
            return lines;
        }
        /// <summary>
        /// Rounds to whole minor units with halves going away from zero, so 2.5 gives 3 and −2.5
        /// gives −3.
        /// </summary>
        private static long Round(decimal minor) => (long)decimal.Round(minor,0,MidpointRounding.AwayFromZero);
    }
}
