namespace ZalteRio
{
    using System;
    using System.Globalization;

    // The register's "one size everywhere" setting. One number, every screen
    // reads it the same way, so a screen can never disagree with its neighbour.
    //
    // Lives in the core because a percentage and two multiplications are pure
    // arithmetic and can be proven without building a window.
    public static class ScreenScale
    {
        public const string Setting = "ui_scale";
        public const string AutoSetting = "ui_scale_auto";
        public const int Default = 100;

        // A physical floor for touch targets and text drawn on the register.
        public const int TouchMinPx = 34;
        public const float MinReadablePt = 8f;
        public const float SmallestDesignPt = 9.5f;

        // A working area at least this large is drawn at the default scale.
        public const int SmallWidth = 1280;
        public const int SmallHeight = 800;
        public const int NarrowWidth = 1100;

        public static readonly int[] Steps = new int[] { 70, 80, 90, 100, 110, 120, 130 };

        public static int Clamp(int percent)
        {
            // Zero or a negative value means the default; any other value snaps to the nearest
            // step, and on a tie the lower step wins, so 75 becomes 70.
            if (percent <= 0) return Default;
            int best = Steps[0];
            foreach (int s in Steps)
            {
                if (Math.Abs(s - percent) < Math.Abs(best - percent)) best = s;
            }
            return best;
        }

        public static int Parse(string text)
        {
            int v;
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return Default;
            return Clamp(v);
        }

        public static float Factor(int percent)
        {
            return Clamp(percent) / 100f;
        }

        public static int Px(int design, int percent, int minPx)
        {
            int scaled = (int)Math.Round(design * Factor(percent));
            // Designs below the floor are drawn at the floor; the floor is
            // never allowed to make a chosen-smaller size come out larger than
            // the design it was meant to shrink.
            return Math.Max(scaled, Math.Min(design, minPx));
        }

        public static int TouchPx(int design, int percent)
        {
            return Px(design, percent, TouchMinPx);
        }

        public static float Pt(float design, int percent)
        {
            float pt = design * Factor(percent);
            // At 100% or above the size is never limited; below, 9.5pt at 70% gives 6.65, raised
            // to 8.
            if (pt >= design) return pt;
            return Math.Max(pt, Math.Min(design, MinReadablePt));
        }

        // The scale a small working area starts at; a large one keeps the default.
        public static int Automatic(int workingWidth, int workingHeight)
        {
            if (workingWidth <= 0 || workingHeight <= 0) return Default;
            if (workingWidth >= SmallWidth && workingHeight >= SmallHeight) return Default;
            // Small areas narrower than 1100 start at 90%, and small but wider areas start at 80%.
            if (workingWidth < NarrowWidth) return 90;
            return 80;
        }

        // A stored setting always wins; only a first run picks one by itself.
        public static int Initial(string stored, bool firstRun, int workingWidth, int workingHeight, out bool autoChosen)
        {
            autoChosen = false;
            if (!string.IsNullOrWhiteSpace(stored)) return Parse(stored);
            // When nothing is stored after the first run, the default is used instead of guessing
            // again.
            if (!firstRun) return Default;
            int chosen = Automatic(workingWidth, workingHeight);
            autoChosen = chosen != Default;
            return chosen;
        }
    }
}
