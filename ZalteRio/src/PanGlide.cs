using System;

namespace ZalteRio
{
    /// <summary>
    /// The glide after release: the flick velocity decays exponentially.
    /// Step returns whole pixels and carries the fraction to the next step.
    /// </summary>
    public sealed class PanGlide
    {
        /// <summary>Half-life of the velocity decay.</summary>
        public const double HalfLifeMs = 160.0;

        /// <summary>Speed (px/s) below which the glide is over.</summary>
        public const double StopSpeed = 40.0;

        private double _vx;
        private double _vy;
        private double _fx;
        private double _fy;

        public PanGlide(double vx, double vy)
        {
            _vx = vx;
            _vy = vy;
        }

        public bool Done
        {
            get { return Math.Sqrt(_vx * _vx + _vy * _vy) < StopSpeed; }
        }

        /// <summary>
        /// dx, dy are the offset step, same sign the drag uses.
        /// dtMs is whole elapsed milliseconds since the last step.
        /// </summary>
        public void Step(int dtMs, out int dx, out int dy)
        {
            dx = 0;
            dy = 0;
            if (Done || dtMs <= 0)
            {
                return;
            }
            // k is the fraction of velocity left after dtMs; for example, 160 ms gives 0.5.
            double k = Math.Pow(0.5, dtMs / HalfLifeMs);
            // The average of the decaying speed over the step is (1-k)/ln(1/k), so the distance
            // matches the exact integral for any step length; when k is near 1, the limit 1 is
            // used to avoid dividing by zero.
            double decay = Math.Abs(k - 1) < 1e-9 ? 1.0 : (1.0 - k) / -Math.Log(k);
            _fx += _vx * decay * dtMs / 1000.0;
            _fy += _vy * decay * dtMs / 1000.0;
            _vx *= k;
            _vy *= k;
            // Truncation moves toward zero for both signs; the remainder carries over, so no
            // sub-pixel motion is lost.
            dx = (int)Math.Truncate(_fx);
            dy = (int)Math.Truncate(_fy);
            _fx -= dx;
            _fy -= dy;
        }

        /// <summary>Stop the glide along the given axes.</summary>
        public void StopAxis(bool x, bool y)
        {
            if (x)
            {
                _vx = 0;
                _fx = 0;
            }
            if (y)
            {
                _vy = 0;
                _fy = 0;
            }
        }

        public void Stop()
        {
            // Leftover fractions stay; they only matter if the glide is restarted.
            _vx = 0;
            _vy = 0;
        }

        /// <summary>
        /// The clamp in one place: a drag by fingerDelta moves the position
        /// by -fingerDelta, clamped between 0 and max (never below 0).
        /// </summary>
        public static int Clamp(int pos, int fingerDelta, int max)
        {
            // Computed in long so that pos minus delta cannot overflow.
            long p = (long)pos - fingerDelta;
            if (p < 0)
            {
                p = 0;
            }
            if (p > max)
            {
                // A negative max is treated as 0, so the result is never negative.
                p = Math.Max(0, max);
            }
            return (int)p;
        }
    }
}
