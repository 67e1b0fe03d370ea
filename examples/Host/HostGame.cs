/*
 * Runs one game instance from text commands and writes every reply as a line to the given
 * TextWriter. Start reads the host or join arguments and enters the level. Execute splits each
 * line into the shared command and args fields, then Run dispatches on the command. The Word,
 * Number and Integer helpers read args and throw FormatException, which Execute turns into a
 * reply. Frame advances the engine by a fixed 0.02 s step, so commands given in seconds become
 * frames at 50 per second, and wait and hold only run down while Frame is being called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using static System.FormattableString;

namespace NorlaLia.Host;

// One game instance (host or joined) driven by typed commands; see shared/HOST.md.
public sealed partial class HostGame
{
    /// <summary>
    /// Keyed by the lowercased command. Word looks up Usage[command] when an argument is missing,
    /// so any command that reads arguments needs an entry here, or the lookup throws
    /// KeyNotFoundException, which Execute does not catch.
    /// </summary>
    static readonly Dictionary<string, string> Usage = new Dictionary<string, string>
    {
        ["box"] = "box X Y Z SX SY SZ [YAW]", ["give"] = "give ITEM COUNT", ["slot"] = "slot N (0-based)",
        ["look"] = "look X Y Z YAW PITCH", ["hold"] = "hold SECONDS", ["dig"] = "dig [MULTIPLIER]",
        ["tap"] = "tap DAMAGE", ["craft"] = "craft ITEM", ["wait"] = "wait SECONDS", ["scene"] = "scene NAME",
    };
    readonly TextWriter output;
    FirstPersonController player;
    UICraftMenu craftMenu;
    CrafterOutputSlot crafter;
    /// <summary>
    /// mapId keeps its default unless Start finds --map. command and args always hold the line
    /// currently being run.
    /// </summary>
    string mapId = "MAP_001", address, command;
    string[] args;
    /// <summary>
    /// waitFrames and holdFrames count down once per Frame. boxes numbers the boxes and is never
    /// reset, so box names stay unique for this instance.
    /// </summary>
    int port, waitFrames, holdFrames, boxes;
    bool joined;
    /// <summary>
    /// The last pose set by look. SendPose sends it, so before any look a joined player reports a
    /// zero pose.
    /// </summary>
    Vector3 eyes;
    /// <summary>
    /// The notice marker taken when a hold started, so the release reported by Frame compares
    /// against the same point.
    /// </summary>
    float yaw, pitch, holdNotice;

    public HostGame(TextWriter output) { this.output = output; }

    // True while a `wait` or `hold` still has frames to run.
    public bool Busy => waitFrames > 0 || holdFrames > 0;

    /// <summary>
    /// One static input action is shared by every player. click and hold set Pressed, so code that
    /// polls IsPressed sees the button down.
    /// </summary>
    static InputManager.InputAction Primary => InputManager.PlayerInputActions.Player.PrimaryAction;

    // `host [PORT]` or `join ADDRESS PORT`, each with an optional `--map MAP_ID`.
    public void Start(string[] arguments)
    {
        // --map may appear anywhere, and ++i consumes its value. For example, join HOST 7777 --map
        // MAP_002 leaves rest as [join, HOST, 7777]. A trailing --map with no value stays in rest
        // and fails the check below.
        var rest = new List<string>();
        for (int i = 0; i < arguments.Length; i++)
            if (arguments[i] == "--map" && i + 1 < arguments.Length) mapId = arguments[++i]; else rest.Add(arguments[i]);
        // Joining needs exactly three words and a port above 0. Hosting accepts no words, host
        // alone, or host PORT with PORT ≥ 0. When no port is given, port stays 0, which
        // StartNetwork reports as hosting without a port.
        joined = rest.Count > 0 && rest[0] == "join";
        bool ok = joined ? rest.Count == 3 && int.TryParse(rest[2], out port) && port > 0
            : (rest.Count == 0 || rest[0] == "host") && rest.Count <= 2 && (rest.Count < 2 || int.TryParse(rest[1], out port) && port >= 0);
        if (!ok) throw new ArgumentException("usage: host [PORT] | join ADDRESS PORT, then optionally --map MAP_ID");
        if (joined) address = rest[1];
        LoadPlugins();
        BuildManagers();
        EnterLevel("Kopalnia");
    }

    public void Frame()
    {
        // The fixed 0.02 s step gives 50 frames per second; wait and hold rely on this rate.
        EngineLoop.Frame(0.02f);
        // Only a running server pushes inventories to joined players.
        if (NetworkServer.active) SyncInventories();
        if (waitFrames > 0) waitFrames--;
        // On the frame the counter reaches 0, the button is released: primary up is sent, then
        // Pressed is cleared, in the reverse order of hold. For example, hold 0.5 sets 25 frames.
        if (holdFrames > 0 && --holdFrames == 0)
        {
            player.PlayerInteraction.OnPrimaryAction(false);
            Primary.Pressed = false;
            Say("released" + NoticeSince(holdNotice));
        }
    }

    // Leaves the level and destroys everything, so that a new HostGame can start.
    public void Stop()
    {
        // Clears IsInitialized only when a GameManager exists, then shuts networking down before
        // EngineLoop.Reset.
        if (GameManager.Instance != null) GameManager.Instance.IsInitialized = false;
        StopNetwork();
        EngineLoop.Reset();
        player = null;
    }

    public void Execute(string line)
    {
        // Blank lines do nothing. A line starting with # is echoed as it is and not run. Any other
        // line is echoed after "> ".
        line = line.Trim();
        if (line.Length == 0) return;
        if (line[0] == '#') { Say(line); return; }
        Say("> " + line);
        var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // Only the command word is lowercased; arguments keep their case. For example, GIVE stone
        // 5 gives the command give with args [stone, 5], and Run uppercases the item ID itself.
        command = words[0].ToLowerInvariant();
        args = words.Skip(1).ToArray();
        // Only FormatException is turned into a reply; any other exception reaches the caller of
        // Execute.
        try { Run(); }
        catch (FormatException e) { Say(e.Message); }
    }

    void Run()
    {
        // Needs a player, so Start must have entered a level first.
        var interaction = player.PlayerInteraction;
        var equipment = player.PlayerEquipment;
        var inventory = player.InventorySystem;
        // Notice marker taken before acting, so NoticeSince reports only a notice raised by this
        // command.
        float before = Notice();
        switch (command)
        {
            case "box":
                // Sizes are checked before the GameObject is made and boxes is incremented, so a
                // rejected box uses no number. For example, box 0 1 0 2 2 2 45 makes a 2 m cube
                // turned 45°.
                var size = new Vector3(Number(3), Number(4), Number(5));
                if (size.x <= 0 || size.y <= 0 || size.z <= 0) { Say("box sizes must be positive"); return; }
                var box = new GameObject("Box " + ++boxes);
                box.transform.position = new Vector3(Number(0), Number(1), Number(2));
                box.transform.rotation = Quaternion.Euler(0, args.Length > 6 ? Number(6) : 0, 0);
                box.AddComponent<BoxCollider>().size = size;
                Say("box " + boxes + " at " + P(box.transform.position));
                return;
            case "give":
                // The count is parsed before the lookup, so a malformed count is reported even
                // when the item is unknown.
                int count = Integer(1);
                var item = ItemManager.Instance.GetItemDataSoByID(args[0].ToUpperInvariant());
                if (item == null) Say("unknown item: " + args[0]);
                else if (count <= 0) Say("bad count: " + count);
                else if (joined) Give(item.itemID, count);
                else
                {
                    // The reply gives the difference in count, not the count asked for, because
                    // ServerAddItem stops when stacks and free slots run out.
                    int had = inventory.GetItemCount(item.itemID);
                    inventory.ServerAddItem(item, count);
                    Say("gave " + (inventory.GetItemCount(item.itemID) - had) + " " + item.itemID);
                }
                return;
            case "slot":
                int slot = Integer(0);
                // Slots are 0-based. With 20 entries, for example, the valid range is 0–19.
                if (slot < 0 || slot >= inventory.InventoryEntries.Count) { Say("no slot " + slot + " (slots are 0-based, 0-" + (inventory.InventoryEntries.Count - 1) + ")"); return; }
                equipment.Equip(slot);
                Say("slot " + slot + ": " + (equipment.GetCurrentEquippedItemID() ?? "empty"));
                // Equipping first and then sending lets a host mirror the joined player's slot.
                // SendPose does nothing when hosting.
                SendPose();
                return;
            case "look":
                eyes = new Vector3(Number(0), Number(1), Number(2));
                yaw = Number(3); pitch = Number(4);
                player.Look(eyes, yaw, pitch);
                Say(Invariant($"eyes {P(eyes)}, yaw {yaw:F0}, pitch {pitch:F0}"));
                SendPose();
                return;
            case "click":
                // Pressed brackets the down and up calls, so anything polling the action during
                // them sees it pressed.
                Primary.Pressed = true;
                interaction.OnPrimaryAction(true);
                interaction.OnPrimaryAction(false);
                Primary.Pressed = false;
                Say("clicked" + NoticeSince(before));
                return;
            case "hold":
                // At least one frame is used. For example, 0.5 s gives 25 frames, and 0.001 s
                // rounds to 0, which becomes 1. The button stays down until Frame releases it.
                holdFrames = Math.Max(1, (int)Math.Round(Number(0) * 50));
                holdNotice = before;
                Primary.Pressed = true;
                interaction.OnPrimaryAction(true);
                Say("holding for " + holdFrames + " frames" + NoticeSince(before));
                return;
            case "rclick":
                interaction.OnSecondaryAction(true);
                interaction.OnSecondaryAction(false);
                Say("right-clicked" + NoticeSince(before));
                return;
            case "use":
                interaction.OnInteract(true);
                interaction.OnInteract(false);
                Say("used" + NoticeSince(before));
                return;
            case "dig":
                // Calls OnHit directly with the multiplier, which is 1 when omitted, instead of
                // going through the primary action.
                float multiplier = args.Length > 0 ? Number(0) : 1f;
                var tool = equipment.CurrentEquippedItem as DiggingTool;
                if (tool == null) { Say("no digging tool equipped"); return; }
                tool.OnHit(multiplier);
                Say("dug" + NoticeSince(before));
                return;
            case "tap": Tap(Number(0), before); return;
            case "craft": Craft(); return;
            // A negative time clamps to 0, so it does not wait. For example, 1.5 s gives 75
            // frames.
            case "wait": waitFrames = Math.Max(0, (int)Math.Round(Number(0) * 50)); return;
            case "scene": EnterLevel(Word(0)); return;
            case "leave":
                // Networking is stopped before the Menu scene loads, which also destroys the
                // remote players.
                GameManager.Instance.IsInitialized = false;
                StopNetwork();
                SceneManager.LoadScene("Menu");
                Say("left the level");
                return;
            case "show": Show(); return;
            default: Say("unknown command: " + command); return;
        }
    }

    // The game's other damage path: what the crosshair is on within 4 m gets IDestructible.CmdTap.
    void Tap(float damage, float before)
    {
        // Casts from the camera target up to 4 m, ignoring trigger colliders.
        var cam = player.fpsCameraTarget;
        // RaycastAll returns hits in no set order, so they are sorted by distance after dropping
        // hits on any player, own or remote.
        var hits = Physics.RaycastAll(cam.position, cam.forward, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            .Where(h => h.collider.GetComponentInParent<FirstPersonController>() == null).OrderBy(h => h.distance).ToArray();
        if (hits.Length == 0) { Say("tap: nothing within reach"); return; }
        // Only the nearest hit is used. GetComponentInParent lets a child collider reach a
        // destructible parent, and a nearer non-destructible object blocks farther ones.
        var target = hits[0].collider.GetComponentInParent<IDestructible>();
        if (target == null) { Say("tap: " + hits[0].collider.name + " takes no damage"); return; }
        target.CmdTap(player, hits[0].point, cam.forward, damage);
        Say("tapped " + hits[0].collider.name + NoticeSince(before));
    }

    void Craft()
    {
        // The word is read before the joined check, so a missing argument reports usage even on a
        // joined instance.
        string id = Word(0).ToUpperInvariant();
        if (joined) { Say("crafting happens on the host"); return; }
        // InitRecipes rebuilds Shown on every call, so the recipe list always comes from the
        // current database.
        craftMenu.InitRecipes();
        // The uppercased ID is matched against the crafted item, and the first matching recipe
        // wins.
        var recipe = craftMenu.Shown.FirstOrDefault(r => r.itemCrafted.itemID == id);
        if (recipe == null) { Say("no recipe for " + id); return; }
        string result = CraftManager.Instance.Craft(recipe, player, crafter);
        Say("craft " + id + ": " + result + "; crafter slot " + (crafter.ItemID ?? "empty") + ", model " + (crafter.Visual == null ? "none" : crafter.Visual.name));
    }

    void Show()
    {
        // With no plug-in instance, or with no ViewState yet, the reply is state: none.
        var s = RailPlugin.Instance == null ? null : RailPlugin.Instance.ViewState;
        if (s == null) Say("state: none");
        else
        {
            // The session is cut to at most its first 8 characters. Math.Min keeps shorter strings
            // from throwing.
            Say(Invariant($"state: session {s.Session.Substring(0, Math.Min(8, s.Session.Length))}, world {s.World}, speed {s.Speed:F2}, capacity {s.CartCapacity}, revision {s.Revision}"));
            foreach (var r in s.Rails)
                Say(Invariant($"rail {r.Id}: {r.Points.Length} points, length {r.Length:F2}, health {Percent(r.Health)}, ends {P(Convert3.Unity(r.End(0)))} {P(Convert3.Unity(r.End(1)))}"));
            foreach (var c in s.Carts)
                Say(Invariant($"cart {c.Id}: rail {c.Rail}, distance {c.Distance:F2}, direction {c.Direction}, {(c.Running ? "running" : "stopped")}, stop \"{c.StopReason}\", health {Percent(c.Health)}, cargo {string.Join(" ", c.Cargo.Items.Select(i => i.Key + ":" + i.Value))}"));
            foreach (var k in s.Planks) Say(Invariant($"plank {k.Id}: at {P(Convert3.Unity(k.Position))}, yaw {k.Yaw:F0}, health {Percent(k.Health)}"));
        }
        // Only non-empty slots are listed, each with its 0-based index. An ID that is not in the
        // database prints empty parentheses.
        var entries = player.InventorySystem.InventoryEntries;
        for (int i = 0; i < entries.Count; i++)
            if (!entries[i].IsEmpty) Say("inventory " + i + ": " + entries[i].itemID + " x" + entries[i].count + " (" + ItemManager.Instance.GetItemDataSoByID(entries[i].itemID)?.GetLocalizedName() + ")");
        var equipment = player.PlayerEquipment;
        var tool = equipment.CurrentEquippedItem;
        Say("equipped: slot " + equipment.CurrentSlot + ", " + (equipment.GetCurrentEquippedItemID() ?? "empty") + ", " + (tool == null ? "no tool" : tool.GetType().Name));
        foreach (var box in GUI.Drawn) Say("hud box: " + OneLine(box.Value));
        Say("hud label: " + OneLine(Hud.Instance.InteractionLabel));
        Say("hud stat: " + OneLine(Hud.Instance.StatInfo));
        // FindObjectsOfTypeAll also returns inactive objects, so only drops active in the
        // hierarchy are listed.
        foreach (var drop in Resources.FindObjectsOfTypeAll<PickableItem>().Where(d => d.gameObject.activeInHierarchy))
        {
            // The names of the renderers that are enabled, each name once.
            var shown = drop.GetComponentsInChildren<Renderer>().Where(r => r.enabled).Select(r => r.gameObject.name).Distinct();
            Say("drop " + drop.NetworkSyncItemID + " x" + drop.NetworkSyncQuantity + " at " + P(drop.transform.position) + ", shows " + string.Join(", ", shown));
        }
        // The plug-in's models: everything under its world object, and the placement preview.
        foreach (var root in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.activeInHierarchy && g.transform.parent == null && g.name.StartsWith("SYRIVIO", StringComparison.Ordinal)))
        {
            // Only the root named exactly "SYRIVIO Kolejka world" is walked. Any other SYRIVIO
            // root is reported as a preview with its position.
            if (root.name != "SYRIVIO Kolejka world") { Say("preview " + root.name + " " + P(root.transform.position)); continue; }
            // Every descendant with a SYRIVIO name is listed at any depth, but not the root
            // itself.
            foreach (var t in root.GetComponentsInChildren<Transform>())
                if (t != root.transform && t.name.StartsWith("SYRIVIO", StringComparison.Ordinal)) Say("model " + t.name + " " + P(t.position) + Extra(t));
        }
    }

    // A wheel's turn, and the tint of a flash (hit) or highlight (aim) on a rail, cart or plank.
    static string Extra(Transform t)
    {
        // The wheel's turn is the angle in degrees between its local rotation and no rotation.
        if (t.name == "SYRIVIO wheel") return Invariant($", turned {Quaternion.Angle(Quaternion.identity, t.localRotation):F0}");
        var renderer = t.GetComponentInChildren<Renderer>();
        // Only a direct child of the root (its parent has no parent) is checked for a tint; deeper
        // objects and objects without a renderer report nothing.
        if (t.parent.parent != null || renderer == null) return "";
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        // An empty property block means no tint. Otherwise a green channel below 0.5 reads as
        // flash, and anything else as highlight.
        return block.isEmpty ? "" : block.GetColor("_Color").g < 0.5f ? ", flash" : ", highlight";
    }

    // A notice the plug-in raised since `before` (read from its public members).
    static float Notice() => RailPlugin.Instance == null ? 0 : RailPlugin.Instance.NoticeUntil;
    /// <summary>
    /// Any change of NoticeUntil counts, not only a later time, and the reply then shows the
    /// plug-in's current NoticeText.
    /// </summary>
    static string NoticeSince(float before) => Notice() != before ? "; notice: " + RailPlugin.Instance.NoticeText : "";

    /// <summary>
    /// A missing argument throws FormatException carrying the usage text for the current command.
    /// </summary>
    string Word(int i) => i < args.Length ? args[i] : throw new FormatException("usage: " + Usage[command]);
    /// <summary>
    /// Uses the invariant culture and rejects NaN and infinity. For example, 1.5 and 1e2 pass,
    /// while 1,5 fails. args[i] is safe in the message because Word has already checked the index.
    /// </summary>
    float Number(int i) => float.TryParse(Word(i), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && float.IsFinite(v) ? v : throw new FormatException("bad number: " + args[i]);
    int Integer(int i) => int.TryParse(Word(i), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : throw new FormatException("bad number: " + args[i]);

    static string P(Vector3 v) => Invariant($"({v.x:F2}, {v.y:F2}, {v.z:F2})");
    static string Percent(float health) => Invariant($"{health * 100:F0}%");
    static string OneLine(string text) => string.IsNullOrEmpty(text) ? "-" : text.Replace("\n", " | ");
    void Say(string line) => output.WriteLine(line);
}
