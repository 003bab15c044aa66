/*
 * Links stock movements and sales to the lot records held by Host.Lots. Assign and SellsExpired
 * run Lots.Plan over the product's open lots plus its free unlotted stock, and only record a lot
 * id or an expired flag. OnMove, TrimToStock, Receive and Count change the stored Lot objects in
 * place, append a LotMove for each lot they change, then save the lots and refresh the product's
 * nearest expiry.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    public static class LotBook
    {
        /// <summary>
        /// OnMove leaves lot quantities alone for these kinds. The one exception is a stocktake
        /// that lowers stock, which trims lots down to the new stock.
        /// </summary>
        public static bool Corrects(string kind)
        {
            return kind == "edit" || kind == "stocktake" || kind == "import" || kind == "opening"
                || kind == "delete" || kind == "restore" || kind == "failover" || kind == "receive";
        }

        /// <summary>
        /// The list is new, but it holds the stored Lot objects sorted by Fefo, so changes made to
        /// them reach Host.Lots.
        /// </summary>
        public static List<Lot> Of(Product p, bool openOnly)
        {
            return p == null ? new List<Lot>() : Lots.Of(Host.Lots.Lots, p.Id, openOnly);
        }

        /// <summary>
        /// Returns the id of the first planned take, or "" when the plan starts with unlotted
        /// stock. Nothing is changed. Fresh lots come before free stock in Plan, so a fresh lot A
        /// of 5 with 2 free gives A.
        /// </summary>
        public static string Assign(Product p, decimal qty, string pickedLotId)
        {
            if (!Lots.Enabled || p == null || qty <= 0) return pickedLotId ?? "";
            List<Lot> open = Of(p, true);
            return Lots.FirstLot(Lots.Plan(open, qty, pickedLotId, Today, Free(p, open, 0m)));
        }

        /// <summary>
        /// Stock not covered by positive lot quantities, never below 0, and 0 for untracked
        /// products. moved is subtracted first, so Stock 7, moved -3 and lots summing 8 give max(0,
        /// 10 - 8) = 2.
        /// </summary>
        public static decimal Free(Product p, List<Lot> lotsOfProduct, decimal moved)
        {
            return p != null && p.Tracked ? Lots.Free(p.Stock - moved, lotsOfProduct) : 0m;
        }

        public static DateTime Today
        {
            get { return Host.Clock.Now.Date; }
        }

        /// <summary>
        /// A lot the cashier picked is kept, and a blank one is filled. ExpiredLot is set when the
        /// plan would draw on an expired lot. Quantities stay unchanged.
        /// </summary>
        public static void Assign(Sale s)
        {
            if (!Lots.Enabled || s == null) return;
            foreach (SaleLine l in s.Lines)
            {
                if (l.Qty <= 0) continue;
                Product p = ProductRules.FindById(Host.Data.Products, l.ProductId);
                if (p == null || !p.Tracked) continue;

                List<Lot> open = Of(p, true);
                List<LotTake> plan = Lots.Plan(open, l.Qty, l.Lot, Today, Free(p, open, 0m));
                if (Fmt.IsBlank(l.Lot)) l.Lot = Lots.FirstLot(plan);
                l.ExpiredLot = Lots.TakesExpired(plan);
            }
        }

        public static bool SellsExpired(Product p, decimal qty, string pickedLotId)
        {
            if (!Lots.Enabled || p == null || !p.Tracked) return false;
            List<Lot> open = Of(p, true);
            return Lots.SellsExpired(open, qty, pickedLotId, Today, Free(p, open, 0m));
        }

        /// <summary>
        /// Returns the id of the first lot changed, or "". Decreases are split by Plan, or by
        /// WastePlan for waste with no chosen lot; unlotted takes are skipped, so only the
        /// lot-backed part lowers lots. Increases go only into the lot named by lotId and stay
        /// unlotted when it is blank or unknown.
        /// </summary>
        public static string OnMove(Product p, decimal delta, string kind, string reference, string user, string lotId, Stamp st)
        {
            if (!Lots.Enabled || p == null || delta == 0m) return "";
            if (Corrects(kind))
            {
                return delta < 0 && kind == "stocktake" ? TrimToStock(p, kind, reference, user, st) : "";
            }

            ILotStore data = Host.Lots;
            List<Lot> lotsOfProduct = Lots.Of(data.Lots, p.Id, false);
            string first = "";
            bool changed = false;

            if (delta < 0)
            {
                List<LotTake> plan = kind == "waste" && Fmt.IsBlank(lotId)
                    ? Lots.WastePlan(lotsOfProduct, -delta, Waste.ReasonOfRef(reference), Today, Free(p, lotsOfProduct, delta))
                    : Lots.Plan(lotsOfProduct, -delta, lotId, Today, Free(p, lotsOfProduct, delta));
                foreach (LotTake t in plan)
                {
                    if (t.Lot == null) continue;
                    // Qty is changed before Move so the logged After holds the new quantity.
                    t.Lot.Qty -= t.Qty;
                    if (first.Length == 0) first = t.Lot.Id;
                    data.AppendLotMove(Move(st, t.Lot, -t.Qty, kind, reference, user));
                    changed = true;
                }
            }
            else
            {
                Lot target = Lots.Find(lotsOfProduct, lotId);
                if (target != null)
                {
                    target.Qty += delta;
                    first = target.Id;
                    data.AppendLotMove(Move(st, target, delta, kind, reference, user));
                    changed = true;
                }
            }

            if (changed)
            {
                data.SaveLots();
                Lots.RefreshExpiry(p, lotsOfProduct);
            }

            return first;
        }

        /// <summary>
        /// Lowers lots until their total no longer exceeds p.Stock, taking from expired lots first.
        /// For example, lots of 6 and 4 with stock 7 lose 3.
        /// </summary>
        public static string TrimToStock(Product p, string kind, string reference, string user, Stamp st)
        {
            if (!Lots.Enabled || p == null) return "";
            ILotStore data = Host.Lots;
            List<Lot> lotsOfProduct = Lots.Of(data.Lots, p.Id, false);
            string first = "";
            foreach (LotTake t in Lots.Trim(lotsOfProduct, p.Stock, Today))
            {
                if (t.Lot == null || t.Qty <= 0) continue;
                t.Lot.Qty -= t.Qty;
                if (first.Length == 0) first = t.Lot.Id;
                data.AppendLotMove(Move(st, t.Lot, -t.Qty, kind, reference, user));
            }
            if (first.Length > 0)
            {
                data.SaveLots();
                Lots.RefreshExpiry(p, lotsOfProduct);
            }
            return first;
        }

        /// <summary>
        /// The new lot's current and received quantities both equal qty. MinValue as the expiry
        /// means none; any other expiry is cut to the day. A null product or a non-positive qty
        /// returns null and stores nothing.
        /// </summary>
        public static Lot Receive(Product p, decimal qty, decimal unitCost, DateTime expiry,
            Supplier sup, string reference, string poId, DateTime time, Stamp st, string user)
        {
            if (p == null || qty <= 0) return null;
            if (!p.Tracked) p.Par = qty;

            Lot l = new Lot();
            l.Id = Ids.New();
            l.ProductId = p.Id;
            l.Qty = qty;
            l.Received = qty;
            l.Expiry = expiry > DateTime.MinValue ? expiry.Date : DateTime.MinValue;
            l.SupplierId = sup != null ? sup.Id : "";
            l.SupplierName = sup != null ? sup.Name : "";
            l.Ref = (reference ?? "").Trim();
            l.UnitCost = unitCost;
            l.Time = time;
            l.PoId = poId ?? "";
            l.Stamp = st ?? new Stamp();

            ILotStore data = Host.Lots;
            data.Lots.Add(l);
            // Stamp seq 12 and supplier S1 give "receiving#12 supplier:S1". A missing stamp or seq
            // 0 drops the number.
            data.AppendLotMove(Move(st, l, qty, "receive",
                "receiving" + (st != null && st.Seq > 0 ? "#" + st.Seq.ToString(Fmt.Inv) : "")
                + (l.SupplierId.Length > 0 ? " supplier:" + l.SupplierId : ""), user));
            data.SaveLots();
            Lots.RefreshExpiry(p, Lots.Of(data.Lots, p.Id, false));
            return l;
        }

        public static bool TurnsTrackingOn(Product p)
        {
            return Lots.Enabled && p != null && !p.Tracked;
        }

        /// <summary>
        /// Logs and saves the lot change, then moves product stock by the same delta as a
        /// stocktake. A lot at 5 counted as 3 gives -2. Nulls, negative counts and an unchanged
        /// count return 0.
        /// </summary>
        public static decimal Count(Product p, Lot l, decimal counted, string reference, string user, Stamp st)
        {
            if (p == null || l == null || counted < 0) return 0m;
            decimal delta = counted - l.Qty;
            if (delta == 0m) return 0m;

            l.Qty = counted;
            ILotStore data = Host.Lots;
            data.AppendLotMove(Move(st, l, delta, "stocktake", reference, user));
            data.SaveLots();
            Host.Stock.MoveStock(p, delta, "stocktake", reference, user);
            Lots.RefreshExpiry(p, Lots.Of(data.Lots, p.Id, false));
            return delta;
        }

        /// <summary>
        /// After reads the lot's current Qty, so callers must update Qty first. Null texts and a
        /// null stamp become defaults.
        /// </summary>
        static LotMove Move(Stamp st, Lot l, decimal delta, string kind, string reference, string user)
        {
            return new LotMove
            {
                Stamp = st ?? new Stamp(),
                LotId = l.Id,
                ProductId = l.ProductId,
                Delta = delta,
                After = l.Qty,
                Kind = kind ?? "",
                Ref = reference ?? "",
                User = user ?? ""
            };
        }
    }
}
