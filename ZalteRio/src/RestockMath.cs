/*
 * Holds the data for a stock plan. RstMove and RstDelivery carry single events, and RstHistory
 * gathers a product's daily use and out-of-stock days. RstInput bundles everything handed in, and
 * RstLine, RstGroup, RstDead and RstPlan hold the figures that come out. Totals and counts are not
 * stored: each property recomputes them from its lines every time it is read, so they always match
 * the current lists.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // The data a stock plan is made of: movements and history in, lines and
    // supplier groups out.

    public struct RstMove
    {
        public string Pid;
        public DateTime Day;
        public decimal Delta;
        public string Kind;

        public RstMove(string pid, DateTime day, decimal delta, string kind)
        {
            Pid = pid;
            // The time of day is dropped here, so two movements on the same calendar day carry
            // equal Day values. A null Kind becomes an empty string.
            Day = day.Date;
            Delta = delta;
            Kind = kind ?? "";
        }
    }

    // One product's history: units used per day and the days it was out.
    public sealed class RstHistory
    {
        /// <summary>
        /// Keyed by date with no time. UsedOn truncates its argument the same way before looking it
        /// up.
        /// </summary>
        public readonly Dictionary<DateTime, decimal> Used = new Dictionary<DateTime, decimal>();
        public readonly HashSet<DateTime> OutDays = new HashSet<DateTime>();
        /// <summary>
        /// MinValue stands for "never", both for the last sale and for the arrival.
        /// </summary>
        public DateTime LastSale = DateTime.MinValue;
        public DateTime Arrived = DateTime.MinValue;

        public decimal UsedOn(DateTime day)
        {
            decimal v;
            // A day with no entry reads as zero use rather than failing.
            return Used.TryGetValue(day.Date, out v) ? v : 0m;
        }
    }

    public sealed class RstRate
    {
        public decimal PerDay;
        public decimal Used;
        public int Days;
        public int Out;
        public int Window;
        public bool Short;
        public bool HasPattern;
        /// <summary>
        /// Seven per-day values, each starting at 1. Busiest stays at -1 until a day is picked.
        /// </summary>
        public readonly decimal[] Week = new decimal[] { 1m, 1m, 1m, 1m, 1m, 1m, 1m };
        public int Busiest = -1;
    }

    // One product on the plan.
    public sealed class RstLine
    {
        public string Pid = "";
        public string Name = "";
        public string Category = "";
        public string Unit = "";
        public string Barcode = "";
        public string SupplierId = "";
        public string SupplierName = "";

        public decimal Stock;
        public decimal OnOrder;
        public decimal Position;
        public decimal Rate;
        public decimal Qty;
        public decimal Pack;
        public decimal Cost;
        public decimal Moq;
        public decimal CapQty;
        /// <summary>
        /// -1 is the starting value, before any days are worked out.
        /// </summary>
        public decimal DaysLeft = -1m;

        public int Packs;
        public int Lead;
        public int Cover;
        public int Cycle;
        public int CountedDays;
        public int OutDays;
        public int Life;
        public int Busiest = -1;

        public bool Need;
        public bool Short;
        public bool CapShelf;
        public bool CapLife;
        public bool MoqShort;
        public bool Trimmed;
        public bool Weighed;
        public bool NewItem;
        public bool Inferred;

        /// <summary>
        /// Every line starts in class C until something assigns it another class.
        /// </summary>
        public char Abc = 'C';

        public decimal Value
        {
            // Rounded per line, so a group's Total is the sum of rounded line values, not a
            // rounded sum.
            get { return Money.Round(Qty * Cost); }
        }

        // How many days the stock position lasts at the rate; -1 when nothing sells.
        public decimal DaysCovered
        {
            // Position 30 at a Rate of 4 gives 7.5 days. A Rate of zero or below gives -1 instead
            // of dividing.
            get { return Rate > 0m ? Position / Rate : -1m; }
        }
    }

    // The lines to order from one supplier.
    public sealed class RstGroup
    {
        public string SupplierId = "";
        public string SupplierName = "";
        public RstSupplier Terms = new RstSupplier();
        public readonly List<RstLine> Lines = new List<RstLine>();
        public bool Trimmed;
        public bool BelowMinimum;

        public decimal Total
        {
            get
            {
                decimal t = 0m;
                // Lines with zero Qty still take part but add nothing, because Value is Qty times
                // Cost.
                foreach (RstLine l in Lines) t += l.Value;
                return t;
            }
        }

        public int Count
        {
            get
            {
                int n = 0;
                // Only lines with a positive Qty are counted, so a line kept at zero is not
                // something to order. Needed sums these counts across groups.
                foreach (RstLine l in Lines) if (l.Qty > 0m) n++;
                return n;
            }
        }
    }

    // Stock that has stopped selling.
    public sealed class RstDead
    {
        public string Pid = "";
        public string Name = "";
        public string Category = "";
        public decimal Stock;
        public decimal Cost;
        public DateTime LastSale = DateTime.MinValue;

        public decimal Value
        {
            // Stock times Cost, rounded to the cent the same way as a plan line's Value.
            get { return Money.Round(Stock * Cost); }
        }
    }

    public struct RstDelivery
    {
        public string Pid;
        public string SupplierId;
        public string SupplierName;
        public DateTime Time;

        public RstDelivery(string pid, string sid, string sname, DateTime time)
        {
            Pid = pid;
            // A null supplier id or name becomes an empty string. Time is kept exactly as given
            // and, unlike RstMove's Day, is not cut to the date.
            SupplierId = sid ?? "";
            SupplierName = sname ?? "";
            Time = time;
        }
    }

    public sealed class RstInput
    {
        public DateTime Today;
        public List<Product> Products = new List<Product>();
        public Dictionary<string, RstHistory> History = new Dictionary<string, RstHistory>();
        public Dictionary<string, decimal> Revenue = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> OnOrder = new Dictionary<string, decimal>();
        public List<RstDelivery> Deliveries = new List<RstDelivery>();
        public List<Supplier> Suppliers = new List<Supplier>();
        public List<Lot> Lots = new List<Lot>();
        public RstSettings Settings = new RstSettings();
    }

    public sealed class RstPlan
    {
        public DateTime Today;
        public readonly List<RstGroup> Groups = new List<RstGroup>();
        public readonly List<RstDead> Dead = new List<RstDead>();
        public readonly List<RstLine> AtRisk = new List<RstLine>();
        public readonly Dictionary<string, char> Abc = new Dictionary<string, char>();

        // Lines that will actually be ordered, over every supplier.
        public int Needed
        {
            get
            {
                int n = 0;
                foreach (RstGroup g in Groups) n += g.Count;
                return n;
            }
        }

        public decimal DeadValue
        {
            get
            {
                decimal t = 0m;
                foreach (RstDead d in Dead) t += d.Value;
                return t;
            }
        }

        public RstGroup Group(string sid)
        {
            foreach (RstGroup g in Groups)
                if (g.SupplierId == (sid ?? "")) return g;
            return null;
        }
    }
}
