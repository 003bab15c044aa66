using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The stock ledger. Every change to a product's stock is written down when it happens,
    /// one TSV line per movement, ending in CRLF.
    ///
    /// <para>Each line starts with the row stamp. After it come productId, delta, after, kind,
    /// ref and user.</para>
    ///
    /// <list type="bullet">
    /// <item><description><b>delta</b>: signed, in the product's unit.</description></item>
    /// <item><description><b>after</b>: the stock on hand once the movement is made.</description></item>
    /// <item><description><b>kind</b>: what happened. One of <c>sale</c>, <c>void</c>, <c>return</c>,
    /// <c>receive</c>, <c>stocktake</c>, <c>edit</c>, <c>import</c>, <c>opening</c>, <c>delete</c>,
    /// <c>restore</c>, <c>failover</c>, <c>prepare</c> or <c>waste</c>.</description></item>
    /// <item><description><b>ref</b>: the receipt number, the stock-take, or whatever caused it.</description></item>
    /// <item><description><b>user</b>: who was at the till.</description></item>
    /// </list>
    ///
    /// <para>For a tracked product, stock is the sum of its deltas.
    /// <see cref="Mismatches"/> lists the products where the two disagree.</para>
    /// </summary>
    public static class StockMoves
    {
        // The kinds. They are stored as plain text in the file, like everything else.
        public const string Sale     = "sale";
        public const string Void     = "void";
        public const string Return   = "return";
        public const string Receive  = "receive";
        public const string StockTake = "stocktake";
        public const string Edit     = "edit";
        public const string Import   = "import";
        public const string Opening  = "opening";
        public const string Delete   = "delete";
        public const string Restore  = "restore";
        public const string Failover = "failover";
        public const string Prepare  = "prepare";
        public const string Waste    = "waste";

        /// <summary>Which month a moment's line belongs in.</summary>
        public static string Month(DateTimeOffset at)
        {
            // The invariant culture keeps the month key in digits and Gregorian form whatever the
            // machine's locale, e.g. "2024-03" for any day in March 2024.
            return at.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }

        /// <summary>One movement as one TSV line, ending in CRLF.</summary>
        public static string Line(Stamp st, string productId, decimal delta, decimal after,
                                  string kind, string reference, string user)
        {
            StringBuilder sb = new StringBuilder();
            // The row stamp takes the first three columns, so productId lands at index 3 where
            // Parse reads it back; reordering the appends breaks every stored line.
            sb.Append(st.Cols()).Append('\t').Append(Tsv.Clean(productId)).Append('\t')
              .Append(Fmt.Qty(delta)).Append('\t').Append(Fmt.Qty(after)).Append('\t')
              .Append(Tsv.Clean(kind)).Append('\t').Append(Tsv.Clean(reference)).Append('\t')
              .Append(Tsv.Clean(user)).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>Reads one line back. Returns <c>null</c> for a comment, a blank line, or a
        /// line too short to be a movement. Kind, ref and user are empty when the line
        /// ends before them.</summary>
        public static Movement Parse(string raw)
        {
            // A line starting with '#' is a comment and never a movement, so a product id must not
            // begin with '#'.
            if (raw == null || raw.Length == 0 || raw[0] == '#') return null;
            string[] f = raw.Split('\t');
            // Six fields are the stamp's three columns plus productId, delta and after; kind, ref
            // and user may be missing.
            if (f.Length < 6) return null;
            return new Movement
            {
                Stamp = Stamp.Read(f, 0), ProductId = f[3],
                Delta = Fmt.ParseQty(f[4], 0), After = Fmt.ParseQty(f[5], 0),
                Kind  = f.Length > 6 ? f[6] : "",
                Ref   = f.Length > 7 ? f[7] : "",
                User  = f.Length > 8 ? f[8] : ""
            };
        }

        public static List<Movement> ParseAll(IEnumerable<string> lines)
        {
            List<Movement> outp = new List<Movement>();
            foreach (string raw in lines)
            {
                Movement m = Parse(raw);
                if (m != null)
                {
                    outp.Add(m);
                }
            }
            return outp;
        }

        // ---------------------------------------------------------------
        // The sum, and the checks built on it.
        // ---------------------------------------------------------------

        /// <summary>Adds up every movement for every product. For anything tracked, this is
        /// what its stock should be.</summary>
        public static Dictionary<string, decimal> Sums(IEnumerable<Movement> movements, out int count)
        {
            Dictionary<string, decimal> outp = new Dictionary<string, decimal>();
            count = 0;
            foreach (Movement m in movements)
            {
                decimal held;
                // TryGetValue leaves held at 0 for a product not seen yet, so its first delta
                // starts the total.
                outp.TryGetValue(m.ProductId, out held);
                outp[m.ProductId] = held + m.Delta;
                count++;
            }
            return outp;
        }

        public static List<string> Mismatches(IEnumerable<KeyValuePair<Product, decimal>> snapshot,
                                              Dictionary<string, decimal> sums)
        {
            List<string> outp = new List<string>();
            foreach (KeyValuePair<Product, decimal> pair in snapshot)
            {
                decimal summed;
                // A product with no movements sums to 0, so any non-zero stock shows up as a
                // mismatch.
                sums.TryGetValue(pair.Key.Id, out summed);
                if (summed == pair.Value) continue;
                outp.Add(pair.Key.Id + " " + Tsv.Clean(pair.Key.Name) + ": stock " + Fmt.Qty(pair.Value) +
                         ", movements add up to " + Fmt.Qty(summed) + " (difference " +
                         Fmt.Qty(pair.Value - summed) + ")");
            }
            return outp;
        }

        /// <summary>One opening line for every product that has no opening line in the ledger
        /// yet. Its delta is the gap between the product's stock and what its existing
        /// movements already add up to. After that, the sum matches the stock.</summary>
        public static List<MovementLine> OpeningLines(IEnumerable<Product> products, IEnumerable<Movement> existing)
        {
            Dictionary<string, bool> tracked = new Dictionary<string, bool>();
            Dictionary<string, decimal> sums = new Dictionary<string, decimal>();
            foreach (Movement m in existing)
            {
                // One opening line anywhere in the existing movements is enough to skip the
                // product, whatever its current sum.
                if (m.Kind == Opening) tracked[m.ProductId] = true;
                decimal held;
                sums.TryGetValue(m.ProductId, out held);
                sums[m.ProductId] = held + m.Delta;
            }
            List<MovementLine> outp = new List<MovementLine>();
            foreach (Product p in products)
            {
                if (tracked.ContainsKey(p.Id)) continue;
                decimal held;
                sums.TryGetValue(p.Id, out held);
                outp.Add(new MovementLine
                {
                    ProductId = p.Id, Delta = p.Stock - held, After = p.Stock,
                    Kind = Opening, Ref = "first start of 4.2", User = ""
                });
            }
            return outp;
        }

        /// <summary>The lines that bring the ledger's sums back in line with stock. There is
        /// one for every product whose stock differs from its sum. There is also one for every
        /// product the ledger still credits that the products list no longer carries.</summary>
        public static List<MovementLine> ReconcileLines(IEnumerable<Product> products,
                                                        Dictionary<string, decimal> sums, string kind,
                                                        string reference, string user)
        {
            List<MovementLine> outp = new List<MovementLine>();
            Dictionary<string, bool> seen = new Dictionary<string, bool>();
            foreach (Product p in products)
            {
                // Marked before the equality check, so a product that already matches is still not
                // treated as gone from the list below.
                seen[p.Id] = true;
                decimal held;
                sums.TryGetValue(p.Id, out held);
                if (held == p.Stock) continue;
                outp.Add(new MovementLine
                {
                    ProductId = p.Id, Delta = p.Stock - held, After = p.Stock,
                    Kind = kind, Ref = reference, User = user
                });
            }
            foreach (KeyValuePair<string, decimal> pair in sums)
            {
                if (seen.ContainsKey(pair.Key)) continue;
                // A departed product whose movements already cancel out needs no closing line.
                if (pair.Value == 0) continue;
                // The product has left the list, so take back what the ledger still
                // credits it with.
                outp.Add(new MovementLine
                {
                    ProductId = pair.Key, Delta = -pair.Value, After = 0,
                    Kind = kind, Ref = reference + " (not in the list any more)", User = user
                });
            }
            return outp;
        }

        /// <summary>The kind a sale's movements are filed under. A void, or any movement
        /// with a negative sign, is filed as a void. A return is filed as a return, and
        /// anything else as a sale.</summary>
        public static string SaleKind(Sale s, int sign)
        {
            // The sign wins over the kind, so a negative-signed return is filed as a void.
            if (s.Kind == "VOID" || sign < 0) return Void;
            if (s.Kind == "RETURN") return Return;
            return Sale;
        }

        /// <summary>The ref a sale's stock lines carry. It starts with the receipt number.
        /// Once the sale is stamped, the stamp's till and sequence follow. Before that, the
        /// till it was rung at follows, if there is one.</summary>
        public static string SaleReference(Sale s)
        {
            return "receipt:" + s.ReceiptNo.ToString(Fmt.Inv) +
                   (s.Stamp.IsSet ? "@" + s.Stamp.Till + "#" + s.Stamp.Seq.ToString(Fmt.Inv)
                                   : Fmt.IsBlank(s.Till) ? "" : " till:" + s.Till);
        }
    }
}
