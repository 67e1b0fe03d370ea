/*
 * Exercises the rail plug-in's pure rules directly: cargo limits and transfers, snapshot
 * validation, durability hits, plank placement, track joining and cart motion, snapshot encoding
 * and terrain fitting. Each test builds its own state from the Straight and Sample helpers, so the
 * tests share nothing and can run in any order.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace NorlaLia.Tests;

// The rules the jobs rest on, called directly on the plug-in's classes.
public class RuleTests
{
    /// <summary>
    /// Nine points spaced step apart give a rail of length 8 × step, which is 2 units by default.
    /// That is why a cart distance of 2 is a rail end and 2.1 is past it. With dir -1 the points
    /// run toward decreasing Z.
    /// </summary>
    static RailSegment Straight(int id, float z, float step = 0.25f, int dir = 1) =>
        new RailSegment { Id = id, Points = Enumerable.Range(0, 9).Select(i => new V3(0, 0, z + dir * i * step)).ToArray() };

    static RailState Sample()
    {
        // Ids 1 to 3 are taken by the rail, cart and plank. NextId is one past the highest of
        // them, and the validity test shows that lowering it to 3 breaks the snapshot.
        var s = new RailState { Session = Guid.NewGuid().ToString("N"), NextId = 4 };
        s.Rails.Add(Straight(1, 0));
        s.Carts.Add(new RailCart { Id = 2, Rail = 1, Distance = 1 });
        s.Planks.Add(new RailPlank { Id = 3 });
        return s;
    }

    [Fact]
    public void CargoStoreSharesRoomAndMovesInIdOrder()
    {
        // Capacity is shared across item kinds. STONE takes 6 of the 10 units, so IRON is granted
        // only 4 of the 9 asked and GOLD gets nothing. Empty names and 129-character names get no
        // room, and an over-large Remove takes only what is held and drops the key.
        var a = new CargoStore { Capacity = 10 };
        Assert.Equal(0, a.RoomFor(""));
        Assert.Equal(0, a.RoomFor(new string('X', 129)));
        Assert.Equal(6, a.Add("STONE", 6));
        Assert.Equal(4, a.Add("IRON", 9));
        Assert.Equal(0, a.RoomFor("GOLD"));
        Assert.Equal(4, a.Remove("IRON", 7));
        Assert.False(a.Items.ContainsKey("IRON"));
        Assert.Equal(0, a.Remove("IRON", 1));

        // A default store holds at most 64 distinct kinds, so a new kind gets no room while an
        // existing one still can grow. 936 remaining after 64 units means a default capacity of
        // 1000.
        var many = new CargoStore();
        for (int i = 0; i < 64; i++) many.Add("I" + i, 1);
        Assert.Equal(0, many.RoomFor("NEW"));
        Assert.Equal(936, many.RoomFor("I0"));

        // Store a now holds STONE 6 and COAL 2. Moving a store into itself moves nothing, and b's
        // 5 units fill with both COAL before 3 STONE, leaving 3 STONE in a.
        a.Add("COAL", 2);
        var b = new CargoStore { Capacity = 5 };
        Assert.Equal(0, CargoStore.Move(a, a, 5));
        Assert.Equal(5, CargoStore.Move(a, b, 100));
        Assert.Equal(2, b.Count("COAL"));
        Assert.Equal(3, b.Count("STONE"));
        Assert.Equal(3, a.Count("STONE"));
    }

    [Fact]
    public void RailStateValidRejectsBrokenSnapshots()
    {
        Assert.True(Sample().Valid());
        // Each change breaks one rule of an otherwise valid snapshot: session format, protocol,
        // speed, unique ids below NextId, point spacing too wide or too tight, too few points, a
        // NaN coordinate, zero health, a cart on a missing rail or past its 2-unit length, zero
        // direction, and a 121-unit cargo.
        var broken = new Action<RailState>[]
        {
            s => s.Session = "not-a-session",
            s => s.Protocol = 4,
            s => s.Speed = 7,
            s => s.NextId = 3,
            s => s.Planks[0].Id = 1,
            s => s.Rails[0] = Straight(1, 0, 0.75f),
            s => s.Rails[0] = Straight(1, 0, 0.02f),
            s => s.Rails[0].Points = s.Rails[0].Points.Take(5).ToArray(),
            s => s.Rails[0].Points[4].X = float.NaN,
            s => s.Rails[0].Health = 0,
            s => s.Carts[0].Rail = 9,
            s => s.Carts[0].Distance = 2.1f,
            s => s.Carts[0].Direction = 0,
            s => s.Carts[0].Cargo.Items["STONE"] = 121,
        };
        foreach (var change in broken) { var s = Sample(); change(s); Assert.False(s.Valid()); }
    }

    [Fact]
    public void DurabilityHitsAddUpToZero()
    {
        // The result scales the third argument by the first: 1/4 gives 0.25 and 2.5/4 gives 0.625.
        // A zero divisor or a NaN yields 0 rather than an infinity or NaN.
        Assert.Equal(0.25f, RailDurability.HitFraction(4, 1, 1));
        Assert.Equal(0.625f, RailDurability.HitFraction(4, 1, 2.5f));
        Assert.Equal(0f, RailDurability.HitFraction(0, 1, 1));
        Assert.Equal(0f, RailDurability.HitFraction(4, float.NaN, 1));
        float h = 1;
        // Three hits of one third must land exactly on 0 with no float remainder, while health
        // stays positive before each hit.
        for (int i = 0; i < 3; i++) { Assert.True(h > 0); h = RailDurability.ApplyHit(h, 1 / 3f); }
        Assert.Equal(0f, h);
    }

    [Fact]
    public void PlankRulesQuantizeOverlapAndSnap()
    {
        // Yaw snaps to the nearest quarter turn and wraps into 0–360, so -100 becomes 270 and 359
        // becomes 0. NaN falls back to 0.
        Assert.Equal(270f, RailPlankRules.QuantizeYaw(-100));
        Assert.Equal(0f, RailPlankRules.QuantizeYaw(359));
        Assert.Equal(90f, RailPlankRules.QuantizeYaw(46));
        Assert.Equal(0f, RailPlankRules.QuantizeYaw(float.NaN));
        RailPlankRules.Footprint(90, out float hx, out float hz);
        Assert.Equal((1.2f, 0.7f), (hx, hz));

        // At yaw 0 two planks touch at 1.4 apart on X, so each spans 0.7 either side. Against a
        // 90° plank that spans 1.2, they touch at 0.7 + 1.2 = 1.9.
        var origin = new RailPlank();
        Assert.False(RailPlankRules.Overlaps(origin, new V3(1.4f, 0, 0), 0));
        Assert.True(RailPlankRules.Overlaps(origin, new V3(1.3f, 0, 0), 0));
        Assert.False(RailPlankRules.Overlaps(origin, new V3(0, 0.6f, 0), 0));
        Assert.False(RailPlankRules.Overlaps(origin, new V3(1.9f, 0, 0), 90));
        Assert.True(RailPlankRules.Overlaps(origin, new V3(1.8f, 0, 0), 90));

        var s = new RailState();
        s.Planks.Add(origin);
        // A request near the origin plank snaps to the adjoining slot at x 1.4 and takes yaw 0
        // instead of 10. A far request keeps its position and has its yaw quantized from 100 to
        // 90.
        Assert.True(RailPlankRules.TryPlan(s, new V3(1.6f, 0, 0.2f), 10, out var plank, out bool snapped));
        Assert.True(snapped);
        Assert.Equal((1.4f, 0f, 0f), (plank.Position.X, plank.Position.Z, plank.Yaw));
        Assert.True(RailPlankRules.TryPlan(s, new V3(10, 0, 0), 100, out plank, out snapped));
        Assert.False(snapped);
        Assert.Equal((10f, 90f), (plank.Position.X, plank.Yaw));

        // Neighbours at ±1.4 on X and ±2.4 on Z occupy every adjoining slot, so a request on the
        // origin finds no place.
        foreach (var at in new[] { new V3(1.4f, 0, 0), new V3(-1.4f, 0, 0), new V3(0, 0, 2.4f), new V3(0, 0, -2.4f) })
            s.Planks.Add(new RailPlank { Position = at });
        Assert.False(RailPlankRules.TryPlan(s, new V3(0, 0, 0), 0, out _, out _));

        // None of these 128 planks overlap, yet planning is refused, so 128 planks is the limit.
        s.Planks = Enumerable.Range(0, 128).Select(i => new RailPlank { Position = new V3(i * 10, 0, 0) }).ToList();
        Assert.False(RailPlankRules.TryPlan(s, new V3(0, 0, 50), 0, out _, out _));
    }

    [Fact]
    public void GraphJoinsStartsAndTicks()
    {
        var s = new RailState();
        RailSegment a = Straight(1, 0), b = Straight(2, 4, 0.25f, -1);
        s.Rails.AddRange(new[] { a, b });
        // Rail b is laid from z 4 back to z 2, so its far end (side 1) meets a's end. Nothing
        // joins a's start at side 0.
        Assert.Same(b, RailGraph.Next(s, a, 1, out int side));
        Assert.Equal(1, side);
        Assert.Null(RailGraph.Next(s, a, 0, out _));

        // The asserted positions imply 1.5 units travelled per half second. From a's end, the 1.5
        // overshoot enters b at its end, and the direction flips to -1, leaving the cart at 2 −
        // 1.5 = 0.5.
        var cart = new RailCart { Rail = 1, Distance = 2 };
        RailGraph.Start(s, cart);
        Assert.Equal(1, cart.Direction);
        RailGraph.Tick(s, cart, 0.5f);
        Assert.Equal((2, -1, true), (cart.Rail, cart.Direction, cart.Running));
        Assert.Equal(0.5f, cart.Distance, 3);

        cart = new RailCart { Rail = 1, Distance = 1.5f, Running = true };
        RailGraph.Tick(s, cart, 0.5f);
        Assert.Equal((2, -1), (cart.Rail, cart.Direction));
        Assert.Equal(1f, cart.Distance, 3);
        // A 3-unit move from distance 1 with direction -1 runs off b's open start, so the cart
        // stops at 0 with the end-of-track reason.
        RailGraph.Tick(s, cart, 1);
        Assert.Equal((2, false, "Koniec torów"), (cart.Rail, cart.Running, cart.StopReason));
        Assert.Equal(0f, cart.Distance, 3);

        cart.StopReason = "x";
        // Start clears the stop reason and, at distance 0, the cart can only head forward.
        RailGraph.Start(s, cart);
        Assert.Equal((1, true, ""), (cart.Direction, cart.Running, cart.StopReason));
    }

    [Fact]
    public void SnapshotEncodingRoundTripsWithinLimits()
    {
        var s = Sample();
        s.Carts[0].Cargo.Add("STONE", 7);
        var back = RailNetwork.Decode(RailNetwork.Encode(s));
        Assert.True(back.Valid());
        Assert.Equal(s.Session, back.Session);
        Assert.Equal(s.Rails[0].Points, back.Rails[0].Points);
        Assert.Equal(7, back.Carts[0].Cargo.Count("STONE"));

        // Input just over 1 MiB of text is refused, as is a small gzip payload that inflates to
        // 1,100,000 bytes.
        Assert.Throws<InvalidDataException>(() => RailNetwork.Decode(new string('A', 1048580)));
        var memory = new MemoryStream();
        using (var gz = new GZipStream(memory, CompressionLevel.Fastest, true)) gz.Write(new byte[1100000], 0, 1100000);
        Assert.Throws<InvalidDataException>(() => RailNetwork.Decode(Convert.ToBase64String(memory.ToArray())));
    }

    [Fact]
    public void TerrainProfileFitRefusesBadGround()
    {
        V3[] curve = RailTerrainProfile.Curve(new V3(0, 0, 0), new V3(0, 0, 1), new V3(0, 0, 2), new V3(0, 0, 1));
        // Wraps a height function as a ground probe: a null height reports no ground under that
        // point.
        RailGroundProbe Ground(Func<V3, float?> height) => (V3 near, float up, float down, out V3 bed) =>
        {
            float? y = height(near);
            bed = new V3(near.X, y ?? 0, near.Z);
            return y.HasValue;
        };
        string Refusal(RailGroundProbe probe, V3[] c = null, V3? end = null)
        {
            Assert.False(RailTerrainProfile.Fit(c ?? curve, probe, null, end, 0, out var points, out string route));
            Assert.Null(points);
            return route;
        }
        // Flat ground lifts every point to 0.1. A slope of 0.3 per unit of Z raises the last
        // point, at z 2, to 0.6.
        Assert.True(RailTerrainProfile.Fit(curve, Ground(p => 0.1f), null, null, 0, out var fitted, out _));
        Assert.All(fitted, p => Assert.Equal(0.1f, p.Y, 4));
        Assert.True(RailTerrainProfile.Fit(curve, Ground(p => p.Z * 0.3f), null, null, 0, out fitted, out _));
        Assert.Equal(0.6f, fitted[8].Y, 3);

        // Missing ground everywhere and missing ground only past z 1 give different refusals. A
        // 1-unit step is too steep, an end 2 units up is too high to join, and a very short curve
        // is refused as a bad shape.
        Assert.Equal("Brak podłoża pod szynami", Refusal(Ground(p => null)));
        Assert.Equal("Brak podłoża na trasie szyn", Refusal(Ground(p => p.Z > 1 ? null : 0f)));
        Assert.Equal("Za stromo dla szyn", Refusal(Ground(p => p.Z > 1 ? 1f : 0f)));
        Assert.Equal("Za duża różnica wysokości do połączenia", Refusal(Ground(p => 0f), end: new V3(0, 2, 2)));
        var tiny = RailTerrainProfile.Curve(new V3(0, 0, 0), new V3(0, 0, 1), new V3(0, 0, 0.1f), new V3(0, 0, 1));
        Assert.Equal("Nieprawidłowy kształt szyn", Refusal(Ground(p => 0f), tiny));
    }
}
