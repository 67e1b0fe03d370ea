/*
 * Serializable model of a rail network (vectors, cargo stores, track segments, carts and placed
 * planks) gathered in RailState, together with the static rules that act on it. RailState.Valid
 * bounds-checks a whole state, typically one loaded from JSON, and computed properties are marked
 * JsonIgnore so only fields are written. RailPlankRules plans plank placement on a grid-aligned
 * footprint by snapping to neighbours. RailGraph links segments whose end points coincide and face
 * each other, and moves carts along and across them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaLia {
    /// <summary>
    /// Converts between Unity vectors and V3 component by component.
    /// </summary>
    public static class Convert3 {
        public static V3 Core(UnityEngine.Vector3 v) => new V3(v.x, v.y, v.z);
        public static UnityEngine.Vector3 Unity(V3 v) =>
            new UnityEngine.Vector3(v.X, v.Y, v.Z);
    }

    [Serializable]
    public struct V3 {
        public float X, Y, Z;
        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator *(V3 a, float b) => new V3(a.X * b, a.Y * b, a.Z * b);
        [JsonIgnore] public float Length =>
            (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        [JsonIgnore] public bool Finite =>
            !float.IsNaN(X) && !float.IsNaN(Y) && !float.IsNaN(Z) &&
            !float.IsInfinity(X) && !float.IsInfinity(Y) && !float.IsInfinity(Z);
        /// <summary>
        /// A near-zero vector normalizes to +Z rather than dividing by zero, so callers always
        /// receive a unit vector.
        /// </summary>
        [JsonIgnore] public V3 Normalized => Length > .00001f ? this * (1 / Length) : new V3(0, 0, 1);
        public static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static float Distance(V3 a, V3 b) => (a - b).Length;
        /// <summary>
        /// t is not clamped, so values outside [0,1] extrapolate.
        /// </summary>
        public static V3 Lerp(V3 a, V3 b, float t) => a + (b - a) * t;
    }

    [Serializable]
    public sealed class CargoStore {
        /// <summary>
        /// One limit shared by all item kinds: it bounds the sum of all counts, not each count.
        /// </summary>
        public int Capacity = 1000;
        public Dictionary<string, int> Items =
            new Dictionary<string, int>(StringComparer.Ordinal);
        [JsonIgnore] public int Total => Items.Values.Sum(v => v);
        [JsonIgnore] public int Free => Math.Max(0, Capacity - Total);
        public int Count(string id) => id != null && Items.TryGetValue(id, out int n) ? n : 0;
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the 64-kind cap rejects only IDs not already
        /// stored. Room is the total free space. Example: capacity 1000 holding 300 STONE gives
        /// RoomFor("IRON") = 700.
        /// </summary>
        public int RoomFor(string id) =>
            string.IsNullOrEmpty(id) || id.Length > 128 || !Items.ContainsKey(id) && Items.Count >= 64
                ? 0 : Free;
        /// <summary>
        /// Negative counts become 0, and the amount is clamped to RoomFor; returns the amount
        /// accepted.
        /// </summary>
        public int Add(string id, int count) {
            int amount = Math.Min(Math.Max(0, count), RoomFor(id));
            if (amount > 0) Items[id] = Count(id) + amount;
            return amount;
        }
        /// <summary>
        /// Deletes a key once it reaches zero, which keeps every stored value at least 1, as
        /// ValidCargo requires.
        /// </summary>
        public int Remove(string id, int count) {
            int amount = Math.Min(Math.Max(0, count), Count(id));
            if (amount <= 0) return 0;
            int left = Count(id) - amount;
            if (left == 0) Items.Remove(id); else Items[id] = left;
            return amount;
        }
        /// <summary>
        /// Moves kinds in ordinal key order so results are deterministic. Example: limit 50 with
        /// A:30 and B:40 moves all 30 A and then 20 B.
        /// </summary>
        public static int Move(CargoStore source, CargoStore destination, int limit) {
            if (ReferenceEquals(source, destination) ||
                limit <= 0) return 0;
            int moved = 0;
            foreach (string id in source.Items.Keys.OrderBy(x => x, StringComparer.Ordinal).ToArray()) {
                int amount = Math.Min(source.Count(id), Math.Min(destination.RoomFor(id), limit - moved));
                if (amount <= 0) continue;
                source.Remove(id, amount);
                destination.Add(id, amount);
                moved += amount;
                if (moved >= limit) break;
            }
            return moved;
        }
    }

    [Serializable]
    public sealed class RailSegment {
        public int Id;
        public V3[] Points = new V3[0];
        public float Health = 1;
        [JsonIgnore] public float Length {
            get {
                float r = 0;
                // Recomputed on each access as the sum of the polyline piece lengths.
                for (int i = 1; i < Points.Length; i++) r += V3.Distance(Points[i - 1], Points[i]);
                return r;
            }
        }
        /// <summary>
        /// Side 0 is the first point and any other side is the last point.
        /// </summary>
        public V3 End(int side) => Points[side == 0 ? 0 : Points.Length - 1];
        /// <summary>
        /// Unit direction pointing away from the segment at that end; needs at least two points.
        /// </summary>
        public V3 Outward(int side) =>
            (side == 0 ? Points[0] - Points[1] : Points[Points.Length - 1] -
                Points[Points.Length - 2]).Normalized;
        /// <summary>
        /// Walks the pieces, subtracting each piece's length, and clamps past-the-end distances
        /// onto the last piece. Example: points at x = 0, 1, 2 and distance 1.5 give x = 1.5 with
        /// tangent +X. With fewer than two points it returns the first point, or default, with a +Z
        /// tangent.
        /// </summary>
        public V3 Sample(float distance, out V3 tangent) {
            distance = Math.Max(0, distance);
            for (int i = 1; i < Points.Length; i++) {
                V3 d = Points[i] - Points[i - 1]; float n = d.Length;
                if (distance <= n || i == Points.Length - 1) {
                    tangent = d.Normalized;
                    return V3.Lerp(Points[i - 1], Points[i], Math.Min(1, distance /
                        Math.Max(0.00001f, n)));
                }
                distance -= n;
            }
            tangent = new V3(0, 0, 1); return Points.Length == 0 ? default(V3) : Points[0];
        }
        /// <summary>
        /// Projects p onto each piece with t clamped to [0,1]. Returns the smallest gap and outputs
        /// the distance along the rail to that spot; with fewer than two points it returns
        /// float.MaxValue.
        /// </summary>
        public float Nearest(V3 p, out float distance) {
            distance = 0; float best = float.MaxValue, walked = 0;
            for (int i = 1; i < Points.Length; i++) {
                V3 d = Points[i] - Points[i - 1]; float n = d.Length;
                float t = Math.Max(0, Math.Min(1, V3.Dot(p - Points[i - 1], d) /
                    Math.Max(0.000001f, n * n)));
                float found = V3.Distance(p, Points[i - 1] + d * t);
                if (found < best) { best = found; distance = walked + t * n; }
                walked += n;
            }
            return best;
        }
    }

    [Serializable]
    public sealed class RailCart {
        /// <summary>
        /// Rail is a segment Id. Distance is measured from the segment's first point, and Direction
        /// +1 travels toward the last point.
        /// </summary>
        public int Id, Rail, Direction = 1;
        public float Distance, Health = 1;
        public bool Running;
        public string StopReason = "";
        public CargoStore Cargo = new CargoStore{Capacity=120};
    }
    [Serializable]
    public sealed class RailPlank {
        public int Id; public V3 Position; public float Yaw, Health = 1;
    }
    [Serializable]
    public sealed class RailState {
        /// <summary>
        /// One NextId counter serves rails, carts and planks, and Valid requires every Id to be
        /// below it and unique across all three lists.
        /// </summary>
        public int Protocol = RailProtocol.Current, Revision, NextId = 1;
        public string Session = "", World = "test";
        public float Speed = 3; public int CartCapacity = 120;
        public List<RailSegment> Rails = new List<RailSegment>();
        public List<RailCart> Carts = new List<RailCart>();
        public List<RailPlank> Planks = new List<RailPlank>();
        /// <summary>
        /// Linear searches that return null when no item matches.
        /// </summary>
        public RailSegment Track(int id) => Rails.Find(r => r.Id == id);
        public RailCart Cart(int id) => Carts.Find(c => c.Id == id);
        public RailPlank Plank(int id) => Planks.Find(p => p.Id == id);
        public V3 CartPosition(RailCart c) {
            RailSegment r = Track(c.Rail);
            return r == null ? default(V3) : r.Sample(c.Distance, out _);
        }
        /// <summary>
        /// Valid rejects null lists, so this turns missing lists into empty ones that can pass.
        /// </summary>
        public void Normalize() {
            Rails = Rails ?? new List<RailSegment>();
            Carts = Carts ?? new List<RailCart>();
            Planks = Planks ?? new List<RailPlank>();
        }
        public bool Valid() {
            // Session must be exactly 32 hex digits in Guid "N" form. Protocol must match
            // RailProtocol.Current.
            if (World == null || World.Length < 1 || World.Length > 256 ||
                Protocol != RailProtocol.Current || Session == null || Session.Length != 32 ||
                !Guid.TryParseExact(Session, "N", out _) || NextId < 1 || Revision < 0 ||
                !Scalar.Finite(Speed) || Speed < .25f || Speed > 6 ||
                CartCapacity < 1 || CartCapacity > 10000 ||
                Rails == null || Carts == null ||
                Planks == null || Rails.Count > 256 || Carts.Count > 16 ||
                Planks.Count > RailPlankRules.Limit) return false;
            // A single Id set covers every kind, so an Id shared by a rail and a plank fails.
            var ids = new HashSet<int>();
            foreach (var r in Rails) {
                // A rail needs exactly 9 or 17 points, pieces between 0.005 and 1.0 long, and a
                // total length of 0.25 to 5. Example: 9 points spaced 0.5 apart give a length of
                // 4.
                if (r == null || r.Id <= 0 || r.Id >= NextId || !ids.Add(r.Id) ||
                    !Healthy(r.Health) || r.Points == null ||
                    r.Points.Length != 9 &&
                    r.Points.Length != 17) return false;
                foreach (var p in r.Points)
                    if (!p.Finite || p.Length > 100000) return false;
                for (int i = 1; i < r.Points.Length; i++)
                    if (V3.Distance(r.Points[i - 1], r.Points[i]) < 0.005f ||
                        V3.Distance(r.Points[i - 1], r.Points[i]) > 1.0f) return false;
                if (r.Length < .25f || r.Length > 5) return false;
            }
            foreach (var c in Carts) {
                RailSegment t = c == null ? null : Track(c.Rail);
                // Rails are checked first, so Track here finds only validated rails. A cart's
                // Distance may exceed the rail length by at most 0.001.
                if (c == null || c.Id <= 0 || c.Id >= NextId || !ids.Add(c.Id) ||
                    t == null || !Healthy(c.Health) ||
                    !Scalar.Finite(c.Distance) ||
                    c.Distance < 0 || c.Distance > t.Length + .001f ||
                    (c.Direction != 1 && c.Direction != -1) || !ValidCargo(c.Cargo) ||
                    c.StopReason == null || c.StopReason.Length > 256) return false;
            }
            foreach (var p in Planks) {
                if (p == null || p.Id <= 0 || p.Id >= NextId || !ids.Add(p.Id) ||
                    !p.Position.Finite || p.Position.Length > 100000 ||
                    !Scalar.Finite(p.Yaw) || !Healthy(p.Health)) return false;
            }
            return true;
        }
        /// <summary>
        /// Health must lie in (0,1]; zero health is invalid.
        /// </summary>
        private static bool Healthy(float h) => Scalar.Finite(h) && h > 0 && h <= 1;
        private static bool ValidCargo(CargoStore c) {
            if (c == null || c.Capacity < 1 ||
                c.Capacity > 10000 ||
                c.Items == null || c.Items.Count > 64) return false;
            long total = 0;
            foreach (var pair in c.Items) {
                if (string.IsNullOrEmpty(pair.Key) || pair.Key.Length > 128 ||
                    pair.Value < 1 || pair.Value > 10000) return false;
                total += pair.Value;
            }
            // The sum uses a long, and cargo is valid only if that sum fits within Capacity.
            return total <= c.Capacity;
        }
    }

    public static class Scalar {
        public static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    public static class RailDurability {
        /// <summary>
        /// Damage per hit is strength × multiplier / hits. Example: 1 × 1 / 4 = 0.25, so four hits
        /// empty full health. Any non-finite or non-positive input gives 0.
        /// </summary>
        public static float HitFraction(float hits, float strength, float multiplier) {
            if (!Scalar.Finite(hits) || !Scalar.Finite(strength) ||
                !Scalar.Finite(multiplier) || hits <= 0 || strength <= 0 ||
                multiplier <= 0) return 0;
            float damage = strength * multiplier / hits;
            return Scalar.Finite(damage) ? damage : 0;
        }

        /// <summary>
        /// Values below 1e-6 snap to 0 so float residue, such as from ten hits of 0.1, does not
        /// leave a sliver of health.
        /// </summary>
        public static float ApplyHit(float health, float damage) {
            float next = health - damage;
            return next < 1e-6f ? 0 : next;
        }
    }

    public static class RailPlankRules {
        public const float Width = 1.4f;
        public const float Length = 2.4f;
        public const float Thickness = 0.1f;
        public const float SnapRadius = 2.7f;
        public const float JoinTolerance = 0.02f;
        public const int Limit = 128;

        /// <summary>
        /// Rounds to the nearest multiple of 90 and wraps into [0,360). Example: -100 becomes -90
        /// and then 270. A non-finite yaw becomes 0.
        /// </summary>
        public static float QuantizeYaw(float yaw) {
            if (!Scalar.Finite(yaw)) yaw = 0;
            float value = (float)Math.Round(yaw / 90) * 90;
            value %= 360; if (value < 0) value += 360;
            if (value >= 360) value -= 360;
            return value;
        }
        /// <summary>
        /// At 0 or 180 degrees the plank's width lies along X and its length along Z; at 90 or 270
        /// the two swap.
        /// </summary>
        public static void Footprint(float yaw, out float halfX, out float halfZ) {
            int quarter = ((int)Math.Round(QuantizeYaw(yaw) / 90)) & 3;
            halfX = quarter % 2 == 0 ? Width * .5f : Length * .5f;
            halfZ = quarter % 2 == 0 ? Length * .5f : Width * .5f;
        }
        /// <summary>
        /// Axis-aligned box test on XZ, shrunk by JoinTolerance so edge-to-edge planks do not
        /// count. Example: two yaw-0 planks 1.4 apart in X give 1.4 &lt; 1.38, which is false, so
        /// they do not overlap. Heights must also be within 0.6.
        /// </summary>
        public static bool Overlaps(RailPlank existing, V3 center, float yaw) {
            if (existing == null) return false;
            Footprint(existing.Yaw, out float ax, out float az);
            Footprint(yaw, out float bx, out float bz);
            return Math.Abs(center.X - existing.Position.X) < ax + bx - JoinTolerance &&
                   Math.Abs(center.Z - existing.Position.Z) < az + bz - JoinTolerance &&
                   Math.Abs(center.Y - existing.Position.Y) < .6f;
        }
        public static bool OverlapAny(RailState state, V3 center, float yaw) {
            if (state == null || state.Planks == null) return false;
            foreach (var plank in state.Planks)
                if (Overlaps(plank, center, yaw)) return true;
            return false;
        }
        /// <summary>
        /// Yaw is in degrees about Y. Yaw 0 gives Right (1,0,0) and Forward (0,0,1); yaw 90 gives
        /// Right (0,0,-1) and Forward (1,0,0).
        /// </summary>
        public static V3 Right(float yaw) {
            double radians = yaw * Math.PI / 180;
            return new V3((float)Math.Cos(radians), 0, -(float)Math.Sin(radians));
        }

        public static V3 Forward(float yaw) {
            double radians = yaw * Math.PI / 180;
            return new V3((float)Math.Sin(radians), 0, (float)Math.Cos(radians));
        }
        /// <summary>
        /// First tries the four free spots beside each existing plank, one width sideways or one
        /// length ahead or behind, keeping that plank's yaw. Each spot is scored by horizontal
        /// distance plus twice the height gap. Otherwise it places the plank at the aim point with
        /// quantized yaw unless that spot overlaps. It fails once 128 planks exist, and it replaces
        /// a null Planks list.
        /// </summary>
        public static bool TryPlan(RailState state, V3 aim, float yaw,
                                   out RailPlank plank, out bool snapped) {
            plank = null; snapped = false;
            if (state == null || !aim.Finite || !Scalar.Finite(yaw)) return false;
            if (state.Planks == null) state.Planks = new List<RailPlank>();
            if (state.Planks.Count >= Limit) return false;
            float quantized = QuantizeYaw(yaw);
            // Starting at SnapRadius means only candidates scoring below 2.7 can snap.
            RailPlank best = null; float bestDistance = SnapRadius;
            foreach (var old in state.Planks) {
                if (old == null || !old.Position.Finite || !Scalar.Finite(old.Yaw)) continue;
                float oldYaw = QuantizeYaw(old.Yaw);
                V3 right = Right(oldYaw), forward = Forward(oldYaw);
                foreach (V3 offset in new V3[] {
                    right*Width, right*-Width, forward*Length, forward*-Length
                }) {
                    var candidate = new RailPlank { Position = old.Position + offset, Yaw = oldYaw };
                    if (OverlapAny(state, candidate.Position, candidate.Yaw)) continue;
                    float score = Horizontal(candidate.Position, aim) +
                                  Math.Abs(candidate.Position.Y - aim.Y) * 2;
                    if (score < bestDistance) { bestDistance = score; best = candidate; }
                }
            }
            if (best != null) { plank = best; snapped = true; return true; }
            if (OverlapAny(state, aim, quantized)) return false;
            plank = new RailPlank { Position = new V3(aim.X, aim.Y, aim.Z), Yaw = quantized };
            return true;
        }
        private static float Horizontal(V3 a, V3 b) {
            float x = a.X - b.X, z = a.Z - b.Z;
            return (float)Math.Sqrt(x * x + z * z);
        }
    }

    public static class RailGraph {
        /// <summary>
        /// Compares XZ directions only. A near-zero input returns 1, which fails every negative
        /// threshold below.
        /// </summary>
        public static float HorizontalDot(V3 a,V3 b){ a.Y=0;b.Y=0; if(a.Length<1e-5f||b.Length<1e-5f) return 1; return V3.Dot(a.Normalized,b.Normalized);} 
        /// <summary>
        /// Considers every end except those of skipId that lies within the radius, is open and
        /// faces against the heading (dot &lt; -0.75). The radius shrinks to each match so the
        /// nearest end wins; returns null with side 0 if none qualifies.
        /// </summary>
        public static RailSegment ClosestOpenEnd(RailState state, V3 point, V3 heading,
                                                 float radius, int skipId, out int side) {
            RailSegment best = null; side = 0;
            foreach (var r in state.Rails) {
                if (r.Id == skipId) continue;
                for (int s = 0; s < 2; s++) {
                    float d = V3.Distance(point, r.End(s));
                    if (d < radius && IsOpen(state,r,s) && HorizontalDot(heading,r.Outward(s))<-.75f) {
                        best = r; side = s; radius = d;
                    }
                }
            }
            return best;
        }
        /// <summary>
        /// JoinTolerance here is RailGraph's 0.035. The first rail in list order whose end lies
        /// that close and faces roughly opposite (dot &lt; -0.65) is returned.
        /// </summary>
        public static RailSegment Next(RailState s, RailSegment current, int side, out int nextSide) {
            nextSide = 0;
            foreach (var r in s.Rails) {
                if (r.Id == current.Id) continue;
                for (int n = 0; n < 2; n++) {
                    if (V3.Distance(current.End(side), r.End(n)) < JoinTolerance && HorizontalDot(current.Outward(side),r.Outward(n))<-.65f) {
                        nextSide = n; return r;
                    }
                }
            }
            return null;
        }
        public static bool IsOpen(RailState s, RailSegment r, int side) =>
            Next(s, r, side, out _) == null;
        /// <summary>
        /// A cart already at the end it is heading toward, with nothing connected there, is
        /// reversed so it starts back along its own rail.
        /// </summary>
        public static void Start(RailState s, RailCart cart) {
            RailSegment r = s.Track(cart.Rail);
            if (r == null) return;
            int side = cart.Direction > 0 ? 1 : 0;
            bool atEnd = side == 1 ? cart.Distance >= r.Length - 1e-3f
                                   : cart.Distance <= 1e-3f;
            if (atEnd && Next(s, r, side, out _) == null) cart.Direction = -cart.Direction;
            cart.StopReason = "";
            cart.Running = true;
        }
        public const float JoinTolerance = 0.035f;
        /// <summary>
        /// Travel is Speed × min(seconds, 1). The loop runs at most 64 times, and each pass either
        /// finishes inside the current rail or crosses onto the joined rail, entering at that
        /// rail's joined end and heading inward. Example: Speed 3 and 0.5 s give 1.5 units; on a
        /// 1-unit rail at 0.6 going +1, the step is 0.4 and the remaining 1.1 continues on the next
        /// rail.
        /// </summary>
        public static void Tick(RailState s, RailCart cart, float seconds) {
            if (!cart.Running || !Scalar.Finite(seconds) || seconds <= 0) return;
            float remaining = s.Speed * Math.Min(seconds, 1);
            for (int guard=0; remaining > 1e-6f && guard<64; guard++) {
                RailSegment r = s.Track(cart.Rail);
                if (r == null) { cart.Running=false; return; }
                float distanceToEnd = cart.Direction > 0 ? r.Length-cart.Distance : cart.Distance;
                float step = Math.Min(remaining, Math.Max(0, distanceToEnd));
                cart.Distance += step * cart.Direction;
                remaining -= step;
                // The move ended before the rail's end, so no transition is needed.
                if (distanceToEnd > step + 1e-6f) break;
                int side = cart.Direction > 0 ? 1 : 0;
                int nextSide;
                RailSegment next = Next(s, r, side, out nextSide);
                // With no connected rail the cart stops at the end and records a stop reason.
                if (next == null) { cart.Running=false; cart.StopReason="Koniec torów"; return; }
                cart.Rail = next.Id;
                cart.Distance = nextSide == 0 ? 0 : next.Length;
                cart.Direction = nextSide == 0 ? 1 : -1;
            }
        }
    }
}
