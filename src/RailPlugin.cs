/*
 * Holds the rail transport's authoritative host state and the client's snapshot copy, drives both
 * every frame, and applies player requests on the host. Update treats the active scene handle as a
 * session token: leaving the level or changing scene wipes everything, and a host then starts a
 * new ServerState with a fresh session id and the current speed and capacity settings. Each
 * in-level frame then runs networking, resource refresh, host-only simulation and recovery
 * delivery, visuals and interactions, in that order. Clients send requests through Net, and the
 * host checks them in HandleRequest, mutates ServerState and broadcasts a snapshot. Clients adopt
 * that snapshot in ReceiveSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using Newtonsoft.Json;

namespace NorlaLia
{
    [BepInPlugin(Id, "SYRIVIO Kolejka", Version)]
    public sealed class RailPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so OnDestroy unpatches only the patches registered under
        /// it.
        /// </summary>
        public const string Id = "pl.syrivio.stonewards.stonerail";
        public const string Version = "1.0.7";
        public static RailPlugin Instance { get; private set; }
        public RailState ServerState { get; private set; }
        public RailState ClientState { get; private set; }
        /// <summary>
        /// The host reads its own authoritative state; a pure client reads the last snapshot it
        /// received, which is null until one arrives.
        /// </summary>
        public RailState ViewState => NetworkServer.active ? ServerState : ClientState;
        public RailNetwork Net { get; private set; }
        public GameBridge Bridge { get; private set; }
        public RailVisuals Visuals { get; private set; }
        public FirstPersonController LocalPlayer => GameManager.Instance == null ? null : GameManager.Instance.LocalPlayer;
        /// <summary>
        /// True for a host or for a connected client, and only once the game manager reports it is
        /// initialized.
        /// </summary>
        public bool InLevel => GameManager.Instance != null && GameManager.Instance.IsInitialized && (NetworkServer.active || NetworkClient.isConnected);
        /// <summary>
        /// Every condition must hold; PlaceSelected returns silently when any one fails.
        /// </summary>
        public bool Gameplay => InLevel && LocalPlayer != null && LocalPlayer.PlayerStats != null && !LocalPlayer.PlayerStats.isDead && LocalPlayer.IsAvailable && InputManager.Instance != null && InputManager.Instance.CurrentInputState == InputManager.InputState.Gameplay;
        public string NoticeText { get; private set; } = "";
        public string PlacementHint = "";
        public float NoticeUntil { get; private set; }

        private RailHud hud;
        private int sceneToken = -1;
        private ConfigEntry<float> speed;
        private ConfigEntry<int> capacity;
        private ConfigEntry<ETerrainMaterialType> hardnessTerrain;
        private float nextEnsure;
        private float nextLog;
        private Harmony harmony;

        /// <summary>
        /// Scene name and map id joined by '|', with an empty map id when no DifficultyManager
        /// exists; copied into each new ServerState.
        /// </summary>
        public string WorldKey => SceneManager.GetActiveScene().name + "|" + (DifficultyManager.Instance == null ? "" : DifficultyManager.Instance.MapID);
        public string SelectedItem => LocalPlayer?.PlayerEquipment?.GetCurrentEquippedItemID();
        /// <summary>
        /// Per-player earliest times for the next hit and the next accepted request, keyed by
        /// playerID and emptied on every session reset.
        /// </summary>
        private readonly Dictionary<ulong, float> nextHit = new Dictionary<ulong, float>();
        private readonly Dictionary<ulong, float> nextOperation = new Dictionary<ulong, float>();
        private float nextObstacle;

        private float nextRecovery;
        private readonly List<Recovery> recoveries = new List<Recovery>();
        /// <summary>
        /// A pending return of Count units of Item to Player; Count shrinks as parts are delivered,
        /// and Position is the fallback drop point fixed when the entry was queued.
        /// </summary>
        private sealed class Recovery { public FirstPersonController Player; public string Item; public int Count; public Vector3 Position; }

        private void Awake()
        {
            Instance = this;
            // Both values are copied into ServerState only when a session starts, so edits during
            // a session take effect on the next scene.
            speed = Config.Bind("Transport", "Predkosc", 3.0f, new ConfigDescription("Metry na sekundę; ustawienie hosta.", new AcceptableValueRange<float>(0.25f, 6f)));
            capacity = Config.Bind("Transport", "PojemnoscWagonika", 120, new ConfigDescription("Ustawienie hosta.", new AcceptableValueRange<int>(10, 1000)));
            // BEDROCK is not rejected here; Damage swaps it for ROCK_4 when it reads the value.
            hardnessTerrain = Config.Bind("Wytrzymalosc", "TypPodloza", ETerrainMaterialType.ROCK_4, "Typ podłoża, którego twardość odczytujemy z tabeli aktualnego kilofa. Domyślnie ROCK_4. BEDROCK jest niedozwolony.");
            Visuals = new RailVisuals(this);
            Bridge = new GameBridge(this);
            Net = new RailNetwork(this);
            hud = new RailHud(this);
            harmony = new Harmony(Id);
            RailCrafting.Patch(harmony);
            RailInteractions.Patch(harmony);
            Logger.LogInfo("SYRIVIO Kolejka 1.0.7: crafting, pasek ekwipunku, budowa LPM, interakcja E. Bez klawiszy funkcyjnych.");
            Logger.LogInfo("Assembly-CSharp MVID=" + typeof(FirstPersonController).Assembly.ManifestModule.ModuleVersionId);
        }

        private void Update()
        {
            try
            {
            // Runs every 2 s of unscaled time even outside a level, so it keeps running while the
            // game is paused.
            if (Time.unscaledTime >= nextEnsure) { nextEnsure = Time.unscaledTime + 2f; RailCrafting.Ensure(); }
            if (!InLevel)
            {
                // ClearSession sets the token back to -1, so leaving a level clears only once.
                if (sceneToken != -1) ClearSession();
                Net.Update();
                return;
            }

            // A reloaded scene gets a new handle, so the session restarts even when the scene name
            // is the same.
            int token = SceneManager.GetActiveScene().handle;
            if (sceneToken != token)
            {
                ClearSession();
                sceneToken = token;
                if (NetworkServer.active)
                    ServerState = new RailState { Session = Guid.NewGuid().ToString("N"), World = WorldKey, Speed = speed.Value, CartCapacity = capacity.Value };
            }

            Net.Update();
            Bridge.RefreshResources();
            if (NetworkServer.active && ServerState != null) { Simulate(); FlushRecoveries(); }
            Visuals.Update();
            RailInteractions.Update(this);
            }
            catch (Exception ex)
            {
                // A single failure must never unload the mod or stop the game's own loop.
                if (Time.unscaledTime >= nextLog) { nextLog = Time.unscaledTime + 5f; LogError("Aktualizacja kolejki", ex); }
            }
        }

        /// <summary>
        /// Host-only per-frame step. Every 0.12 s a copy of each running cart is walked five steps
        /// ahead, and the real cart is stopped if a probed point lacks support or clearance or lies
        /// within 1.6 m of another cart. Each probe step is the time 0.28 m takes at state.Speed,
        /// for example 0.28 / 3 ≈ 0.093 s at the default speed.
        /// </summary>
        private void Simulate()
        {
            var state = ServerState;
            bool changed = false;
            bool obstacleProbe = Time.unscaledTime >= nextObstacle;
            if (obstacleProbe) nextObstacle = Time.unscaledTime + 0.12f;
            foreach (var cart in state.Carts)
            {
                if (!cart.Running) continue;
                if (obstacleProbe)
                {
                    // A separate cursor, so probing never moves the real cart.
                    var cursor = new RailCart { Rail = cart.Rail, Distance = cart.Distance, Direction = cart.Direction, Running = true };
                    for (int step = 0; step < 5; step++)
                    {
                        var segment = state.Track(cursor.Rail);
                        V3 tangent;
                        Vector3 p = Convert3.Unity(segment.Sample(cursor.Distance, out tangent));
                        if (!RailTerrain.Supported(p) || !RailTerrain.Clearance(p, Convert3.Unity(tangent)))
                        {
                            cart.Running = false; cart.StopReason = "Przeszkoda lub brak podparcia"; changed = true;
                            break;
                        }
                        // A parked cart is an explicit blocker; cheap radius test along the probed path.
                        if (state.Carts.Any(other => other.Id != cart.Id && V3.Distance(state.CartPosition(other), Convert3.Core(p)) < 1.6f))
                        {
                            cart.Running = false; cart.StopReason = "Wagonik na trasie"; changed = true;
                            break;
                        }
                        RailGraph.Tick(state, cursor, 0.28f / state.Speed);
                    }
                }
                // Only a Running change marks the state as changed; movement alone does not
                // trigger a snapshot.
                bool before = cart.Running;
                RailGraph.Tick(state, cart, Time.deltaTime);
                if (before != cart.Running) changed = true;
            }
            // Bumps Revision, which also makes any Place request built against the older revision
            // stale.
            if (changed) Changed(false);
        }

        /// <summary>
        /// Validates the placement against whatever state this peer sees, then sends the request;
        /// the host plans it again against its own state before building anything.
        /// </summary>
        public void PlaceSelected()
        {
            if (!Gameplay || !RailCrafting.IsProduct(SelectedItem) || LocalPlayer.PlayerEquipment.HasCarriable()) return;
            if (!RailTerrain.Aim(LocalPlayer, 4.5f, out var hit)) { Notify("Podejdź do miejsca budowy"); return; }
            var plan = RailTerrain.Plan(ViewState, SelectedItem, hit.point, LocalPlayer.fpsCameraTarget.eulerAngles.y);
            if (!plan.Valid) { Notify(plan.Reason); return; }
            Net.Send(ActionKind.Place, LocalPlayer.PlayerEquipment.CurrentSlot, SelectedItem, 0, hit.point, LocalPlayer.fpsCameraTarget.eulerAngles.y);
        }

        /// <summary>
        /// A snapshot from a different session clears the old visuals; the first snapshot, when
        /// ClientState is still null, clears nothing.
        /// </summary>
        public void ReceiveSnapshot(RailState state)
        {
            if (ClientState != null && ClientState.Session != state.Session) Visuals.Clear();
            ClientState = state;
        }
        /// <summary>
        /// A null text becomes empty; the notice is shown for 4 s of unscaled time.
        /// </summary>
        public void Notify(string text) { NoticeText = text ?? ""; NoticeUntil = Time.unscaledTime + 4f; }
        public void LogError(string context, Exception e) { Logger.LogError(context + ": " + e); }
        /// <summary>
        /// Every committed change raises Revision by one before broadcasting.
        /// </summary>
        private void Changed(bool geometry = true) { ServerState.Revision++; Net.BroadcastSnapshot(); }
        /// <summary>
        /// Also drops queued recoveries, so items not yet returned when the session ends are not
        /// delivered.
        /// </summary>
        private void ClearSession()
        {
            Visuals.Clear(); Bridge.Reset(); ServerState = null; ClientState = null; sceneToken = -1;
            Net.ResetClient(); Net.ResetServer(); nextHit.Clear(); nextOperation.Clear(); recoveries.Clear();
        }
        private void OnGUI() { hud?.Draw(); }
        private void OnDestroy() { ClearSession(); Net.Dispose(); Visuals.Dispose(); harmony?.UnpatchAll(Id); Instance = null; }

        /// <summary>
        /// True only if slot is in range, is the equipped slot, and its entry holds id with a count
        /// above zero, so a request cannot consume an item from a slot the player is not holding.
        /// </summary>
        private bool SlotMatches(FirstPersonController p, int slot, string id)
        {
            var e = p.PlayerEquipment; var inv = p.InventorySystem;
            return slot >= 0 && slot < inv.InventoryEntries.Count && e.CurrentSlot == slot && e.GetCurrentEquippedItemID() == id && inv.InventoryEntries[slot].itemID == id && inv.InventoryEntries[slot].count > 0;
        }

        // Host-only authority: every player interacts with one server-owned local transport.
        public void HandleRequest(FirstPersonController p, RailRequest m, Action<string> notice)
        {
            // Every failed check here returns silently, with no notice and no cooldown spent.
            var state = ServerState;
            if (!NetworkServer.active || !InLevel || state == null || p == null || p.InventorySystem == null || p.PlayerStats == null || p.PlayerStats.isDead || !p.IsAvailable || p.PlayerEquipment.HasCarriable() ||
                m.Protocol != RailProtocol.Current || m.Session != state.Session || !Enum.IsDefined(typeof(ActionKind), m.Action)) return;
            // For Hit requests the Yaw field carries the hit power, so it must be finite as well.
            if (m.Item != null && m.Item.Length > 128 || !Convert3.Core(m.Position).Finite || !Scalar.Finite(m.Yaw)) return;
            // 75 ms per-player throttle; once a request passes this line the cooldown is set, even
            // if it is rejected further down.
            if (nextOperation.TryGetValue(p.playerID, out float cooldown) && Time.unscaledTime < cooldown) return;
            nextOperation[p.playerID] = Time.unscaledTime + 0.075f;

            if (m.Action == ActionKind.Place)
            {
                // The plan was made on the client against a snapshot, so any change since then
                // rejects the request with a retry notice.
                if (m.Revision != state.Revision) { notice("Świat zmienił się — spróbuj ponownie"); return; }
                if (!RailCrafting.IsProduct(m.Item) || !SlotMatches(p, m.Number, m.Item) || !RailTerrain.Reach(p, m.Position, 5.5f)) return;
                var plan = RailTerrain.Plan(state, m.Item, m.Position, m.Yaw);
                if (!plan.Valid) { notice(plan.Reason); return; }
                // The item is taken from the slot before anything is built; if removal fails,
                // nothing is added and no id is used.
                if (!p.InventorySystem.ServerRemoveItemFromSlot(m.Number, 1)) return;
                // One counter serves rails, carts and planks, so no two objects of any kind share
                // an id.
                int id = state.NextId++;
                if (m.Item == RailCrafting.RailItem) { plan.Segment.Id = id; state.Rails.Add(plan.Segment); }
                else if (m.Item == RailCrafting.CartItem) state.Carts.Add(new RailCart { Id = id, Rail = plan.Track, Distance = plan.Distance, Direction = plan.Direction, Cargo = new CargoStore { Capacity = state.CartCapacity } });
                else { plan.Plank.Id = id; state.Planks.Add(plan.Plank); }
                Changed(); return;
            }

            // The request number is looked up as a cart, a plank and a rail. The reach point is
            // 0.6 m above a cart, the client's own hit point for a rail, 0.2 m above a plank.
            var cart = state.Cart(m.Number);
            var plank = state.Plank(m.Number);
            var rail = state.Track(m.Number);
            Vector3 point = cart != null ? Convert3.Unity(state.CartPosition(cart)) + Vector3.up * 0.6f : rail != null ? m.Position : plank != null ? Convert3.Unity(plank.Position) + Vector3.up * 0.2f : Vector3.zero;
            if (cart == null && plank == null && rail == null) return;
            // Hits need to be within 4.1 m, while other actions allow 5 m.
            if (!RailTerrain.Reach(p, point, m.Action == ActionKind.Hit ? 4.1f : 5f)) return;
            var cargo = cart?.Cargo;

            switch (m.Action)
            {
                case ActionKind.Start:
                    if (cart == null) return;
                    // Start toggles: a running cart stops with a reason, and a stopped one is
                    // handed to RailGraph.Start.
                    if (cart.Running) { cart.Running = false; cart.StopReason = "Zatrzymany"; }
                    else RailGraph.Start(state, cart);
                    Changed(false); break;

                case ActionKind.Deposit:
                    // Here Amount is the inventory slot index; each accepted request deposits one
                    // item, and only into a stopped cart.
                    if (cargo == null || cart.Running || !SlotMatches(p, m.Amount, m.Item)) return;
                    if (Bridge.DepositSlot(p, cargo, m.Amount, m.Item, 1) > 0) Changed(false); else notice("Brak miejsca na ten surowiec");
                    break;

                case ActionKind.Withdraw:
                    if (cargo == null || cart.Running) { notice("Najpierw zatrzymaj wagonik"); return; }
                    // Takes up to 10000 units of the named item in one request.
                    int taken = Bridge.Withdraw(p, cargo, m.Item, 10000);
                    if (taken > 0) { Changed(false); notice("Odebrano " + taken + " surowców"); }
                    else notice(cargo.Total == 0 ? "Ładownia jest pusta" : "Brak miejsca w ekwipunku");
                    break;

                case ActionKind.Hit:
                    Damage(p, m, cart, plank, rail, notice); break;
            }
        }

        /// <summary>
        /// Applies one pickaxe hit under its own cooldown, scaled by the player's dig speed. The
        /// hit point must lie within 3.4 m of the camera and near the target: 0.7 m of the rail,
        /// 1.5 m of the cart centre or 2.6 m of the plank. Hardness comes from the tool's
        /// hits-per-dig for the configured terrain, with power from the request.
        /// </summary>
        private void Damage(FirstPersonController p, RailRequest m, RailCart cart, RailPlank plank, RailSegment rail, Action<string> notice)
        {
            var tool = Bridge.Item(p.PlayerEquipment.GetCurrentEquippedItemID()) as DiggingToolDataSO;
            if (tool == null) return;
            if (nextHit.TryGetValue(p.playerID, out float cooldown) && Time.unscaledTime < cooldown) return;
            if (Vector3.Distance(p.fpsCameraTarget.position, m.Position) > 3.4f || !RailTerrain.Reach(p, m.Position, 3.4f)) return;
            if (rail != null && rail.Nearest(Convert3.Core(m.Position), out _) > 0.7f) return;
            if (cart != null && Vector3.Distance(m.Position, Convert3.Unity(ServerState.CartPosition(cart)) + Vector3.up * 0.6f) > 1.5f) return;
            if (plank != null && Vector3.Distance(m.Position, Convert3.Unity(plank.Position)) > 2.6f) return;
            var terrain = hardnessTerrain.Value == ETerrainMaterialType.BEDROCK ? ETerrainMaterialType.ROCK_4 : hardnessTerrain.Value;
            if (tool.hitByTerrainTypes == null) return;
            float hits = tool.GetHitsPerDig(terrain);
            // If the tool has no row for that terrain, the largest positive finite non-bedrock
            // value is used instead. For example, rows ROCK_2 = 3 and BEDROCK = 10 give 3, and no
            // qualifying row gives 0, which is rejected next.
            if (!tool.hitByTerrainTypes.Any(h => h.materialType == terrain))
                hits = (tool.hitByTerrainTypes.Where(h => h.materialType != ETerrainMaterialType.BEDROCK && Scalar.Finite(h.hitsPerDig) && h.hitsPerDig > 0f).Select(h => h.hitsPerDig).DefaultIfEmpty(0f)).Max();
            if (hits <= 0f) { notice("Ten kilof nie może uszkodzić tak twardego materiału"); return; }
            // Power is clamped to [1, HeavyDigMultiplier]: with a multiplier of 2.5, a request
            // value of 4 becomes 2.5. A multiplier below 1 pins the power to 1.
            float power = Mathf.Clamp(m.Yaw, 1f, Mathf.Max(1f, p.PlayerStats.HeavyDigMultiplier.Value));
            float unit = RailDurability.HitFraction(hits, p.PlayerStats.DigStrength.Value, power);
            if (!Scalar.Finite(unit) || unit <= 0f) return;
            // The cooldown is 0.18 s divided by dig speed, with the speed floored at 0.25: speed 1
            // gives 0.18 s, and speed 0.1 gives 0.72 s. It is set only after a usable hit amount
            // was computed.
            nextHit[p.playerID] = Time.unscaledTime + 0.18f / Mathf.Max(0.25f, p.PlayerStats.syncDiggingSpeed);
            // Health is read from the rail first, then the cart, then the plank.
            float health = rail != null ? rail.Health : cart != null ? cart.Health : plank.Health;
            health = RailDurability.ApplyHit(health, unit);
            if (health > 0f)
            {
                if (rail != null) rail.Health = health; else if (cart != null) cart.Health = health; else plank.Health = health;
                Changed(false); return;
            }
            // If any item that would be returned has no pickable prefab, the object stays at 0.01
            // health, so the next hit retries the removal.
            if (!CanRecover(p, rail, cart, plank))
            {
                if (rail != null) rail.Health = 0.01f; else if (cart != null) cart.Health = 0.01f; else plank.Health = 0.01f;
                notice("Nie można jeszcze odzyskać elementu — pozostaje na miejscu"); Changed(false); return;
            }
            // Carts on the removed rail are removed with it, returning each cart and its cargo;
            // every remaining cart is then stopped because the track layout changed.
            if (rail != null)
            {
                foreach (var c in ServerState.Carts.Where(c => c.Rail == rail.Id).ToArray()) { Recover(p, RailCrafting.CartItem, c.Cargo); ServerState.Carts.Remove(c); }
                Recover(p, RailCrafting.RailItem, null); ServerState.Rails.Remove(rail);
                foreach (var c in ServerState.Carts) { c.Running = false; c.StopReason = "Zmieniono tor"; }
            }
            else if (cart != null) { Recover(p, RailCrafting.CartItem, cart.Cargo); ServerState.Carts.Remove(cart); }
            else { Recover(p, RailCrafting.PlankItem, null); ServerState.Planks.Remove(plank); }
            Changed();
        }

        /// <summary>
        /// Lists every item that removal could hand back, including cart cargo and carts on a
        /// removed rail. All of them must have a pickable prefab, because FlushRecoveries may need
        /// to drop any of them on the ground.
        /// </summary>
        private bool CanRecover(FirstPersonController p, RailSegment rail, RailCart cart, RailPlank plank)
        {
            var items = new List<string> { rail != null ? RailCrafting.RailItem : cart != null ? RailCrafting.CartItem : RailCrafting.PlankItem };
            if (cart != null) items.AddRange(cart.Cargo.Items.Keys);
            if (rail != null) foreach (var c in ServerState.Carts.Where(c => c.Rail == rail.Id)) { items.Add(RailCrafting.CartItem); items.AddRange(c.Cargo.Items.Keys); }
            return items.All(id => Bridge.Item(id)?.pickableItemPrefab != null);
        }

        private void Recover(FirstPersonController p, string id, CargoStore cargo)
        {
            ReturnItem(p, id, 1);
            if (cargo == null) return;
            // Copied first because cargo.Remove changes Items while the loop runs.
            foreach (var pair in cargo.Items.ToArray()) { ReturnItem(p, pair.Key, pair.Value); cargo.Remove(pair.Key, pair.Value); }
        }

        private void ReturnItem(FirstPersonController p, string id, int count)
        {
            // The drop point is fixed now, 1 m above the player, not where the player stands when
            // delivery happens.
            recoveries.Add(new Recovery { Player = p, Item = id, Count = count, Position = p.transform.position + Vector3.up });
        }

        /// <summary>
        /// Every 0.25 s, each queued return is offered to the player's inventory, and the rest is
        /// dropped at most one stack per entry per pass. For example, 250 items with a stack size
        /// of 100, where the inventory takes 30, leave 220; 100 are dropped and 120 wait for the
        /// next pass. Entries leave the queue only at zero, so an exception or an unknown item
        /// keeps them queued for a retry.
        /// </summary>
        private void FlushRecoveries()
        {
            if (Time.unscaledTime < nextRecovery) return;
            nextRecovery = Time.unscaledTime + 0.25f;
            foreach (var r in recoveries.ToArray())
            {
                try
                {
                    if (r.Player != null && r.Player.InventorySystem != null) r.Count -= Bridge.AddInventory(r.Player.InventorySystem, r.Item, r.Count);
                    if (r.Count > 0)
                    {
                        var item = Bridge.Item(r.Item);
                        if (item == null) { continue; }
                        // Max(1, …) keeps a zero stack size from producing an empty drop.
                        int place = Math.Min(r.Count, Math.Max(1, item.maxStackSize));
                        var drop = ItemManager.Instance.ServerInstantiatePickableItem(r.Item, place, r.Position, true, true);
                        if (drop != null) r.Count -= place;
                    }
                    if (r.Count == 0) recoveries.Remove(r);
                }
                catch (Exception e) { LogError("Zwrot oczekuje na ponowienie: " + r.Item, e); }
            }
        }
    }
}
