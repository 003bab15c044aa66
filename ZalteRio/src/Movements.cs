using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// One change to a product's stock: the change, the stock after it, the kind, its
    /// reference, the user and the till stamp.
    /// </summary>
    public class Movement
    {
        public decimal Delta;
        public decimal After;
        public Stamp Stamp = new Stamp();
        public string ProductId = "";
        public string Kind = "";
        public string Ref = "";
        public string User = "";
    }

    /// <summary>
    /// The result of checking that every product's movements add up to its stock.
    /// </summary>
    public class StockCheck
    {
        /// <summary>
        /// Set for a secondary till, where stock is not kept locally.
        /// </summary>
        public bool Skipped;
        public int Products, Movements, Files;
        public List<string> Mismatches = new List<string>();

        /// <summary>
        /// A skipped check counts as passing.
        /// </summary>
        public bool Ok { get { return Skipped || Mismatches.Count == 0; } }

        public override string ToString()
        {
            return Skipped
                ? "stock check: skipped (secondary till - the stock lives on the primary)"
                : "stock check: " + Products + " products, " + Movements + " movements in " + Files + " file(s): " + (Mismatches.Count == 0 ? "every product's movements add up to its stock" : Mismatches.Count + " mismatch(es)");
        }
    }

    // One movement as read back from a movements file.
    public class MovementLine
    {
        /// <summary>
        /// The file's fields without the till stamp, unlike Movement.
        /// </summary>
        public decimal Delta;
        public decimal After;
        public string ProductId = "", Kind = "", Ref = "", User = "";
    }
}
