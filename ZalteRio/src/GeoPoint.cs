using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Where the shop is, and how close a reported position is to it. Absence of a
    /// location is NEVER a block and never mismatches.
    /// </summary>
    public sealed class GeoPoint
    {
        public double Lat;
        public double Lon;
        public int Radius = 150;

        /// <summary>Distance bands, in metres, reported for a position outside the radius.</summary>
        public static readonly int[] Bands = new int[] { 100, 500, 2000 };

        /// <summary>Great-circle distance in metres (haversine).</summary>
        public static double Metres(double lat1, double lon1, double lat2, double lon2)
        {
            // Mean Earth radius in metres, so the result comes out in metres.
            double earth = 6371000d;
            double rad = Math.PI / 180d;
            double dLat = (lat2 - lat1) * rad;
            double dLon = (lon2 - lon1) * rad;
            double h = Math.Sin(dLat / 2d) * Math.Sin(dLat / 2d)
                + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Sin(dLon / 2d) * Math.Sin(dLon / 2d);
            return 2d * earth * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1d - h));
        }

        /// <summary>"none", "given", "inside" or "outside"; <paramref name="band"/> is -1 when
        /// nothing could be compared, 0 inside, else the band the distance falls in.</summary>
        public static string Check(GeoPoint p, double? lat, double? lon, out int band)
        {
            // Every return path sets band, so this default never reaches a caller.
            band = 0;
            if (p == null)
            {
                band = -1;
                // With no shop point nothing is compared, but a given latitude is reported as
                // "given" rather than "none".
                return lat.HasValue ? "given" : "none";
            }
            if (!lat.HasValue || !lon.HasValue)
            {
                band = -1;
                return "none";
            }
            double metres = Metres(p.Lat, p.Lon, lat.Value, lon.Value);
            if (metres <= p.Radius)
            {
                band = 0;
                return "inside";
            }
            // Bands are ascending, so the first band at or above the distance wins: 300 m with
            // radius 150 gives band 500.
            foreach (int b in Bands)
            {
                if (metres <= b)
                {
                    band = b;
                    return "outside";
                }
            }
            // Past the widest band the band reads 2001, one more than the last band.
            band = Bands[Bands.Length - 1] + 1;
            return "outside";
        }

        /// <summary>Per-branch points from the device doc.</summary>
        public static GeoPoint Of(string json, string branch)
        {
            Dictionary<string, GeoPoint> all = Parse(json);
            GeoPoint p;
            // A null branch looks up "main"; an invalid doc or an unknown branch gives null, which
            // Check treats as no location.
            return all != null && all.TryGetValue(branch ?? "main", out p) ? p : null;
        }

        /// <summary>Null when the doc is not of {branch:{lat,lon,r}} form.</summary>
        public static Dictionary<string, GeoPoint> Parse(string json)
        {
            var all = new Dictionary<string, GeoPoint>(StringComparer.Ordinal);
            // A blank doc is valid and means no branches, unlike a malformed one, which gives
            // null.
            if (string.IsNullOrWhiteSpace(json)) return all;
            object v;
            try { v = JsonText.Parse(json); } catch (FormatException) { return null; }
            var obj = v as Dictionary<string, object>;
            if (obj == null) return null;
            foreach (var kv in obj)
            {
                var p = kv.Value as Dictionary<string, object>;
                // One bad entry rejects the whole doc, not just that branch.
                if (p == null) return null;
                decimal lat = JsonText.Dec(p, "lat"), lon = JsonText.Dec(p, "lon");
                if (lat < -90 || lat > 90 || lon < -180 || lon > 180) return null;
                // The radius is clamped to 20..5000 metres, so r=5 is stored as 20.
                int r = JsonText.Int(p, "r", 150);
                all[kv.Key] = new GeoPoint
                {
                    Lat = (double)lat, Lon = (double)lon, Radius = Math.Max(20, Math.Min(5000, r))
                };
            }
            return all;
        }

        public static string Write(Dictionary<string, GeoPoint> all)
        {
            var o = JsonText.Obj();
            foreach (var kv in all)
                o.Set(kv.Key, JsonText.Obj().Set("lat", (decimal)kv.Value.Lat)
                    .Set("lon", (decimal)kv.Value.Lon).Set("r", kv.Value.Radius));
            return JsonText.Write(o);
        }

        public static string Invalid(string json)
        {
            // Null means valid; otherwise the text describes the expected shape.
            return string.IsNullOrWhiteSpace(json) || Parse(json) != null
                ? null : "branch → {lat, lon, r}";
        }
    }
}
