using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The vertical scale drawn beside a money chart: the amounts it
    /// covers, rounded outward to whole steps, and the tick lines, about four
    /// steps apart.</summary>
    public sealed class ChartScale
    {
        public decimal Min, Max, Step;
        public decimal Span { get { return Max - Min; } }
        public readonly List<decimal> Ticks = new List<decimal>();

        public static ChartScale Money(IList<decimal> values)
        {
            decimal lo = 0, hi = 0, raw, magnitude, multiple, step;
            // lo and hi start at 0, so the scale always includes zero.
            foreach (var v in values) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
            // All-equal values (including an empty list, giving 0 and 0) would give a zero range
            // and a zero step, so the range is widened by 1.
            if (lo == hi) hi = lo + 1;
            raw = (hi - lo) / 4;
            // Step is the power of ten at or below a quarter of the range, then rounded up to 1,
            // 2, 5 or 10 of it. For 0 to 930: raw 232.5, magnitude 100, multiple 2.325, step 500,
            // scale 0 to 1000.
            magnitude = (decimal)Math.Pow(10, Math.Floor(Math.Log10((double)Math.Max(raw, 0.01m))));
            multiple = raw / magnitude;
            step = magnitude * (multiple <= 1 ? 1 : multiple <= 2 ? 2 : multiple <= 5 ? 5 : 10);
            // Never finer than the smallest amount a currency has.
            step = Math.Max(0.01m, step);
            var s = new ChartScale
            {
                Min = Math.Floor(lo / step) * step,
                Max = Math.Ceiling(hi / step) * step,
                Step = step
            };
            // Guards a range that rounds to a single step edge, so at least two ticks are drawn.
            if (s.Max == s.Min) s.Max += step;
            for (decimal t = s.Min; t <= s.Max; t += step) s.Ticks.Add(t);
            return s;
        }
    }
}
