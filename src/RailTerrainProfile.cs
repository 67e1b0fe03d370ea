using System;

namespace NorlaLia
{
    /// <summary>
    /// Shapes a rail: Curve gives the centre line in the plan, and Fit lays it on the rail bed with a
    /// limited grade between neighbouring points.
    /// </summary>
    public static class RailTerrainProfile
    {
        public const int Points = 9;
        /// <summary>
        /// Rise over run allowed between neighbours; about 19 degrees.
        /// </summary>
        public const float MaxGrade = 0.35f;
        /// <summary>
        /// Next to a joined start the grade may leave the continued rail's pitch by this much per piece.
        /// </summary>
        public const float PitchEase = 0.05f;
        /// <summary>
        /// How far the track may float above or sink below the rail bed; RailTerrain.Supported allows 0.5.
        /// </summary>
        public const float Tolerance = 0.4f;

        /// <summary>
        /// A cubic Bézier in the horizontal plane, leaving start along startTangent and arriving along
        /// endTangent, with the height going evenly from one end to the other.
        /// </summary>
        public static V3[] Curve(V3 start, V3 startTangent, V3 end, V3 endTangent)
        {
            V3 a = Flat(startTangent), b = Flat(endTangent);
            float chord = Horizontal(start, end), reach = chord / 3f;
            V3 c1 = start + a * reach, c2 = end - b * reach;
            var result = new V3[Points];
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1), u = 1 - t;
                V3 p = start * (u * u * u) + c1 * (3 * u * u * t) + c2 * (3 * u * t * t) + end * (t * t * t);
                p.Y = start.Y + (end.Y - start.Y) * t;
                result[i] = p;
            }
            result[0] = start; result[Points - 1] = end;
            return result;
        }

        public static bool Fit(V3[] curve, RailGroundProbe probe, V3? start, V3? end, float pitch, out V3[] points, out string route)
        {
            points = null; route = "";
            int n = curve == null ? 0 : curve.Length;
            if (n < 2 || probe == null) { route = "Brak trasy szyn"; return false; }
            var heights = new float[n];
            var beds = new float[n];
            if (start.HasValue) heights[0] = start.Value.Y;
            else
            {
                if (!probe(curve[0], 0.8f, 1.2f, out V3 bed)) { route = "Brak podłoża pod szynami"; return false; }
                heights[0] = bed.Y;
            }
            beds[0] = heights[0];
            // remaining[i] is the horizontal run from point i to the last one; a joined end bounds each
            // height to what the grade can still climb or drop before it.
            var remaining = new float[n];
            for (int i = n - 2; i >= 0; i--) remaining[i] = remaining[i + 1] + Horizontal(curve[i], curve[i + 1]);
            for (int i = 1; i < n; i++)
            {
                float run = Horizontal(curve[i - 1], curve[i]), low = -MaxGrade, high = MaxGrade;
                if (start.HasValue) { low = Math.Max(low, pitch - PitchEase * i); high = Math.Min(high, pitch + PitchEase * i); }
                float min = heights[i - 1] + low * run, max = heights[i - 1] + high * run;
                bool fixedEnd = i == n - 1 && end.HasValue;
                if (fixedEnd) beds[i] = end.Value.Y;
                else
                {
                    // The probe starts at the height reached so far, so a plank at track level wins
                    // over the bottom of the gap below it.
                    if (!probe(new V3(curve[i].X, heights[i - 1], curve[i].Z), 0.8f, 1.2f, out V3 bed)) { route = "Brak podłoża na trasie szyn"; return false; }
                    beds[i] = bed.Y;
                }
                float h = Clamp(beds[i], min, max);
                if (end.HasValue) h = Clamp(h, end.Value.Y - MaxGrade * remaining[i], end.Value.Y + MaxGrade * remaining[i]);
                if (h < min - 1e-4f || h > max + 1e-4f) { route = "Za duża różnica wysokości do połączenia"; return false; }
                if (Math.Abs(h - beds[i]) > Tolerance) { route = "Za stromo dla szyn"; return false; }
                heights[i] = h;
            }
            points = new V3[n];
            for (int i = 0; i < n; i++) points[i] = new V3(curve[i].X, heights[i], curve[i].Z);
            if (start.HasValue) points[0] = start.Value;
            if (end.HasValue) points[n - 1] = end.Value;
            // The same bounds as RailState.Valid, so a fitted rail is always accepted by clients.
            float length = 0;
            for (int i = 1; i < n; i++)
            {
                float step = V3.Distance(points[i - 1], points[i]); length += step;
                if (step < 0.005f || step > 1f) { points = null; route = "Nieprawidłowy kształt szyn"; return false; }
            }
            if (length < 0.25f || length > 5f) { points = null; route = "Nieprawidłowy kształt szyn"; return false; }
            return true;
        }

        private static V3 Flat(V3 v) { v.Y = 0; return v.Normalized; }
        private static float Horizontal(V3 a, V3 b) { float x = a.X - b.X, z = a.Z - b.Z; return (float)Math.Sqrt(x * x + z * z); }
        private static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
    }
}
