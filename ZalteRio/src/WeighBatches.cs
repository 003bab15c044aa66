using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One planned output of a batch (also what the screen posts back).
    /// For allocation=value the basis is a shelf value per unit; for percent a
    /// share of 100 — neither is a stock quantity.</summary>
    public sealed class YieldOut { public string Pid = ""; public decimal Qty; public decimal Value;
        public decimal Pct; public string Role = ""; }

    /// <summary>
    /// A request to break one input quantity into several outputs and share its cost among them.
    /// </summary>
    public sealed class YieldAsk
    {
        public string InPid = "";
        public decimal InQty;
        /// <summary>
        /// Negative extra cost is ignored when the batch cost is worked out.
        /// </summary>
        public decimal ExtraCost;            // labour / packaging — on top of the material cost
        public bool Carcass;
        public bool AllowGain;               // a legitimate gain — requires a note
        public decimal DeclaredLoss;         // weight that left with the hide — still on the input unit
        public decimal TolerancePct;         // 0 -> WeighBatches.DefaultTolerancePct, capped at WeighBatches.MaxTolerancePct
        public string Alloc = "";            // mass | value | percent; empty = mass
        public string Animal = "";          // LOT/animal number
        public string Lot = "";             // batch number — traceability
        public List<YieldOut> Outs = new List<YieldOut>();
        public string Note = "";
    }

    /// <summary>
    /// Result of Plan and Apply; on error the other fields may be only partly filled.
    /// </summary>
    public sealed class YieldResult
    {
        /// <summary>Empty on success; a message key otherwise (ErrorArg carries the
        /// product name or the value/unit the operator needs to fix).</summary>
        public string Error = "";
        public string ErrorArg = "";
        public bool Ok { get { return Error.Length == 0; } }
        public decimal BatchCost;            // the finite cost the outputs share
        public decimal LossQty;              // planned loss = input - output weight
        public decimal LossPercent;
        public string LossUnit = "";        // the input product's sales unit
        public decimal InUnitCost;
        public decimal DeclaredLoss;         // weight recorded separately (e.g. hide)
        public decimal Gap;                  // unexplained remainder, on the input unit
        public decimal TolerancePct;         // the tolerance that was applied
        public string Alloc = "";            // how the cost was shared out
        public List<YieldShare> Shares = new List<YieldShare>();
    }

    public sealed class YieldShare
    {
        public Product Product;
        public decimal Qty;                  // stock added, in its own sales unit
        public decimal Basis;               // mass / value / percent share the batch cost was split by
        public decimal Cost;                 // its share of the BATCH cost (rounded)
        public decimal UnitCost;
        public decimal NewCost;              // its resulting weighted-average unit COST
        public string Role = "";            // cut | byproduct | ""
        public decimal PrevCost;             // for reversal
        public decimal PrevStock;
    }

    /// <summary>Waste reasons that record a loss rather than a yield.</summary>
    public static class WeighWaste
    {
        public const string Shrinkage = "shrinkage";
        public const string Evaporation = "evaporation";

        public static bool Is(string reason)
        {
            var v = (reason ?? "").Trim().ToLowerInvariant();
            return v == Shrinkage || v == Evaporation;
        }

        public static readonly string[] Reasons = { Shrinkage, Evaporation };
    }

    /// <summary>
    /// Plans and posts the breakdown of an input product into outputs, and works out costs for
    /// reversing it.
    /// </summary>
    public static class WeighBatches
    {
        public const string ErrInput = "wgt_err_batch_input";
        public const string ErrQty = "wgt_err_batch_qty";
        public const string ErrOutput = "wgt_err_batch_output";
        public const string ErrSame = "wgt_err_batch_same";
        public const string ErrDup = "wgt_err_batch_dup";
        public const string ErrGain = "wgt_err_batch_gain";
        public const string ErrGainNote = "wgt_err_batch_gain_note";
        public const string ErrBalance = "wgt_err_batch_balance";
        public const string ErrUnits = "wgt_err_batch_units";
        public const string ErrAlloc = "wgt_err_batch_alloc";
        public const string ErrRole = "wgt_err_batch_role";

        /// <summary>Enough for a whole carcass broken down by hand: output is bounded
        /// before posting so a runaway grid cannot write a novel's worth of lines.</summary>
        public const int MaxOuts = 10;

        /// <summary>Cost-sharing methods. Every method still spends the input's
        /// weight — allocation decides who carries the cost, never how much stock
        /// a cut enters with.</summary>
        public const string AllocMass = "mass";
        public const string AllocValue = "value";
        public const string AllocPercent = "percent";

        public static readonly string[] Allocs = { AllocMass, AllocValue, AllocPercent };

        /// <summary>What one output line is: a cut or a by-product.</summary>
        public const string RoleCut = "cut";
        public const string RoleByproduct = "byproduct";

        public static readonly string[] Roles = { RoleCut, RoleByproduct };

        public const decimal DefaultTolerancePct = 0.5m;
        public const decimal MaxTolerancePct = 5m;

        public static string Reference(string inPid, Stamp st)
        {
            // The till and sequence are added only when the stamp is set, so references without
            // one can repeat for the same input.
            return "process:" + inPid + (st != null && st.IsSet ? "@" + st.Till + "#" + st.Seq.ToString(Fmt.Inv) : "");
        }

        /// <summary>The input worth of an output quantity in the INPUT's unit, or -1 when the
        /// units do not relate by any configured route (e.g. an input priced per kg turned into
        /// items by count). An item with a known unit weight bridges count <-> mass:
        /// "3 trimming pieces of 500 g" is 1.5 of a kilo.</summary>
        public static decimal InInputUnit(Product output, decimal qty, Product input, WeighConfig cfg)
        {
            var custom = cfg == null ? null : cfg.Units;
            string inU = WeighEntry.ProductUnit(input, custom);
            string outU = WeighEntry.ProductUnit(output, custom);
            decimal back;
            if (WeighUnits.Convert(qty, outU, inU, custom, out back)) return back;
            var it = cfg == null ? null : cfg.Item(output.Id);
            var dim = WeighUnits.DimOf(inU, custom);
            // Count can only be bridged to mass or volume through a known piece weight. PieceBase
            // is read in g or ml.
            if (outU == "pc" && it != null && it.PieceBase > 0 && (dim == WeighDim.Mass || dim == WeighDim.Volume))
            {
                decimal piece;
                if (WeighUnits.Convert(it.PieceBase, dim == WeighDim.Mass ? "g" : "ml", inU, custom, out piece))
                    return qty * piece;
            }
            return -1m;
        }

        /// <summary>The allocation method, mass when empty; null when unknown.</summary>
        public static string AllocOf(string alloc)
        {
            var a = (alloc ?? "").Trim().ToLowerInvariant();
            if (a.Length == 0) return AllocMass;
            // An unknown method gives null, which Plan turns into ErrAlloc.
            return Array.IndexOf(Allocs, a) < 0 ? null : a;
        }

        /// <summary>Worked out without touching anything, so the screen can show the operator
        /// what is about to be posted before they accept it. Error is set when the batch
        /// cannot be posted as described — no part of the batch is created in that case.</summary>
        public static YieldResult Plan(IList<Product> products, WeighConfig cfg, YieldAsk ask)
        {
            var r = new YieldResult();
            var input = ask == null ? null : CartPricing.Find(products, ask.InPid);
            if (input == null) { r.Error = ErrInput; return r; }
            if (ask.InQty <= 0 || ask.DeclaredLoss < 0) { r.Error = ErrQty; return r; }
            if (ask.Outs == null || ask.Outs.Count == 0 || ask.Outs.Count > MaxOuts)
            { r.Error = ErrOutput; return r; }
            r.Alloc = AllocOf(ask.Alloc);
            if (r.Alloc == null) { r.Error = ErrAlloc; r.ErrorArg = ask.Alloc ?? ""; return r; }
            // A zero or negative tolerance falls back to the default. For example, 8% is capped at
            // 5%.
            r.TolerancePct = ask.TolerancePct > 0 ? Math.Min(ask.TolerancePct, MaxTolerancePct) : DefaultTolerancePct;
            r.InUnitCost = input.Cost;
            // The batch cost is the material cost of the input quantity plus non-negative extra
            // cost. This is the total the shares must add up to exactly.
            r.BatchCost = Money.Round(ask.InQty * input.Cost + Math.Max(0m, ask.ExtraCost));

            decimal inInput = 0;
            // Becomes false as soon as any output cannot be expressed in the input's unit; every
            // weight-balance check then depends on it.
            bool inputKg = true;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var unitsCount = new HashSet<string>(StringComparer.Ordinal);
            var custom = cfg == null ? null : cfg.Units;
            foreach (var o in ask.Outs)
            {
                var p = CartPricing.Find(products, o.Pid);
                if (p == null) { r.Error = ErrOutput; r.ErrorArg = o.Pid ?? ""; return r; }
                if (p.Id == input.Id) { r.Error = ErrSame; return r; }
                // Each product may appear only once among the outputs.
                if (!seen.Add(p.Id)) { r.Error = ErrDup; r.ErrorArg = p.Name; return r; }
                if (o.Qty <= 0) { r.Error = ErrQty; r.ErrorArg = p.Name; return r; }

                // A carcass line without a role is a cut; other lines may leave it empty.
                var role = (o.Role ?? "").Trim().ToLowerInvariant();
                if (role.Length == 0 && ask.Carcass) role = RoleCut;
                if (role.Length > 0 && Array.IndexOf(Roles, role) < 0) { r.Error = ErrRole; r.ErrorArg = p.Name; return r; }

                var sh = new YieldShare { Product = p, Qty = o.Qty, Role = role,
                    PrevCost = p.Cost, PrevStock = p.Stock };
                r.Shares.Add(sh);
                unitsCount.Add(WeighEntry.ProductUnit(p, custom));
                // An unconvertible output is left out of inInput, so the output weight is only a
                // total when inputKg stays true.
                decimal back = InInputUnit(p, o.Qty, input, cfg);
                if (back < 0) { inputKg = false; }
                else inInput += back;
            }

            // For example, 20 kg at 0.5% gives a tolerance of 0.1 kg.
            decimal tolAmount = ask.InQty * r.TolerancePct / 100m;
            r.LossUnit = inputKg ? WeighEntry.ProductUnit(input, custom) : "";
            // Output above input by more than the tolerance is a gain. A carcass never allows one;
            // other batches need AllowGain and a note.
            if (inputKg && inInput - ask.InQty > tolAmount)
            {
                if (ask.Carcass || !ask.AllowGain) { r.Error = ErrGain; r.ErrorArg = Fmt.Qty(WeighUnits.Round(inInput - ask.InQty)); return r; }
                if ((ask.Note ?? "").Trim().Length == 0) { r.Error = ErrGainNote; return r; }
            }
            if ((ask.Carcass || ask.DeclaredLoss > 0) && !inputKg) { r.Error = ErrUnits; return r; }
            if (ask.Carcass || ask.DeclaredLoss > 0)
            {
                r.DeclaredLoss = WeighUnits.Round(ask.DeclaredLoss);
                // Input minus outputs minus declared loss must balance within the tolerance. For
                // example, 20 - 18.5 - 1.45 = 0.05 passes at 0.1.
                r.Gap = WeighUnits.Round(ask.InQty - inInput - ask.DeclaredLoss);
                if (Math.Abs(r.Gap) > tolAmount) { r.Error = ErrBalance; r.ErrorArg = Fmt.Qty(r.Gap); return r; }
            }

            for (int i = 0; i < r.Shares.Count; i++)
            {
                var sh = r.Shares[i];
                // Shares and Outs run in step by index, since each output added exactly one share
                // above.
                var o = ask.Outs[i];
                if (r.Alloc == AllocValue)
                {
                    if (o.Value < 0) { r.Error = ErrAlloc; r.ErrorArg = sh.Product.Name; return r; }
                    sh.Basis = sh.Qty * o.Value;
                }
                else if (r.Alloc == AllocPercent)
                {
                    if (o.Pct < 0 || o.Pct > 100m) { r.Error = ErrAlloc; r.ErrorArg = sh.Product.Name; return r; }
                    sh.Basis = o.Pct;
                }
                else if (inputKg) sh.Basis = InInputUnit(sh.Product, sh.Qty, input, cfg);
                else if (unitsCount.Count == 1) sh.Basis = sh.Qty;
                else { r.Error = ErrUnits; return r; }
            }

            decimal totalBasis = 0;
            foreach (var sh in r.Shares) totalBasis += sh.Basis;
            // Percent shares must add up to exactly 100.
            if (r.Alloc == AllocPercent && totalBasis != 100m) { r.Error = ErrAlloc; r.ErrorArg = Fmt.Qty(totalBasis) + "%"; return r; }
            if (totalBasis <= 0) { r.Error = ErrAlloc; return r; }

            decimal sum = 0; YieldShare largest = r.Shares[0];
            foreach (var sh in r.Shares)
            {
                sh.Cost = Money.Round(r.BatchCost * sh.Basis / totalBasis);
                sum += sh.Cost;
                if (sh.Cost > largest.Cost) largest = sh;
            }
            // Rounding leftovers go to the largest share, so the costs always add up to BatchCost.
            // For example, 10.00 over three equal shares gives 3.33, 3.33 and 3.34.
            largest.Cost += r.BatchCost - sum;

            foreach (var sh in r.Shares)
            {
                sh.UnitCost = Money.Round(sh.Cost / sh.Qty);
                decimal have = Math.Max(0m, sh.Product.Stock);
                // Blends into the weighted average only when there is positive stock at a positive
                // cost; otherwise the batch unit cost replaces the cost.
                sh.NewCost = have > 0 && sh.Product.Cost > 0 ? Money.Round((have * sh.Product.Cost + sh.Cost) / (have + sh.Qty)) : sh.UnitCost;
            }

            // For example, a loss of 1.5 on 20 gives 7.5%.
            if (inputKg) { r.LossQty = WeighUnits.Round(ask.InQty - inInput); r.LossPercent = Math.Round(r.LossQty * 100m / ask.InQty, 1, MidpointRounding.AwayFromZero); }
            return r;
        }

        public static YieldResult Apply(IList<Product> products, WeighConfig cfg, YieldAsk ask, IStockBatch moves, string reference, string user)
        {
            // Planning again against the same products means nothing is posted unless the plan
            // succeeds.
            var r = Plan(products, cfg, ask);
            if (!r.Ok) return r;
            var input = CartPricing.Find(products, ask.InPid);
            // The input comes off stock before the outputs go on. Every move shares one reference
            // so the batch can be reversed as one.
            moves.Move(input, -ask.InQty, "prepare", reference, user);

            foreach (var sh in r.Shares)
            {
                moves.Move(sh.Product, sh.Qty, "prepare", reference, user);
                // An output with no par level takes the produced quantity as its par.
                if (sh.Product.Par <= 0) sh.Product.Par = sh.Qty;
                sh.Product.Cost = sh.NewCost;
            }
            return r;
        }

        public static string ReverseReference(string reference) { return "reverse:" + reference; }

        /// <summary>The cost left once a produced quantity is taken back off both the stock and
        /// the average. Returning the average as it stood before the batch would be wrong
        /// whenever the output already held stock of its own: removing those units must not
        /// undo the weighted average built up by what was there before them.</summary>
        public static decimal CostWithout(decimal stockNow, decimal costNow, decimal qty, decimal cost,
            decimal costAfterBatch, decimal stockBefore, decimal costBefore)
        {
            // Nothing has changed since the batch, so the cost recorded before it is returned
            // exactly.
            if (costNow == costAfterBatch && stockNow == Math.Max(0m, stockBefore) + qty) return costBefore;
            decimal back = stockNow - qty;
            if (back <= 0 || stockNow <= 0) return costNow;
            // Takes the batch cost back off the total value. For example, 10 units at 5.00, minus
            // 4 units that cost 24.00, gives 26/6 = 4.33.
            decimal undone = Money.Round((stockNow * costNow - cost) / back);
            // A negative average cannot be right, so the current cost is kept instead.
            return undone < 0 ? costNow : undone;
        }

        public static decimal CostWithInputBack(decimal stockNow, decimal costNow, decimal qty, decimal unitCost)
        {
            // With no stock or no cost on hand, the returned units fix the cost by themselves.
            if (stockNow <= 0 || costNow <= 0) return unitCost;
            if (costNow == unitCost) return costNow;
            return Money.Round((stockNow * costNow + qty * unitCost) / (stockNow + qty));
        }
    }

    public static class WeighKeys
    {
        public const string Switch = "feat_weight";
        public const string Plan = "scale";
        public const string Template = "wgt_template";
        public const string Units = "wgt_units";
        public const string Items = "wgt_items";
        public const string Containers = "wgt_containers";
        public const string Layouts = "wgt_layouts";
        public const string LabelLayout = "wgt_label_layout";
        public const string BlendRecipe = "wgt_blend_recipe";
        public const string BlendFee = "wgt_blend_fee";
        public const int MaxItems = 2000;
        public const int MaxContainers = 60;
        public const int MaxLayouts = 12;

        /// <summary>null when the value is fine; otherwise the "allowed values" text
        /// for the refusal message. JSON values are clamped/defaulted at read time
        /// too — a bad hand-edit must never crash the engine.</summary>
        public static string Invalid(string key, string value)
        {
            // A blank value is always accepted.
            var v = (value ?? "").Trim();
            if (v.Length == 0) return null;
            switch (key)
            {
                case Template:
                    return Array.IndexOf(WeighTemplates.Keys, v) >= 0 ? null
                        : "one of " + string.Join(", ", WeighTemplates.Keys);
                case Units: case Containers: case Layouts:
                    // Array settings must parse as JSON arrays and stay within 20000 characters;
                    // Items must be an object within 200000.
                    try { if (!(JsonText.Parse(v) is List<object>)) return "a JSON array"; }
                    catch (FormatException) { return "a JSON array"; }
                    return v.Length <= 20000 ? null : "at most 20000 characters";
                case Items:
                    try { if (!(JsonText.Parse(v) is Dictionary<string, object>)) return "a JSON object"; }
                    catch (FormatException) { return "a JSON object"; }
                    return v.Length <= 200000 ? null : "at most 200000 characters";
                case BlendRecipe:
                    return v == "0" || v == "1" ? null : "0 or 1";
                case LabelLayout: case BlendFee:
                    return v.Length <= 64 ? null : "at most 64 characters";
                // Keys not listed here are not checked.
                default:
                    return null;
            }
        }

        public static readonly string[] All = { Switch, Template, Units, Items, Containers, Layouts, LabelLayout, BlendRecipe, BlendFee };
    }

    public sealed class WeighItem
    {
        public string Pid = "";
        public decimal PieceBase;              // weight of ONE cut, in its base unit; 0 = unset
        public int ShelfDays;                  // shelf life in days; 0 = does not expire
        public string Tare = "";              // container code
        public string Pack = "";              // display size only — "2kg", "200g"
        public bool Blend = false;
        public List<decimal> Refills = new List<decimal>();   // offered top-ups, sales unit

        public bool IsEmpty
        {
            // True when nothing is set; such an item has nothing to store.
            get { return PieceBase <= 0 && ShelfDays <= 0 && Fmt.IsBlank(Tare) && Fmt.IsBlank(Pack) && !Blend && Refills.Count == 0; }
        }

        public JsonObj ToJson()
        {
            var o = JsonText.Obj();
            if (PieceBase > 0) o.Set("pw", PieceBase);
            if (ShelfDays > 0) o.Set("life", (long)ShelfDays);
            if (!Fmt.IsBlank(Tare)) o.Set("tare", Tare.Trim());
            if (!Fmt.IsBlank(Pack)) o.Set("pack", WeighUnits.Clip(Pack, 30));
            if (Blend) o.Set("blend", true);
            if (Refills.Count > 0)
            {
                var parts = new List<string>();
                foreach (var q in Refills) parts.Add(Fmt.Qty(q));
                o.Set("refill", string.Join("|", parts.ToArray()));
            }
            return o;
        }

        public static WeighItem FromJson(string pid, object o)
        {
            var it = new WeighItem();
            it.Pid = pid ?? "";
            // Stored values are clamped on read: piece weight to 0-1000000 and shelf days to
            // 0-3650.
            it.PieceBase = Math.Max(0m, Math.Min(1000000m, JsonText.Dec(o, "pw")));
            it.ShelfDays = Math.Max(0, Math.Min(3650, JsonText.Int(o, "life", 0)));
            it.Tare = JsonText.Str(o, "tare").Trim();
            it.Pack = WeighUnits.Clip(JsonText.Str(o, "pack"), 30);
            it.Blend = JsonText.Bool(o, "blend");
            // Refills keep only positive values, with no duplicates, up to 12. Unparsable parts
            // are dropped.
            foreach (var part in JsonText.Str(o, "refill").Split('|'))
            {
                decimal q = Fmt.ParseQty(part, 0m);
                if (q > 0 && it.Refills.Count < 12 && !it.Refills.Contains(q)) it.Refills.Add(q);
            }
            return it;
        }
    }

    /// <summary>A reusable tare: a jar or box with a known weight that is
    /// subtracted from the scale reading.</summary>
    public sealed class Container
    {
        public static readonly string[] Kinds = { "box", "jar", "bottle", "bag", "tray" };
        public string Id = "";                 // short key the item points at
        public string Name = "";              // shown above the reading
        public string Kind = "box";           // box | jar | bottle | bag | tray — display, never semantics
        public decimal TareGrams;              // subtracted from the scale
        public string Pid = "";               // the product that carries the tared weight
        public decimal Capacity;               // what it holds when full, in CapacityUnit; 0 = unset
        public string CapacityUnit = "";      // the unit of Capacity (g, kg, ml, l, pc)

        public JsonObj ToJson()
        {
            var o = JsonText.Obj().Set("id", Id).Set("name", Name).Set("kind", Kind)
                .Set("tare", TareGrams);
            if (Capacity > 0)
            {
                o.Set("cap", Capacity);
                o.Set("cap_unit", CapacityUnit ?? "");
            }
            if (!Fmt.IsBlank(Pid)) o.Set("pid", Pid);
            return o;
        }

        public static Container FromJson(object o)
        {
            var c = new Container();
            c.Id = WeighUnits.CleanCode(JsonText.Str(o, "id"));
            c.Name = Blends.CleanName(JsonText.Str(o, "name"), 40);
            c.Kind = JsonText.Str(o, "kind", "box").Trim().ToLowerInvariant();
            // An unknown kind falls back to "box"; the kind is for display only.
            if (Array.IndexOf(Kinds, c.Kind) < 0) c.Kind = "box";
            // The tare is clamped to 0-100000 grams.
            c.TareGrams = Math.Max(0m, Math.Min(100000m, JsonText.Dec(o, "tare")));
            c.Pid = JsonText.Str(o, "pid").Trim();
            c.Capacity = Math.Max(0m, JsonText.Dec(o, "cap"));
            c.CapacityUnit = JsonText.Str(o, "cap_unit").Trim();
            // A container without a usable id is dropped, so callers must skip nulls.
            return c.Id.Length == 0 ? null : c;
        }
    }
}
