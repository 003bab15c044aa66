using System;

namespace ZalteRio
{
    /// <summary>
    /// Where the receipt goes on the paper, by numbers only.
    ///
    /// The placement is symmetric: the receipt is centred inside the printable span the driver
    /// reports, or on the paper less the hard margin when the driver reports nothing usable.
    /// </summary>
    public static class ReceiptPlacement
    {
        public const double MinDriverMm = 20.0;

        /// <summary>The usual receipt width for a paper.</summary>
        public static double UsualHeadMm(double paperMm)
        {
            // Narrow paper: 48 on 58mm, and for 50mm paper the smaller of 48 and 42, so 42.
            if (paperMm <= 58) return Math.Min(48, paperMm - 8); // 48 on a 58 (48mm head)
            if (paperMm <= 80) return 72; // the usual head on a 72 and on an 80
            return paperMm - 8;
        }

        /// <param name="hardMarginMm">The margin taken off each side when the driver reports no printable width.</param>
        /// <param name="shiftMm">-10..10, negative moves the receipt left - horizontal only.</param>
        public static Result Compute(double paperMm, double wantedMm, double driverWidthMm,
                                     double hardMarginMm, double shiftMm)
        {
            // Paper below 30mm is treated as 30, and the shift is clamped to ±10mm.
            var paper = Math.Max(30, paperMm);
            var cap = Math.Max(0, hardMarginMm);
            var shift = Math.Max(-10, Math.Min(10, shiftMm));

            var head = UsualHeadMm(paper);
            var r = new Result();

            // A driver width below 20mm is taken as not reported, and the paper is used instead.
            if (driverWidthMm >= MinDriverMm)
            {
                var printable = Math.Min(driverWidthMm, paper);
                // Fill the head the printer reported, never wider than it - wider would clip the
                // right edge.  A saved width can only make it narrower.
                var w = wantedMm > 0 ? Math.Min(wantedMm, printable) : Math.Min(printable, head);
                r.Measured = true;
                r.PrintableMm = printable;
                r.WidthMm = w;
                // Centred inside the span the printer reported, moved by the shift.
                r.OffsetMm = Math.Max(0, (printable - w) / 2.0 + shift);
            }
            else
            {
                // A wanted width wider than the paper is ignored and the usual head width is used.
                var w = wantedMm > 0 && wantedMm <= paper ? wantedMm : head;
                r.WidthMm = w;
                // Example: paper 80, width 72 and margin 3 give 4 - 3 = 1, plus the shift, floored
                // at 0.
                r.OffsetMm = Math.Max(0, Math.Max(0, (paper - w) / 2.0 - cap) + shift);
            }
            return r;
        }

        public sealed class Result
        {
            public double WidthMm;
            public double OffsetMm;
            /// <summary>True when the driver's printable width was used.</summary>
            public bool Measured;
            public double PrintableMm;
        }
    }
}
