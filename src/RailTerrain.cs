/*
 * Decides where the player may place a rail cart, a plank or a new track segment, using Unity
 * physics queries against the scene. Plan routes on the item: carts snap to the nearest rail,
 * planks go through RailPlankRules, and anything else becomes a two-unit curved segment. Each
 * branch sets a Reason and returns at its first failed check. Shared helpers sort raycast hits
 * nearest-first and skip the player, held items and triggers. Floor finds ground, Clearance tests
 * a cart-sized box and Reach tests line of sight.
 */
using UnityEngine;

namespace NorlaLia
{
    public static class RailTerrain
    {
        /// <summary>
        /// Excludes null colliders, triggers, layer 2, and anything under the player controller, a
        /// pickable item or an equipped item, so the player's own body and held objects never block
        /// or count as ground.
        /// </summary>
        private static bool Ignore(Collider c) { return c == null || c.isTrigger || c.gameObject.layer == 2 || c.GetComponentInParent<FirstPersonController>() != null || c.GetComponentInParent<PickableItem>() != null || c.GetComponentInParent<EquippedItem>() != null; }
        /// <summary>
        /// For ground probes, rail hit targets are skipped too, except planks, so planks can act as
        /// floor while other rail objects cannot.
        /// </summary>
        private static bool IgnoreSurface(Collider c) { if (Ignore(c)) return true; RailHitTarget t = c.GetComponentInParent<RailHitTarget>(); return t != null && t.Kind != RailTargetKind.Plank; }
        /// <summary>
        /// RaycastAll returns hits in no set order, so they are sorted by distance; Aim depends on
        /// this to return the nearest hit that is not ignored.
        /// </summary>
        private static RaycastHit[] Hits(Vector3 from, Vector3 direction, float range) { RaycastHit[] r = Physics.RaycastAll(from, direction, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore); System.Array.Sort(r, (a, b) => a.distance.CompareTo(b.distance)); return r; }
        public static bool Aim(FirstPersonController player, float range, out RaycastHit result) { result = default; if (player == null || player.fpsCameraTarget == null) return false; Vector3 d = player.fpsCameraTarget.forward; foreach (RaycastHit h in Hits(player.fpsCameraTarget.position, d, range)) if (!Ignore(h.collider)) { result = h; return true; } return false; }
        public static RailHitTarget Target(FirstPersonController player, float range = 4) { RaycastHit h; return Aim(player, range, out h) ? h.collider.GetComponentInParent<RailHitTarget>() : null; }
        /// <summary>
        /// The ray stops 0.15 short of the point so the surface being aimed at does not block
        /// itself. Rail hit targets along the way never block; any other collider that is not
        /// ignored does.
        /// </summary>
        public static bool Reach(FirstPersonController player, Vector3 point, float range) { if (player == null || !Convert3.Core(point).Finite) return false; Vector3 from = player.fpsCameraTarget.position; Vector3 d = point - from; if (d.magnitude > range) return false; foreach (RaycastHit h in Hits(from, d.normalized, Mathf.Max(0, d.magnitude - 0.15f))) { if (!Ignore(h.collider) && h.collider.GetComponentInParent<RailHitTarget>() == null) return false; } return true; }
        /// <summary>
        /// Casts down from up above near, over up plus down, and keeps the hit whose height is
        /// closest to near rather than the first hit. Hits with normal.y below 0.5, which are
        /// slopes steeper than 60 degrees, are rejected. The returned point is raised 0.09 above
        /// the surface.
        /// </summary>
        private static bool Floor(Vector3 near, float up, float down, out Vector3 point) { point = near; bool found = false; float best = float.MaxValue; foreach (RaycastHit h in Hits(near + Vector3.up * up, Vector3.down, up + down)) { if (IgnoreSurface(h.collider) || h.normal.y < 0.5f) continue; Vector3 surface = h.point + Vector3.up * 0.09f; float distance = Mathf.Abs(surface.y - near.y); if (distance < best) { point = surface; best = distance; found = true; } } return found; }
        private static bool GroundProbe(V3 near, float up, float down, out V3 railBed) { Vector3 floor; bool found = Floor(Convert3.Unity(near), up, down, out floor); railBed = Convert3.Core(floor); return found; }
        /// <summary>
        /// Tests a box 1.06 wide, 1.36 tall and 0.26 deep whose centre is 0.92 above the point,
        /// turned along the tangent. A near-zero tangent falls back to world forward so
        /// LookRotation still gets a direction. Rail targets inside the box are allowed.
        /// </summary>
        public static bool Clearance(Vector3 point, Vector3 tangent) { if (tangent.sqrMagnitude < 0.001f) tangent = Vector3.forward; Quaternion r = Quaternion.LookRotation(tangent, Vector3.up); foreach (Collider c in Physics.OverlapBox(point + r * Vector3.up * 0.92f, new Vector3(0.53f, 0.68f, 0.13f), r, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) if (!Ignore(c) && c.GetComponentInParent<RailHitTarget>() == null) return false; return true; }
        /// <summary>
        /// Probes 0.7 up and 0.8 down, and passes only when the floor found is within 0.5 in height
        /// of the point.
        /// </summary>
        public static bool Supported(Vector3 point) { Vector3 floor; return Floor(point, 0.7f, 0.8f, out floor) && Mathf.Abs(point.y - floor.y) < 0.5f; }
        public static RailPlan Plan(RailState state, string item, Vector3 aimed, float yaw)
        {
            RailPlan plan = new RailPlan { Item = item, Position = aimed, Yaw = yaw };
            // Every early return leaves Valid unset and gives a player-facing Reason.
            if (state == null || !RailCrafting.IsProduct(item) || !Convert3.Core(aimed).Finite || !Scalar.Finite(yaw)) { plan.Reason = "Brak gotowego świata"; return plan; }
            if (item == RailCrafting.CartItem)
            {
                RailSegment segment = null;
                float best = 0.8f, distance = 0;
                // Only rails closer than 0.8 qualify, and the closest one wins; along is the
                // distance along that rail, which is later used to sample the cart position.
                foreach (RailSegment candidate in state.Rails) { float along; float gap = candidate.Nearest(Convert3.Core(aimed), out along); if (gap < best) { best = gap; segment = candidate; distance = along; } }
                if (segment == null) { plan.Reason = "Wagonik można postawić tylko na szynach"; return plan; }
                plan.Track = segment.Id; plan.Distance = distance;
                V3 railTangent; plan.Position = Convert3.Unity(segment.Sample(distance, out railTangent));
                // The cart faces +1 when the player's yaw points within 90 degrees of the rail
                // tangent, and -1 otherwise.
                Vector3 requested = Quaternion.Euler(0, yaw, 0) * Vector3.forward; plan.Direction = Vector3.Dot(requested, Convert3.Unity(railTangent)) >= 0 ? 1 : -1;
                foreach (RailCart cart in state.Carts) if (V3.Distance(state.CartPosition(cart), Convert3.Core(plan.Position)) < 2f) { plan.Reason = "Za blisko innego wagonika"; return plan; }
                if (!Clearance(plan.Position, Convert3.Unity(railTangent)) || !Supported(plan.Position)) { plan.Reason = "Brak miejsca lub podparcia"; return plan; }
                // The 16-cart limit is checked last, so spacing and clearance reasons are reported
                // first.
                plan.Valid = state.Carts.Count < 16; if (!plan.Valid) plan.Reason = "Limit 16 wagoników";
                return plan;
            }
            if (item == RailCrafting.PlankItem)
            {
                RailPlank plank; bool snapped;
                // The reason is chosen after the fact: if the plank count is at the limit it is
                // reported, otherwise the failure is treated as an occupied spot.
                if (!RailPlankRules.TryPlan(state, Convert3.Core(aimed), yaw, out plank, out snapped)) { plan.Reason = state.Planks.Count >= RailPlankRules.Limit ? "Limit 128 desek" : "W tym miejscu już jest deska"; return plan; }
                plan.Plank = plank; plan.Position = Convert3.Unity(plank.Position); plan.Yaw = plank.Yaw;
                Vector3 floor;
                // Snapped planks skip the ground check; free planks need floor within 0.8 of their
                // height.
                if (!snapped && (!Floor(plan.Position, 1.2f, 1.4f, out floor) || Mathf.Abs(floor.y - plank.Position.Y) > 0.8f)) { plan.Reason = "Postaw deskę na podłożu"; return plan; }
                plan.Valid = true; return plan;
            }
            if (state.Rails.Count >= 256) { plan.Reason = "Limit 256 odcinków toru"; return plan; }
            Vector3 point = aimed, tangent = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            float pitch = 0; RailSegment start = null; int startEnd = 0; float bestStart = 1f;
            // Searches for an open rail end within 1 unit of the aim, so a new segment extends
            // existing track instead of starting fresh.
            foreach (RailSegment candidate in state.Rails) for (int e = 0; e < 2; e++) { float d = V3.Distance(candidate.End(e), Convert3.Core(aimed)); if (d < bestStart && RailGraph.IsOpen(state, candidate, e)) { bestStart = d; start = candidate; startEnd = e; } }
            // Pitch is the rise over the horizontal run of the start end, after which the tangent
            // is flattened. The end direction follows the aim, limited to 35 degrees of turn:
            // aiming 90 degrees to the side bends the segment only 35 degrees.
            Vector3 endTangent = tangent; if (start != null) { point = Convert3.Unity(start.End(startEnd)); tangent = Convert3.Unity(start.Outward(startEnd)); pitch = tangent.y / Mathf.Max(0.001f, new Vector2(tangent.x, tangent.z).magnitude); tangent.y = 0; tangent.Normalize(); endTangent = Quaternion.AngleAxis(Mathf.Clamp(Vector3.SignedAngle(tangent, endTangent, Vector3.up), -35f, 35f), Vector3.up) * tangent; }
            else if (!Floor(point, 1.8f, 2f, out point)) { plan.Reason = "Brak podłoża pod szynami"; return plan; }
            // The end point lies 2 units along the average of the start and end directions.
            Vector3 end = point + (tangent + endTangent).normalized * 2f;
            V3[] curve = RailTerrainProfile.Curve(Convert3.Core(point), Convert3.Core(tangent), Convert3.Core(end), Convert3.Core(endTangent));
            V3? startEnd3 = start == null ? null : start.End(startEnd);
            V3[] points; string route;
            if (!RailTerrainProfile.Fit(curve, GroundProbe, startEnd3, null, pitch, out points, out route)) { plan.Reason = route; return plan; }
            // Snaps the new end to another open end within 0.35, excluding the start rail, so a
            // segment can close a gap.
            RailSegment target = RailGraph.ClosestOpenEnd(state, points[points.Length - 1], Convert3.Core(endTangent), 0.35f, start == null ? 0 : start.Id, out int targetEnd);
            if (target != null)
            {
                // Negating the outward direction makes the curve arrive heading into that end
                // rather than away from it.
                end = Convert3.Unity(target.End(targetEnd)); endTangent = -Convert3.Unity(target.Outward(targetEnd));
                if (!RailTerrainProfile.Fit(RailTerrainProfile.Curve(Convert3.Core(point), Convert3.Core(tangent), Convert3.Core(end), Convert3.Core(endTangent)), GroundProbe, startEnd3, target.End(targetEnd), pitch, out points, out route)) { plan.Reason = route; return plan; }
            }
            plan.Segment = new RailSegment { Points = points }; plan.Position = Convert3.Unity(points[0]);
            // Every point needs floor within 0.9 on at least one side, 0.44 left or right, plus
            // cart clearance. It must also stay at least 1.12 from existing rails, except within
            // 1.2 of the joined start and end, where touching is expected.
            for (int i = 0; i < points.Length; i++) { Vector3 railBed = Convert3.Unity(points[i]), step = Convert3.Unity(i == 0 ? points[1] - points[0] : points[i] - points[i - 1]); Vector3 side = Vector3.Cross(Vector3.up, step.normalized).normalized * 0.44f; int support = 0; foreach (float sign in new[] { -1f, 1f }) { Vector3 floor; if (Floor(railBed + side * sign, 0.8f, 1f, out floor) && Mathf.Abs(floor.y - railBed.y) <= 0.9f) support++; } if (support == 0) { plan.Reason = "Podłoże jest za wąskie na szyny"; return plan; } if (!Clearance(railBed, step)) { plan.Reason = "Przeszkoda na trasie wagonika"; return plan; } foreach (RailSegment candidate in state.Rails) { if (((ReferenceEquals(candidate, start) && Vector3.Distance(railBed, point) < 1.2f) || (ReferenceEquals(candidate, target) && Vector3.Distance(railBed, end) < 1.2f)) || candidate.Nearest(Convert3.Core(railBed), out _) >= 1.12f) continue; plan.Reason = "Szyny przecinają istniejący tor"; return plan; } }
            plan.Valid = true;
            return plan;
        }
    }
}
