namespace ZalteRio
{
    using System;

    // The window's remembered placement, judged against the area it must
    // stand on. Pure so the geometry can be proven in tests.
    //
    // Why it is needed: the window is saved in virtual-screen pixels and
    // re-applied at start-up; a window that moved or a monitor that detached
    // can leave the remembered box wider than any working area, with its
    // controls drawn off the edge.

    // The one geometry every answer here is made of: left, top, width, height.
    // A plain value type lets the proof build inputs without touching a screen.
    public struct FitBox
    {
        public int Left, Top, Width, Height;

        public FitBox(int left, int top, int width, int height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public int Right { get { return Left + Width; } }
        public int Bottom { get { return Top + Height; } }

        public override string ToString()
        {
            return Left.ToString() + "," +
                Top.ToString() + " " +
                Width.ToString() + "x" +
                Height.ToString();
        }
    }

    public static class ScreenFit
    {
        // How much air a window keeps off the edge it is pushed against.
        public const int Margin = 8;

        // Never shrink a screen below this much usable size, however small the
        // display is: below it the menu stops being a menu at all.
        public const int Floor = 160;

        // Fit a remembered box on an area: shrink anything larger than the
        // area, then slide the whole box the rest of the way inside. Shrinking
        // first is what makes the two agree — a box wider than the area can
        // never be inside it, so sliding alone would leave it half off either
        // edge instead of merely pressed against one.
        //
        // rtl decides which edge survives a width shrink — the one where the
        // window sat, so resizing a menu does not jump it across the monitor.
        public static FitBox Fit(FitBox want, FitBox area, bool rtl, int margin)
        {
            if (area.Width <= 0 || area.Height <= 0) return want;
            if (margin < 0) margin = 0;

            int width = want.Width, height = want.Height;
            int left = want.Left, top = want.Top;

            if (width > area.Width)
            {
                // The shrunk size never goes below Floor, or below the area if the area is
                // smaller; a 1000-wide area with an 8 margin gives 984.
                width = Math.Max(Math.Min(Floor, area.Width), area.Width - 2 * margin);
                // In right-to-left layout the right edge is kept: a box with right edge 1500
                // shrunk to 984 wide starts at 516.
                left = rtl ? (want.Right - width) : want.Left;
            }
            if (height > area.Height)
            {
                height = Math.Max(Math.Min(Floor, area.Height), area.Height - 2 * margin);
                top = want.Top;
            }

            // Clamping against the right edge comes first, so when a box is still wider than the
            // area, the left edge wins.
            if (left + width > area.Right) left = area.Right - width;
            if (left < area.Left) left = area.Left;
            if (top + height > area.Bottom) top = area.Bottom - height;
            if (top < area.Top) top = area.Top;

            return new FitBox(left, top, width, height);
        }

        // Put a box in the middle of an area — the last resort for a stored
        // position that shares nothing with any screen any more.
        public static FitBox Centred(FitBox box, FitBox area)
        {
            return new FitBox(
                area.Left + (area.Width - box.Width) / 2,
                area.Top + (area.Height - box.Height) / 2,
                box.Width, box.Height);
        }

        // The stored row format: "left,top,width,height". Anything that
        // is not four whole numbers — or four numbers no real display has —
        // reads as absent.
        public static bool TryParse(string text, out FitBox box)
        {
            box = default(FitBox);
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split(',');
            int l, t, w, h;
            if (parts.Length != 4
                || !int.TryParse(parts[0], out l) || !int.TryParse(parts[1], out t)
                || !int.TryParse(parts[2], out w) || !int.TryParse(parts[3], out h))
            {
                return false;
            }
            // Negative or absurd sizes are not a real window.
            if (w < Floor || h < Floor || w > 20000 || h > 20000) return false;
            box = new FitBox(l, t, w, h);
            return true;
        }

        // The stored row format, the one TryParse reads back.
        public static string Format(FitBox box)
        {
            return box.Left.ToString() + "," +
                box.Top.ToString() + "," +
                box.Width.ToString() + "," +
                box.Height.ToString();
        }

        // Column widths for a fixed-column table that must live inside a width
        // that can shrink. design[] is what the table is drawn at; min[] the
        // floor below which a column is not readable. The last column yields
        // first; extra room goes to the first column.
        public static int[] ColumnWidths(int[] design, int[] min, int avail)
        {
            int n = design.Length;
            int want = 0;
            foreach (int v in design) want += v;
            int[] w = (int[])design.Clone();
            if (want <= 0 || avail <= 0) return w;
            if (avail >= want)
            {
                int total = 0;
                for (int i = 0; i < n; i++)
                {
                    // Growth is proportional, done in long so the product cannot overflow, and the
                    // rounding remainder goes to column 0; designs 100,50 in 301 give 201,100.
                    w[i] = (int)((long)design[i] * avail / want);
                    total += w[i];
                }
                w[0] += avail - total;
                return w;
            }
            int over = want - avail;
            // Cuts start at the last column, and a column already below its minimum is never cut;
            // if every column reaches its floor, the result can stay wider than avail.
            for (int i = n - 1; i >= 0 && over > 0; i--)
            {
                int floor = Math.Min(min[i], w[i]);
                int cut = Math.Min(over, Math.Max(0, w[i] - floor));
                w[i] -= cut;
                over -= cut;
            }
            return w;
        }
    }
}
