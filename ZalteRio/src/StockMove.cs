/*
 * Suggests transfers of one branch's slow stock to other branches that sell the same product and
 * are short of it. Suggest first works out how much the home branch should keep for its own target
 * days at its own sales rate, and treats anything above that as spare. It then measures each other
 * branch's need from that branch's own rate, stock, on-order quantity and target days, and shares
 * the spare out, largest need first. ByTarget and To regroup the result by destination, and
 * StockMoveText turns targets, per-branch counts and request lines into localized text. Each
 * branch is judged only by its own settings, history and deliveries.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    // One branch's stock picture for the move suggester — its own master data, history,
    // inputs and settings, all separate, because another branch neither sells the same
    // things nor pays the same suppliers.
    public sealed class MoveBranch
    {
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// A branch whose Input is null is skipped by Suggest, whether it is the source or a
        /// target.
        /// </summary>
        public RstInput Input;
    }

    // Where spare slow stock could go instead of standing on this shelf — one branch's need.
    public sealed class MoveTarget
    {
        public string Branch = "";
        public string BranchName = "";
        /// <summary>
        /// Units sold per day at that branch, as ReorderMath.Rate gives it over that branch's
        /// settings window.
        /// </summary>
        public decimal Rate;
        public decimal OnHand;
        public decimal OnOrder;
        public decimal CoverDays;
        public int TargetDays;
        /// <summary>
        /// Need is the shortfall against that branch's target days. Qty is what the spare actually
        /// covers, so it is never above Need.
        /// </summary>
        public decimal Need;
        public decimal Qty;
    }

    // A slow line with a spare home: what it is, where it is, and where it could go
    // instead. `Qty` on each target is what this pass offers that branch — capped by both
    // the targets' needs and the spare on the shelf, never more.
    public sealed class MoveRow
    {
        public SlowRow Row;
        public string From = "";
        public string FromName = "";
        /// <summary>
        /// Keep is what the home branch holds back for its own target days, and Spare is the stock
        /// above that, never below 0.
        /// </summary>
        public decimal Keep;
        public decimal Spare;
        public readonly List<MoveTarget> Targets = new List<MoveTarget>();

        /// <summary>
        /// Sum of the quantities offered. After allocation this never exceeds Spare.
        /// </summary>
        public decimal Total
        {
            get
            {
                decimal t = 0m;
                foreach (var x in Targets)
                {
                    t += x.Qty;
                }
                return t;
            }
        }
    }

    // One branch's share of a day's moves — lines, units and their value at cost.
    public sealed class MoveSummary
    {
        public string Branch = "";
        public string BranchName = "";
        public int Items;
        public decimal Units;
        public decimal Value;
    }

    public static class StockMoveMath
    {
        // Cross-branch transfer suggestions. A shelf that is slow here but running well
        // short elsewhere is a move, not a markdown — this only says where to look.
        public static List<MoveRow> Suggest(MoveBranch from, IList<SlowRow> slow,
                                            IEnumerable<MoveBranch> others, DateTime today)
        {
            var rows = new List<MoveRow>();
            // Returns an empty list when the source, its input, the slow rows or the other
            // branches are missing.
            if (from == null || from.Input == null || slow == null || slow.Count == 0 || others == null)
            {
                return rows;
            }
            // Truncated to midnight so that rates and usual-supplier lookups all count from the
            // same day start.
            today = today.Date;
            var targets = new List<MoveBranch>();
            foreach (var o in others)
            {
                // Branches sharing the source's Id are dropped, so the full branch list can be
                // passed as `others`.
                if (o != null && o.Input != null && o.Id != from.Id)
                {
                    targets.Add(o);
                }
            }
            if (targets.Count == 0)
            {
                return rows;
            }
            var fromByPid = ById(from.Input);
            var fromParents = Masters(from.Input);
            // Each target's lookups are built once, keyed by the MoveBranch object itself, and
            // reused for every slow row.
            var otherByPid = new Dictionary<MoveBranch, Dictionary<string, Product>>();
            var otherParents = new Dictionary<MoveBranch, HashSet<string>>();
            var otherUsual = new Dictionary<MoveBranch, Dictionary<string, string>>();
            foreach (var t in targets)
            {
                otherByPid[t] = ById(t.Input);
                otherParents[t] = Masters(t.Input);
                // A 180-day lookback at that branch's deliveries, used when settings name no
                // supplier for a product.
                otherUsual[t] = ReorderMath.UsualSuppliers(t.Input.Deliveries, today, 180);
            }
            var fromSettings = from.Input.Settings ?? new RstSettings();
            var fromUsual = ReorderMath.UsualSuppliers(from.Input.Deliveries, today, 180);
            foreach (var dead in slow)
            {
                if (dead == null || dead.Stock <= 0m)
                {
                    continue;
                }
                Product p;
                // The product must exist at home and pass the same Considered test Rows uses.
                if (!fromByPid.TryGetValue(dead.Pid, out p) || !ReorderMath.Considered(p, fromParents))
                {
                    continue;
                }
                RstHistory onHistory;
                // A missing history stays null and is replaced below by a new, empty RstHistory.
                from.Input.History.TryGetValue(dead.Pid, out onHistory);
                var needDays = TargetDays(fromSettings, p, SupplierOf(fromSettings, p, fromUsual));
                var move = new MoveRow { Row = dead, From = from.Id, FromName = from.Name };
                // Own rate times own target days, rounded up. For example, 0.4 a day for 12 days
                // is 4.8, kept as 5; with 20 in stock the spare is 15. Weighed goods round to
                // 0.001 instead.
                move.Keep = Ceil(ReorderMath.Rate(onHistory ?? new RstHistory(), today, fromSettings.Window).PerDay * needDays, p.ByWeight);
                move.Spare = Math.Max(0m, dead.Stock - move.Keep);
                foreach (var t in targets)
                {
                    Product op;
                    if (!otherByPid[t].TryGetValue(dead.Pid, out op) || !ReorderMath.Considered(op, otherParents[t]))
                    {
                        continue;
                    }
                    RstHistory th;
                    t.Input.History.TryGetValue(dead.Pid, out th);
                    var s = t.Input.Settings ?? new RstSettings();
                    var rate = ReorderMath.Rate(th ?? new RstHistory(), today, s.Window);
                    // A branch that sells none of the product is never offered any.
                    if (rate.PerDay <= 0m)
                    {
                        continue;
                    }
                    var mt = new MoveTarget
                    {
                        Branch = t.Id,
                        BranchName = t.Name,
                        Rate = rate.PerDay,
                        OnHand = Math.Max(0m, op.Stock)
                    };
                    decimal thMo;
                    if (t.Input.OnOrder != null && t.Input.OnOrder.TryGetValue(dead.Pid, out thMo))
                    {
                        mt.OnOrder = Math.Max(0m, thMo);
                    }
                    // For example, 7 on hand at 2 a day gives 3.5 days of cover.
                    mt.CoverDays = Math.Round(mt.OnHand / rate.PerDay, 1, MidpointRounding.AwayFromZero);
                    mt.TargetDays = TargetDays(s, op, SupplierOf(s, op, otherUsual[t]));
                    // For example, 2 a day for 10 days is 20; minus 7 on hand and 5 on order
                    // leaves a need of 8. A negative result comes back as 0 from Ceil.
                    mt.Need = Ceil(rate.PerDay * mt.TargetDays - mt.OnHand - mt.OnOrder, op.ByWeight);
                    if (mt.Need <= 0m)
                    {
                        // No need for more — nothing to offer, nothing to count.
                        continue;
                    }
                    move.Targets.Add(mt);
                }
                // Checked only after the targets are built, so a row with no spare is still
                // skipped even if others need it.
                if (move.Targets.Count == 0 || move.Spare <= 0m)
                {
                    continue;
                }
                // Largest need first, with ties broken by branch name in ordinal order, so the
                // result does not depend on the input order.
                move.Targets.Sort(delegate (MoveTarget a, MoveTarget b)
                {
                    var by = b.Need.CompareTo(a.Need);
                    return by != 0 ? by : string.CompareOrdinal(a.BranchName, b.BranchName);
                });
                // Greedy share-out. For example, with a spare of 10 and needs of 8, 6 and 4, the
                // quantities are 8, 2 and 0; the zero is removed below.
                var left = move.Spare;
                foreach (var m in move.Targets)
                {
                    m.Qty = Math.Min(m.Need, left);
                    left -= m.Qty;
                }
                move.Targets.RemoveAll(delegate (MoveTarget t) { return t.Qty <= 0m; });
                if (move.Targets.Count == 0)
                {
                    continue;
                }
                rows.Add(move);
            }
            return rows;
        }

        // How many days of cover a branch wants for one line — lead time plus the cover
        // window plus a buffer for a late truck, never less than a single day.
        public static int TargetDays(RstSettings s, Product p, string supplierId)
        {
            // Lead + max(Cover, Cycle at least 1) + Safety rounded up, never under 1. For example,
            // lead 2, cover 7, cycle 0 and safety 1.5 give 2 + 7 + 2 = 11 days.
            var par = (s ?? new RstSettings()).ParamsFor(p, supplierId ?? "");
            return Math.Max(1, par.Lead + Math.Max(par.Cover, Math.Max(1, par.Cycle)) + (int)Math.Ceiling(par.Safety));
        }

        /// <summary>
        /// Anything at or below 0 gives 0. Otherwise it rounds up to a whole unit, or to the next
        /// 0.001 for weighed goods: 2.0001 becomes 2.001.
        /// </summary>
        public static decimal Ceil(decimal q, bool byWeight)
        {
            if (q <= 0m)
            {
                return 0m;
            }
            return byWeight ? Math.Ceiling(q * 1000m) / 1000m : Math.Ceiling(q);
        }

        /// <summary>
        /// Counts one item per row and target with a positive Qty, sums the units, and adds value
        /// as each Qty times the home row's cost, rounded per target. Branches are sorted by items,
        /// then units, both descending, then by name.
        /// </summary>
        public static List<MoveSummary> ByTarget(IEnumerable<MoveRow> rows)
        {
            var by = new Dictionary<string, MoveSummary>(StringComparer.Ordinal);
            var list = new List<MoveSummary>();
            if (rows != null)
            {
                foreach (var r in rows)
                {
                    foreach (var t in r.Targets)
                    {
                        if (t.Qty <= 0m)
                        {
                            continue;
                        }
                        MoveSummary s;
                        if (!by.TryGetValue(t.Branch, out s))
                        {
                            // Grouped by branch id. The list holds each summary once, in
                            // first-seen order, until the sort.
                            s = new MoveSummary { Branch = t.Branch, BranchName = t.BranchName };
                            by[t.Branch] = s;
                            list.Add(s);
                        }
                        s.Items++;
                        s.Units += t.Qty;
                        s.Value += Money.Round(t.Qty * r.Row.Cost);
                    }
                }
            }
            list.Sort(delegate (MoveSummary a, MoveSummary b)
            {
                var by0 = b.Items.CompareTo(a.Items);
                if (by0 != 0)
                {
                    return by0;
                }
                by0 = b.Units.CompareTo(a.Units);
                return by0 != 0 ? by0 : string.CompareOrdinal(a.BranchName, b.BranchName);
            });
            return list;
        }

        // The rows one destination could take — for that branch speaking, not all of them.
        public static List<MoveRow> To(IEnumerable<MoveRow> rows, string branch)
        {
            // Each row is added once, as soon as it has a positive quantity for the branch.
            var list = new List<MoveRow>();
            if (rows != null)
            {
                foreach (var r in rows)
                {
                    foreach (var t in r.Targets)
                    {
                        if (t.Branch == branch && t.Qty > 0m)
                        {
                            list.Add(r);
                            break;
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the first target with that branch id whatever its Qty, or null when there is
        /// none.
        /// </summary>
        public static MoveTarget TargetOf(MoveRow r, string branch)
        {
            if (r != null)
            {
                foreach (var t in r.Targets)
                {
                    if (t.Branch == branch)
                    {
                        return t;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A supplier set on the product in settings wins. When that is empty, the branch's usual
        /// supplier from recent deliveries is used, and "" when neither exists.
        /// </summary>
        private static string SupplierOf(RstSettings s, Product p, Dictionary<string, string> usual)
        {
            var id = s.Product(p.Id).Sup;
            string auto;
            if (id.Length == 0 && usual != null && usual.TryGetValue(p.Id, out auto))
            {
                id = auto;
            }
            return id ?? "";
        }

        /// <summary>
        /// Products with empty ids are left out, and a later product with the same id replaces an
        /// earlier one.
        /// </summary>
        private static Dictionary<string, Product> ById(RstInput x)
        {
            var by = new Dictionary<string, Product>(StringComparer.Ordinal);
            if (x != null)
            {
                foreach (var p in x.Products)
                {
                    if (p != null && !string.IsNullOrEmpty(p.Id))
                    {
                        by[p.Id] = p;
                    }
                }
            }
            return by;
        }

        /// <summary>
        /// The same parent-id set Rows builds, made here for any branch's input.
        /// </summary>
        private static HashSet<string> Masters(RstInput x)
        {
            var s = new HashSet<string>(StringComparer.Ordinal);
            if (x != null)
            {
                foreach (var p in x.Products)
                {
                    if (p != null && !Fmt.IsBlank(p.Parent))
                    {
                        s.Add(p.Parent);
                    }
                }
            }
            return s;
        }
    }

    public static class StockMoveText
    {
        public static string T(string locale, string key, params object[] args)
        {
            // Delegates, so it shares the same "en" fallback and argument handling.
            return StockAlertText.T(locale, key, args);
        }

        public static string Target(MoveTarget t, string locale)
        {
            if (t == null)
            {
                return "";
            }
            // Rate is shown to one decimal, and all quantities use Num's whole-number rule.
            return t.BranchName + ": " + T(locale, "stm_rate", Num(Math.Round(t.Rate, 1, MidpointRounding.AwayFromZero)))
                + " · " + T(locale, "stm_on_hand", Num(t.OnHand))
                + " · " + T(locale, "stm_cover", Num(t.CoverDays))
                + " → " + T(locale, "stm_move", Num(t.Qty));
        }

        public static string CouldMove(int items, string branch, string locale)
        {
            return T(locale, "stm_alert", items, branch);
        }

        /// <summary>
        /// Prints the first `top` summaries in the order given (ByTarget's sort), with no "more"
        /// line for the rest.
        /// </summary>
        public static string Block(IList<MoveSummary> by, string locale, int top = 5)
        {
            if (by == null || by.Count == 0)
            {
                return "";
            }
            var sb = new StringBuilder();
            for (int i = 0; i < by.Count && i < top; i++)
            {
                sb.Append("↪ ").Append(CouldMove(by[i].Items, by[i].BranchName, locale)).Append('\n');
            }
            return sb.ToString().TrimEnd();
        }

        public static string AskLine(MoveRow r, MoveTarget t, string locale)
        {
            // Uses r.Row, which Suggest always sets, together with the chosen target's figures.
            return T(locale, "stm_ask_line", r.Row.Name, r.FromName, Num(t.Qty),
                Num(Math.Round(t.Rate, 1, MidpointRounding.AwayFromZero)), Num(t.OnHand));
        }

        // Same whole-number rule as the alert wording — "5", not "5.000".
        public static string Num(decimal q)
        {
            // Up to three decimals for weighed stock, with an invariant dot: 1.25 gives "1.25" and
            // 5.000 gives "5".
            return q.ToString(q == Math.Floor(q) ? "0" : "0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
