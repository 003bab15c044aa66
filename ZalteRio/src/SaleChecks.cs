/*
 * Decides whether a sale may be voided or have items returned by scanning every receipt record
 * rather than any state held on the sale itself. IsVoided, ReturnedSoFar and RefundedSoFar each
 * walk the records and match them to the sale by receipt number. CanVoid and CanReturn copy the
 * records into a list once, then refuse in a fixed order: not a sale, then already voided, then
 * (for a void) any return. CanReturn passes the per-product returned quantities to
 * Returns.Validate for the line-by-line decision.
 */
namespace ZalteRio
{
    using System;
    using System.Collections.Generic;

    // The void/return REFUSALS over the whole receipt file, not one in memory.
    // Pure so the order can be pinned: "not a sale", then voided, then has-returns.
    public static class SaleChecks
    {
        public static bool IsVoided(Sale sale, IEnumerable<Sale> records)
        {
            if (sale == null || records == null) return false;
            foreach (Sale s in records)
            {
                if (s == null) continue;
                if (s.Kind == "VOID" && s.ReceiptNo == sale.ReceiptNo) return true;
            }
            return false;
        }

        // pid -> qty already returned against this receipt.
        public static Dictionary<string, decimal> ReturnedSoFar(Sale sale, IEnumerable<Sale> records)
        {
            Dictionary<string, decimal> done = new Dictionary<string, decimal>();
            if (sale == null || records == null) return done;
            foreach (Sale s in records)
            {
                if (s == null || s.Kind != "RETURN" || s.RefNo != sale.ReceiptNo) continue;
                foreach (SaleLine l in s.Lines)
                {
                    // TryGetValue leaves have at zero for a product not seen yet, and Math.Abs
                    // makes the file's sign irrelevant, so returns of -2 and then -1 of one
                    // product add up to 3.
                    decimal have; done.TryGetValue(l.ProductId, out have);
                    done[l.ProductId] = have + Math.Abs(l.Qty);
                }
            }
            return done;
        }

        // Tender actually given back, positive. Refunds are negative in the file.
        public static decimal RefundedSoFar(Sale sale, IEnumerable<Sale> records)
        {
            decimal v = 0m;
            if (sale == null || records == null) return v;
            foreach (Sale s in records)
            {
                if (s == null) continue;
                // Return totals are stored negative, so a return of -12.50 adds 12.50 here.
                if (s.Kind == "RETURN" && s.RefNo == sale.ReceiptNo) v += (-s.Total);
            }
            return v;
        }

        /// <summary>
        /// An empty string means allowed; every refusal is one of the codes below.
        /// </summary>
        public const string Ok = "";
        public const string ErrNotSale = "not_sale";
        public const string ErrVoided = "already_void";
        public const string ErrHasReturns = "has_returns";

        // Void is all-or-nothing.
        public static string CanVoid(Sale sale, IEnumerable<Sale> records)
        {
            if (sale == null || sale.Kind != "SALE") return ErrNotSale;
            // Copied once because the records are scanned more than once and the enumerable may
            // not be replayable.
            List<Sale> all = records == null ? new List<Sale>() : new List<Sale>(records);
            if (IsVoided(sale, all)) return ErrVoided;
            // Any return line against the receipt adds a key, even one of quantity zero, so a
            // single return blocks the void.
            if (ReturnedSoFar(sale, all).Count > 0) return ErrHasReturns;
            return Ok;
        }

        public static string CanReturn(Sale sale, IEnumerable<Sale> records,
            List<ReturnLine> lines, out string badPid, out decimal remaining)
        {
            // Both out values are set first so every early return leaves them defined.
            badPid = ""; remaining = 0m;
            if (sale == null || sale.Kind != "SALE") return ErrNotSale;
            List<Sale> all = records == null ? new List<Sale>() : new List<Sale>(records);
            if (IsVoided(sale, all)) return ErrVoided;
            return Returns.Validate(sale, ReturnedSoFar(sale, all), lines,
                out badPid, out remaining);
        }
    }
}
