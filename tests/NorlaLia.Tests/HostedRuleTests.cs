/*
 * Three xUnit tests each start a Game host and act through the live singletons (CraftManager,
 * ItemManager, GameManager) and the plugin, not through typed commands. The first swaps one
 * recipe's per-map item table and destroys another, then checks the warnings logged by lookups on
 * the snow map. The second checks the counts the bridge returns as items are added, removed,
 * withdrawn and deposited. The third feeds hand-built RailRequest records to HandleRequest and
 * checks which ones change the rail state; each Game is disposed by its using declaration when the
 * test ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace NorlaLia.Tests;

// Rules reached through a running host: the game's ingredient path, inventory moves, request checks.
public class HostedRuleTests
{
    [Fact]
    public void SnowIngredientsWarnOnceWhenAmbiguousOrMissing()
    {
        using var g = new Game("host --map MAP_002");
        var recipes = CraftManager.Instance.CraftRecipeDatabase.Recipes;
        var rail = recipes.Single(r => r.itemCrafted.itemID == "STONERAIL_RAIL").itemsRequired;
        var cart = recipes.Single(r => r.itemCrafted.itemID == "STONERAIL_CART").itemsRequired;
        // The three tables are read by position: the rail recipe's first and second requirements
        // and the cart recipe's second; the two asserts after this confirm that the lookups
        // resolve before anything is changed.
        ItemPerWorldDataSO iron = rail[0].itemPerWorld, wood = rail[1].itemPerWorld, emerald = cart[1].itemPerWorld;
        Assert.Equal("IRON", iron.GetItemDataSO("MAP_001").itemID);
        Assert.Equal("WOODENPLANK", wood.GetItemDataSO("MAP_002").itemID);

        // A second game table names another snow-map item for IRON; EMERALD's table goes away.
        var manager = ItemManager.Instance;
        // Builds a bare MapSO whose only set field is ID, which is all the new table is keyed by
        // here.
        MapSO Map(string id) { var m = ScriptableObject.CreateInstance<MapSO>(); m.ID = id; return m; }
        var other = ScriptableObject.CreateInstance<ItemPerWorldDataSO>();
        other.Add(Map("MAP_001"), manager.GetItemDataSoByID("IRON"));
        other.Add(Map("MAP_002"), manager.GetItemDataSoByID("GOLD"));
        // The one recipe whose product does not start with STONERAIL_ supplies the table that is
        // changed: its second requirement's table is swapped for other, which maps IRON on MAP_001
        // but GOLD on MAP_002, and the table it held is destroyed.
        var game = recipes.Single(r => !r.itemCrafted.itemID.StartsWith("STONERAIL_"));
        var emeraldTable = game.itemsRequired[1].itemPerWorld;
        game.itemsRequired[1].itemPerWorld = other;
        UnityEngine.Object.Destroy(emeraldTable);

        // Each lookup runs three times while the count check after the loop expects every warning
        // exactly once, so a warning logged on each call would fail the test.
        for (int i = 0; i < 3; i++)
        {
            Assert.Null(iron.GetItemDataSO("MAP_002"));
            Assert.Null(emerald.GetItemDataSO("MAP_002"));
        }
        Assert.Equal((1, 1), (g.Logged("Niejednoznaczne mapowanie IRON -> MAP_002"), g.Logged("Niedostępne mapowanie EMERALD -> MAP_002")));
    }

    [Fact]
    public void InventoryMovesKeepStackLimitsAndRoom()
    {
        using var g = new Game();
        g.Run("give STONE 1250", "wait 0.1");
        var bridge = Game.Plugin.Bridge;
        var player = GameManager.Instance.LocalPlayer;
        var inventory = player.InventorySystem;
        // Each bridge call returns how many items actually moved. The expected counts from entry
        // 12 on fit 1250 stone as twelve stacks of 100 plus 50 in entry 12, followed by the 320
        // rails as six stacks of 50 and one of 20. So 80 more stone fits only 50, which tops entry
        // 12 up to 100, and 40 more rails fit only 30, which tops the 20-stack up to 50.
        Assert.Equal(320, bridge.AddInventory(inventory, "STONERAIL_RAIL", 320));
        Assert.Equal(new[] { 50, 50, 50, 50, 50, 50, 50, 20 }, inventory.InventoryEntries.Skip(12).Select(e => e.count));
        Assert.Equal(50, bridge.AddInventory(inventory, "STONE", 80));
        Assert.Equal(0, bridge.AddInventory(inventory, "STONE", 1));
        Assert.Equal(30, bridge.AddInventory(inventory, "STONERAIL_RAIL", 40));
        Assert.Equal(0, bridge.AddInventory(inventory, "NOTHING", 1));
        // Removal is capped by what is held: the 320 rails plus the 30 added later make 350.
        Assert.Equal(350, bridge.RemoveInventory(inventory, "STONERAIL_RAIL", 1000));

        var cargo = new CargoStore { Capacity = 1000 };
        cargo.Add("STONE", 900);
        cargo.Add("GOLD", 5);
        // Only 700 of the 900 stone come out, the room freed when the seven rail entries were
        // emptied; a null item id withdraws nothing and leaves the cargo at 200 stone and 5 gold.
        Assert.Equal(700, bridge.Withdraw(player, cargo, "STONE", 10000));
        Assert.Equal(0, bridge.Withdraw(player, cargo, null, 10000));
        Assert.Equal((200, 5), (cargo.Count("STONE"), cargo.Count("GOLD")));

        cargo = new CargoStore { Capacity = 3 };
        // Slot 0 holds stone, so depositing it as GOLD moves nothing; with Capacity 3 the stone
        // deposits go 2, then 1 to fill the store, then 0, and entry 0 ends three below its full
        // stack of 100.
        Assert.Equal(0, bridge.DepositSlot(player, cargo, 0, "GOLD", 5));
        Assert.Equal(2, bridge.DepositSlot(player, cargo, 0, "STONE", 2));
        Assert.Equal(1, bridge.DepositSlot(player, cargo, 0, "STONE", 5));
        Assert.Equal(0, bridge.DepositSlot(player, cargo, 0, "STONE", 5));
        Assert.Equal(97, inventory.InventoryEntries[0].count);
    }

    [Fact]
    public void HostRefusesStaleForeignAndUnreachableRequests()
    {
        using var g = new Game();
        g.Run("give STONERAIL_RAIL 3", "give STONERAIL_CART 1", "slot 0", "look 0 1.6 0 0 40", "wait 0.1");
        var player = GameManager.Instance.LocalPlayer;
        var state = Game.State;
        var notices = new List<string>();
        var place = new RailRequest { Protocol = 5, Session = state.Session, Action = ActionKind.Place, Item = "STONERAIL_RAIL", Position = new Vector3(0, 0, 1.91f) };
        // Each request goes straight to the plugin with notices collected into the list, then a
        // short wait lets the host apply it.
        void Send(RailRequest m) { Game.Plugin.HandleRequest(player, m, notices.Add); g.Run("wait 0.1"); }

        // Each of these five differs from the valid placement in one field: an older protocol, an
        // unknown session, a Revision of 1, a Number of 1, or a position at z 9. All are refused
        // without using a rail, and the single expected notice shows the other refusals say
        // nothing.
        Send(place with { Protocol = 4 });
        Send(place with { Session = Guid.NewGuid().ToString("N") });
        Send(place with { Revision = 1 });
        Send(place with { Number = 1 });
        Send(place with { Position = new Vector3(0, 0, 9) });
        Assert.Empty(state.Rails);
        Assert.Equal(3, Game.Count("STONERAIL_RAIL"));
        Assert.Equal(new[] { "Świat zmienił się — spróbuj ponownie" }, notices);

        Send(place);
        Assert.Single(state.Rails);
        g.Run("slot 1");
        // The cart request carries state.Revision as it stands after the rail was placed.
        Send(place with { Revision = state.Revision, Number = 1, Item = "STONERAIL_CART" });
        var cart = Assert.Single(state.Carts);
        // Actions on an existing cart name it by Id in Number; withdrawing from a cart that is
        // running is refused with the stop-first notice.
        var act = new RailRequest { Protocol = 5, Session = state.Session, Number = cart.Id };
        Send(act with { Action = ActionKind.Start });
        Assert.True(cart.Running);
        Send(act with { Action = ActionKind.Withdraw });
        Assert.Equal("Najpierw zatrzymaj wagonik", notices.Last());
    }
}
