using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Promotions: rules that apply themselves inside a sale.
    /// </summary>
    public static class Promotions
    {
        public const string Capability = "promotions";

        // ── errors ──────────────────────────────────────────────────
        //
        // Checking returns a KEY, not a sentence. Explain turns the key
        // into words, in either language.

        public const string ErrName       = "promo_name";
        public const string ErrValue      = "promo_value";
        public const string ErrProducts   = "promo_products";
        public const string ErrCategories = "promo_categories";
        public const string ErrBuyGet     = "promo_buy_get";
        public const string ErrBundle     = "promo_bundle";
        public const string ErrDates      = "promo_dates";
        public const string ErrHours      = "promo_hours";
        public const string ErrKind       = "promo_kind";

        // ── the JSON shape ──────────────────────────────────────────
        //
        // The rule list as a list of JSON objects, one per rule.

        /// <summary>
        /// Read a list OUT of the JSON shape. Keeps the rules it can
        /// make out and drops one without an id.
        /// </summary>
        public static List<Promotion> FromJsonArray(IEnumerable<object> arr)
        {
            var list = new List<Promotion>();
            if (arr != null)
                foreach (object o in arr)
                {
                    var p = Promotion.FromJson(o);
                    if (p != null && !Fmt.IsBlank(p.Id)) list.Add(p);
                }
            return list;
        }

        /// <summary>Parse the JSON text of a rule list.</summary>
        public static List<Promotion> ParseList(string json)
        {
            if (Fmt.IsBlank(json)) return new List<Promotion>();
            // Text that is not a list parses to null and gives an empty list, as does malformed
            // JSON.
            try { return FromJsonArray(JsonText.Parse(json) as List<object>); }
            catch (FormatException) { return new List<Promotion>(); }
        }

        public static List<object> ToJsonArray(IEnumerable<Promotion> rules)
        {
            var list = new List<object>();
            if (rules != null)
                foreach (Promotion p in rules) list.Add(p.ToJson());
            return list;
        }

        public static string WriteList(IEnumerable<Promotion> rules)
            { return JsonText.Write(ToJsonArray(rules)); }

        /// <summary>
        /// The rule with this id, or null. The id is NOT a number, so
        /// this is a linear walk.
        /// </summary>
        public static Promotion Find(IList<Promotion> rules, string id)
        {
            if (rules == null || Fmt.IsBlank(id)) return null;
            foreach (Promotion p in rules) if (p.Id == id) return p;
            return null;
        }

        // ── the version ────────────────────────────────────────────

        /// <summary>
        /// The rule set, reduced to one string that changes the moment
        /// any rule a sale could be charged with changes.
        /// </summary>
        public static string Version(IList<Promotion> rules)
        {
            var live = new List<Promotion>();
            if (rules != null)
                foreach (Promotion p in rules)
                    if (p != null && p.Enabled && !Fmt.IsBlank(p.Id)) live.Add(p);
            // With no live rule the version is "", which a sale also gets from Clear.
            if (live.Count == 0) return "";

            live.Sort(delegate(Promotion a, Promotion b)
            {
                // Ordinal, not CurrentCulture: a version string has to
                // be the same on the device that made it and the one
                // that reads it back.
                int c = a.Priority.CompareTo(b.Priority);
                return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
            });

            var sb = new StringBuilder();
            const char F = '\u001F';   // unit separator
            const char G = '\u001D';   // group
            const char S = '\u001E';   // record

            foreach (Promotion p in live)
            {
                var prods = new List<string>(p.Products);
                var cats  = new List<string>(p.Categories);
                sb.Append(p.Id).Append(F)
                  .Append(p.Name ?? "").Append(F)
                  .Append(p.Kind ?? "").Append(F)
                  .Append(p.Scope ?? "").Append(F)
                  .Append(string.Join(S.ToString(), prods.ToArray())).Append(F)
                  .Append(string.Join(S.ToString(), cats.ToArray())).Append(F)
                  .Append(Canon(p.Value)).Append(F)
                  .Append(p.BuyQty.ToString(Fmt.Inv)).Append(F)
                  .Append(p.GetQty.ToString(Fmt.Inv)).Append(F)
                  .Append(p.GetProduct ?? "").Append(F)
                  .Append(Canon(p.GetPercent)).Append(F)
                  .Append(Canon(p.BundlePrice)).Append(F)
                  .Append(Fmt.DateOrEmpty(p.Start)).Append(F)
                  .Append(Fmt.DateOrEmpty(p.End)).Append(F)
                  .Append(p.Days ?? "").Append(F)
                  .Append(p.HourFrom ?? "").Append(F)
                  .Append(p.HourTo ?? "").Append(F)
                  .Append(Canon(p.MinBasket)).Append(F)
                  .Append(p.Level ?? "").Append(F)
                  .Append(p.Who ?? "").Append(F)
                  .Append(p.Tag ?? "").Append(F)
                  .Append(Canon(p.Cap)).Append(F)
                  .Append(p.Stackable ? "1" : "0").Append(F)
                  .Append(p.Priority.ToString(Fmt.Inv));

                // The lot section and the mark are appended only when
                // set, so a rule without them versions exactly as it
                // did before they existed.
                if (p.Lots.Count > 0 || !Fmt.IsBlank(p.Mark))
                {
                    var ids = new List<string>(p.Lots);
                    sb.Append(F).Append(string.Join(S.ToString(), ids.ToArray()))
                      .Append(F).Append(p.Mark ?? "");
                }

                sb.Append(G);
            }

            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var out_ = new StringBuilder("p");
                // The version is 'p' followed by the first 8 hash bytes as 16 hex characters. An
                // empty or all-disabled list gives "".
                for (int i = 0; i < 8; i++) out_.Append(h[i].ToString("x2", Fmt.Inv));
                return out_.ToString();
            }
        }

        /// <summary>A rule's worth, with no trailing zeros.</summary>
        static string Canon(decimal d)
            { return d.ToString("0.############################", Fmt.Inv); }

        // ── checking ────────────────────────────────────────────────

        /// <summary>
        /// The first problem with a rule, as a key; "" if it is good.
        /// </summary>
        public static string Check(Promotion p)
        {
            // A null rule reports the kind key because there is no specific field to blame.
            if (p == null) return ErrKind;
            if (Fmt.IsBlank(p.Name)) return ErrName;
            if (Array.IndexOf(Promotion.Kinds, p.Kind) < 0) return ErrKind;

            switch (p.Kind)
            {
                case "percent":
                    if (p.Value <= 0m || p.Value > 100m) return ErrValue;
                    break;
                case "amount":
                    if (p.Value <= 0m) return ErrValue;
                    break;

                case "buy_get":
                    if (p.BuyQty < 1 || p.GetQty < 1
                        || p.GetPercent <= 0m || p.GetPercent > 100m)
                        return ErrBuyGet;
                    if (p.Products.Count == 0) return ErrProducts;
                    break;

                case "bundle":
                    if (p.Products.Count < 2 || p.BundlePrice <= 0m)
                        return ErrBundle;
                    break;
            }

            if (p.Kind == "percent" || p.Kind == "amount")
            {
                if (Array.IndexOf(Promotion.Scopes, p.Scope) < 0) return ErrKind;
                if (p.Scope == "product" && p.Products.Count == 0)  return ErrProducts;
                if (p.Scope == "category" && p.Categories.Count == 0)
                    return ErrCategories;
            }

            // The dates. Backwards dates are refused outright rather
            // than treated as "from start to end": the latter would
            // turn a typo into a rule that quietly never or always runs.
            if (p.Start > DateTime.MinValue && p.End > DateTime.MinValue
                && p.End.Date < p.Start.Date)
                return ErrDates;

            // Hours: both set or neither, equal not allowed (ambiguous:
            // is that the whole day or nothing?).
            if (Fmt.IsBlank(p.HourFrom) != Fmt.IsBlank(p.HourTo)) return ErrHours;
            if (!Fmt.IsBlank(p.HourFrom))
            {
                int f, t;
                if (!TryMinutes(p.HourFrom, out f) || !TryMinutes(p.HourTo, out t)
                    || f == t)
                    return ErrHours;
            }

            // A tag audience with no tag is reported under the name key.
            if (p.Who == "tag" && Fmt.IsBlank(p.Tag)) return ErrName;
            return "";
        }

        // ── time ────────────────────────────────────────────────────

        /// <summary>"21:30" to 1290 minutes since midnight.</summary>
        public static bool TryMinutes(string hhmm, out int minutes)
        {
            minutes = 0;
            if (Fmt.IsBlank(hhmm)) return false;
            string[] bits = hhmm.Trim().Split(':');
            int h, m = 0;
            if (bits.Length < 1 || bits.Length > 2) return false;
            if (!int.TryParse(bits[0], System.Globalization.NumberStyles.Integer, Fmt.Inv, out h))
                return false;
            if (bits.Length == 2
                && !int.TryParse(bits[1], System.Globalization.NumberStyles.Integer, Fmt.Inv, out m))
                return false;
            // 24:00 is accepted as the end of the day, 1440 minutes. Anything past it is refused.
            if (h < 0 || h > 24 || m < 0 || m > 59 || (h == 24 && m > 0)) return false;
            minutes = h * 60 + m;
            return true;
        }

        /// <summary>Is this moment inside the rule's hours, dates and days?</summary>
        public static bool InWindow(Promotion p, DateTime now)
        {
            DateTime day = now.Date;

            // An overnight span ("21:00" to "01:00") counts the small
            // hours of the next day against the day that started it,
            // so that 00:30 is still tonight for the dates and days.
            int a, b;
            if (TryMinutes(p.HourFrom, out a) && TryMinutes(p.HourTo, out b) && a != b)
            {
                int m = now.Hour * 60 + now.Minute;
                // When a is below b the window is [a, b) on one day. Otherwise it wraps past
                // midnight. Example: 21:00 to 01:00 covers 1260 minutes and up, or below 60.
                bool inside = a < b ? (m >= a && m < b) : (m >= a || m < b);
                if (!inside) return false;
                // If the span runs overnight and the moment falls before its end, the date and
                // weekday tests read the previous day.
                if (a > b && m < b) day = now.Date.AddDays(-1);
            }

            if (p.Start > DateTime.MinValue && day < p.Start.Date) return false;
            if (p.End > DateTime.MinValue && day > p.End.Date) return false;

            if (!Fmt.IsBlank(p.Days))
            {
                bool hit = false;
                foreach (string part in p.Days.Split(new char[] { ',', ' ', ';' }))
                {
                    int d;
                    if (!int.TryParse(part.Trim(), System.Globalization.NumberStyles.Integer,
                                      Fmt.Inv, out d)) continue;
                    if (d == (int)day.DayOfWeek) { hit = true; break; }
                }
                if (!hit) return false;
            }
            return true;
        }

        /// <summary>Does this rule serve this price level?</summary>
        public static bool ForLevel(Promotion p, string level)
        {
            if (Fmt.IsBlank(p.Level)) return true;
            // Wholesale rules serve only level W. Any other level, blank included, gets every
            // non-W rule.
            return (level == "W") ? (p.Level == "W") : (p.Level != "W");
        }

        // ── customer ────────────────────────────────────────────────

        /// <summary>
        /// Is the customer carrying this tag? Tags are words in the
        /// customer's note, so the test is a whole word, not Contains:
        /// a tag of "vip" must not turn on for "#vipx".
        /// </summary>
        public static bool HasTag(Customer c, string tag)
        {
            if (c == null || Fmt.IsBlank(tag)) return false;
            string want = tag.Trim().TrimStart('#');

            // One word past a separator, so "COD: vip" still carries
            // the tag vip and "vipx" does not.
            foreach (string w in (c.Note ?? "").Split(new char[] {
                    ' ', ',', ';', '\n', '\r', '\t', '\u060C' }))
            {
                string word = w.Trim().TrimStart('#');
                if (word.Length > 0
                    && string.Equals(word, want, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static bool ForCustomer(Promotion p, Customer c)
        {
            switch (p.Who)
            {
                case "members": return c != null && !Fmt.IsBlank(c.Id);
                case "tag":     return HasTag(c, p.Tag);
                default:        return true;
            }
        }

        // ── eligibility ─────────────────────────────────────────────

        /// <summary>Does this rule run NOW, for this sale's context?</summary>
        public static bool Eligible(Promotion p, DateTime now, string level,
            Customer c, decimal basket)
        {
            if (p == null || !p.Enabled) return false;
            if (!InWindow(p, now) || !ForLevel(p, level) || !ForCustomer(p, c))
                return false;
            // A minimum basket of zero or less means there is no minimum.
            if (p.MinBasket > 0m && basket < p.MinBasket) return false;
            return true;
        }

        /// <summary>
        /// The rules that apply now, ordered by priority and, on a tie,
        /// by id (Ordinal, so the order is reproducible).
        /// </summary>
        public static List<Promotion> EligibleNow(IList<Promotion> rules,
            DateTime now, string level, Customer c, decimal basket)
        {
            var list = new List<Promotion>();
            if (rules != null)
                foreach (Promotion p in rules)
                    if (Eligible(p, now, level, c, basket)) list.Add(p);
            list.Sort(delegate(Promotion a, Promotion b)
            {
                int cmp = a.Priority.CompareTo(b.Priority);
                return cmp != 0 ? cmp : string.CompareOrdinal(a.Id, b.Id);
            });
            return list;
        }

        // ── scope: what a rule names ────────────────────────────────

        /// <summary>A variant's mother's id, "" for a root product.</summary>
        static string ParentOf(IList<Product> products, string pid)
        {
            if (products == null || Fmt.IsBlank(pid)) return "";
            foreach (Product x in products)
                if (x.Id == pid) return x.Parent ?? "";
            return "";
        }

        /// <summary>True if the rule names this product, or its mother.</summary>
        public static bool NamesProduct(Promotion p, string pid, IList<Product> products)
        {
            if (Fmt.IsBlank(pid)) return false;
            if (p.Products.Contains(pid)) return true;
            string parent = ParentOf(products, pid);
            return parent.Length > 0 && p.Products.Contains(parent);
        }

        /// <summary>True if the rule names this category (case-insensitive).</summary>
        public static bool NamesCategory(Promotion p, string category)
        {
            string c = (category ?? "").Trim();
            foreach (string k in p.Categories)
                if (string.Equals(k.Trim(), c, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>Does one line fall in a percent/amount rule's scope?</summary>
        static bool Covers(Promotion p, SaleLine l, IList<Product> products)
        {
            switch (p.Scope)
            {
                case "basket":   return true;
                case "category": return NamesCategory(p, l.Category);
                default:         return NamesProduct(p, l.ProductId, products);
            }
        }

        // ── badges: what the tile shows for a product ───────────────

        /// <summary>Does this rule mark this product on a tile?</summary>
        public static bool Touches(Promotion p, Product prod, IList<Product> products)
        {
            if (p == null || prod == null) return false;
            switch (p.Kind)
            {
                case "buy_get":
                    // Either side of the deal gets the badge.
                    if (NamesProduct(p, prod.Id, products)) return true;
                    // For buy_get, the given product matches by id or by the tile's parent id.
                    if (!Fmt.IsBlank(p.GetProduct))
                        return p.GetProduct == prod.Id || p.GetProduct == prod.Parent;
                    return false;
                case "bundle":
                    return NamesProduct(p, prod.Id, products);
                default:
                    switch (p.Scope)
                    {
                        case "basket":   return false;   // the whole till, not the tile
                        case "category": return NamesCategory(p, prod.Category);
                        default:         return NamesProduct(p, prod.Id, products);
                    }
            }
        }

        /// <summary>The first rule that names this product now, or null.</summary>
        public static Promotion BadgeFor(IList<Promotion> rules, Product prod,
            DateTime now, string level, IList<Product> products)
        {
            if (rules == null || prod == null) return null;
            foreach (Promotion p in rules)
                if (p.Enabled && InWindow(p, now) && ForLevel(p, level)
                    && Touches(p, prod, products))
                    return p;
            return null;
        }

        /// <summary>The badge text for a rule: "-20%", "-50 ج.م", "2+1".</summary>
        public static string Badge(Promotion p)
        {
            if (p == null) return "";
            switch (p.Kind)
            {
                case "percent": return "-" + p.Value.ToString("0.##", Fmt.Inv) + "%";
                case "amount":  return "-" + Fmt.Money(p.Value);
                case "buy_get": return p.BuyQty.ToString(Fmt.Inv) + "+"
                                     + p.GetQty.ToString(Fmt.Inv);
                default:        return p.Name ?? "";
            }
        }

        // ── the arithmetic ──────────────────────────────────────────

        /// <summary>
        /// Share out `total` over weights, so the shares add to EXACTLY
        /// rounding(total): the last one takes what the others rounded
        /// away.
        /// </summary>
        public static decimal[] Spread(decimal total, decimal[] weights)
        {
            var out_ = new decimal[weights.Length];
            decimal sum = 0m;
            foreach (decimal w in weights) if (w > 0m) sum += w;
            if (sum <= 0m || total <= 0m) return out_;

            decimal acc = 0m, given = decimal.Zero;
            for (int i = 0; i < weights.Length; i++)
            {
                if (weights[i] <= 0m) continue;
                acc += weights[i];
                // Each share is the rounded running total minus everything already handed out, so
                // the shares always add to Money.Round(total). Example: 10 spread over weights 1,
                // 1, 1 gives 3.33, 3.34, 3.33.
                decimal till = Money.Round(total * acc / sum);
                out_[i] = till - given;
                given = till;
            }
            return out_;
        }

        /// <summary>
        /// Whole units on a line: the stock the rule reads and takes.
        /// A fractional kilo is never a purchase and never its own
        /// discount.
        /// </summary>
        static decimal WholeUnits(decimal qty)
            { return qty > 0m ? Math.Floor(qty) : 0m; }

        /// <summary>
        /// The positive lines a rule names, ordered for it to take from:
        /// CHEAPEST FIRST. Stable on ties, so the answer is reproducible.
        /// </summary>
        static List<int> LinesOf(Sale s, Func<SaleLine, bool> match)
        {
            var idx = new List<int>();
            for (int i = 0; i < s.Lines.Count; i++)
            {
                SaleLine l = s.Lines[i];
                // Lines with no positive quantity or price are never counted or taken from, so
                // returns and free lines stay out of deals.
                if (l.Qty <= 0m || l.Price <= 0m) continue;
                if (match(l)) idx.Add(i);
            }
            idx.Sort(delegate(int a, int b)
            {
                int c = s.Lines[a].Price.CompareTo(s.Lines[b].Price);
                return c != 0 ? c : a.CompareTo(b);
            });
            return idx;
        }

        /// <summary>
        /// Deal out `units` whole units from a list of lines already in
        /// the order to take them: returns how much of line i was taken.
        /// </summary>
        static decimal[] TakeUnits(Sale s, List<int> idx, decimal units)
        {
            var taken = new decimal[s.Lines.Count];
            foreach (int i in idx)
            {
                if (units <= 0m) break;
                // Only whole units are taken. A 0.5 kg line gives nothing.
                decimal u = Math.Min(WholeUnits(s.Lines[i].Qty), units);
                taken[i] = u;
                units -= u;
            }
            return taken;
        }

        /// <summary>
        /// What one rule takes OFF each line, in money, with no date
        /// and no stock to read.
        /// </summary>
        public static decimal[] Allocate(Promotion p, Sale s, IList<Product> products)
            { return Allocate(p, s, products, null); }

        /// <summary>
        /// What one rule takes OFF each line, in money.
        ///
        /// `ctx` carries the date, the lots and the stock that a rule
        /// bound to lots reads; without it such a rule covers the whole
        /// line. No line goes below zero or above its gross, and a rule
        /// with a cap shares out no more than the cap.
        /// </summary>
        public static decimal[] Allocate(Promotion p, Sale s, IList<Product> products,
            PromoContext ctx)
        {
            int n = s.Lines.Count;
            if (p.Kind == "percent" || p.Kind == "amount")
            {
                if (p.Scope == "basket")
                {
                    // The basket rule ignores the lot section.
                    var w = new decimal[n]; decimal sum = 0m;
                    for (int i = 0; i < n; i++)
                    {
                        SaleLine l = s.Lines[i];
                        if (l.Qty <= 0m || l.Gross <= 0m) continue;
                        w[i] = l.Gross; sum += l.Gross;
                    }
                    decimal amount = p.IsPercent
                        ? Money.Round(sum * p.Value / 100m)
                        : Math.Min(p.Value, sum);
                    return Bound(p, s, Spread(amount, w));
                }

                // One walk's worth of units, decided once per rule per
                // answer. The 'left' table it carries is this rule's own.
                var per = new decimal[n];
                Dictionary<string, decimal> left = null;
                for (int i = 0; i < n; i++)
                {
                    SaleLine l = s.Lines[i];
                    if (l.Qty <= 0m || l.Gross <= 0m) continue;
                    if (!Covers(p, l, products)) continue;

                    decimal units = l.Qty;
                    decimal cover = l.Gross;

                    if (p.Lots.Count > 0)
                    {
                        // A rule bound to lots covers only the units of
                        // the line that come out of those lots.
                        units = LotUnits(p, l, ctx, ref left);
                        if (units <= 0m) continue;
                        // Only part of the line is covered, so the gross is scaled. Example: gross
                        // 100 on 4 units with 3 in lots gives cover 75.
                        if (units < l.Qty)
                            cover = Money.Round(l.Gross * units / l.Qty);
                    }
                    per[i] = p.IsPercent
                        ? Money.Round(cover * p.Value / 100m)
                        : Math.Min(Money.Round(p.Value * units), cover);
                }
                return Bound(p, s, per);
            }

            // ── buy_get / bundle ────────────────────────────────────

            // buy_get: take (BuyQty+GetQty) units and reduce GetQty of
            // them. Bundle: count FULL sets (the minimum across the
            // named products) and charge the difference once per set.
            var outMoney = new decimal[n];

            if (p.Kind == "buy_get")
            {
                if (p.BuyQty < 1 || p.GetQty < 1) return outMoney;

                // When the given product is one of the named ones, the
                // deal counts every (BuyQty + GetQty) units of the named
                // lines and reduces the cheapest; otherwise every BuyQty
                // units of the named lines give GetQty units of the
                // given product.
                var need = LinesOf(s, delegate(SaleLine l) {
                    return NamesProduct(p, l.ProductId, products); });
                decimal have = 0m;
                foreach (int i in need) have += WholeUnits(s.Lines[i].Qty);

                // Mode 1 is used when the given product is set and is not itself one of the named
                // products. Otherwise, in mode 0, the discounted units come out of the named lines
                // themselves.
                int mode = (!Fmt.IsBlank(p.GetProduct) && !p.Products.Contains(p.GetProduct))
                    ? 1 : 0;

                if (mode == 0)
                {
                    // Example: 7 units on a buy 2 get 1 deal give floor(7 / 3) = 2 sets, so the 2
                    // cheapest units are reduced.
                    decimal sets = Math.Floor(have / (p.BuyQty + p.GetQty));
                    decimal reduce = sets * p.GetQty;
                    if (reduce <= 0m) return outMoney;
                    var taken = TakeUnits(s, need, reduce);
                    decimal pct = (p.GetPercent <= 0m || p.GetPercent > 100m)
                        ? 100m : p.GetPercent;
                    for (int i = 0; i < n; i++)
                    {
                        if (taken[i] <= 0m) continue;
                        decimal money = Money.Round(taken[i] * s.Lines[i].Price * pct / 100m);
                        outMoney[i] = Math.Min(money, s.Lines[i].Gross);
                    }
                    return Bound(p, s, outMoney);
                }
                else
                {
                    decimal sets = Math.Floor(have / p.BuyQty);
                    var give = LinesOf(s, delegate(SaleLine l) {
                        return l.ProductId == p.GetProduct
                            || ParentOf(products, l.ProductId) == p.GetProduct; });
                    decimal ave = 0m;
                    foreach (int i in give) ave += WholeUnits(s.Lines[i].Qty);
                    // The number of free units can never be more than the given product's whole
                    // units in the basket, so a deal with none of it on the sale saves nothing.
                    decimal reduce = Math.Min(sets * p.GetQty, ave);
                    if (reduce <= 0m) return outMoney;
                    var taken = TakeUnits(s, give, reduce);
                    decimal pct = (p.GetPercent <= 0m || p.GetPercent > 100m)
                        ? 100m : p.GetPercent;
                    for (int i = 0; i < n; i++)
                    {
                        if (taken[i] <= 0m) continue;
                        decimal money = Money.Round(taken[i] * s.Lines[i].Price * pct / 100m);
                        outMoney[i] = Math.Min(money, s.Lines[i].Gross);
                    }
                    return Bound(p, s, outMoney);
                }
            }

            if (p.Kind != "bundle") return outMoney;

            // ── bundle ──
            if (p.Products.Count < 2 || p.BundlePrice <= 0m) return outMoney;

            decimal bundleSets = decimal.MaxValue;
            decimal bundlePrice = 0m;
            var setLines = new List<List<int>>();
            foreach (string id in p.Products)
            {
                string pid = id;
                var idx = LinesOf(s, delegate(SaleLine l) {
                    return l.ProductId == pid
                        || ParentOf(products, l.ProductId) == pid; });
                decimal u = 0m;
                foreach (int i in idx) u += WholeUnits(s.Lines[i].Qty);
                // If any named product is missing from the sale, there are no sets.
                if (u <= 0m) { bundleSets = 0m; break; }
                bundleSets = Math.Min(bundleSets, u);          // full sets only
                // The set's list price is built from the cheapest matching line of each named
                // product, because LinesOf sorts cheapest first. Example: products at 30 and 50
                // with a bundle price of 60 give a saving of 20 per set.
                bundlePrice += s.Lines[idx[0]].Price;
                setLines.Add(idx);
            }
            // MaxValue would only remain if the loop never ran. The earlier guard requires two
            // products, so this is a backstop.
            if (bundleSets <= 0m || bundleSets == decimal.MaxValue) return outMoney;

            decimal set0 = bundlePrice - p.BundlePrice;
            // When the bundle price is not below the list price, the bundle saves nothing.
            if (set0 <= 0m) return outMoney;

            decimal addMoney = Money.Round(bundleSets * set0);
            var w2 = new decimal[n];
            foreach (var take in setLines)
            {
                var taken = TakeUnits(s, take, bundleSets);
                for (int i = 0; i < n; i++)
                    if (taken[i] > 0m) w2[i] += taken[i] * s.Lines[i].Price;
            }
            outMoney = Spread(addMoney, w2);
            return Bound(p, s, outMoney);
        }

        /// <summary>
        /// Keep every line's share between zero and the line's gross, and
        /// a capped rule's total inside its cap.
        /// </summary>
        static decimal[] Bound(Promotion p, Sale s, decimal[] per)
        {
            decimal total = 0m;
            for (int i = 0; i < per.Length; i++)
            {
                if (per[i] > s.Lines[i].Gross) per[i] = s.Lines[i].Gross;
                if (per[i] < 0m) per[i] = 0m;
                total += per[i];
            }
            // The cap is shared out in proportion to the bounded shares, so a capped rule keeps
            // the same shape over its lines. A cap of zero means no cap.
            if (p.Cap > 0m && total > p.Cap) per = Spread(p.Cap, per);
            return per;
        }

        /// <summary>
        /// The units of a line that a lot-bound rule covers: the units the
        /// lot plan takes from the rule's lots and that are not expired.
        /// `left` is what each lot still holds in this one answer.
        /// </summary>
        static decimal LotUnits(Promotion p, SaleLine l, PromoContext ctx,
            ref Dictionary<string, decimal> left)
        {
            // With no context or lot list, the rule falls back to covering the whole line
            // quantity.
            if (ctx == null || ctx.Lots == null) return l.Qty;
            if (left == null)
            {
                left = new Dictionary<string, decimal>(StringComparer.Ordinal);
                foreach (Lot h in ctx.Lots)
                    if (h != null && !Fmt.IsBlank(h.Id)) left[h.Id] = h.Qty;
            }

            // The day every test below reads: the context's day, else
            // the context's moment, else the clock's.
            DateTime today = ctx.Today > DateTime.MinValue ? ctx.Today.Date
                : ctx.Now > DateTime.MinValue ? ctx.Now.Date : Host.Clock.Today;

            var walk = new List<Lot>();
            foreach (Lot h in ctx.Lots)
            {
                if (h == null || h.ProductId != l.ProductId) continue;
                decimal left0;
                left.TryGetValue(h.Id, out left0);
                if (left0 <= 0m) continue;
                walk.Add(new Lot { Id = h.Id, ProductId = h.ProductId,
                    Qty = left0, Expiry = h.Expiry, Time = h.Time });
            }
            Product prod = CartPricing.Find(ctx.Products, l.ProductId);
            decimal free = prod != null && prod.Tracked
                ? Lots.Free(prod.Stock, Lots.Of(ctx.Lots, l.ProductId, true)) : 0m;

            decimal got = 0m;
            foreach (LotTake t in Lots.Plan(walk, l.Qty, l.Lot, today, free))
            {
                if (t.Lot == null) continue;
                // The lot running balance goes down for every unit the plan takes, whether the lot
                // is bound to this rule or not. This way a later line of the same product sees the
                // same stock as the till would.
                left[t.Lot.Id] = Math.Max(0m, left[t.Lot.Id] - t.Qty);
                // Expired units, and units from lots the rule does not name, are not counted
                // toward the covered quantity.
                if (!t.Expired && p.Lots.Contains(t.Lot.Id)) got += t.Qty;
            }
            return got;
        }

        // ── combining ───────────────────────────────────────────────

        sealed class Alloc
        {
            public Promotion Rule;
            public decimal[] Per;
            public decimal Total;
        }

        /// <summary>A set of rules run together over what the lines have left.</summary>
        sealed class Combo
        {
            public decimal Total;
            public List<Alloc> Rules = new List<Alloc>();
            public List<decimal[]> Per = new List<decimal[]>();
        }

        static Combo Combine(Sale s, List<Alloc> allocs)
        {
            var c = new Combo();
            int n = s.Lines.Count;
            var left = new decimal[n];
            for (int i = 0; i < n; i++)
                left[i] = s.Lines[i].Qty > 0m ? Math.Max(0m, s.Lines[i].Gross) : 0m;

            foreach (Alloc a in allocs)
            {
                var per = new decimal[n];
                decimal total = 0m;
                for (int i = 0; i < n; i++)
                {
                    // A rule only takes what is still left on each line after the rules before it.
                    // Line headroom starts at the gross, and at zero for a line with no positive
                    // quantity.
                    decimal take = Math.Min(a.Per[i], left[i]);
                    if (take <= 0m) continue;
                    per[i] = take;
                    left[i] -= take;
                    total += take;
                }
                // A rule that gets nothing because earlier rules used up its lines is left out
                // entirely, so it gets no hit and no part.
                if (total <= 0m) continue;
                c.Rules.Add(a);
                c.Per.Add(per);
                c.Total += total;
            }
            return c;
        }

        /// <summary>
        /// Put every discount BACK to what the cashier keyed, so a
        /// rule never builds on another rule's number.
        /// </summary>
        public static void Clear(Sale s)
        {
            if (s == null) return;
            foreach (SaleLine l in s.Lines)
            {
                if (Fmt.IsBlank(l.Promo)) continue;

                // What the MANUAL discount alone is, taking out what the
                // engine had taken off; clamped at zero.
                l.Discount -= OffOf(l.Promo);
                if (l.Discount < 0m) l.Discount = 0m;
                l.Promo = "";
            }
            s.Promos.Clear();
            s.PromoVersion = "";
        }

        /// <summary>
        /// Apply the rules to a sale. Reentrant: it clears first.
        /// Returns what it did.
        /// </summary>
        public static List<PromoHit> Apply(IList<Promotion> rules, Sale s, PromoContext ctx)
        {
            // Clearing runs first, even when a rule list is absent, so an earlier result never
            // survives a new run. This holds for a non-SALE kind too.
            Clear(s);
            if (s == null || rules == null || rules.Count == 0 || s.Kind != "SALE") return
                s != null ? s.Promos : new List<PromoHit>();

            // The version is stamped before any early return on an empty basket, so a sale records
            // which rule set it was checked against even when nothing applied.
            s.PromoVersion = Version(rules);

            DateTime now = (ctx != null && ctx.Now > DateTime.MinValue)
                ? ctx.Now : Host.Clock.Now;
            string level = (ctx != null && ctx.Level != null)
                ? ctx.Level : (s.PriceLevel ?? "");
            Customer cust = ctx != null ? ctx.Customer : null;
            IList<Product> products = ctx != null ? ctx.Products : null;

            decimal basket = 0m;
            foreach (SaleLine l in s.Lines) if (l.Qty > 0m && l.Gross > 0m) basket += l.Gross;
            if (basket <= 0m) return s.Promos;

            var stack = new List<Alloc>();
            var non = new List<Alloc>();

            foreach (Promotion p in EligibleNow(rules, now, level, cust, basket))
            {
                var a = new Alloc();
                a.Rule = p;
                a.Per = Allocate(p, s, products, ctx);
                foreach (decimal m in a.Per) a.Total += m;
                if (a.Total <= 0m) continue;
                if (p.Stackable) stack.Add(a); else non.Add(a);
            }

            // The stackables run together, in priority order, each on
            // what the ones before it left. A non-stackable is charged
            // instead of them only when it alone saves more.
            Combo pick = Combine(s, stack);
            // A non-stackable rule is measured alone against the whole stackable set, and it wins
            // only if its total is strictly larger, so a tie keeps the stackables.
            foreach (Alloc x in non)
            {
                Combo one = Combine(s, new List<Alloc> { x });
                if (one.Total > pick.Total) pick = one;
            }

            for (int j = 0; j < pick.Rules.Count; j++)
            {
                Promotion p = pick.Rules[j].Rule;
                var per = pick.Per[j];

                var h = new PromoHit();
                h.Id = p.Id;
                h.Name = p.Name ?? "";
                for (int i = 0; i < per.Length; i++)
                {
                    if (per[i] <= 0m) continue;
                    SaleLine l = s.Lines[i];
                    decimal add = Math.Min(per[i], Math.Max(0m, l.Gross - l.Discount));
                    if (add <= 0m) continue;
                    l.Discount += add;
                    if (l.Discount > l.Gross) l.Discount = l.Gross;
                    l.Promo = AddPart(l.Promo, p.Id, add);
                    h.Saving += add;
                }
                if (h.Saving > 0m) s.Promos.Add(h);
            }
            return s.Promos;
        }

        // ── the promo column ────────────────────────────────────────
        //
        // A line's promotion split is a string: id=amount parts joined
        // by '|'. Ids are cleaned of both separators before writing.

        static string CleanId(string id)
            { return (id ?? "").Replace("=", "").Replace("|", "").Trim(); }

        public static string AddPart(string promo, string id, decimal amount)
        {
            // The amount keeps at least two decimals and at most four, using the invariant culture
            // so Parts reads it back the same way.
            string part = CleanId(id) + "=" + amount.ToString("0.00##", Fmt.Inv);
            return Fmt.IsBlank(promo) ? part : promo + "|" + part;
        }

        public static List<KeyValuePair<string, decimal>> Parts(string promo)
        {
            var list = new List<KeyValuePair<string, decimal>>();
            if (Fmt.IsBlank(promo)) return list;
            foreach (string part in promo.Split('|'))
            {
                // The last '=' is used to split the part, and a part whose id is empty or whose
                // amount does not parse is skipped.
                int at = part.LastIndexOf('=');
                decimal v;
                if (at <= 0 || !decimal.TryParse(part.Substring(at + 1),
                        System.Globalization.NumberStyles.Float, Fmt.Inv, out v))
                    continue;
                list.Add(new KeyValuePair<string, decimal>(part.Substring(0, at), v));
            }
            return list;
        }

        public static string JoinParts(IEnumerable<KeyValuePair<string, decimal>> parts)
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, decimal> p in parts)
            {
                // Zero parts are dropped, so a fully trimmed share leaves no trace on the line.
                if (p.Value == 0m) continue;
                if (sb.Length > 0) sb.Append('|');
                sb.Append(CleanId(p.Key)).Append('=')
                  .Append(p.Value.ToString("0.00##", Fmt.Inv));
            }
            return sb.ToString();
        }

        /// <summary>The whole of a line's promotion discount.</summary>
        public static decimal OffOf(string promo)
        {
            decimal d = 0m;
            foreach (KeyValuePair<string, decimal> p in Parts(promo)) d += p.Value;
            return d;
        }

        /// <summary>The names that combined on a line, for the bill.</summary>
        public static string NamesOf(Sale s, SaleLine l)
        {
            var names = new List<string>();
            foreach (KeyValuePair<string, decimal> p in Parts(l.Promo))
            {
                string name = p.Key;
                if (s != null)
                    foreach (PromoHit h in s.Promos)
                        if (h.Id == p.Key && !Fmt.IsBlank(h.Name))
                        { name = h.Name; break; }
                if (!names.Contains(name)) names.Add(name);
            }
            return string.Join(" + ", names.ToArray());
        }

        /// <summary>The whole sale's promotion saving, from its side list.</summary>
        public static decimal TotalSaving(Sale s)
        {
            decimal d = 0m;
            if (s != null) foreach (PromoHit h in s.Promos) d += h.Saving;
            return d;
        }

        // ── the side list ───────────────────────────────────────────

        public static List<object> HitsJson(IEnumerable<PromoHit> hits, bool minor)
        {
            var list = new List<object>();
            if (hits != null)
                foreach (PromoHit h in hits) list.Add(h.ToJson(minor));
            return list;
        }

        public static List<PromoHit> HitsFromJson(IEnumerable<object> arr, bool minor)
        {
            var list = new List<PromoHit>();
            if (arr != null)
                foreach (object o in arr)
                {
                    PromoHit h = PromoHit.FromJson(o, minor);
                    if (!Fmt.IsBlank(h.Id)) list.Add(h);
                }
            return list;
        }

        /// <summary>
        /// The sale's side list as JSON text, in the major shape; "" when
        /// no promotion ran.
        /// </summary>
        public static string HitsColumn(Sale s)
        {
            if (s == null || s.Promos.Count == 0) return "";
            return JsonText.Write(HitsJson(s.Promos, false));
        }

        public static List<PromoHit> HitsFromColumn(string text)
        {
            if (Fmt.IsBlank(text)) return new List<PromoHit>();
            try { return HitsFromJson(JsonText.Parse(text) as List<object>, false); }
            catch (FormatException) { return new List<PromoHit>(); }
        }

        // ── returns ─────────────────────────────────────────────────

        /// <summary>
        /// Stamp a return voucher's promotion split off the sale it
        /// refunds: each returned line takes its share of the sale
        /// lines' promotion parts, negated, and the voucher gets a side
        /// list of the totals. A sale with no promo line leaves the
        /// voucher with none.
        /// </summary>
        public static void ShareOnReturn(Sale sale, Sale ret)
            { ShareOnReturn(sale, ret, null); }

        /// <summary>
        /// The same, counting what earlier vouchers have already
        /// refunded, so a sale returned in parts shares out its
        /// promotions the way the sale did.
        /// </summary>
        public static void ShareOnReturn(Sale sale, Sale ret,
            Dictionary<string, decimal> returnedBefore)
        {
            if (sale == null || ret == null) return;

            bool any = false;
            foreach (SaleLine l in sale.Lines)
                if (!Fmt.IsBlank(l.Promo)) { any = true; break; }

            ret.Promos.Clear();
            if (!any)
            {
                foreach (SaleLine l in ret.Lines) l.Promo = "";
                return;
            }

            var total = new Dictionary<string, decimal>();
            var order = new List<string>();              // promo ids, in first-seen order

            decimal[] already; decimal[] off;
            List<KeyValuePair<int, decimal>>[] takes;
            Returns.Match(sale, ret, returnedBefore, out already, out off, out takes);

            // What this voucher has taken so far from each sale line.
            var givenByLine = new decimal[sale.Lines.Count];

            for (int i = 0; i < ret.Lines.Count; i++)
            {
                SaleLine l = ret.Lines[i];
                var per = new Dictionary<string, decimal>();     // one line's per-rule shares
                var got = new List<string>();
                foreach (KeyValuePair<int, decimal> t in takes[i])
                {
                    SaleLine src = sale.Lines[t.Key];
                    decimal qty = Math.Abs(src.Qty);
                    if (qty <= 0m || Fmt.IsBlank(src.Promo))
                    {
                        // Nothing to share here, but the units still
                        // count as taken from that line.
                        givenByLine[t.Key] += t.Value;
                        continue;
                    }

                    // already is what earlier vouchers took from this sale line. givenByLine adds
                    // what this voucher took before this take.
                    decimal have = already[t.Key] + givenByLine[t.Key];
                    decimal now = have + t.Value;
                    givenByLine[t.Key] += t.Value;

                    foreach (KeyValuePair<string, decimal> p in Parts(src.Promo))
                    {
                        // Per-take delta, not whole-promo-amount times fraction,
                        // so the shares of every part returned add up to
                        // the whole once everything is back.
                        decimal share = Money.Round(p.Value * now / qty)
                                      - Money.Round(p.Value * have / qty);
                        if (share == 0m) continue;
                        decimal acc;
                        per.TryGetValue(p.Key, out acc);
                        per[p.Key] = acc + share;
                        if (!got.Contains(p.Key)) got.Add(p.Key);
                    }
                }

                decimal sum = 0m;
                // The cap is the returned line's own discount, whatever its sign.
                decimal cap = Math.Abs(l.Discount);
                foreach (string id in got) sum += per[id];

                // Rounding can put the line's promo shares over the
                // line's own discount: take the overhead off the
                // last-credited rule first until it fits.
                for (int i2 = got.Count - 1; i2 >= 0 && sum > cap; i2--)
                {
                    decimal over = Math.Min(per[got[i2]], sum - cap);
                    per[got[i2]] -= over;
                    sum -= over;
                }

                var signed = new List<KeyValuePair<string, decimal>>();
                foreach (string id in got)
                {
                    decimal v = -per[id];
                    if (v == 0m) continue;
                    signed.Add(new KeyValuePair<string, decimal>(id, v));

                    decimal acc;
                    total.TryGetValue(id, out acc);
                    total[id] = acc + v;
                    if (!order.Contains(id)) order.Add(id);
                }
                l.Promo = JoinParts(signed);
            }

            foreach (string id in order)
            {
                var h = new PromoHit();
                h.Id = id;
                // The name is the one the sale recorded.
                h.Saving = total[id];
                foreach (PromoHit x in sale.Promos) if (x.Id == id) { h.Name = x.Name; break; }
                ret.Promos.Add(h);
            }
        }

        /// <summary>
        /// A return's copy of the sale's promo lines and side list,
        /// with the sale's signs flipped: what was given back comes off
        /// the reports.
        /// </summary>
        public static void Negate(Sale sale, Sale v)
        {
            if (sale == null || v == null) return;
            v.Promos.Clear();
            foreach (PromoHit h in sale.Promos)
            {
                var h2 = new PromoHit();
                h2.Id = h.Id;
                h2.Name = h.Name;
                h2.Saving = -h.Saving;
                v.Promos.Add(h2);
            }
            // Lines are paired by position. Extra lines on either side are left alone.
            for (int i = 0; i < v.Lines.Count && i < sale.Lines.Count; i++)
            {
                var parts = new List<KeyValuePair<string, decimal>>();
                foreach (KeyValuePair<string, decimal> p in Parts(sale.Lines[i].Promo))
                    parts.Add(new KeyValuePair<string, decimal>(p.Key, -p.Value));
                v.Lines[i].Promo = JoinParts(parts);
            }
        }

        // ── reports ─────────────────────────────────────────────────

        /// <summary>
        /// Who used what, over a set of sales: the report reads back what
        /// the till recorded (the side list, the line splits) and never
        /// re-runs a rule. `saving` is NET: a return stamps its refund's
        /// share negated, so the totals here are what the promotions
        /// actually cost; `receipts` goes back down on a voided one.
        /// Ordered by saving, biggest first.
        /// </summary>
        public static List<PromoUsage> Usage(IEnumerable<Sale> sales)
        {
            var by = new Dictionary<string, PromoUsage>();
            if (sales != null)
                foreach (Sale s in sales)
                {
                    if (s == null) continue;
                    foreach (PromoHit h in s.Promos)
                    {
                        PromoUsage u;
                        if (h.Id == null) continue;
                        if (!by.TryGetValue(h.Id, out u))
                        {
                            u = new PromoUsage();
                            u.Id = h.Id;
                            by[h.Id] = u;
                        }
                        if (!Fmt.IsBlank(h.Name)) u.Name = h.Name;
                        // Only SALE adds a receipt and only VOID removes one. Other kinds, such as
                        // returns, change the saving but not the receipt count.
                        if (s.Kind == "SALE")       u.Receipts++;
                        else if (s.Kind == "VOID")  u.Receipts--;
                        u.Saving += h.Saving;
                    }
                    foreach (SaleLine l in s.Lines)
                    {
                        var seen = new List<string>();
                        foreach (KeyValuePair<string, decimal> p in Parts(l.Promo))
                        {
                            // Each rule's revenue counts a line's total once, even if the line
                            // holds several parts for that rule.
                            if (seen.Contains(p.Key)) continue;
                            seen.Add(p.Key);
                            PromoUsage u;
                            if (!by.TryGetValue(p.Key, out u))
                            {
                                u = new PromoUsage();
                                u.Id = p.Key;
                                by[p.Key] = u;
                            }
                            // Revenue is the whole line total for every rule on the line, so lines
                            // shared by rules are counted under each of them.
                            u.Revenue += l.Total;
                        }
                    }
                }
            var out_ = new List<PromoUsage>(by.Values);
            // A promotion with no recorded name shows under its id.
            foreach (PromoUsage u in out_) if (Fmt.IsBlank(u.Name)) u.Name = u.Id;

            out_.Sort(delegate(PromoUsage a, PromoUsage b)
            {
                int c = b.Saving.CompareTo(a.Saving);
                return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
            });
            return out_;
        }

        // ── explaining ──────────────────────────────────────────────

        /// <summary>
        /// A rule in plain words, for the app. nameOf resolves a
        /// product id to its name ("" to keep the id).
        /// </summary>
        public static string Describe(Promotion p, bool ar, Func<string, string> nameOf)
        {
            if (p == null) return "";

            string what;
            switch (p.Kind)
            {
                case "buy_get":
                    string need = Names(p.Products, nameOf);
                    string give = Fmt.IsBlank(p.GetProduct) ? "" :
                        (nameOf != null ? nameOf(p.GetProduct) : p.GetProduct);
                    string d = give.Length > 0 ? need + " → " + give : need;
                    // At 100% or more the wording is the plain free-item form. Below that it
                    // states the percent.
                    what = (p.GetPercent >= 100m)
                        ? S(ar, "promo_d_buy_get", p.BuyQty, p.GetQty, d)
                        : S(ar, "promo_d_buy_get_pct", p.BuyQty, p.GetQty,
                            p.GetPercent.ToString("0.##", Fmt.Inv), d);
                    break;

                case "bundle":
                    what = S(ar, "promo_d_bundle",
                        Names(p.Products, nameOf), Fmt.Money(p.BundlePrice));
                    break;

                default:
                    what = p.IsPercent
                        ? S(ar, "promo_d_percent",
                            p.Value.ToString("0.##", Fmt.Inv),
                            ScopeWords(p, ar, nameOf))
                        : S(ar, "promo_d_amount", Fmt.Money(p.Value), ScopeWords(p, ar, nameOf));
                    break;
            }

            var extra = new List<string>();
            if (p.Start > DateTime.MinValue || p.End > DateTime.MinValue)
                extra.Add((p.Start > DateTime.MinValue ? Fmt.Date(p.Start) : "…")
                    + " → " + (p.End > DateTime.MinValue ? Fmt.Date(p.End) : "…"));
            if (!Fmt.IsBlank(p.HourFrom) && !Fmt.IsBlank(p.HourTo))
                extra.Add(p.HourFrom + "–" + p.HourTo);
            if (!Fmt.IsBlank(p.Days)) extra.Add(DayNames(p.Days, ar));
            if (p.MinBasket > 0m) extra.Add(S(ar, "promo_d_min", Fmt.Money(p.MinBasket)));
            if (p.Level == "W") extra.Add(S(ar, "promo_level_wholesale"));
            else if (p.Level == "R") extra.Add(S(ar, "promo_level_retail"));
            if (p.Who == "members") extra.Add(S(ar, "promo_who_members_short"));
            else if (p.Who == "tag") extra.Add("#" + (p.Tag ?? "").TrimStart('#'));

            return extra.Count == 0 ? what
                : what + " (" + string.Join(ar ? "، " : ", ", extra.ToArray()) + ")";
        }

        /// <summary>"Almond + Pistachio".</summary>
        static string Names(List<string> ids, Func<string, string> nameOf)
        {
            var names = new List<string>();
            foreach (string id in ids)
            {
                string n = nameOf != null ? nameOf(id) : null;
                names.Add(Fmt.IsBlank(n) ? id : n);
            }
            return string.Join(" + ", names.ToArray());
        }

        /// <summary>"Sun, Mon" / "السبت، الأحد".</summary>
        public static string DayNames(string days, bool ar)
        {
            var names = new List<string>();
            foreach (string part in (days ?? "").Split(new char[] { ',', ' ', ';' }))
            {
                int d;
                if (!int.TryParse(part.Trim(), System.Globalization.NumberStyles.Integer,
                                  Fmt.Inv, out d) || d < 0 || d > 6) continue;
                names.Add(S(ar, "promo_day_" + d.ToString(Fmt.Inv)));
            }
            return string.Join(ar ? "، " : ", ", names.ToArray());
        }

        // ── errors in words ─────────────────────────────────────────

        /// <summary>Turn a key from Check into a sentence.</summary>
        public static string Explain(string code, bool ar)
        {
            switch (code ?? "")
            {
                case "":               return "";
                case ErrName:          return S(ar, "promo_err_name");
                case ErrValue:         return S(ar, "promo_err_value");
                case ErrProducts:      return S(ar, "promo_err_products");
                case ErrCategories:    return S(ar, "promo_err_categories");
                case ErrBuyGet:        return S(ar, "promo_err_buy_get");
                case ErrBundle:        return S(ar, "promo_err_bundle");
                case ErrDates:         return S(ar, "promo_err_dates");
                case ErrHours:         return S(ar, "promo_err_hours");
                // Unknown keys, ErrKind among them, fall through to the kind message.
                default:               return S(ar, "promo_err_kind");
            }
        }

        /// <summary>The words for what a percent/amount rule covers.</summary>
        static string ScopeWords(Promotion p, bool ar, Func<string, string> nameOf)
        {
            switch (p.Scope)
            {
                case "basket":
                    return S(ar, "promo_d_basket");
                case "category":
                    return string.Join(ar ? "، " : ", ", p.Categories.ToArray());
                default:
                    return Names(p.Products, nameOf);
            }
        }

        /// <summary>L.Get with {n} arguments, never failing on a bad template.</summary>
        static string S(bool ar, string key, params object[] args)
        {
            // A missing translation shows the key itself, and a broken template shows unformatted
            // instead of throwing.
            string tpl = L.Get(key, ar) ?? key;
            if (args == null || args.Length == 0) return tpl;
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, tpl, args); }
            catch (FormatException) { return tpl; }
        }
    }
}
