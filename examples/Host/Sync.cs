/*
 * Adds two-instance co-op over Mirror. A host listens, spawns a player for each connection,
 * applies that connection's pose and give messages to its player, and each frame sends the
 * player's inventory back when it has changed. A joined instance connects, marks itself ready,
 * sends its pose, and overwrites its own inventory slots with what the host sends. The remotes map
 * ties each connection to its spawned player and the last inventory string sent.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

namespace NorlaLia.Host;

// Client to host: a joined player's camera pose and equipped slot; its `give`.
public struct PoseMessage : NetworkMessage { public Vector3 Eyes; public float Yaw, Pitch; public int Slot; }
/// <summary>
/// A give request; the host checks the item and the count before adding anything.
/// </summary>
public struct GiveMessage : NetworkMessage { public string Item; public int Count; }
// Host to client: the player's whole inventory.
public struct InventoryMessage : NetworkMessage { public string Slots; } // "ITEM:COUNT" per slot, comma-separated

// The game's part of co-op: players spawned for connections, their poses, gives and inventories.
public sealed partial class HostGame
{
    /// <summary>
    /// Sent is null until the first send, so a connection's first ready frame always sends the
    /// inventory.
    /// </summary>
    sealed class Remote { public FirstPersonController Player; public string Sent; }
    readonly Dictionary<NetworkConnectionToClient, Remote> remotes = new Dictionary<NetworkConnectionToClient, Remote>();

    /// <summary>
    /// Registers a hand-written writer and reader for each message. Each reader must read the
    /// fields in the same order its writer writes them.
    /// </summary>
    static HostGame()
    {
        Writer<PoseMessage>.write = (w, m) => { w.WriteVector3(m.Eyes); w.WriteFloat(m.Yaw); w.WriteFloat(m.Pitch); w.WriteInt(m.Slot); };
        Reader<PoseMessage>.read = r => new PoseMessage { Eyes = r.ReadVector3(), Yaw = r.ReadFloat(), Pitch = r.ReadFloat(), Slot = r.ReadInt() };
        Writer<GiveMessage>.write = (w, m) => { w.WriteString(m.Item); w.WriteInt(m.Count); };
        Reader<GiveMessage>.read = r => new GiveMessage { Item = r.ReadString(), Count = r.ReadInt() };
        Writer<InventoryMessage>.write = (w, m) => w.WriteString(m.Slots);
        Reader<InventoryMessage>.read = r => new InventoryMessage { Slots = r.ReadString() };
    }

    void StartNetwork()
    {
        if (joined)
        {
            // The handlers replace any earlier ones and are set before Connect, so OnJoined runs
            // once the connection is made.
            NetworkClient.OnConnectedEvent = OnJoined;
            NetworkClient.OnDisconnectedEvent = () => Say("disconnected from the host");
            NetworkClient.Connect(address, port);
            NetworkClient.RegisterHandler<InventoryMessage>(OnInventory);
            return;
        }
        NetworkServer.Listen(port);
        NetworkServer.OnConnectedEvent = OnPlayerConnected;
        NetworkServer.OnDisconnectedEvent = OnPlayerDisconnected;
        NetworkServer.RegisterHandler<PoseMessage>(OnPose);
        NetworkServer.RegisterHandler<GiveMessage>(OnGive);
        // Uses the host's own player, so StartNetwork needs player to be set already.
        NetworkServer.localConnection.identity = player.GetComponent<NetworkIdentity>();
        Say(port > 0 ? "hosting on port " + port : "hosting without a port");
    }

    void StopNetwork()
    {
        // Both sides are shut down whatever the role. Remote players are destroyed and the map is
        // cleared, so no stale player outlives the session.
        NetworkClient.Shutdown();
        NetworkServer.Shutdown();
        foreach (var remote in remotes.Values) UnityEngine.Object.Destroy(remote.Player.gameObject);
        remotes.Clear();
    }

    void OnJoined()
    {
        // Ready has to come first: the host's SyncInventories skips connections that are not
        // ready.
        NetworkClient.Ready();
        Say("joined " + address + ":" + port);
        SendPose();
    }

    // A joined instance's inventory mirrors what the host keeps for its player.
    void OnInventory(InventoryMessage m)
    {
        // Slot i takes the i-th comma field. A missing or malformed field empties the slot. For
        // example, STONE:5,:0 fills slot 0 with 5 STONE and clears slot 1; the host writes empty
        // slots as :0 because a null ID joins as an empty string.
        var slots = (m.Slots ?? "").Split(',');
        var entries = player.InventorySystem.InventoryEntries;
        for (int i = 0; i < entries.Count; i++)
        {
            var pair = i < slots.Length ? slots[i].Split(':') : new string[0];
            entries[i].itemID = pair.Length == 2 && pair[0].Length > 0 ? pair[0] : null;
            entries[i].count = pair.Length == 2 && int.TryParse(pair[1], out int n) ? n : 0;
        }
    }

    void SendPose()
    {
        // Sends only when joined and connected, so calls made while hosting do nothing.
        if (joined && NetworkClient.isConnected)
            NetworkClient.Send(new PoseMessage { Eyes = eyes, Yaw = yaw, Pitch = pitch, Slot = player.PlayerEquipment.CurrentSlot });
    }

    void Give(string item, int count)
    {
        if (!NetworkClient.isConnected) { Say("not connected to a host"); return; }
        NetworkClient.Send(new GiveMessage { Item = item, Count = count });
        Say("asked the host for " + count + " " + item);
    }

    void OnPlayerConnected(NetworkConnectionToClient connection)
    {
        // The player ID is connectionId + 1; connection 0, for example, gets player 1.
        var remote = MakePlayer(1 + (ulong)connection.connectionId, false);
        connection.identity = remote.GetComponent<NetworkIdentity>();
        remotes[connection] = new Remote { Player = remote };
        Say("player " + remote.playerID + " joined");
    }

    void OnPlayerDisconnected(NetworkConnectionToClient connection)
    {
        if (!remotes.TryGetValue(connection, out var remote)) return;
        remotes.Remove(connection);
        Say("player " + remote.Player.playerID + " left");
        UnityEngine.Object.Destroy(remote.Player.gameObject);
    }

    void OnPose(NetworkConnectionToClient connection, PoseMessage m)
    {
        // Ignores unknown connections. A sum is NaN or infinite if any one of its parts is, so one
        // check rejects a pose with any non-finite value.
        if (!remotes.TryGetValue(connection, out var remote) || !float.IsFinite(m.Eyes.x + m.Eyes.y + m.Eyes.z + m.Yaw + m.Pitch)) return;
        var p = remote.Player;
        p.Look(m.Eyes, m.Yaw, m.Pitch);
        // Equips only an in-range slot that differs from the current one, so a repeated pose does
        // not rebuild the tool.
        if (m.Slot >= 0 && m.Slot < p.InventorySystem.InventoryEntries.Count && m.Slot != p.PlayerEquipment.CurrentSlot) p.PlayerEquipment.Equip(m.Slot);
    }

    void OnGive(NetworkConnectionToClient connection, GiveMessage m)
    {
        var item = ItemManager.Instance.GetItemDataSoByID(m.Item);
        // Drops the request without a reply unless the sender is known, the item exists and the
        // count is 1–10000.
        if (remotes.TryGetValue(connection, out var remote) && item != null && m.Count > 0 && m.Count <= 10000)
            remote.Player.InventorySystem.ServerAddItem(item, m.Count);
    }

    // Each frame: a player's inventory goes to its connection whenever it changed.
    void SyncInventories()
    {
        foreach (var pair in remotes)
        {
            if (!pair.Key.isReady) continue;
            var entries = pair.Value.Player.InventorySystem.InventoryEntries;
            // One ITEM:COUNT field for every slot, empty ones included. Comparing the whole string
            // with Sent detects any change.
            string now = string.Join(",", entries.Select(e => e.itemID + ":" + e.count));
            if (now == pair.Value.Sent) continue;
            pair.Value.Sent = now;
            pair.Key.Send(new InventoryMessage { Slots = now });
        }
    }
}
