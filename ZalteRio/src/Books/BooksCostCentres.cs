/*
 * Validates cost centres and stamps them onto journal entry lines, with one centre id or empty
 * string per line, matched by position.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio.Books
{
    public sealed class BooksCostCentre
    {
        public long Version;
        public string Id = "";
        public string Name = "";
        public string Name2 = "";
        public bool Active = true;
    }

    public static class BooksCostCentres
    {
        public static void Validate(BooksCostCentre centre)
        {
            // Name lengths are checked before trimming, so surrounding spaces count toward the 120
            // characters.
            if (centre == null || !BooksKeys.Identifier(centre.Id) || string.IsNullOrWhiteSpace(centre.Name) || centre.Name.Length > 120 || (centre.Name2 ?? "").Length > 120)
                throw new BooksException("bks_invalid_cost_centre");
            centre.Name = centre.Name.Trim();
            centre.Name2 = (centre.Name2 ?? "").Trim();
        }

        public static void Assign(BooksEntry entry, IList<string> dimensions, IDictionary<string, BooksCostCentre> centres, bool reversal)
        {
            // A null list leaves the entry untouched. Otherwise the list must hold one id per
            // line.
            if (dimensions == null) return;
            if (entry == null || dimensions.Count != entry.Lines.Count) throw new BooksException("bks_invalid_cost_centre");
            // Every id is checked before any line is written, so a failure leaves all lines as
            // they were. Inactive centres pass only for reversals.
            for (int n = 0; n < dimensions.Count; n++)
            {
                var id = dimensions[n] ?? "";
                if (id.Length == 0) continue;
                BooksCostCentre centre;
                if (!BooksKeys.Identifier(id) || !centres.TryGetValue(id, out centre) || (!centre.Active && !reversal))
                    throw new BooksException("bks_invalid_cost_centre");
            }
            // An empty or null id clears that line's cost centre.
            for (int n = 0; n < dimensions.Count; n++) entry.Lines[n].CostCentre = dimensions[n] ?? "";
        }
    }
}
