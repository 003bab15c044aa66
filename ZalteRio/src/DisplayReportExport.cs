/*
 * Checks the rows and the local date range, then turns the rows into one-sheet xlsx bytes or
 * BOM-less UTF-8 JSON; any other format throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>Pure report bytes. This closure can neither touch the connection nor the
    /// filesystem, and its result is the exact response body for both callers
    /// that hold the connection.</summary>
    public static class DisplayReportExport
    {
        public static byte[] Write(IList<object[]> rows, string format, bool rtl,
            DateTime fromLocal, DateTime toLocalExclusive)
        {
            // To equal to from counts as an empty range and is refused, as are null rows and more
            // than 1048576 of them.
            if (rows == null || rows.Count > 1048576 || toLocalExclusive <= fromLocal)
                throw new ArgumentException("Invalid report size or datetime range");
            // One null row, or one with more than 16384 cells, rejects the whole report.
            foreach (object[] row in rows)
                if (row == null || row.Length > 16384) throw new ArgumentException("Invalid report row");
            if (format == "xlsx")
            {
                XlsxSheet sheet = new XlsxSheet("Report");
                // The flag is true only for the first row, while Rows.Count is still zero.
                foreach (object[] row in rows) sheet.Add(sheet.Rows.Count == 0, row);
                return Xlsx.Write(new XlsxSheet[] { sheet }, rtl);
            }
            if (format == "json")
                return new UTF8Encoding(false).GetBytes(JsonText.Write(JsonText.Obj()
                    .Set("cell_type", "display_text")
                    .Set("from_local", fromLocal.ToString("yyyy-MM-ddTHH:mm:ss", Fmt.Inv))
                    .Set("to_local_exclusive", toLocalExclusive.ToString("yyyy-MM-ddTHH:mm:ss", Fmt.Inv))
                    .Set("rows", rows)));
            // Formats match exactly and case-sensitively, so "XLSX" ends up here.
            throw new ArgumentException("Unsupported report format");
        }
    }
}
