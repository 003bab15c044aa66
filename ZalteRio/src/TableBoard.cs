using System;
using System.Collections.Generic;

namespace ZalteRio {
    /// <summary>One waiter row — a busy table, or an empty one shown so the
    /// board is a map of the room and not just a list of what is in use.
    ///
    /// <para>TWO KINDS OF LOCK. `InCart` says the table's bill is the one loaded on
    /// this till; `InParts` says the bill is one part of another. `Locked` tests
    /// both.</para></summary>
    public class WaiterSpot {
        public HeldOrder Held;
        public int Orders;           // bills held under this table
        public decimal Total;        // what the table owes altogether
        public bool InCart;
        public bool InParts;
        public string Label = "";
        public bool Busy { get { return Held != null; } }
        /// <summary>Either lock is set.</summary>
        public bool Locked { get { return InCart || InParts; } }
    }

    /// <summary>
    /// The waiter floor map as DATA — no screen, no printer, no database — so it can be
    /// checked on a machine without a display.
    /// </summary>
    public static class TableBoard {
        /// <summary>The bill standing under `table`, or null.
        ///
        /// Compared with `TableText.Same`, so differently written names of one table
        /// still match.</summary>
        public static HeldOrder Find(IEnumerable<HeldOrder> held, string table) {
            if (held == null) return null;
            foreach (var h in held) if (TableText.Same(h.Table, table)) return h;
            return null;
        }

        /// <summary>The floor: `count` numbered tables, plus any other table that holds a
        /// bill. Delivery orders, takeaway bills and bills without a table are left out.
        ///
        /// <para>Each spot adds up every bill under it; its first bill decides the locks —
        /// `InCart` when its number is `inCartNo`, `InParts` when it is part of another
        /// bill.</para></summary>
        public static List<WaiterSpot> Build(IEnumerable<HeldOrder> held, int count, int inCartNo) {
            var spots = new List<WaiterSpot>();
            var byName = new Dictionary<string, WaiterSpot>(StringComparer.Ordinal);
            // Numbered tables are keyed by TableText.Key of their shown label, so a held bill
            // named like that label lands on the same spot.
            for (int i = 1; i <= count; i++) {
                var s = new WaiterSpot();
                s.Label = L.T("table_n", i);
                spots.Add(s);
                byName[TableText.Key(s.Label)] = s;
            }
            if (held == null) return spots;
            foreach (var h in held) {
                if (h.Order != null) continue;
                if (string.IsNullOrWhiteSpace(h.Table) || TableText.IsTakeaway(h.Table)) continue;
                string key = TableText.Key(h.Table);
                WaiterSpot spot;
                if (!byName.TryGetValue(key, out spot)) {
                    spot = new WaiterSpot();
                    spot.Label = TableText.Display(h.Table);
                    spots.Add(spot);
                    byName[key] = spot;
                }
                spot.Total += h.Total;
                spot.Orders++;
                // Only the first bill in the held order sets Held and the locks. Later bills under
                // the same table add to Total and Orders only.
                if (spot.Held == null) {
                    spot.Held = h;
                    spot.InCart = h.No == inCartNo;
                    spot.InParts = h.PartOf > 0;
                }
            }
            return spots;
        }

        /// <summary>The takeaway bills, except the one loaded on this till and
        /// deliveries.</summary>
        public static List<HeldOrder> Takeaway(IEnumerable<HeldOrder> held, int inCartNo) {
            var list = new List<HeldOrder>();
            if (held == null) return list;
            foreach (var h in held)
                if (h.Order == null && h.No != inCartNo && TableText.IsTakeaway(h.Table))
                    list.Add(h);
            return list;
        }

        /// <summary>Can `order` move to `target`? Kept as DATA rather than inline
        /// checks so it can be tested without a display.
        ///
        /// <para>A takeaway target is never busy; any other target is busy when a bill
        /// already stands under it.</para></summary>
        public static MoveCheck CheckMove(HeldOrder order, string target,
                IEnumerable<HeldOrder> held) {
            // An order already at the target is SameTable, even for takeaway.
            if (TableText.Same(target, order.Table)) return MoveCheck.SameTable;
            // The busy check may find the order itself only when names differ but Same matches,
            // which the line above has already caught.
            if (!TableText.IsTakeaway(target) && Find(held, target) != null)
                return MoveCheck.TargetBusy;
            return MoveCheck.Ok;
        }

        public enum MoveCheck { Ok, SameTable, TargetBusy }

        /// <summary>Can `from` merge into the bill under `target`? `into` is that bill when
        /// the answer is `Ok`, null otherwise.</summary>
        /// <returns>`TargetFree` when there is nothing to merge INTO.</returns>
        public static MergeCheck CheckMerge(HeldOrder from, string target,
                IEnumerable<HeldOrder> held, out HeldOrder into) {
            into = null;
            if (TableText.Same(target, from.Table)) return MergeCheck.SameTable;

            into = Find(held, target);
            // A bill found under the target that is the same bill counts as nothing to merge into.
            if (into == null || into.No == from.No) { into = null; return MergeCheck.TargetFree; }
            return MergeCheck.Ok;
        }

        public enum MergeCheck { Ok, SameTable, TargetFree }
    }
}
