using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// One product's side of a stock-take: what the system expects and what was counted.
    /// </summary>
    public class StockLine
    {
        public Product Product;
        public decimal Expected;
        public decimal Counted;
        public bool HasCount;
        public bool Frozen;
        public DateTime When;

        /// <summary>
        /// An uncounted line has no difference, so it adds nothing to the changed count or the
        /// value difference.
        /// </summary>
        public decimal Diff { get { return HasCount ? Counted - Expected : 0; } }

        /// <summary>
        /// Needs Product set; a line built without one throws here.
        /// </summary>
        public decimal ValueDiff { get { return Diff * Product.Cost; } }

        public string Who = "";
    }

    public class StockTakeResult
    {
        public int Counted;
        public int Changed;
        public int Zeroed;
        public decimal ValueDiff;
        public string File = "";
        public string VarianceText = "";

        /// <summary>The lines behind the variance text, one per product the stock-take
        /// touched.</summary>
        public List<StockLine> Lines = new List<StockLine>();
    }

    /// <summary>
    /// The stock-take's session lines and its arithmetic, kept apart from the window.
    /// </summary>
    public static class StockTakeMath
    {
        /// <summary>The line that opens a session: when, by whom, and the note.</summary>
        public static string StartLine(DateTime now, string who, string note)
        {
            return "#START\t" + Fmt.DateTime(now) + "\t" + Tsv.Clean(who) + "\t" + Tsv.Clean(note) + "\r\n";
        }

        /// <summary>One count of a product.</summary>
        public static string CountLine(string productId, decimal qty, DateTime now, string who)
        {
            return productId + "\t" + Fmt.Qty(qty) + "\t" + Fmt.DateTime(now) + "\t" + Tsv.Clean(who) + "\r\n";
        }

        /// <summary>One count of a product, together with the stock it was counted against.
        /// That expectation is then frozen, so later stock changes don't turn the count into
        /// a difference.</summary>
        public static string CountLine(string productId, decimal qty, DateTime now, string who, decimal expectedNow)
        {
            return productId + "\t" + Fmt.Qty(qty) + "\t" + Fmt.DateTime(now) + "\t" + Tsv.Clean(who) +
                   "\t" + Fmt.Qty(expectedNow) + "\r\n";
        }

        /// <summary>An uncount: a line with a blank quantity, so the product reads as not
        /// counted rather than as a count of 0.</summary>
        public static string UncountLine(string productId, DateTime now, string who)
        {
            // The blank second column is what Lines checks for, so an uncount overrides any
            // earlier count of the same product.
            return productId + "\t\t" + Fmt.DateTime(now) + "\t" + Tsv.Clean(who) + "\r\n";
        }

        /// <summary>The fields of the session's opening line: started, by and note. All three
        /// are empty if the session has no opening line.</summary>
        public static string[] Info(IEnumerable<string> lines)
        {
            foreach (string line in lines)
            {
                if (line.StartsWith("#START\t"))
                {
                    string[] f = line.Split('\t');
                    return new string[] { f.Length > 1 ? f[1] : "", f.Length > 2 ? f[2] : "", f.Length > 3 ? f[3] : "" };
                }
            }
            return new string[] { "", "", "" };
        }

        /// <summary>Every active product, except a parent that has variants, with the last
        /// count the session holds for it. Comments, blank lines and the opening line are not
        /// counts. A count that carries the stock it was made against keeps that figure as its
        /// expectation, which is then frozen.</summary>
        public static List<StockLine> Lines(List<Product> products, IEnumerable<string> sessionLines)
        {
            Dictionary<string, string[]> counted = new Dictionary<string, string[]>();
            foreach (string raw in sessionLines)
            {
                if (raw.StartsWith("#START\t") || Tsv.IsCommentLine(raw) || raw.Trim().Length == 0) continue;
                string[] cols = raw.Split('\t');
                // Later lines overwrite earlier ones, so only the last count or uncount for a
                // product counts.
                if (cols.Length >= 2) counted[cols[0]] = cols;
            }
            List<StockLine> lines = new List<StockLine>();
            foreach (Product p in products)
            {
                if (!p.Active) continue;
                // A product with variants is counted through its variants.
                if (!p.IsVariant && ProductRules.HasVariants(products, p)) continue;
                StockLine line = new StockLine { Product = p, Expected = p.Stock };
                string[] f;
                // A line with a blank quantity column leaves the product uncounted, with Expected
                // still the current stock.
                if (counted.TryGetValue(p.Id, out f) && f[1].Trim().Length > 0)
                {
                    line.HasCount = true;
                    line.Counted = Fmt.ParseQty(f[1], 0);
                    line.Who = f.Length > 3 ? f[3] : "";
                    line.When = f.Length > 2 ? ParseTime(f[2]) : DateTime.MinValue;
                    // -1 means no frozen figure, so a stored expectation of exactly -1, or one
                    // that fails to parse, is treated as not frozen.
                    decimal expected = f.Length > 4 && f[4].Trim().Length > 0 ? Fmt.ParseQty(f[4], -1) : -1;
                    if (expected != -1)
                    {
                        line.Expected = expected;
                        line.Frozen = true;
                    }
                }
                lines.Add(line);
            }
            return lines;
        }

        private static DateTime ParseTime(string s)
        {
            DateTime t;
            if (!DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", Fmt.Inv, System.Globalization.DateTimeStyles.None, out t))
            {
                // An unreadable time reads as DateTime.MinValue rather than failing the whole
                // session.
                return DateTime.MinValue;
            }
            return t;
        }

        /// <summary>
        /// Turns a session's counts into stock movements and the variance text.
        /// </summary>
        /// <param name="lines">The session's lines (<see cref="Lines"/>).</param>
        /// <param name="who">Who is applying the count.</param>
        /// <param name="zeroUncounted">Whether a tracked product nobody counted is taken to
        /// have none in stock.</param>
        /// <param name="st">The stamp of this stock-take event.</param>
        /// <param name="localNow">The local time the stock-take is applied.</param>
        /// <param name="doneName">The name the applied stock-take is saved under.</param>
        public static StockTakeResult Apply(List<StockLine> lines, string who, bool zeroUncounted, Stamp st,
                                            DateTime localNow, out string doneName)
        {
            StockTakeResult result = new StockTakeResult();
            string finalName = "done-" + localNow.ToString("yyyyMMdd-HHmmss", Fmt.Inv);
            // The sequence keeps refs apart when two stock-takes are applied in the same second.
            string reference = "stocktake:" + finalName + "#" + st.Seq.ToString(Fmt.Inv);

            StringBuilder body = new StringBuilder();
            body.AppendLine("# stock-take applied " + Fmt.DateTime(localNow) + " by " + Tsv.Clean(who));
            body.AppendLine("# event\t" + st.Cols());
            body.AppendLine("# productId\tname\texpected\tcounted\tdiff\tunit cost\tvalue diff\tcounted by");

            // Each counted line becomes one ledger movement. All of them go through one batch,
            // committed under the stock lock.
            lock (Host.Stock.Lock)
            {
                IStockBatch batch = Host.Stock.Begin();
                foreach (StockLine line in lines)
                {
                    Product p = line.Product;
                    if (!line.HasCount)
                    {
                        // Zeroing an uncounted product is a count of nothing. It only applies
                        // to a tracked product that still shows some stock.
                        if (!zeroUncounted || !p.Tracked || p.Stock == 0) continue;
                        line.HasCount = true;
                        line.Counted = 0;
                        line.Who = who;
                        result.Zeroed++;
                    }
                    // A count that is not frozen is measured against the stock as it stands now.
                    if (!line.Frozen) line.Expected = p.Stock;
                    result.Counted++;
                    if (line.Diff != 0) result.Changed++;
                    result.ValueDiff += line.ValueDiff;

                    body.Append(p.Id).Append('\t').Append(Tsv.Clean(p.Name)).Append('\t')
                        .Append(Fmt.Qty(line.Expected)).Append('\t').Append(Fmt.Qty(line.Counted)).Append('\t')
                        .Append(Fmt.Qty(line.Diff)).Append('\t').Append(Fmt.Money(p.Cost)).Append('\t')
                        .Append(Fmt.Money(line.ValueDiff)).Append('\t').AppendLine(Tsv.Clean(line.Who));

                    // A frozen count moves stock by its difference from the frozen expectation.
                    // Any other count moves stock to the counted figure.
                    batch.Move(p, line.Frozen ? line.Diff : line.Counted - p.Stock,
                               StockMoves.StockTake, reference, who);
                    // A product with no par level takes what was counted as its par.
                    if (p.Par <= 0 && line.Counted > 0)
                    {
                        p.Par = line.Counted;
                    }
                    result.Lines.Add(line);
                }
                batch.Commit();
            }

            result.VarianceText = body.ToString();
            doneName = finalName;
            return result;
        }
    }
}
