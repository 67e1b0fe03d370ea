/*
 * Each test starts a Game, drives it with the host's text commands through g.Run, and then checks
 * the plugin's RailState, inventory counts from Game.Count, log lines or what g.Run returned.
 * Commands include give, slot, look, click, use, rclick, hold, dig, box, wait, scene, leave and
 * show. The static command arrays are reused building blocks: TwoRails extends RailA, and CartOnA
 * only places a cart if slot 1 holds carts and rail A has been laid. State and Label are read
 * again on every access, which matters once a scene change replaces the state. Most actions end
 * with a short wait so the host advances before the assertions run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using NorlaLia.Host;
using UnityEngine;
using Xunit;

namespace NorlaLia.Tests;

// One test per job of shared/JOBS.md, driven through the example host's commands.
public class JobTests
{
    // Rails from slot 0: A from (0, 0.09, 1.91) to z 3.91, then B joined to it up to z 5.91.
    static readonly string[] RailA = { "slot 0", "look 0 1.6 0 0 40", "click", "wait 0.1" };
    static readonly string[] TwoRails = RailA.Concat(new[] { "look 0 1.6 2.5 0 40", "click", "wait 0.1" }).ToArray();
    // A cart from slot 1 at the start of rail A, facing +Z.
    static readonly string[] CartOnA = { "slot 1", "look 0 1.6 0 0 40", "click", "wait 0.1" };
    static RailState State => Game.State;
    static string Label => Hud.Instance.InteractionLabel;

    [Fact]
    public void J01_LoadWritesConfigPatchesAndLogs()
    {
        using var g = new Game();
        // The config file is written on load with these defaults; J16 later rewrites values
        // through the same keys.
        string config = File.ReadAllText(g.ConfigFile);
        foreach (var line in new[] { "[Transport]", "Predkosc = 3", "PojemnoscWagonika = 120", "[Wytrzymalosc]", "TypPodloza = ROCK_4" })
            Assert.Contains(line, config);
        // Collects every method patched under this plugin's Harmony id, as Type.Method, so each
        // expected hook can be matched by name.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(RailPlugin.Id))
            .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (var method in new[] { "ItemManager.Awake", "CraftManager.Awake", "UICraftMenu.InitRecipes", "ItemDataSO.GetLocalizedName",
            "ItemPerWorldDataSO.GetItemDataSO", "CrafterOutputSlot.OnItemIDChanged", "PickableItem.NetworkInit", "PlayerInteraction.OnInteract", "DiggingTool.OnHit" })
            Assert.Contains(method, patched);
        Assert.Contains("SYRIVIO Kolejka 1.0.7: ", g.Log.ToString());
        // The log carries the game assembly's MVID, a 36-character hyphenated GUID.
        Assert.Matches("Assembly-CSharp MVID=[0-9a-f-]{36}", g.Log.ToString());
    }

    [Fact]
    public void J02_ProductsJoinAWokenItemDatabaseOnce()
    {
        using var g = new Game();
        var ladder = ItemManager.Instance.GetItemDataSoByID("LADDER");
        var db = ScriptableObject.CreateInstance<ItemDatabaseSO>();
        db.items.Add(ladder);
        var go = new GameObject("Second ItemManager");
        // The object stays inactive while ItemManager is added and given db, so under Unity's
        // rules its Awake, which the plugin patches, runs only at SetActive(true), after the
        // database is set.
        go.SetActive(false);
        go.AddComponent<ItemManager>().Init(db);
        go.SetActive(true);
        RailCrafting.Ensure();
        RailCrafting.Ensure();
        // Four items are the ladder plus the three products, so the patched Awake and the two
        // Ensure calls together add each product only once.
        Assert.Equal(4, db.items.Count);
        foreach (var (id, name, stack) in new[] { ("STONERAIL_RAIL", "Szyny górnicze", 50), ("STONERAIL_CART", "Wagonik górniczy", 10), ("STONERAIL_PLANK", "Deska", 20) })
        {
            var item = Assert.Single(db.items, i => i.itemID == id);
            Assert.Equal(name, item.GetLocalizedName());
            Assert.NotEmpty(item.GetLocalizedDescription());
            Assert.Equal(stack, item.maxStackSize);
            Assert.Equal(64, item.itemIcon.texture.width);
            Assert.NotNull(item.visualItemPrefabs.Single().GetComponentInChildren<MeshFilter>(true).sharedMesh);
            Assert.IsType<RailBuildTool>(item.equippedItemPrefab);
            // Every product shares the ladder's pickable prefab.
            Assert.Same(ladder.pickableItemPrefab, item.pickableItemPrefab);
        }
    }

    [Fact]
    public void J03_RecipesCraftTheProducts()
    {
        using var g = new Game();
        var recipes = CraftManager.Instance.CraftRecipeDatabase.Recipes;
        (float, string) Recipe(string id)
        {
            var r = recipes.Single(x => x.itemCrafted.itemID == id);
            // Describes a recipe as its time plus a list of counts and item ids, with each
            // ingredient resolved on MAP_001.
            return (r.timeToProduceItem, string.Join(" ", r.itemsRequired.Select(i => i.countRequired + " " + i.itemPerWorld.GetItemDataSO("MAP_001").itemID)));
        }
        Assert.Equal((2.5f, "2 IRON 3 WOODENPLANK"), Recipe("STONERAIL_RAIL"));
        Assert.Equal((8f, "5 IRON 2 EMERALD"), Recipe("STONERAIL_CART"));
        Assert.Equal((1.5f, "3 WOODENPLANK"), Recipe("STONERAIL_PLANK"));

        // The given amounts exactly match the three recipes' needs: 2 + 5 = 7 IRON, 2 EMERALD and
        // 3 + 3 = 6 WOODENPLANK. So every ingredient count reaches zero and one of each product is
        // made.
        g.Run("give IRON 7", "give EMERALD 2", "give WOODENPLANK 6", "craft STONERAIL_RAIL", "craft STONERAIL_CART", "craft STONERAIL_PLANK");
        foreach (var id in new[] { "IRON", "EMERALD", "WOODENPLANK" }) Assert.Equal(0, Game.Count(id));
        foreach (var id in new[] { "STONERAIL_RAIL", "STONERAIL_CART", "STONERAIL_PLANK" }) Assert.Equal(1, Game.Count(id));
        // The single crafter output slot's visual is named after the last product crafted.
        Assert.StartsWith("SYRIVIO STONERAIL_PLANK table visual", Resources.FindObjectsOfTypeAll<CrafterOutputSlot>().Single().Visual.name);
    }

    [Fact]
    public void J04_SnowMapCraftsFromItsOwnOres()
    {
        using var g = new Game("host --map MAP_002");
        // Two rails and a cart need 2 × 2 + 5 = 9 of the iron ingredient and 2 of the emerald one.
        // On the snow map the ICE_ variants are spent while the plain IRON and EMERALD stay
        // untouched, and each substitution is logged once.
        g.Run("give IRON 9", "give EMERALD 2", "give ICE_IRON 9", "give ICE_EMERALD 2", "give WOODENPLANK 6",
            "craft STONERAIL_RAIL", "craft STONERAIL_RAIL", "craft STONERAIL_CART");
        Assert.Equal((0, 0, 9, 2), (Game.Count("ICE_IRON"), Game.Count("ICE_EMERALD"), Game.Count("IRON"), Game.Count("EMERALD")));
        Assert.Equal((2, 1), (Game.Count("STONERAIL_RAIL"), Game.Count("STONERAIL_CART")));
        Assert.Equal((1, 1), (g.Logged("Surowiec kolejki IRON -> ICE_IRON na MAP_002"), g.Logged("Surowiec kolejki EMERALD -> ICE_EMERALD na MAP_002")));
    }

    [Fact]
    public void J05_RailsAreLaidContinuedJoinedOrRefused()
    {
        using var g = new Game();
        g.Run("give STONERAIL_RAIL 6");
        g.Run(RailA);
        var a = Assert.Single(State.Rails);
        Assert.Equal(5, Game.Count("STONERAIL_RAIL"));
        // Rails rest 0.09 above the ground they are laid on; J07 shows the same offset on a plank
        // top, at 3.09.
        Assert.All(a.Points, p => Assert.Equal(0.09f, p.Y, 3));
        // C lies apart; B starts at A's open end and ends at C's.
        g.Run("look 0 1.6 4 0 40", "click", "wait 0.1", "look 0 1.6 2.5 0 40", "click", "wait 0.1");
        Assert.Equal(3, State.Rails.Count);
        // Rails are listed in laying order, so C, laid second, comes before B; Next with end 1
        // follows a rail's far end to the rail joined there.
        RailSegment c = State.Rails[1], b = State.Rails[2];
        Assert.Same(b, RailGraph.Next(State, a, 1, out _));
        Assert.Same(c, RailGraph.Next(State, b, 1, out _));
        // Continuing C's end while facing +X turns 35° at most.
        g.Run("look -1.5 1.6 7.91 90 40", "click", "wait 0.1");
        var d = State.Rails[3];
        Assert.Same(d, RailGraph.Next(State, c, 1, out _));
        var o = d.Outward(1);
        // Outward(1) is the direction leaving D's far end; its heading from +Z in degrees,
        // computed with atan2(x, z), must lie near 35.
        Assert.InRange(Math.Atan2(o.X, o.Z) * 180 / Math.PI, 32, 38);

        // Three more clicks each fail: one crossing existing track, one blocked by a box, and one
        // on a box only 0.3 wide. g.Run returns what was said, so the refusals are read from its
        // result.
        string said = g.Run("look 2 1.6 3 270 40", "click", "wait 0.1", "box 6 0.5 4 1 1 1", "look 6 1.6 0 0 40", "click", "wait 0.1",
            "box 40 1 0 0.3 2 8", "look 40 3.6 -2 0 40", "click");
        Assert.Contains("Szyny przecinają istniejący tor", said);
        Assert.Contains("Przeszkoda na trasie wagonika", said);
        Assert.Contains("Podłoże jest za wąskie na szyny", said);
        // Four rails and 6 − 4 = 2 still in hand show that refused placements cost no rail.
        Assert.Equal(4, State.Rails.Count);
        Assert.Equal(2, Game.Count("STONERAIL_RAIL"));
    }

    [Fact]
    public void J06_CartsArePlacedOnRailsFacingTheirWay()
    {
        using var g = new Game();
        g.Run("give STONERAIL_RAIL 2", "give STONERAIL_CART 5");
        g.Run(TwoRails);
        // Five cart clicks along the two rails: two succeed and three are refused, for being off
        // the rails, too near another cart, and lacking room or support.
        string said = g.Run("slot 1", "look 0 1.6 -3 0 40", "click", "wait 0.1", "look 0 1.6 0 0 40", "click", "wait 0.1",
            "look 0 1.6 5.4 180 40", "click", "wait 0.1", "box 0.4 1 4.9 0.2 0.2 0.2", "look 0 1.6 3 0 40", "click", "wait 0.1",
            "look 0 1.6 7.5 180 50", "click", "wait 0.1");
        Assert.Contains("Wagonik można postawić tylko na szynach", said);
        Assert.Contains("Za blisko innego wagonika", said);
        Assert.Contains("Brak miejsca lub podparcia", said);
        Assert.Equal(2, State.Carts.Count);
        RailCart first = State.Carts[0], last = State.Carts[1];
        // The first cart sits at distance 0 on rail A with Direction 1; the other sits 2 along the
        // second rail with Direction −1, after being aimed with yaw 180.
        Assert.Equal((State.Rails[0].Id, 1), (first.Rail, first.Direction));
        Assert.Equal(0f, first.Distance, 2);
        Assert.Equal((State.Rails[1].Id, -1), (last.Rail, last.Direction));
        Assert.Equal(2f, last.Distance, 2);
        // Only placed carts leave the inventory: 5 − 2 = 3.
        Assert.Equal(3, Game.Count("STONERAIL_CART"));
    }

    [Fact]
    public void J07_PlanksSnapAndCarryRailsOverAGap()
    {
        using var g = new Game();
        g.Run("give STONERAIL_PLANK 3", "give STONERAIL_RAIL 1", "box 20 1.5 0 4 3 4", "box 20 1.5 6 4 3 4",
            "slot 0", "look 20 4.6 -1 0 45", "click", "wait 0.1", "look 30 1.6 0 100 45", "click", "wait 0.1");
        // The first plank lands on the box top at y 3 with yaw 0; the second, aimed with yaw 100,
        // is laid with yaw 90.
        Assert.Equal((new V3(20, 3, 0.6f), 0f), (State.Planks[0].Position, State.Planks[0].Yaw));
        Assert.Equal(90f, State.Planks[1].Yaw);
        Assert.Contains("Postaw deskę na podłożu", g.Run("box 0 3 3 2 6 0.5", "look 0 1.6 0 0 0", "click", "wait 0.1"));
        // Without a plank over the gap the rail finds no ground; the next plank snaps to the first one's edge.
        Assert.Contains("Brak podłoża na trasie szyn", g.Run("slot 1", "look 20 4.6 -0.6 0 45", "click", "wait 0.1"));
        g.Run("slot 0", "look 20 4.6 0.1 0 45", "click", "wait 0.1");
        // z 3 is the middle of the gap between the two boxes.
        Assert.Equal(new V3(20, 3, 3), State.Planks[2].Position);
        g.Run("slot 1", "look 20 4.6 -0.6 0 45", "click", "wait 0.1");
        var rail = Assert.Single(State.Rails);
        // The rail rides 0.09 above the plank top at 3 and its far end passes z 2.5, out over the
        // gap; all three planks have been used.
        Assert.All(rail.Points, p => Assert.Equal(3.09f, p.Y, 2));
        Assert.True(rail.End(1).Z > 2.5f);
        Assert.Equal(0, Game.Count("STONERAIL_PLANK"));
    }

    [Fact]
    public void J08_CartsRunStopAndTurnBack()
    {
        using var g = new Game();
        g.Run("give STONERAIL_RAIL 3", "give STONERAIL_CART 2");
        g.Run(TwoRails);
        g.Run("look 0 1.6 4.5 0 40", "click", "wait 0.1");
        g.Run(CartOnA);
        var cart = State.Carts.Single();
        // The default Predkosc of 3 gives about 3 × 0.5 = 1.5 after half a second, hence the range
        // of 1.4 to 1.7.
        g.Run("look 0 1.6 0 0 30", "use", "wait 0.5");
        Assert.True(cart.Running);
        Assert.InRange(cart.Distance, 1.4f, 1.7f);
        g.Run("wait 3");
        // Three more seconds carry the cart onto the third rail, where it stops at distance 2 with
        // the end-of-track reason.
        Assert.Equal((State.Rails[2].Id, false, "Koniec torów"), (cart.Rail, cart.Running, cart.StopReason));
        Assert.Equal(2f, cart.Distance, 2);

        // A second cart facing -Z ahead of the first, which turns back at its dead end into it.
        g.Run("look 0 1.6 4.9 180 40", "click", "wait 0.1", "look 2 1.6 7.91 270 20", "use", "wait 3");
        Assert.Equal((-1, false, "Wagonik na trasie"), (cart.Direction, cart.Running, cart.StopReason));
        var other = State.Carts[1];
        Assert.Equal(-1, other.Direction);
        // The second cart's z is noted before a box is dropped across its way at z 2.4; the cart
        // must stop short of it, between 2.6 and that starting z.
        float before = State.CartPosition(other).Z;
        g.Run("box 0 0.6 2.4 0.6 1.2 0.3", "look 2 1.6 3 270 20", "use", "wait 3");
        Assert.Equal((false, "Przeszkoda lub brak podparcia"), (other.Running, other.StopReason));
        Assert.InRange(State.CartPosition(other).Z, 2.6f, before);
    }

    [Fact]
    public void J09_ResourcesLoadOneAPressUntilFull()
    {
        // A capacity of 10 makes the full point reachable within the test.
        using var g = new Game(config: "[Transport]\nPojemnoscWagonika = 10\n");
        g.Run("give STONERAIL_RAIL 1", "give STONERAIL_CART 1", "give STONE 30");
        g.Run(RailA.Concat(CartOnA).ToArray());
        var cargo = State.Carts.Single().Cargo;
        // One click with stone in hand loads exactly one unit.
        g.Run("slot 2", "look 0 1.6 0 0 30", "click", "wait 0.2");
        Assert.Equal((1, 29), (cargo.Count("STONE"), Game.Count("STONE")));
        g.Run("hold 0.5");
        // Holding keeps loading: half a second brings the cargo to 5–7, and a further second fills
        // it to 10, leaving 20 of the 30 stone and the no-room notice.
        Assert.InRange(cargo.Count("STONE"), 5, 7);
        g.Run("hold 1");
        Assert.Equal((10, 20), (cargo.Count("STONE"), Game.Count("STONE")));
        Assert.Equal("Brak miejsca na ten surowiec", Game.Plugin.NoticeText);
    }

    [Fact]
    public void J10_UnloadingGivesCargoBackOrSaysWhyNot()
    {
        using var g = new Game();
        g.Run("give STONERAIL_RAIL 2", "give STONERAIL_CART 1", "give STONE 10");
        g.Run(TwoRails);
        g.Run(CartOnA);
        var cart = State.Carts.Single();
        g.Run("slot 2", "look 0 1.6 0 0 30", "hold 0.5", "wait 0.1");
        int loaded = cart.Cargo.Total;
        Assert.True(loaded > 2);
        // Starts the cart, tries to unload it while it runs, which is refused, then stops it with
        // a second use.
        Assert.Contains("Najpierw zatrzymaj wagonik", g.Run("use", "wait 0.1", "rclick", "wait 0.1", "use", "wait 0.1"));
        Assert.False(cart.Running);
        // Unloading a stopped cart returns all of its stone, restoring the full 10.
        Assert.Contains("Odebrano " + loaded + " surowców", g.Run("rclick", "wait 0.1"));
        Assert.Equal(10, Game.Count("STONE"));
        Assert.Contains("Ładownia jest pusta", g.Run("rclick", "wait 0.1"));
        // One more unit is loaded and 2000 stone fill the inventory, so the next unload is refused
        // and the unit stays aboard.
        g.Run("click", "wait 0.1", "give STONE 2000");
        Assert.Contains("Brak miejsca w ekwipunku", g.Run("rclick", "wait 0.1"));
        Assert.Equal(1, cart.Cargo.Total);
    }

    [Fact]
    public void J11_PickaxeDismantlesReturnsAndDrops()
    {
        using var g = new Game(config: "[Transport]\nPredkosc = 0.5\n");
        g.Run("give STONERAIL_RAIL 2", "give STONERAIL_CART 3", "give PICKAXE 1", "give STONE 200",
            "slot 0", "look 0 1.6 0 0 40", "click", "wait 0.1", "look 10 1.6 0 0 40", "click", "wait 0.1", "slot 1", "click", "wait 0.1");
        g.Run(CartOnA);
        // Cart() is the newest cart, the one CartOnA puts on rail A.
        RailCart Cart() => State.Carts.Last();
        g.Run("slot 3", "look 0 1.6 0 0 30", "hold 0.3");
        Assert.True(Cart().Cargo.Total > 0);
        g.Run("wait 0.1", "slot 2", "look 2 1.6 2.2 270 20", "dig", "wait 0.2");
        // One pickaxe hit leaves the cart at 0.75 health and dig 9 brings it to 0.125. The final
        // tap removes it and returns the cart item and its stone: 3 given − 2 placed + 1 = 2
        // carts, and all 200 stone.
        Assert.Equal(0.75f, Cart().Health, 3);
        g.Run("dig 9", "wait 0.2");
        Assert.Equal(0.125f, Cart().Health, 3);
        g.Run("tap 1", "wait 0.3");
        Assert.Single(State.Carts);
        Assert.Equal((2, 200), (Game.Count("STONERAIL_CART"), Game.Count("STONE")));

        // A loaded cart on rail A, a running one on rail B and a full inventory: rail A goes, its cart with it.
        g.Run(CartOnA);
        // The new cart is loaded to the default 120, the inventory is swamped with stone and
        // carts, and the cart on the x 10 rail is started.
        g.Run("slot 3", "look 0 1.6 0 0 30", "hold 14", "slot 4", "hold 3", "give STONE 3000", "give STONERAIL_CART 20",
            "wait 0.1", "look 12 1.6 2.2 270 20", "use", "wait 0.1");
        Assert.Equal(120, Cart().Cargo.Total);
        var running = State.Carts[0];
        Assert.True(running.Running);
        // Two digs dismantle rail A; its loaded cart goes with it, and the running cart on the
        // other rail stops with the changed-track reason.
        g.Run("slot 2", "look 0.39 1.6 3.5 0 89", "dig 2.5", "wait 0.2", "dig 2.5");
        Assert.Single(State.Rails);
        Assert.Equal((false, "Zmieniono tor"), (running.Running, running.StopReason));
        string Drops() => string.Join(" ", Resources.FindObjectsOfTypeAll<PickableItem>().Where(p => p.gameObject.activeInHierarchy)
            .Select(p => p.NetworkSyncItemID + ":" + p.NetworkSyncQuantity).OrderBy(d => d, StringComparer.Ordinal));
        // Drops appear after a delay, so this polls up to 20 times, 0.02 seconds apart, until any
        // active PickableItem is found.
        for (int i = 0; i < 20 && Drops() == ""; i++) g.Run("wait 0.02");
        Assert.Equal("STONE:100 STONERAIL_CART:1 STONERAIL_RAIL:1", Drops());
        g.Run("wait 0.3");
        // A later 20-stone drop joins the first 100, which together make the cart's 120 cargo.
        Assert.Equal("STONE:100 STONE:20 STONERAIL_CART:1 STONERAIL_RAIL:1", Drops());

        ((DiggingToolDataSO)ItemManager.Instance.GetItemDataSoByID("PICKAXE")).hitByTerrainTypes[0].hitsPerDig = 0;
        Assert.Contains("Ten kilof nie może uszkodzić tak twardego materiału", g.Run("look 10.39 1.6 3.5 0 89", "dig"));
    }

    [Fact]
    public void J12_CrosshairLabelsHighlightsAndHudBox()
    {
        using var g = new Game();
        g.Run("give STONERAIL_RAIL 2", "give STONERAIL_CART 1", "give STONERAIL_PLANK 1");
        g.Run(RailA.Concat(CartOnA).ToArray());
        // The plank goes down at x 5 from slot 2, then slot 3, which the gives left empty, is
        // selected.
        g.Run("slot 2", "look 5 1.6 0 0 40", "click", "wait 0.1", "slot 3");
        g.Run("look 0.39 1.6 3.5 0 89", "wait 0.3");
        Assert.Equal("Szyny górnicze — demontaż kilofem", Label);
        Assert.StartsWith("Wytrzymałość: 100%", Hud.Instance.StatInfo);
        // show lists models one per line; the line for the track being looked at carries a
        // highlight mark.
        Assert.Contains(", highlight", g.Run("show").Split('\n').Single(l => l.StartsWith("model SYRIVIO track")));
        g.Run("look 0 1.6 0 0 30", "wait 0.3");
        Assert.Equal("Uruchom wagonik", Label);
        Assert.Contains("Ładunek: 0/120", Hud.Instance.StatInfo);
        g.Run("look 5 1.6 0 0 40", "wait 0.3");
        Assert.Equal("Deska — rozbiórka kilofem", Label);

        // With rails in hand: the hint and a preview that follows the aim, then a refusal in the same box.
        g.Run("slot 0", "look 10 1.6 0 0 40", "wait 0.2");
        Assert.Contains("LPM — postaw Szyny górnicze", GUI.Drawn.Select(b => b.Value));
        // The preview mesh's bounds centre follows the aim's x, first 10 and then 15.
        float Preview() => Resources.FindObjectsOfTypeAll<MeshFilter>().Single(f => f.gameObject.name == "SYRIVIO preview").sharedMesh.bounds.center.x;
        Assert.Equal(10f, Preview(), 1);
        g.Run("look 15 1.6 0 0 40", "wait 0.2");
        Assert.Equal(15f, Preview(), 1);
        // Clicking with pitch −30 from here gives the come-closer refusal, drawn in the same GUI
        // box as the hint.
        g.Run("look 0 1.6 -2 0 -30", "click", "wait 0.1");
        Assert.Contains("Podejdź do miejsca budowy", GUI.Drawn.Select(b => b.Value));
    }

    [Fact]
    public void J13_ModelsFollowTheState()
    {
        using var g = new Game();
        g.Run("give STONERAIL_RAIL 2", "give STONERAIL_CART 1", "give PICKAXE 1", "give STONERAIL_PLANK 1");
        g.Run(TwoRails);
        g.Run(CartOnA);
        g.Run("slot 3", "look 5 1.6 0 0 40", "click", "wait 0.1");
        GameObject Model(string name) => Resources.FindObjectsOfTypeAll<GameObject>().SingleOrDefault(o => o.activeInHierarchy && o.name == name);
        foreach (var r in State.Rails) Assert.NotNull(Model("SYRIVIO track " + r.Id));
        var plank = State.Planks.Single();
        // Convert3.Unity maps a state V3 into a Unity vector; the plank model must lie within 0.01
        // of it.
        Assert.True(Vector3.Distance(Convert3.Unity(plank.Position), Model("SYRIVIO Deska " + plank.Id).transform.position) < 0.01f);
        var cart = State.Carts.Single();
        bool AtCart() => Vector3.Distance(Convert3.Unity(State.CartPosition(cart)), Model("SYRIVIO Wagonik").transform.position) < 0.01f;
        Assert.True(AtCart());
        // The cart model reports turned 0 until the cart has run.
        Assert.Contains("turned 0", g.Run("show"));
        g.Run("look 0 1.6 0 0 30", "use", "wait 0.3");
        Assert.True(AtCart());
        Assert.DoesNotContain("turned 0", g.Run("show"));
        g.Run("wait 2", "slot 2", "look 2 1.6 5.6 270 20", "dig");
        // The first hit flashes the cart model; two rounds of dig 9 then remove the cart and its
        // model.
        Assert.Contains(", flash", g.Run("show"));
        g.Run("wait 0.2", "dig 9", "wait 0.2", "dig 9", "wait 0.1");
        Assert.Empty(State.Carts);
        Assert.Null(Model("SYRIVIO Wagonik"));

        // A dropped cart item shows only renderers named with the plugin's prefix, including the
        // cart body.
        var drop = ItemManager.Instance.ServerInstantiatePickableItem("STONERAIL_CART", 1, new Vector3(3, 1, 3), true, true);
        var shown = drop.GetComponentsInChildren<Renderer>().Where(r => r.enabled).Select(r => r.gameObject.name).ToList();
        Assert.Contains("SYRIVIO cart body", shown);
        Assert.All(shown, name => Assert.StartsWith("SYRIVIO", name));
    }

    [Fact]
    public async Task J14_JoinedInstanceActsThroughTheHost()
    {
        // Binding to port 0 makes the system choose a free port, which is read and then released
        // for the host to use.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var g = new Game("host " + port, "[Transport]\nPredkosc = 0.5\n");
        string dir = Directory.CreateDirectory(Path.Combine(g.Dir, "joined")).FullName;
        // A second host process joins this one. Its commands go in on standard input, which is
        // closed after writing so the commands end there.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(Path.GetDirectoryName(typeof(HostGame).Assembly.Location), "NorlaLia.Host.dll"), "join", "localhost", port.ToString() })
            start.ArgumentList.Add(arg);
        var joined = Process.Start(start);
        try
        {
            // Standard output is read from the start so the child does not block on a full pipe
            // while the test pumps frames.
            var said = joined.StandardOutput.ReadToEndAsync();
            joined.StandardInput.Write(string.Join("\n", "wait 3", "give STONERAIL_RAIL 1", "give STONERAIL_CART 1", "wait 0.5", "slot 0", "look 0 1.6 0 0 40",
                "click", "wait 0.5", "slot 1", "click", "wait 0.5", "look 0 1.6 0 0 30", "use", "wait 0.5", "rclick", "wait 0.5", "show") + "\n");
            joined.StandardInput.Close();
            bool running = false;
            // The host is advanced here by calling Frame for up to 20 seconds while the joined
            // process lives. The loop records whether any cart was running at some frame, since it
            // may not be running by the end.
            for (var clock = Stopwatch.StartNew(); !joined.HasExited && clock.Elapsed.TotalSeconds < 20; Thread.Sleep(20))
            {
                g.Host.Frame();
                running |= State != null && State.Carts.Any(c => c.Running);
            }
            Assert.True(joined.WaitForExit(5000));
            var rail = Assert.Single(State.Rails);
            var cart = Assert.Single(State.Carts);
            Assert.True(running);
            string text = await said;
            // The joined side's show output describes the host's rail with 9 points and the cart
            // as running, and its unload attempt on the running cart got the stop-first notice.
            Assert.Contains("rail " + rail.Id + ": 9 points", text);
            Assert.Matches("cart " + cart.Id + ": rail " + rail.Id + ", .*, running", text);
            Assert.Contains("Najpierw zatrzymaj wagonik", text);
        }
        finally { if (!joined.HasExited) joined.Kill(true); joined.Dispose(); }
    }

    [Fact]
    public void J15_NewSceneStartsAFreshSessionAndLeavingClears()
    {
        using var g = new Game();
        g.Run("give STONERAIL_RAIL 1");
        g.Run(RailA);
        string session = State.Session;
        Assert.Single(State.Rails);
        g.Run("scene Kopalnia2", "wait 0.1");
        Assert.NotEqual(session, State.Session);
        // World joins the scene name and the map id with a bar.
        Assert.Equal("Kopalnia2|MAP_001", State.World);
        Assert.Empty(State.Rails);
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), o => o.name.StartsWith("SYRIVIO track"));
        g.Run("leave", "wait 0.1");
        // Leaving drops the view state and the plugin's world root object.
        Assert.Null(Game.Plugin.ViewState);
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), o => o.name == "SYRIVIO Kolejka world");
    }

    [Fact]
    public void J16_SettingsApplyFromTheNextSession()
    {
        using var g = new Game();
        g.Run("wait 0.1");
        ((DiggingToolDataSO)ItemManager.Instance.GetItemDataSoByID("PICKAXE")).hitByTerrainTypes.Add(
            new DiggingToolDataSO.HitByTerrainType { materialType = ETerrainMaterialType.DIRT, hitsPerDig = 8 });
        // Rewrites one key's line in the config file while the game runs.
        void Set(string key, string value) => File.WriteAllText(g.ConfigFile, Regex.Replace(File.ReadAllText(g.ConfigFile), key + " = .*", key + " = " + value));
        Set("Predkosc", "1.5");
        Set("PojemnoscWagonika", "5000");
        Set("TypPodloza", "DIRT");
        g.Run("wait 0.1");
        // The edits leave the running session alone: speed and capacity stay 3 and 120 until a new
        // scene starts. Then speed becomes 1.5, and the written capacity of 5000 comes out as
        // 1000.
        Assert.Equal((3f, 120), (State.Speed, State.CartCapacity));
        g.Run("scene Kopalnia2", "wait 0.1");
        Assert.Equal((1.5f, 1000), (State.Speed, State.CartCapacity));

        g.Run("give STONERAIL_RAIL 1", "give STONERAIL_CART 1", "give PICKAXE 1");
        g.Run(RailA.Concat(CartOnA).ToArray());
        var cart = State.Carts.Single();
        Assert.Equal(1000, cart.Cargo.Capacity);
        // DIRT was given 8 hits per dig on the pickaxe, so one dig takes 1/8, leaving 0.875.
        g.Run("slot 2", "look 0.39 1.6 3.5 0 89", "dig", "wait 0.2");
        Assert.Equal(0.875f, State.Rails[0].Health, 3);
        Set("TypPodloza", "BEDROCK");
        g.Run("dig", "wait 0.2");
        // After TypPodloza is set to BEDROCK mid-session, the next dig takes 0.25: 0.875 − 0.25 =
        // 0.625.
        Assert.Equal(0.625f, State.Rails[0].Health, 3);
        g.Run("look 0 1.6 0 0 30", "use", "wait 1");
        // At speed 1.5, one second covers about 1.5.
        Assert.InRange(cart.Distance, 1.4f, 1.6f);
    }
}
