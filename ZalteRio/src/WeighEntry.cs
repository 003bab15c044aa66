using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The cashier's words at the weighing point: an amount, optionally followed by a
    /// unit, a currency word or a pieces marker.</summary>
    public sealed class WeighAsk
    {
        public const string Measure = "measure"; // an amount in a unit (or the product's own unit)
        public const string MoneyKind = "money"; // the price this much buys
        public const string Pieces = "pieces";   // n pieces of the container
        public const string Plain = "plain";     // just the amount, product unit assumed

        public decimal Amount;
        public string Kind = Plain;
        public string Unit = ""; // for a measure: canonical unit ("" = product unit)
    }

    /// <summary>A decimal qty + a note ready for the sale line.</summary>
    public sealed class WeighLine
    {
        public decimal Qty;
        public decimal Label;   // the exact money amount asked for (0 when the qty cannot reproduce it)
        public string Note = "";
        public string Container = "";
        public decimal Gross;
        public decimal Tare;
        public string Error = "";

        public bool Ok { get { return Error.Length == 0; } }

        public static WeighLine Fail(string code) { return new WeighLine { Error = code }; }
    }

    public static class WeighEntry
    {
        public static readonly decimal MaxQty = 100000m;

        public const string ErrEmpty = "wgt_err_empty";
        public const string ErrUnit = "wgt_err_unit";
        public const string ErrNotWeighed = "wgt_err_not_weighed";
        public const string ErrNoPrice = "wgt_err_no_price";
        public const string ErrTooLittle = "wgt_err_too_little";
        public const string ErrNoPiece = "wgt_err_no_piece";
        public const string ErrTareBig = "wgt_err_tare_big";
        public const string ErrTareUnit = "wgt_err_tare_unit";
        public const string ErrTooMuch = "wgt_err_too_much";

        /// <summary>What did the cashier mean? Digits then an optional word: nothing = just the
        /// amount; the country's money words = money; "pc" or "x" = pieces; any known unit
        /// (built-in or shop-made) = measure.</summary>
        public static WeighAsk Parse(string text, CountryPack country,
            IList<WeighUnit> custom)
        {
            WeighAsk ask = new WeighAsk();
            string t = Digits((text ?? "").Trim());
            if (t.Length == 0) return ask;

            // number then an optional unit word; without a leading number, trailing digits
            // after the word are taken as the amount
            string num, rest;
            Split(t, out num, out rest);
            if (num.Length == 0 && rest.Length > 0)
            {
                int e = rest.Length - 1;
                while (e >= 0 && (char.IsDigit(rest[e]) || rest[e] == '.' || rest[e] == ',')) e--;
                if (e < rest.Length - 1)
                {
                    num = rest.Substring(e + 1);
                    rest = rest.Substring(0, e + 1).Trim();
                }
            }
            ask.Amount = Fmt.ParseQty(num, 0m);
            if (rest.Length == 0) { ask.Kind = WeighAsk.Plain; return ask; }

            string canon = WeighUnits.Canon(rest, custom);
            if (WeighUnits.Find(canon, custom) == null && IsCurrency(rest, country))
            {
                ask.Kind = WeighAsk.MoneyKind;
                ask.Amount = Fmt.ParseMoney(num, 0m);
                return ask;
            }
            if (canon == "pc") { ask.Kind = WeighAsk.Pieces; ask.Unit = canon; return ask; }
            ask.Kind = WeighAsk.Measure;
            ask.Unit = canon;
            if (num.Length == 0) ask.Amount = 1m;
            return ask;
        }

        public static WeighAsk Parse(string text)
        {
            return Parse(text, Host.Country, null);
        }

        // accept Arabic-Indic digits and the Arabic decimal separator
        private static string Digits(string s)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch >= '\u0660' && ch <= '\u0669') b.Append((char)('0' + (ch - '\u0660')));
                else if (ch >= '\u06F0' && ch <= '\u06F9') b.Append((char)('0' + (ch - '\u06F0')));
                else if (ch == '\u066B') b.Append('.');
                else b.Append(ch);
            }
            return b.ToString();
        }

        private static void Split(string s, out string num, out string rest)
        {
            int i = 0;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == ','))
                i++;
            num = s.Substring(0, i);
            rest = s.Substring(i).Trim();
            // a lone "x" after the number = pieces shorthand ("2x")
            if (rest.StartsWith("x", StringComparison.OrdinalIgnoreCase) && rest.Length == 1)
                rest = "pc";
        }

        /// <summary>Is this word the country's currency (symbol, the code, or an alias the shop
        /// named)?</summary>
        public static bool IsCurrency(string word, CountryPack c)
        {
            string w = (word ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            if (w.Length == 0 || c == null) return false;
            List<string> forms = new List<string>
                { c.CurrencyCode, c.CurrencySymbolAr, c.CurrencySymbolEn, c.CurrencyShortAr };
            if (c.CurrencyAliases != null) forms.AddRange(c.CurrencyAliases);
            if (c.CurrencyNames != null) forms.AddRange(c.CurrencyNames.Values);
            foreach (string f in forms)
            {
                string fw = (f ?? "").Trim().TrimEnd('.').ToLowerInvariant();
                if (fw.Length > 0 && (fw == w || fw.Replace(" ", "") == w.Replace(" ", ""))) return true;
            }
            return false;
        }

        /// <summary>Turn the cashier's words + a product into the register line the sale screen
        /// will add (Qty + label note). `custom` are this shop's own units; `locale` localises
        /// the note (null = the register's own).</summary>
        public static WeighLine ForProduct(WeighAsk ask, Product p, WeighItem item,
            decimal price, IList<WeighUnit> custom, string locale)
        {
            if (ask == null || p == null || ask.Amount <= 0m)
                return WeighLine.Fail(ErrEmpty);

            string pu = ProductUnit(p, custom);
            bool weighed = p.ByWeight && WeighUnits.Measured(pu, custom);
            WeighLine line = new WeighLine();

            switch (ask.Kind)
            {
                case WeighAsk.MoneyKind:
                    if (!p.ByWeight) return WeighLine.Fail(ErrNotWeighed);
                    if (price <= 0m) return WeighLine.Fail(ErrNoPrice);
                    decimal rial = Money.Round(ask.Amount);
                    line.Qty = WeighUnits.Round(rial / price);
                    if (line.Qty <= 0m) return WeighLine.Fail(ErrTooLittle);
                    // the exact amount stays on the label only when qty × price reproduces it
                    line.Label = SaleLine.LabelFits(rial, line.Qty, price) ? rial : 0m;
                    break;

                case WeighAsk.Pieces:
                {
                    if (!p.ByWeight)
                    {
                        line.Qty = Math.Max(1m, Math.Truncate(ask.Amount));
                        break;
                    }
                    if (item == null || item.PieceBase <= 0m || !weighed)
                        return WeighLine.Fail(ErrNoPiece);
                    decimal npcs = Math.Max(1m, Math.Truncate(ask.Amount));
                    // one piece's weight, expressed in the product's unit
                    decimal each;
                    string pieceDim = WeighUnits.DimOf(pu, custom) == WeighDim.Volume ? "ml" : "g";
                    if (!WeighUnits.Convert(item.PieceBase, pieceDim, pu, custom, out each))
                        return WeighLine.Fail(ErrUnit);
                    line.Qty = WeighUnits.Round(npcs * each);
                    line.Note = Note(Word("wgt_note_pieces", locale, Fmt.Qty(npcs)));
                    break;
                }

                case WeighAsk.Measure:
                {
                    if (!p.ByWeight) return WeighLine.Fail(ErrNotWeighed);
                    string from = ask.Unit, target = pu;
                    decimal want;
                    if (!WeighUnits.Convert(ask.Amount, from, target, custom, out want))
                        return WeighLine.Fail(ErrUnit);
                    line.Qty = WeighUnits.Round(want);
                    break;
                }

                default: // Plain: the amount in the product's own unit (countable / typed)
                    line.Qty = p.ByWeight ? WeighUnits.Round(ask.Amount)
                        : Math.Max(1m, Math.Truncate(ask.Amount));
                    break;
            }

            if (line.Qty <= 0m) return WeighLine.Fail(ErrTooLittle);
            if (line.Qty > MaxQty) return WeighLine.Fail(ErrTooMuch);
            return line;
        }

        /// <summary>The unit a product is sold in (empty unit = piece, or kg for a by-weight
        /// product without one).</summary>
        public static string ProductUnit(Product p, IList<WeighUnit> custom)
        {
            if (p == null) return "pc";
            if (Fmt.IsBlank(p.Unit)) return p.ByWeight ? "kg" : "pc";
            return WeighUnits.Canon(p.Unit, custom);
        }

        /// <summary>Net weight from a gross reading: the scale reading minus the container's tare.
        /// The gross defaults to the product's unit, the tare to grams.</summary>
        public static WeighLine Tared(decimal gross, string grossUnit, decimal tare, string tareUnit,
            string container, Product p, IList<WeighUnit> custom, string locale)
        {
            if (p == null || gross <= 0m) return WeighLine.Fail(ErrEmpty);
            if (!p.ByWeight) return WeighLine.Fail(ErrNotWeighed);
            string pu = ProductUnit(p, custom);
            decimal g, t = 0m;
            if (!WeighUnits.Convert(gross, Fmt.IsBlank(grossUnit) ? pu : grossUnit, pu, custom, out g))
                return WeighLine.Fail(ErrUnit);
            if (tare > 0m)
            {
                if (WeighUnits.DimOf(pu, custom) != WeighDim.Mass)
                    return WeighLine.Fail(ErrTareUnit);
                if (!WeighUnits.Convert(tare, Fmt.IsBlank(tareUnit) ? "g" : tareUnit,
                    pu, custom, out t))
                    return WeighLine.Fail(ErrTareUnit);
            }
            if (t < 0m) t = 0m;
            if (t >= g) return WeighLine.Fail(ErrTareBig);
            WeighLine line = new WeighLine { Qty = WeighUnits.Round(g - t) };
            if (line.Qty <= 0m) return WeighLine.Fail(ErrTareBig);
            if (line.Qty > MaxQty) return WeighLine.Fail(ErrTooMuch);
            if (t > 0m)
            {
                string show = WeighUnits.ShowUnit(pu, custom);
                decimal gv, tv;
                WeighUnits.Convert(gross, Fmt.IsBlank(grossUnit) ? pu : grossUnit, show, custom,
                    out gv);
                WeighUnits.Convert(tare, Fmt.IsBlank(tareUnit) ? "g" : tareUnit, show,
                    custom, out tv);
                // breakdown of the weighing, shown on the line
                line.Gross = WeighUnits.Round(gv);
                line.Tare = WeighUnits.Round(tv);
                line.Container = container ?? "";
                string note = WeighEntry.Word("wgt_note_tare", locale,
                    WeighUnits.Qty3(line.Gross, show, custom),
                    WeighUnits.Qty3(line.Tare, show, custom),
                    WeighUnits.Label(show, locale, custom));
                line.Note = Note(Fmt.IsBlank(container) ? note : Blends.CleanName(container, 40) + ": " + note);
            }
            return line;
        }

        /// <summary>Tare (grams, 0 = none) for a container by id.</summary>
        public static decimal TareOf(WeighConfig cfg, string containerId)
        {
            Container c = cfg == null ? null : cfg.FindContainer(containerId);
            return c == null ? 0m : c.TareGrams;
        }

        /// <summary>A sale-line note in the modifier syntax: wrapped in brackets so it never
        /// reads as a variant or size.</summary>
        public static string Note(string text)
        {
            string t = (text ?? "").Replace(",", " ").Replace("\u060C", " ")
                .Replace("[", "(").Replace("]", ")").Trim();
            return t.Length == 0 ? "" : "[" + t + "]";
        }

        public static bool IsNote(string pick)
        {
            string t = (pick ?? "").Trim();
            return t.Length > 2 && t[0] == '[' && t[t.Length - 1] == ']';
        }

        /// <summary>Remove note picks from a split pick list and hand them back (in order).</summary>
        public static List<string> TakeNotes(List<string> picks)
        {
            List<string> notes = new List<string>();
            if (picks == null) return notes;
            for (int i = picks.Count - 1; i >= 0; i--)
                if (IsNote(picks[i])) { notes.Insert(0, picks[i].Trim()); picks.RemoveAt(i); }
            return notes;
        }

        /// <summary>Modifier options + notes back into one stored mods string.</summary>
        public static string WithNotes(string mods, IList<string> notes, string locale)
        {
            if (notes == null || notes.Count == 0) return mods ?? "";
            List<string> parts = new List<string>();
            if (!Fmt.IsBlank(mods)) parts.Add(mods.Trim());
            foreach (string n in notes) if (!Fmt.IsBlank(n)) parts.Add(n.Trim());
            return ModifierChoice.Join(parts, locale);
        }

        /// <summary>Split a stored mods string back into (the split options, the notes text).</summary>
        public static List<string> NotesOf(string mods, out string options)
        {
            List<string> picks = ModifierChoice.Split(mods);
            List<string> notes = TakeNotes(picks);
            options = picks.Count == 0 ? "" : string.Join(SepOf(mods), picks.ToArray());
            List<string> shown = new List<string>();
            foreach (string n in notes)
                shown.Add(n.Substring(1, n.Length - 2).Trim());
            return shown;
        }

        private static string SepOf(string mods)
        {
            return (mods ?? "").IndexOf('\u060C') >= 0 ? "\u060C " : ", ";
        }

        /// <summary>Word with placeholders ({0} and up); the language follows the caller's
        /// choice (null = the register's own).</summary>
        internal static string Word(string key, string locale, params object[] args)
        {
            string f = locale == null ? L.T(key) : (L.GetIn(key, locale) ?? key);
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, f, args); }
            catch (FormatException) { return f; }
        }
    }
}
