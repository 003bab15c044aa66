using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Press, drag, release on the till body. A press alone never scrolls:
    /// the body only moves once the finger is past the threshold from press.
    /// Release gives the content a flick carried by the last 110 ms of
    /// movement, or nothing when motion ended more than 90 ms before finger-up.
    /// </summary>
    public sealed class PanGesture
    {
        /// <summary>Design px; scale at the host.</summary>
        public const int DesignThreshold = 10;

        /// <summary>90 ms rest rule: no flick when the finger came to rest then.</summary>
        public const int RestMs = 90;

        /// <summary>110 ms window of motion that carries the flick.</summary>
        public const int WindowMs = 110;

        /// <summary>
        /// Below this release speed (px/s) there is no glide.
        /// </summary>
        public const double MinFlick = 160.0;

        /// <summary>Cap on the release speed (px/s).</summary>
        public const double MaxSpeed = 6000.0;

        private readonly int _threshold;
        private int _x0;
        private int _y0;
        private int _lastX;
        private int _lastY;
        private bool _down;
        private bool _dragging;
        private readonly List<int[]> _samples = new List<int[]>();

        public PanGesture(int threshold)
        {
            // A floor of 2 px keeps a tiny or negative threshold from turning jitter into drags.
            _threshold = Math.Max(2, threshold);
        }

        /// <summary>scale% x 10 design px (scale at least 50%), never below 4 px.</summary>
        public static int ThresholdFor(int scalePercent)
        {
            // Example: 150% gives 15 px; 30% is raised to 50%, which gives 5 px; the result is
            // never below 4.
            return Math.Max(4, (int)Math.Round(DesignThreshold * Math.Max(50, scalePercent) / 100.0));
        }

        public bool Down { get { return _down; } }

        public bool Dragging { get { return _dragging; } }

        public void Begin(int x, int y, int ms)
        {
            _down = true;
            _dragging = false;
            _x0 = _lastX = x;
            _y0 = _lastY = y;
            _samples.Clear();
            _samples.Add(new[] { ms, x, y });
        }

        /// <summary>
        /// True when the body moves now: dx, dy the movement since the
        /// previous event. False while the threshold is not crossed yet.
        /// </summary>
        public bool Move(int x, int y, int ms, out int dx, out int dy)
        {
            dx = 0;
            dy = 0;
            if (!_down)
            {
                return false;
            }
            _samples.Add(new[] { ms, x, y });
            // Keeps 330 ms of history, three times the 110 ms flick window, with at least two
            // samples so End always has a pair.
            while (_samples.Count > 2 && ms - _samples[0][0] > 330)
            {
                // Drop samples older than 330 ms, keeping at least two.
                _samples.RemoveAt(0);
            }
            if (!_dragging)
            {
                long dxs = x - _x0;
                long dys = y - _y0;
                // Squared distances are compared in long, so large coordinates cannot overflow
                // int.
                if (dxs * dxs + dys * dys <= (long)_threshold * _threshold)
                {
                    return false;
                }
                _dragging = true;
            }
            // The first moving step reports the full jump since the last position, which is still
            // the press point, so the threshold distance is not lost.
            dx = x - _lastX;
            dy = y - _lastY;
            _lastX = x;
            _lastY = y;
            return true;
        }

        /// <summary>
        /// At release: returns true when the press never crossed the
        /// threshold, so the caller may treat it as a tap. vx, vy are the
        /// flick velocity in px/s, zero when there is none.
        /// </summary>
        public bool End(int ms, out double vx, out double vy)
        {
            vx = 0;
            vy = 0;
            bool tap = _down && !_dragging;
            // A flick needs an active drag and a last movement no more than 90 ms before release;
            // otherwise the velocity stays zero.
            if (_down && _dragging && _samples.Count >= 2 && ms - _samples[_samples.Count - 1][0] <= RestMs)
            {
                int[] last = _samples[_samples.Count - 1];
                int[] first = last;
                for (int i = _samples.Count - 1; i >= 0; i--)
                {
                    // Walks back to the oldest sample within 110 ms of the last one.
                    if (last[0] - _samples[i][0] > WindowMs)
                    {
                        break;
                    }
                    first = _samples[i];
                }
                double dt = last[0] - first[0];
                // Under 10 ms of span, the velocity would be too noisy, so there is no flick.
                if (dt >= 10)
                {
                    vx = (last[1] - first[1]) * 1000.0 / dt;
                    vy = (last[2] - first[2]) * 1000.0 / dt;
                    double s = Math.Sqrt(vx * vx + vy * vy);
                    if (s < MinFlick)
                    {
                        vx = 0;
                        vy = 0;
                    }
                    else if (s > MaxSpeed)
                    {
                        // Scales both axes by the same factor, so the direction is kept and only
                        // the speed is capped at 6000.
                        vx = vx * (MaxSpeed / s);
                        vy = vy * (MaxSpeed / s);
                    }
                }
            }
            _down = false;
            _dragging = false;
            _samples.Clear();
            return tap;
        }

        /// <summary>Reset without deciding (back navigation while dragging).</summary>
        public void Cancel()
        {
            _down = false;
            _dragging = false;
            _samples.Clear();
        }
    }
}
