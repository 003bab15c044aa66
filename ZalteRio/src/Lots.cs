/*
 * Lot rules used by LotBook: ordering lots by Fefo, planning which lots supply a quantity,
 * trimming lots to stock, an expired-sales report, and tab separated text for lots and lot moves.
 * The planners return LotTake lists and never change lots. A take with a null Lot stands for stock
 * held in no lot. Plan fixes the draw order; WastePlan and SellsExpired build on it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Part of a plan, drawn from Lot, or from stock held in no lot when Lot is null. Expired is
    /// fixed for the planning day.
    /// </summary>
    public class LotTake
    {
        public Lot Lot;
        public decimal Qty;
        public bool Expired;
    }

    /// <summary>
    /// A logged change to one lot; After is the lot quantity once the change is made.
    /// </summary>
    public class LotMove
    {
        public Stamp Stamp = new Stamp();
        public string LotId = "";
        public string ProductId = "";
        public decimal Delta;
        public decimal After;
        public string Kind = "";
        public string Ref = "";
        public string User = "";
    }

    /// <summary>
    /// A report row; a voided receipt is still listed, with Voided set.
    /// </summary>
    public sealed class ExpiredSold
    {
        public DateTime Time;
        public string Receipt = "";
        public string ProductId = "";
        public string Product = "";
        public decimal Qty;
        public string Cashier = "";
        public string LotId = "";
        public string Lot = "";
        public bool Voided;
    }

    public static class Lots
    {
        public const string Feature = "feat_lots";

        /// <summary>
        /// Text writes this as the first line, and ParseLine skips it because it starts with "#".
        /// </summary>
        public const string Header = "# id\tproduct id\tqty\treceived\texpiry(yyyy-mm-dd)\tsupplier id\tsupplier name\t"
            + "ref\tunit cost\treceived at\tpo id\ttill\tseq\ttime with offset" +
            "   - the lots on hand (feat_lots), tab separated, UTF-8";

        public static bool Enabled
        {
            get { return Host.Features.Feature(Feature); }
        }

        /// <summary>
        /// A null source gives an empty list. The result is sorted by Fefo, so index 0 is the lot
        /// to draw from first.
        /// </summary>
        public static List<Lot> Of(IEnumerable<Lot> all, string productId, bool openOnly)
        {
            List<Lot> r = new List<Lot>();
            if (all == null) return r;
            foreach (Lot l in all)
            {
                if (l.ProductId != productId) continue;
                if (openOnly && !l.Open) continue;
                r.Add(l);
            }
            r.Sort(Fefo);
            return r;
        }

        public static Lot Find(IEnumerable<Lot> all, string id)
        {
            if (all == null || Fmt.IsBlank(id)) return null;
            foreach (Lot l in all)
            {
                if (l.Id == id) return l;
            }
            return null;
        }

        /// <summary>
        /// Lots with an expiry come before lots without one; ties then go by expiry date, receive
        /// time and ordinal id. For example, A expiring on the 10th, B on the 5th and C with none
        /// sort as B, A, C.
        /// </summary>
        public static int Fefo(Lot a, Lot b)
        {
            if (a.HasExpiry != b.HasExpiry)
            {
                return a.HasExpiry ? -1 : 1;
            }
            int c = a.Expiry.Date.CompareTo(b.Expiry.Date);
            if (c != 0) return c;
            c = a.Time.CompareTo(b.Time);
            if (c != 0) return c;
            return string.CompareOrdinal(a.Id, b.Id);
        }

        /// <summary>
        /// Only positive quantities count, so a lot with a negative quantity cannot lower the
        /// total.
        /// </summary>
        public static decimal Sum(IEnumerable<Lot> lots)
        {
            decimal q = 0;
            if (lots == null) return q;
            foreach (Lot l in lots)
            {
                if (l.Qty > 0) q += l.Qty;
            }
            return q;
        }

        /// <summary>
        /// Unlike Free, this is not clamped and goes negative when the lots hold more than the
        /// stock.
        /// </summary>
        public static decimal Unlotted(Product p, IEnumerable<Lot> lotsOfProduct)
        {
            return p.Stock - Sum(lotsOfProduct);
        }

        /// <summary>
        /// Returns MinValue when no open lot has an expiry.
        /// </summary>
        public static DateTime NearestExpiry(IEnumerable<Lot> lots)
        {
            DateTime d = DateTime.MinValue;
            if (lots == null) return d;
            foreach (Lot l in lots)
            {
                if (!l.Open || !l.HasExpiry) continue;
                if (d == DateTime.MinValue || l.Expiry.Date < d) d = l.Expiry.Date;
            }
            return d;
        }

        /// <summary>
        /// The product keeps its old expiry when no open lot has one.
        /// </summary>
        public static void RefreshExpiry(Product p, IEnumerable<Lot> lotsOfProduct)
        {
            if (p == null) return;
            DateTime nearest = NearestExpiry(lotsOfProduct);
            if (nearest > DateTime.MinValue) p.Expiry = nearest;
        }

        public static List<LotTake> Plan(IEnumerable<Lot> lotsOfProduct, decimal qty, string pickedLotId, DateTime today)
        {
            return Plan(lotsOfProduct, qty, pickedLotId, today, 0m);
        }

        /// <summary>
        /// Take quantities add up to qty whenever qty &gt; 0. The order is the picked lot if it is
        /// open, even if expired; fresh lots by Fefo; up to unlotted from free stock; expired lots;
        /// and then any shortfall as unlotted. For example, qty 10 with fresh A 4, expired B 5 and
        /// unlotted 3 gives A 4, unlotted 3, B 3.
        /// </summary>
        public static List<LotTake> Plan(IEnumerable<Lot> lotsOfProduct, decimal qty, string pickedLotId, DateTime today, decimal unlotted)
        {
            List<LotTake> plan = new List<LotTake>();
            if (qty <= 0) return plan;

            List<Lot> open = new List<Lot>();
            if (lotsOfProduct != null)
            {
                foreach (Lot l in lotsOfProduct) if (l.Open) open.Add(l);
            }
            open.Sort(Fefo);

            decimal left = qty;
            if (!Fmt.IsBlank(pickedLotId))
            {
                for (int i = 0; i < open.Count && left > 0; i++)
                {
                    if (open[i].Id != pickedLotId) continue;
                    left -= Take(plan, open[i], left, today);
                    // Removing the picked lot keeps the later loops from taking it a second time.
                    open.RemoveAt(i);
                    break;
                }
            }

            foreach (Lot l in open)
            {
                if (left <= 0) break;
                if (l.Expired(today)) continue;
                left -= Take(plan, l, left, today);
            }

            // Keeping this take lets a final shortfall join it instead of adding a second unlotted
            // take.
            LotTake loose = null;
            if (unlotted > 0 && left > 0)
            {
                loose = new LotTake();
                loose.Lot = null;
                loose.Qty = Math.Min(unlotted, left);
                plan.Add(loose);
                left -= loose.Qty;
            }

            foreach (Lot l in open)
            {
                if (left <= 0) break;
                if (!l.Expired(today)) continue;
                left -= Take(plan, l, left, today);
            }

            if (left > 0)
            {
                if (loose != null) loose.Qty += left;
                else
                {
                    loose = new LotTake();
                    loose.Lot = null;
                    loose.Qty = left;
                    plan.Add(loose);
                }
            }

            return plan;
        }

        /// <summary>
        /// For reason "expired" (case and outer spaces ignored), expired lots are drained first,
        /// then Plan covers the rest from fresh lots. Any picked lot is ignored. For example, qty 6
        /// with expired E 4 and fresh F 5 gives E 4, F 2. Other reasons use plain Plan.
        /// </summary>
        public static List<LotTake> WastePlan(IEnumerable<Lot> lotsOfProduct, decimal qty, string reason, DateTime today, decimal unlotted)
        {
            if ((reason ?? "").Trim().ToLowerInvariant() != "expired")
                return Plan(lotsOfProduct, qty, "", today, unlotted);

            List<LotTake> plan = new List<LotTake>();
            if (qty <= 0) return plan;

            List<Lot> open = new List<Lot>();
            if (lotsOfProduct != null)
            {
                foreach (Lot l in lotsOfProduct) if (l.Open) open.Add(l);
            }
            open.Sort(Fefo);

            decimal left = qty;
            List<Lot> fresh = new List<Lot>();
            foreach (Lot l in open)
            {
                if (l.Expired(today))
                {
                    if (left > 0) left -= Take(plan, l, left, today);
                    continue;
                }
                fresh.Add(l);
            }
            // fresh holds no expired lots, so anything the nested Plan cannot cover from lots
            // becomes unlotted.
            if (left > 0) plan.AddRange(Plan(fresh, left, "", today, unlotted));
            return plan;
        }

        /// <summary>
        /// The excess over stockAfter is removed from expired lots first, then from fresh ones; a
        /// negative stockAfter counts as 0. For example, expired 6 and fresh 4 with stockAfter 7
        /// take 3 from the expired lot. No unlotted take is ever made.
        /// </summary>
        public static List<LotTake> Trim(IEnumerable<Lot> lotsOfProduct, decimal stockAfter, DateTime today)
        {
            List<LotTake> plan = new List<LotTake>();
            List<Lot> open = new List<Lot>();
            if (lotsOfProduct != null)
            {
                foreach (Lot l in lotsOfProduct) if (l.Open) open.Add(l);
            }

            decimal excess = Sum(open) - Math.Max(0m, stockAfter);
            if (excess <= 0) return plan;

            open.Sort(Fefo);
            foreach (Lot l in open)
            {
                if (excess <= 0) break;
                if (!l.Expired(today)) continue;
                excess -= Take(plan, l, excess, today);
            }
            foreach (Lot l in open)
            {
                if (excess <= 0) break;
                if (l.Expired(today)) continue;
                excess -= Take(plan, l, excess, today);
            }
            return plan;
        }

        public static decimal Free(decimal stock, IEnumerable<Lot> lotsOfProduct)
        {
            return Math.Max(0m, stock - Sum(lotsOfProduct));
        }

        /// <summary>
        /// Takes at most the lot's quantity and returns the amount taken, so the caller can lower
        /// what is left.
        /// </summary>
        static decimal Take(List<LotTake> plan, Lot l, decimal left, DateTime today)
        {
            decimal q = Math.Min(l.Qty, left);
            LotTake take = new LotTake();
            take.Lot = l;
            take.Qty = q;
            take.Expired = l.Expired(today);
            plan.Add(take);
            return q;
        }

        public static bool TakesExpired(List<LotTake> plan)
        {
            if (plan != null)
            {
                foreach (LotTake t in plan)
                {
                    if (t.Expired && t.Qty > 0) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With no unlotted stock, expired lots are reached as soon as the fresh lots run out.
        /// </summary>
        public static bool SellsExpired(IEnumerable<Lot> lotsOfProduct, decimal qty, string pickedLotId, DateTime today)
        {
            return SellsExpired(lotsOfProduct, qty, pickedLotId, today, 0m);
        }

        public static bool SellsExpired(IEnumerable<Lot> lotsOfProduct, decimal qty, string pickedLotId, DateTime today, decimal unlotted)
        {
            return qty > 0 && TakesExpired(Plan(lotsOfProduct, qty, pickedLotId, today, unlotted));
        }

        /// <summary>
        /// Returns "" for an empty plan or one that starts with unlotted stock.
        /// </summary>
        public static string FirstLot(List<LotTake> plan)
        {
            if (plan == null || plan.Count <= 0 || plan[0].Lot == null) return "";
            return plan[0].Lot.Id;
        }

        public static List<Lot> Expiring(IEnumerable<Lot> all, int days, DateTime today)
        {
            List<Lot> r = new List<Lot>();
            if (all == null) return r;
            foreach (Lot l in all)
            {
                if (l.Open && l.ExpiringWithin(days, today)) r.Add(l);
            }
            r.Sort(Fefo);
            return r;
        }

        /// <summary>
        /// First collects the receipt keys of VOID entries. Then each SALE line that has ExpiredLot
        /// set and a positive qty becomes a row, flagged Voided when its key was seen. The lot
        /// label falls back to the raw id. Rows are sorted by time, then by receipt.
        /// </summary>
        public static List<ExpiredSold> ExpiredSales(IEnumerable<Sale> sales, IEnumerable<Lot> lots)
        {
            List<ExpiredSold> r = new List<ExpiredSold>();
            if (sales == null) return r;

            HashSet<string> voided = new HashSet<string>(StringComparer.Ordinal);
            foreach (Sale s in sales)
            {
                if (s.Kind == "VOID") voided.Add(ReceiptKey(s));
            }

            foreach (Sale s in sales)
            {
                if (s.Kind != "SALE") continue;
                foreach (SaleLine l in s.Lines)
                {
                    if (!l.ExpiredLot || l.Qty <= 0) continue;
                    ExpiredSold e = new ExpiredSold();
                    e.Time = s.Time;
                    e.Receipt = s.DisplayNo;
                    e.ProductId = l.ProductId ?? "";
                    e.Product = l.Name ?? "";
                    e.Qty = l.Qty;
                    e.Cashier = s.Cashier ?? "";
                    e.LotId = l.Lot ?? "";
                    Lot lot = Find(lots, e.LotId);
                    e.Lot = lot != null ? lot.Label : e.LotId;
                    e.Voided = voided.Contains(ReceiptKey(s));
                    r.Add(e);
                }
            }

            r.Sort(delegate(ExpiredSold a, ExpiredSold b)
            {
                int c = a.Time.CompareTo(b.Time);
                return c != 0 ? c : string.CompareOrdinal(a.Receipt, b.Receipt);
            });
            return r;
        }

        /// <summary>
        /// Blank Number, ReceiptNo 42 and till T1 give "42@T1". A void matches a sale only when
        /// both give the same key.
        /// </summary>
        static string ReceiptKey(Sale s)
        {
            return (Fmt.IsBlank(s.Number) ? s.ReceiptNo.ToString(Fmt.Inv) : s.Number) + "@" + s.Till;
        }

        public static List<Lot> OpenLots(IEnumerable<Lot> all)
        {
            List<Lot> open = new List<Lot>();
            if (all == null) return open;
            foreach (Lot l in all) if (l.Open) open.Add(l);
            open.Sort(Fefo);
            return open;
        }

        /// <summary>
        /// Writes the columns in Header order with the stamp last, ending in CRLF. Time is written
        /// empty at MinValue, and Stamp must not be null.
        /// </summary>
        public static string Line(Lot l)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Tsv.Clean(l.Id)).Append('\t');
            sb.Append(Tsv.Clean(l.ProductId)).Append('\t');
            sb.Append(Fmt.Qty(l.Qty)).Append('\t');
            sb.Append(Fmt.Qty(l.Received)).Append('\t');
            sb.Append(Fmt.DateOrEmpty(l.Expiry)).Append('\t');
            sb.Append(Tsv.Clean(l.SupplierId)).Append('\t');
            sb.Append(Tsv.Clean(l.SupplierName)).Append('\t');
            sb.Append(Tsv.Clean(l.Ref)).Append('\t');
            sb.Append(Fmt.Money(l.UnitCost)).Append('\t');
            sb.Append(l.Time > DateTime.MinValue ? Fmt.DateTime(l.Time) : "").Append('\t');
            sb.Append(Tsv.Clean(l.PoId)).Append('\t');
            sb.Append(l.Stamp.Cols()).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Blank lines, "#" lines and lines with fewer than 4 columns give null. Missing later
        /// columns take defaults, and unreadable quantities become 0.
        /// </summary>
        public static Lot ParseLine(string raw)
        {
            if (raw == null || raw.Trim().Length == 0 || raw.StartsWith("#")) return null;
            string[] c = raw.Split('\t');
            if (c.Length < 4) return null;
            Lot l = new Lot();
            l.Id = c[0].Trim();
            l.ProductId = c[1].Trim();
            l.Qty = Fmt.ParseQty(c[2], 0m);
            l.Received = Fmt.ParseQty(c[3], 0m);
            l.Expiry = c.Length > 4 ? Fmt.ParseDate(c[4]) : DateTime.MinValue;
            l.SupplierId = c.Length > 5 ? c[5].Trim() : "";
            l.SupplierName = c.Length > 6 ? c[6].Trim() : "";
            l.Ref = c.Length > 7 ? c[7].Trim() : "";
            l.UnitCost = c.Length > 8 ? Fmt.ParseMoney(c[8], 0m) : 0m;
            if (c.Length > 9)
            {
                // The time must match "yyyy-MM-dd HH:mm:ss" exactly; otherwise Time stays
                // MinValue.
                DateTime.TryParseExact(c[9], "yyyy-MM-dd HH:mm:ss", Fmt.Inv,
                    System.Globalization.DateTimeStyles.None, out l.Time);
            }
            l.PoId = c.Length > 10 ? c[10].Trim() : "";
            // The stamp columns start right after the PO id.
            l.Stamp = Stamp.Read(c, 11);
            return l;
        }

        public static string Text(IEnumerable<Lot> lots)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Header).Append("\r\n");
            foreach (Lot l in lots) sb.Append(Line(l));
            return sb.ToString();
        }

        public static List<Lot> Parse(IEnumerable<string> lines)
        {
            List<Lot> r = new List<Lot>();
            foreach (string raw in lines)
            {
                Lot l = ParseLine(raw);
                if (l != null) r.Add(l);
            }
            return r;
        }

        /// <summary>
        /// Stamp columns come first, then lot, product, delta, after, kind, reference and user.
        /// </summary>
        public static string MoveLine(Stamp st, string lotId, string productId, decimal delta, decimal after,
            string kind, string reference, string user)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(st.Cols()).Append('\t');
            sb.Append(Tsv.Clean(lotId)).Append('\t');
            sb.Append(Tsv.Clean(productId)).Append('\t');
            sb.Append(Fmt.Qty(delta)).Append('\t');
            sb.Append(Fmt.Qty(after)).Append('\t');
            sb.Append(Tsv.Clean(kind)).Append('\t');
            sb.Append(Tsv.Clean(reference)).Append('\t');
            sb.Append(Tsv.Clean(user)).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// The lot id is read from column 3, so the stamp is expected in columns 0 to 2. At least 7
        /// columns are needed, up to After. Kind, reference and user are optional, and no values
        /// are trimmed.
        /// </summary>
        public static LotMove ParseMove(string raw)
        {
            if (raw == null || raw.Length == 0 || raw[0] == '#') return null;
            string[] c = raw.Split('\t');
            if (c.Length < 7) return null;
            return new LotMove
            {
                Stamp = Stamp.Read(c, 0),
                LotId = c[3],
                ProductId = c[4],
                Delta = Fmt.ParseQty(c[5], 0m),
                After = Fmt.ParseQty(c[6], 0m),
                Kind = c.Length > 7 ? c[7] : "",
                Ref = c.Length > 8 ? c[8] : "",
                User = c.Length > 9 ? c[9] : ""
            };
        }

        public static List<LotMove> ParseMoves(IEnumerable<string> lines)
        {
            List<LotMove> r = new List<LotMove>();
            foreach (string raw in lines)
            {
                LotMove m = ParseMove(raw);
                if (m != null) r.Add(m);
            }
            return r;
        }
    }
}
