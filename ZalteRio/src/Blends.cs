using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    public sealed class BlendPart
    {
        public string Pid = "";
        public decimal Amount;
        public string Unit = "";
        public decimal Percent;

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("pid", Pid);
            if (Percent > 0) o.Set("pct", Percent);
            else
            {
                o.Set("qty", Amount);
                o.Set("unit", Unit ?? "");
            }
            return o;
        }

        public static BlendPart FromJson(object o)
        {
            BlendPart p = new BlendPart();
            p.Pid = JsonText.Str(o, "pid").Trim();
            p.Percent = Math.Max(0, JsonText.Dec(o, "pct"));
            p.Amount = Math.Max(0, JsonText.Dec(o, "qty"));
            p.Unit = JsonText.Str(o, "unit").Trim();
            return p;
        }
    }

    public sealed class BlendAsk
    {
        public string Name = "";
        public int No = 1;
        public decimal Size;
        public string SizeUnit = "";
        public List<BlendPart> Parts = new List<BlendPart>();
        public string Container = "";
        public bool OwnBottle;
        public bool Fee = true;
        public string FormulaId = "";
    }

    public sealed class BlendLine
    {
        public const string Part = "part";
        public const string FeeRole = "fee";
        public const string ContainerRole = "container";

        public decimal Qty;
        public string Pid = "";
        public string Name = "";
        public string Unit = "";
        public string Role = Part;
        public string Note = "";
    }

    public sealed class BlendBuilt
    {
        public List<BlendLine> Lines = new List<BlendLine>();
        public string Tag = "";
        public decimal Size;
        public string SizeUnit = "";
        public string Error = "";
        public string ErrorArg = "";

        public bool Ok { get { return Error.Length == 0; } }
    }

    public static class Blends
    {
        public const string ErrNoParts = "wgt_err_blend_empty";
        public const string ErrTooMany = "wgt_err_blend_many";
        public const string ErrProduct = "wgt_err_blend_product";
        public const string ErrPercent = "wgt_err_blend_percent";
        public const string ErrSize = "wgt_err_blend_size";
        public const string ErrUnit = "wgt_err_blend_unit";
        public const string ErrAmount = "wgt_err_blend_amount";
        public const string ErrContainer = "wgt_err_blend_container";

        public const int MaxParts = 20;

        public static string CleanName(string s, int max)
        {
            StringBuilder sb = new StringBuilder();
            string t = (s ?? "").Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // These characters are turned into spaces, so a name cannot break out of the note
                // or list it is written into.
                if (c == ',' || c == '،' || c == '[' || c == ']' || c == '\t' || c == '\r' || c == '\n' || c == ';' || c == '|')
                    sb.Append(' ');
                else sb.Append(c);
            }
            // Only one pass over double spaces, so three in a row still leave two.
            string r = sb.ToString().Replace("  ", " ").Trim();
            if (r.Length > max) r = r.Substring(0, max).Trim();
            return r;
        }

        public static string Tag(int no, string name)
        {
            string nm = CleanName(name, 40);
            // A number below 1 is tagged as #1.
            return WeighEntry.Note("#" + Math.Max(1, no).ToString(System.Globalization.CultureInfo.InvariantCulture) + (nm.Length > 0 ? " " + nm : ""));
        }

        public static bool TryTag(string mods, out int no, out string name)
        {
            no = 0;
            name = "";
            string notes;
            foreach (string n in WeighEntry.NotesOf(mods, out notes))
            {
                if (n.Length >= 2 && n[0] == '#')
                {
                    int sp = n.IndexOf(' ');
                    // A tag reads "#<number>" or "#<number> <name>"; the number must be plain
                    // digits above zero.
                    string num = sp > 0 ? n.Substring(1, sp - 1) : n.Substring(1);
                    int i;
                    if (int.TryParse(num, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out i) && i > 0)
                    {
                        no = i;
                        name = sp > 0 ? n.Substring(sp + 1).Trim() : "";
                        return true;
                    }
                }
            }
            return false;
        }

        public static int NextNo(IEnumerable<string> lineMods)
        {
            // The highest that still exists in this batch, plus one. Deriving
            // it from the lines (not a persisted counter) is what makes voiding
            // the last blend hand its number to the next one.
            int top = 0;
            if (lineMods != null)
            {
                foreach (string m in lineMods)
                {
                    int no;
                    string nm;
                    // Malformed or missing tags are skipped, so an empty or null list starts at 1.
                    if (TryTag(m, out no, out nm) && no > top) top = no;
                }
            }
            return top + 1;
        }

        public static BlendBuilt Build(IList<Product> products, WeighConfig cfg, BlendAsk ask, string locale)
        {
            BlendBuilt b = new BlendBuilt();
            if (ask == null || ask.Parts == null || ask.Parts.Count == 0) { b.Error = ErrNoParts; return b; }
            if (ask.Parts.Count > MaxParts) { b.Error = ErrTooMany; return b; }
            IList<WeighUnit> custom = cfg == null ? null : cfg.Units;

            // By percent only when every part uses one: mixing the two has no
            // meaning a cashier could be asked to interpret.
            bool byPercent = false;
            decimal percent = 0;
            foreach (BlendPart p in ask.Parts)
            {
                if (p != null && p.Percent > 0) { byPercent = true; percent += p.Percent; }
            }
            if (byPercent)
            {
                // A blend with any percent part needs every part to have one; a null part also
                // fails here, before the loop below reads it.
                foreach (BlendPart p in ask.Parts) if (p == null || p.Percent <= 0) { b.Error = ErrPercent; return b; }
                // Allows 0.01 either way, so 33.33+33.33+33.33 (99.99) passes while 99.9 fails
                // with the sum shown.
                if (Math.Abs(percent - 100) > 0.01m) { b.Error = ErrPercent; b.ErrorArg = Fmt.Qty(percent); return b; }
                if (ask.Size <= 0 || !WeighUnits.Measured(ask.SizeUnit, custom)) { b.Error = ErrSize; return b; }
            }

            // The same product twice becomes one line, and the blend is tagged
            // once: lines are what the kitchen counts and what stock follows.
            Dictionary<string, BlendLine> byPid = new Dictionary<string, BlendLine>(StringComparer.Ordinal);
            decimal total = 0;
            BlendLine last = null;
            bool allDecided = true;
            for (int i = 0; i < ask.Parts.Count; i++)
            {
                BlendPart p = ask.Parts[i];
                Product pr = CartPricing.Find(products, p.Pid);
                if (pr == null || !pr.Active) { b.Error = ErrProduct; b.ErrorArg = p.Pid ?? ""; return b; }
                string pu = WeighEntry.ProductUnit(pr, custom);
                if (!pr.ByWeight || !WeighUnits.Measured(pu, custom)) { b.Error = ErrUnit; b.ErrorArg = pr.Name; return b; }
                // For example, a 500 g blend at 30 percent gives 150 g for that part before
                // conversion to the product unit.
                decimal qty = byPercent ? ask.Size * p.Percent / 100m : p.Amount;
                // A part with no unit of its own is taken as being in the product's unit.
                string un = byPercent ? ask.SizeUnit : (Fmt.IsBlank(p.Unit) ? pu : p.Unit);
                if (qty <= 0) { b.Error = ErrAmount; b.ErrorArg = pr.Name; return b; }
                decimal inPu;
                if (!WeighUnits.Convert(qty, un, pu, custom, out inPu)) { b.Error = ErrUnit; b.ErrorArg = pr.Name; return b; }
                // The size entered is what the blend is sold as. When a part's
                // own unit differs from it, the total is not made whole below.
                if (WeighUnits.Canon(pu, custom) != WeighUnits.Canon(byPercent ? ask.SizeUnit : un, custom)) allDecided = false;
                BlendLine line;
                // Ids are compared ordinally, so a product named twice adds its quantities into
                // the first line made for it.
                if (!byPid.TryGetValue(pr.Id, out line))
                {
                    line = new BlendLine();
                    line.Pid = pr.Id; line.Name = pr.Name; line.Unit = pr.Unit ?? ""; line.Role = BlendLine.Part;
                    byPid[pr.Id] = line;
                    b.Lines.Add(line);
                }
                line.Qty += inPu;
                last = line;
            }

            // Rounded once the lines merge. Rounding on its own would leave a
            // drink that is not in the cup it is called for; the rest goes to
            // the last part added.
            foreach (BlendLine l in b.Lines)
            {
                l.Qty = WeighUnits.Round(l.Qty);
                total += l.Qty;
            }
            // The rounding remainder goes to the last line only for a percent blend whose units
            // all match the size unit; with a 20 cl cup at 33.33/33.33/33.34 percent, the lines
            // round and the last takes up the difference so they add to 20.
            if (byPercent && allDecided && last != null)
            {
                decimal size = WeighUnits.Round(ask.Size);
                last.Qty += size - total;
                total = size;
            }
            // Checked after the remainder is moved, since taking up a negative difference can
            // bring the last line to zero or below.
            foreach (BlendLine l in b.Lines) if (l.Qty <= 0) { b.Error = ErrAmount; b.ErrorArg = l.Name; return b; }

            if (byPercent)
            {
                // The size in the unit it was asked by, so a 20 cl cup reads
                // 20 cl and not 0.2 of a litre.
                b.Size = WeighUnits.Round(ask.Size);
                b.SizeUnit = WeighUnits.Canon(ask.SizeUnit, custom);
            }
            else b.Size = SizeOf(products, b.Lines, custom, out b.SizeUnit);
            b.Tag = Tag(ask.No, ask.Name);
            foreach (BlendLine l in b.Lines) l.Note = b.Tag;

            // The fee is added at quantity 1 only when the config names an active fee product;
            // otherwise the blend goes on without it.
            if (ask.Fee && cfg != null && !Fmt.IsBlank(cfg.BlendFeePid))
            {
                Product fee = CartPricing.Find(products, cfg.BlendFeePid);
                if (fee != null && fee.Active)
                {
                    // Once, whatever the blend weighs, so it prints and goes to
                    // the kitchen beside its ingredients.
                    BlendLine l = new BlendLine();
                    l.Pid = fee.Id; l.Name = fee.Name; l.Unit = fee.Unit ?? ""; l.Role = BlendLine.FeeRole;
                    l.Qty = 1; l.Note = b.Tag;
                    b.Lines.Add(l);
                }
            }
            // A customer's own bottle skips the container even when one is named.
            if (!Fmt.IsBlank(ask.Container) && !ask.OwnBottle)
            {
                Container c = cfg == null ? null : cfg.FindContainer(ask.Container);
                // A named container that the config lacks fails the whole blend; one whose product
                // is missing or inactive is just not added as a line.
                if (c == null) { b.Error = ErrContainer; b.ErrorArg = ask.Container; return b; }
                Product cp = Fmt.IsBlank(c.Pid) ? null : CartPricing.Find(products, c.Pid);
                if (cp != null && cp.Active)
                {
                    // Itemised, but it weighs nothing: packing leaves the recipe.
                    BlendLine l = new BlendLine();
                    l.Pid = cp.Id; l.Name = cp.Name; l.Unit = cp.Unit ?? ""; l.Role = BlendLine.ContainerRole;
                    l.Qty = 1; l.Note = b.Tag;
                    b.Lines.Add(l);
                }
            }
            return b;
        }

        // What the ingredients weigh in all: what the blend is sold for and what
        // stock is taken as. Packing is not part of it.
        public static decimal SizeOf(IList<Product> products, IList<BlendLine> lines, IList<WeighUnit> custom, out string unit)
        {
            unit = "";
            decimal total = 0;
            foreach (BlendLine l in lines)
            {
                // Fee and container lines are left out of the size.
                if (l.Role != BlendLine.Part) continue;
                string u = WeighUnits.Canon(l.Unit, custom);
                Product p = CartPricing.Find(products, l.Pid);
                if (p != null) u = WeighEntry.ProductUnit(p, custom);
                if (unit.Length == 0) unit = WeighUnits.ShowUnit(u, custom);
                decimal v;
                // One part that cannot be turned into the first part's unit makes the whole size
                // unknown.
                if (!WeighUnits.Convert(l.Qty, u, unit, custom, out v)) { unit = ""; return 0; }
                total += v;
            }
            return WeighUnits.Round(total);
        }

        public static List<CartLineAsk> Asks(BlendBuilt b)
        {
            List<CartLineAsk> l = new List<CartLineAsk>();
            if (b == null) return l;
            foreach (BlendLine line in b.Lines)
            {
                CartLineAsk a = new CartLineAsk();
                a.Pid = line.Pid;
                // Quantities go to the cart in thousandths, and each line carries the blend tag as
                // its one pick so the lines stay grouped.
                a.Qty = Money.ToThousandths(line.Qty);
                a.Picks = new List<string>();
                a.Picks.Add(line.Note);
                l.Add(a);
            }
            return l;
        }

        // The blend's own price: every line at its product's price, the fee
        // and the container included.
        public static decimal Total(IList<Product> products, BlendBuilt b, Func<Product, decimal> priceOf)
        {
            decimal t = 0;
            if (b == null) return 0;
            foreach (BlendLine l in b.Lines)
            {
                Product p = CartPricing.Find(products, l.Pid);
                if (p == null) continue;
                // Each line is rounded to money on its own before summing; lines whose product is
                // no longer found add nothing.
                t += Money.Round(l.Qty * (priceOf == null ? p.Price : priceOf(p)));
            }
            return t;
        }

        // The recipe as it reads on the notice: "25 ml Tequila + 15 ml Cointreau".
        public static string RecipeText(IList<Product> products, BlendBuilt b, IList<WeighUnit> custom, string locale)
        {
            List<string> parts = new List<string>();
            foreach (BlendLine l in b.Lines)
            {
                if (l.Role != BlendLine.Part) continue;
                Product p = CartPricing.Find(products, l.Pid);
                string u = p == null ? l.Unit : WeighEntry.ProductUnit(p, custom);
                parts.Add(Fmt.Qty(l.Qty) + " " + WeighUnits.Label(u, locale, custom) + " " + l.Name);
            }
            return string.Join(" + ", parts.ToArray());
        }
    }

    // A recipe a cashier has worked out once and should not have to remember.
    public sealed class BlendFormula
    {
        public string Id = "";
        public int No;
        public string Name = "";
        public string Customer = "";
        public decimal Size;
        public string Unit = "";
        public List<BlendPart> Parts = new List<BlendPart>();
        public string Container = "";
        public bool Fee = true;
        public bool Archived;
        public DateTime Updated = DateTime.MinValue;
        public string By = "";

        public bool House { get { return Fmt.IsBlank(Customer); } }

        public JsonObj ToJson()
        {
            List<object> parts = new List<object>();
            foreach (BlendPart p in Parts) parts.Add(p.ToJson());
            JsonObj o = JsonText.Obj()
                .Set("id", Id).Set("no", (long)No).Set("name", Name).Set("customer", Customer ?? "")
                .Set("size", Size).Set("unit", Unit ?? "")
                .Set("parts", parts).Set("fee", Fee);
            if (!Fmt.IsBlank(Container)) o.Set("container", Container);
            if (Archived) o.Set("archived", true);
            if (Updated > DateTime.MinValue) o.Set("updated", Updated.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            if (!Fmt.IsBlank(By)) o.Set("by", By);
            return o;
        }

        public static BlendFormula FromJson(object o)
        {
            BlendFormula f = new BlendFormula();
            f.Id = JsonText.Str(o, "id").Trim();
            f.No = JsonText.Int(o, "no", 0);
            f.Name = Blends.CleanName(JsonText.Str(o, "name"), 40);
            f.Customer = JsonText.Str(o, "customer").Trim();
            f.Size = Math.Max(0, JsonText.Dec(o, "size"));
            f.Unit = JsonText.Str(o, "unit").Trim();
            f.Container = JsonText.Str(o, "container").Trim();
            f.Fee = JsonText.Bool(o, "fee", true);
            f.Archived = JsonText.Bool(o, "archived");
            f.By = JsonText.Str(o, "by");
            DateTime d;
            if (DateTime.TryParseExact(JsonText.Str(o, "updated"), "yyyy-MM-dd'T'HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out d)) f.Updated = d;
            foreach (object p in JsonText.Arr(o, "parts"))
            {
                BlendPart part = BlendPart.FromJson(p);
                // Parts without a product id are dropped when read.
                if (part.Pid.Length > 0) f.Parts.Add(part);
            }
            return f;
        }

        // The same rule the counter applied to what was asked of it, because a
        // recipe that cannot be made is not worth saving either.
        public string Check()
        {
            if (Fmt.IsBlank(Name)) return "wgt_err_formula_name";
            if (Parts.Count == 0) return Blends.ErrNoParts;
            if (Parts.Count > Blends.MaxParts) return Blends.ErrTooMany;
            bool byPercent = false;
            decimal total = 0;
            foreach (BlendPart p in Parts)
            {
                // Same rule as Build: any percent part makes the recipe by percent and all parts
                // must carry one adding to 100.
                if (p.Percent > 0) { byPercent = true; total += p.Percent; }
            }
            if (byPercent)
            {
                foreach (BlendPart p in Parts) if (p.Percent <= 0) return Blends.ErrPercent;
                if (Math.Abs(total - 100) > 0.01m) return Blends.ErrPercent;
            }
            else foreach (BlendPart p in Parts) if (p.Amount <= 0) return Blends.ErrAmount;
            // A recipe by amounts also needs a size, which FromAsk records from the first run.
            if (Size <= 0) return Blends.ErrSize;
            return "";
        }

        // Keeps the drink as it was worked out - what went in and how it is
        // sold - rather than asking who wants it and how big now.
        public static BlendFormula FromAsk(BlendAsk ask, string name, string customer, IList<Product> products, IList<WeighUnit> custom)
        {
            BlendFormula f = new BlendFormula();
            f.Name = Blends.CleanName(name, 40);
            f.Customer = (customer ?? "").Trim();
            f.Container = ask.Container ?? "";
            f.Fee = ask.Fee;
            foreach (BlendPart p in ask.Parts)
                f.Parts.Add(new BlendPart { Pid = p.Pid, Amount = p.Amount, Unit = p.Unit, Percent = p.Percent });
            if (ask.Size > 0)
            {
                f.Size = ask.Size;
                f.Unit = WeighUnits.Canon(ask.SizeUnit, custom);
            }
            else
            {
                // Sales by amounts: record what the first run of it weighed, in
                // the first part's unit, so a repeat recomputes to the same drink.
                decimal total = 0;
                string u = "";
                foreach (BlendPart p in ask.Parts)
                {
                    Product pr = CartPricing.Find(products, p.Pid);
                    string pu = Fmt.IsBlank(p.Unit) ? WeighEntry.ProductUnit(pr, custom) : WeighUnits.Canon(p.Unit, custom);
                    if (u.Length == 0) u = pu;
                    decimal v;
                    // A part that will not convert to the first part's unit leaves the recipe with
                    // size 0, and Check then refuses it.
                    if (!WeighUnits.Convert(p.Amount, pu, u, custom, out v)) { total = 0; break; }
                    total += v;
                }
                f.Size = WeighUnits.Round(total);
                f.Unit = u;
            }
            return f;
        }

        // An ask asks both: which to add and how much of the drink this time.
        public BlendAsk For(decimal size, string unit, int no, IList<WeighUnit> custom, out string error)
        {
            error = "";
            BlendAsk ask = new BlendAsk();
            ask.Name = Name;
            ask.No = no;
            ask.Container = Container;
            ask.Fee = Fee;
            ask.FormulaId = Id;
            decimal wanted = size > 0 ? size : Size;
            string u = (size > 0 && !Fmt.IsBlank(unit) ? unit : Unit);
            decimal inRecipe;
            // A size that does not convert to the recipe's unit, or a recipe
            // without a size of its own, is refused.
            if (!WeighUnits.Convert(wanted, u, Unit, custom, out inRecipe) || Size <= 0)
            {
                error = "wgt_err_blend_size";
                return null;
            }
            // Whether the recipe is by percent is judged from the first part alone.
            bool byPercent = Parts.Count > 0 && Parts[0].Percent > 0;
            ask.Size = wanted;
            ask.SizeUnit = u;
            // For example, a 1 l recipe asked as 50 cl gives scale 0.5, so a 200 ml part becomes
            // 100 ml.
            decimal scale = inRecipe / Size;
            foreach (BlendPart p in Parts)
            {
                BlendPart q = new BlendPart { Pid = p.Pid, Unit = p.Unit, Percent = p.Percent };
                if (!byPercent) q.Amount = WeighUnits.Round(p.Amount * scale);
                ask.Parts.Add(q);
            }
            // A recipe by amounts is passed on with size 0, so Build sums the scaled parts instead
            // of checking percents.
            if (!byPercent) ask.Size = 0;
            return ask;
        }

        // This customer's own first, then the house recipes they may also pour.
        public static List<BlendFormula> Of(IEnumerable<BlendFormula> all, string customer, bool houseToo)
        {
            List<BlendFormula> l = new List<BlendFormula>();
            if (all == null) return l;
            foreach (BlendFormula f in all)
            {
                if (f == null || f.Archived) continue;
                // A null customer matches the house recipes, whose customer is empty.
                bool mine = (f.Customer ?? "") == (customer ?? "");
                if (mine || (houseToo && f.House)) l.Add(f);
            }
            l.Sort(delegate(BlendFormula x, BlendFormula y)
            {
                // False sorts before true, so the customer's own recipes come first, then house
                // ones, each newest first.
                int c = x.House.CompareTo(y.House);
                if (c == 0) return y.Updated.CompareTo(x.Updated);
                return c;
            });
            return l;
        }
    }

    // Where a scale's digit string splits when a label is scanned: a prefix to
    // check and discard, the item number, the value, an optional price check
    // digit and the closing check digit.
    public sealed class ScaleLayout
    {
        public const string Weight = "weight";
        public const string Price = "price";

        public string Id = "";
        public string Name = "";
        public string Prefix = "2";
        public int Item = 6;
        public int Value = 5;
        public bool PriceCheck;
        public string Kind = Weight;
        public int Decimals = 3;

        /// <summary>
        /// Prefix, item, optional price check digit, value, and the final check digit; the defaults
        /// give 1+6+5+1 = 13.
        /// </summary>
        public int Length { get { return (Prefix ?? "").Length + Item + (PriceCheck ? 1 : 0) + Value + 1; } }

        // The prefix is what tells weighed labels apart from everything else the
        // scanner reads, so it must be all digits of a sane length. The rest of
        // the layout must add up to 13 and every digit in it must have a job.
        public string Check()
        {
            string p = (Prefix ?? "").Trim();
            if (p.Length < 1 || p.Length > 3) return "wgt_err_layout_prefix";
            foreach (char c in p) if (c < '0' || c > '9') return "wgt_err_layout_prefix";
            if (Item < 1 || Value < 4 || Value > 6) return "wgt_err_layout_digits";
            // A price check digit is only allowed beside a 4 or 5 digit value.
            if (PriceCheck && Value != 4 && Value != 5) return "wgt_err_layout_digits";
            if (Length != 13) return "wgt_err_layout_length";
            if (Kind != Weight && Kind != Price) return "wgt_err_layout_kind";
            if (Decimals < 0 || Decimals > 3) return "wgt_err_layout_digits";
            return "";
        }

        public bool Valid { get { return Check().Length == 0; } }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj()
                .Set("id", Id).Set("prefix", Prefix)
                .Set("item", (long)Item).Set("value", (long)Value)
                .Set("kind", Kind).Set("dec", (long)Decimals);
            if (PriceCheck) o.Set("pcd", true);
            if (!Fmt.IsBlank(Name)) o.Set("name", Name);
            return o;
        }

        public static ScaleLayout FromJson(object o)
        {
            ScaleLayout l = new ScaleLayout();
            l.Id = WeighUnits.CleanCode(JsonText.Str(o, "id"));
            l.Name = WeighUnits.Clip(JsonText.Str(o, "name"), 40);
            l.Prefix = JsonText.Str(o, "prefix", "2").Trim();
            l.Item = JsonText.Int(o, "item", 6);
            l.Value = JsonText.Int(o, "value", 5);
            l.PriceCheck = JsonText.Bool(o, "pcd");
            l.Kind = JsonText.Str(o, "kind", Weight).Trim().ToLowerInvariant();
            // A price layout read without decimals defaults to 2, a weight layout to 3.
            l.Decimals = JsonText.Int(o, "dec", l.Kind == Price ? 2 : 3);
            return l;
        }

        public ScaleLayout Copy()
        {
            // Every field is a value or a string, so the shallow copy shares nothing that can be
            // changed.
            return (ScaleLayout)MemberwiseClone();
        }
    }

    public static class ReleaseVersion
    {
        public static readonly string Current = Name(typeof(ReleaseVersion).Assembly.GetName().Version);

        // Major.minor.build.revision, trailing zeros dropped down to
        // major.minor: an assembly version is four numbers whatever the
        // release is called.
        public static string Name(Version v)
        {
            if (v == null) return "0.0";
            int[] p = new int[4];
            // An assembly version built without build or revision reports them as -1; clamping to
            // 0 lets them count as trailing zeros.
            p[0] = v.Major; p[1] = v.Minor; p[2] = Math.Max(0, v.Build); p[3] = Math.Max(0, v.Revision);
            int n = 4;
            while (n > 2 && p[n - 1] == 0) n--;
            string[] s = new string[n];
            for (int i = 0; i < n; i++) s[i] = p[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
            return string.Join(".", s);
        }
    }

    // When to look, and when a manager's "not now" holds. A plain class with
    // no clock and no file: the caller passes the time in.
    public sealed class UpdateSchedule
    {
        public const int CheckEveryMinutes = 60;
        public const int SnoozeHours = 4;

        public DateTime LastCheck = DateTime.MinValue;
        public string Available = "";
        public DateTime SnoozedUntil = DateTime.MinValue;
        public string SnoozedVersion = "";
        public int ShownCount;
        public bool Showing;

        public bool CheckDue(DateTime now, bool enabled)
        {
            if (!enabled) return false;
            if (LastCheck == DateTime.MinValue) return true;
            // A clock that went backwards should not stop checking for an hour.
            if (now < LastCheck) return true;
            return (now - LastCheck).TotalMinutes >= CheckEveryMinutes;
        }

        public void Checked(DateTime now) { LastCheck = now; }

        // Whatever the check found, newer or not: nothing stays "available"
        // when nothing newer is found.
        public void Found(string newerVersion) { Available = (newerVersion ?? "").Trim(); }

        public bool Snoozed(DateTime now)
        {
            // A newer release than the one snoozed is shown at once, whatever time remains on the
            // snooze.
            if (SnoozedVersion.Length == 0 || SnoozedVersion != Available) return false;
            // Holds only for the version that was put off, and only within the snooze window plus
            // an hour before it; a SnoozedUntil far ahead of now, as after the clock moved back,
            // no longer silences the notice.
            return now < SnoozedUntil && now >= SnoozedUntil.AddHours(-(double)SnoozeHours - 1);
        }

        // What the counter is doing right now, as ShouldShow needs to know it.
        public sealed class Context
        {
            public bool Enabled = true;
            public string Mode = "ask";
            public bool Manager;
            public bool CartEmpty = true;
            public bool DialogOpen;
            public bool Secondary;
        }

        public bool ShouldShow(DateTime now, Context c)
        {
            // Showing keeps a second notice from opening while one is already up; Closed or Later
            // clear it.
            if (c == null || !c.Enabled || Available.Length == 0 || Showing) return false;
            // A missing mode counts as "ask"; any other mode never shows the notice.
            if ((c.Mode ?? "ask") != "ask") return false;
            if (!c.Manager || !c.CartEmpty || c.DialogOpen) return false;
            // On a secondary counter the notice appears at most once while this object lives, even
            // when it was only closed.
            if (c.Secondary && ShownCount >= 1) return false;
            return !Snoozed(now);
        }

        public void Shown() { Showing = true; ShownCount++; }

        public void Later(DateTime now)
        {
            Showing = false;
            SnoozedVersion = Available;
            // The snooze is tied to the version showing now.
            SnoozedUntil = now.AddHours(SnoozeHours);
        }

        public void Closed() { Showing = false; }

        // The notice is the release's own notes when it came with some, cut
        // to what one screen holds; without, the same generic line as before.
        public static string NoticeText(string template, string templateNoNotes,
            string version, string notesThisLanguage, string notesOther)
        {
            string n = (notesThisLanguage ?? "").Trim();
            if (n.Length == 0) n = (notesOther ?? "").Trim();
            // Past 400 characters the notes are cut and end with an ellipsis, so the text can run
            // to 401 characters before the template wraps it.
            if (n.Length > 400) n = n.Substring(0, 400).TrimEnd() + "…";
            // The template gets the version as {0} and the notes as {1}; the no-notes template
            // gets only the version.
            return n.Length > 0 ? string.Format(template, version, n)
                                : string.Format(templateNoNotes, version);
        }
    }
}
