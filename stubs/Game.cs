// Stand-in for the game's Assembly-CSharp: only what the plug-in calls and the example host needs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Mirror;

public enum ETerrainMaterialType { DIRT, SAND, ICE, ROCK_1, ROCK_2, ROCK_3, ROCK_4, BEDROCK }
public enum HandRequirement { One, Both }
public enum PlayerClass { Miner, Engineer, Scout }

public class ItemDataSO : ScriptableObject
{
    public string itemID, displayName, description;
    public bool isStackable; public int maxStackSize; public bool isScrapItem; public bool spawnWithVFX;
    public PickableItem pickableItemPrefab; public EquippedItem equippedItemPrefab; public Sprite itemIcon;
    public List<GameObject> visualItemPrefabs; public ItemDataSO itemProduced;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetLocalizedName() => string.IsNullOrEmpty(displayName) ? itemID : displayName;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetLocalizedDescription() => description ?? "";
}

public class DiggingToolDataSO : ItemDataSO
{
    [Serializable] public class HitByTerrainType { public ETerrainMaterialType materialType; public float hitsPerDig; }
    public List<HitByTerrainType> hitByTerrainTypes = new List<HitByTerrainType>();
    public float GetHitsPerDig(ETerrainMaterialType type)
    {
        var row = hitByTerrainTypes == null ? null : hitByTerrainTypes.Find(h => h != null && h.materialType == type);
        return row == null ? 0f : row.hitsPerDig;
    }
}

public class ItemDatabaseSO : ScriptableObject { public List<ItemDataSO> items = new List<ItemDataSO>(); }
public class MapSO : ScriptableObject { public string ID; }

public class ItemPerWorldDataSO : ScriptableObject
{
    [Serializable] public class ItemPerWorld { public MapSO MapSO; public ItemDataSO ItemDataSO; }
    [SerializeField] private List<ItemPerWorld> _itemPerWorld = new List<ItemPerWorld>();
    public void Add(MapSO map, ItemDataSO item) => _itemPerWorld.Add(new ItemPerWorld { MapSO = map, ItemDataSO = item });
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDataSO GetItemDataSO(string mapID)
    {
        foreach (var row in _itemPerWorld) if (row != null && row.MapSO != null && row.MapSO.ID == mapID) return row.ItemDataSO;
        return null;
    }
}

public class RogueLikeDatabaseSO : ScriptableObject
{
    [Serializable] public struct SResourcesValue { public ItemDataSO item; public int value; }
    public SResourcesValue[] ResourcesValues;
}

public class DigMatterProfileSO : ScriptableObject
{
    [Serializable] public class ResourceCluster { public ItemDataSO resourceCluster; }
    [SerializeField] private List<ResourceCluster> resourceClusters = new List<ResourceCluster>();
    public void AddCluster(ItemDataSO item) => resourceClusters.Add(new ResourceCluster { resourceCluster = item });
}

public class CraftRecipeSO : ScriptableObject
{
    [Serializable] public class ItemRequired { public ItemPerWorldDataSO itemPerWorld; public int countRequired; }
    public ItemDataSO itemCrafted; public float timeToProduceItem;
    public List<PlayerClass> exclusiveClasses = new List<PlayerClass>();
    public List<ItemRequired> itemsRequired = new List<ItemRequired>();
}

public class CraftRecipeDatabaseSO : ScriptableObject { public List<CraftRecipeSO> Recipes = new List<CraftRecipeSO>(); }

public class ItemManager : MonoBehaviour
{
    public static ItemManager Instance { get; private set; }
    [SerializeField] private ItemDatabaseSO itemDataBase;
    public void Init(ItemDatabaseSO database) { itemDataBase = database; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { Instance = this; }
    public ItemDataSO GetItemDataSoByID(string itemID) =>
        itemDataBase == null || itemDataBase.items == null ? null : itemDataBase.items.Find(i => i != null && i.itemID == itemID);
    public PickableItem ServerInstantiatePickableItem(string itemID, int quantity, Vector3 position, bool randomForce, bool withVFX)
    {
        var item = GetItemDataSoByID(itemID);
        if (item == null || item.pickableItemPrefab == null) return null;
        var copy = Instantiate(item.pickableItemPrefab, position, Quaternion.identity);
        copy.gameObject.SetActive(true);
        copy.NetworkInit(itemID, quantity);
        copy.OnStartClient();
        return copy;
    }
}

public class CraftManager : MonoBehaviour
{
    public static CraftManager Instance { get; private set; }
    public CraftRecipeDatabaseSO CraftRecipeDatabase;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { Instance = this; }
    public string Craft(CraftRecipeSO recipe, FirstPersonController player, CrafterOutputSlot output)
    {
        string map = DifficultyManager.Instance == null ? null : DifficultyManager.Instance.MapID;
        var inventory = player.InventorySystem;
        var needed = new Dictionary<ItemDataSO, int>();
        foreach (var requirement in recipe.itemsRequired)
        {
            var item = requirement.itemPerWorld == null ? null : requirement.itemPerWorld.GetItemDataSO(map);
            if (item == null) return "Brak składnika";
            needed.TryGetValue(item, out int sum);
            needed[item] = sum + requirement.countRequired;
        }
        foreach (var pair in needed)
            if (inventory.GetItemCount(pair.Key.itemID) < pair.Value) return "Za mało: " + pair.Key.itemID;
        foreach (var pair in needed) { int left = pair.Value; inventory.ServerRemoveItemQuantity(pair.Key, ref left); }
        inventory.ServerAddItem(recipe.itemCrafted, 1);
        if (output != null) output.ItemID = recipe.itemCrafted.itemID;
        return "OK";
    }
}

public class UICraftMenu : MonoBehaviour
{
    public readonly List<CraftRecipeSO> Shown = new List<CraftRecipeSO>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitRecipes()
    {
        Shown.Clear();
        var db = CraftManager.Instance == null ? null : CraftManager.Instance.CraftRecipeDatabase;
        if (db != null && db.Recipes != null) Shown.AddRange(db.Recipes.FindAll(r => r != null && r.itemCrafted != null));
    }
}

public class CrafterOutputSlot : MonoBehaviour
{
    private string itemID;
    public string ItemID
    {
        get => itemID;
        set { if (itemID == value) return; string old = itemID; itemID = value; OnItemIDChanged(old, value); }
    }
    public GameObject Visual { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnItemIDChanged(string oldItemID, string newItemID)
    {
        var item = ItemManager.Instance == null ? null : ItemManager.Instance.GetItemDataSoByID(newItemID);
        var list = item == null ? null : item.visualItemPrefabs;
        GenerateVisuals(list != null && list.Count > 0 ? list[0] : null);
    }
    private void GenerateVisuals(GameObject prefab)
    {
        if (Visual != null) Destroy(Visual);
        Visual = prefab == null ? null : Instantiate(prefab, transform);
        if (Visual != null) Visual.SetActive(true);
    }
}

public class PickableItem : NetworkBehaviour
{
    public string NetworkSyncItemID { get; set; }
    public int NetworkSyncQuantity { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NetworkInit(string itemID, int quantity) { NetworkSyncItemID = itemID; NetworkSyncQuantity = quantity; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() { gameObject.name = "Pickable " + NetworkSyncItemID + " x" + NetworkSyncQuantity; }
}

public class EquippedItem : MonoBehaviour
{
#pragma warning disable CS0169 // set through reflection
    [SerializeField] private Animator itemAnimator;
#pragma warning restore CS0169
    public HandRequirement handRequirement;
    public FirstPersonController Player { get; private set; }
    protected virtual void Awake() { Player = GetComponentInParent<FirstPersonController>(); }
    public virtual void OnPrimaryAction(bool down) { }
    public virtual void OnSecondaryAction(bool down) { }
    public virtual void OnAnimationEvent(string id) { }
    public virtual void StopUsing(bool changed = false) { }
    public virtual void Hide() { gameObject.SetActive(false); }
}

public class Tool : EquippedItem { }
public class LadderTool : Tool { }

public class DiggingTool : Tool
{
    public override void OnPrimaryAction(bool down) { if (down) OnHit(1f); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(float digMultiplier)
    {
        var eye = Player == null ? null : Player.fpsCameraTarget;
        if (eye == null) return;
        Collider best = null; float nearest = float.MaxValue;
        foreach (var hit in Physics.RaycastAll(eye.position, eye.forward, 3f))
            if (hit.distance < nearest && hit.collider.GetComponentInParent<FirstPersonController>() == null) { best = hit.collider; nearest = hit.distance; }
        Debug.Log(best == null ? "Kilof: pudło" : "Kilof: uderzenie w " + best.name);
    }
}

public interface ICrosshairTarget
{
    void OnCrosshairEnter(); void OnCrosshairExit(); float GetInteractionDistance();
    string GetInteractionInput(); string GetInteractionText(); string GetInteractionStatInfo();
}
public interface IInteractable { void Interact(FirstPersonController player); }
public interface IDestructible { void CmdTap(FirstPersonController owner, Vector3 position, Vector3 direction, float damage); }

public class PlayerStats : MonoBehaviour
{
    public class Stat { public float Value; }
    public bool isDead;
    public Stat DigStrength = new Stat { Value = 1 };
    public Stat HeavyDigMultiplier = new Stat { Value = 2.5f };
    public float syncDiggingSpeed = 1;
}

public class InventorySystem : MonoBehaviour
{
    public class SlotParameters
    {
        public List<string> allowedItemIDs = new List<string>();
        public bool CanReceiveItem(string itemID) => allowedItemIDs.Count == 0 || allowedItemIDs.Contains(itemID);
    }
    public class InventoryEntry
    {
        public string itemID; public int count; public SlotParameters slotParameters = new SlotParameters();
        public bool IsEmpty => string.IsNullOrEmpty(itemID) || count <= 0;
    }
    public List<InventoryEntry> InventoryEntries;
    private void Awake()
    {
        InventoryEntries = new List<InventoryEntry>();
        for (int i = 0; i < 20; i++) InventoryEntries.Add(new InventoryEntry());
    }
    public int GetItemCount(string itemID)
    {
        int total = 0;
        foreach (var e in InventoryEntries) if (!e.IsEmpty && e.itemID == itemID) total += e.count;
        return total;
    }
    public void ServerAddItem(ItemDataSO item, int count)
    {
        if (item == null) return;
        int max = GetMaxItemStackCount(item);
        for (int pass = 0; pass < 2; pass++)
            foreach (var e in InventoryEntries)
            {
                if (count <= 0) return;
                if (pass == 0 ? e.IsEmpty || e.itemID != item.itemID : !e.IsEmpty || !e.slotParameters.CanReceiveItem(item.itemID)) continue;
                if (e.IsEmpty) { e.itemID = item.itemID; e.count = 0; }
                int n = Math.Min(count, max - e.count);
                if (n > 0) { e.count += n; count -= n; }
            }
    }
    public void ServerRemoveItemQuantity(ItemDataSO item, ref int quantity)
    {
        if (item == null) return;
        for (int i = InventoryEntries.Count - 1; i >= 0 && quantity > 0; i--)
        {
            var e = InventoryEntries[i];
            if (e.IsEmpty || e.itemID != item.itemID) continue;
            int n = Math.Min(quantity, e.count);
            e.count -= n; quantity -= n;
            if (e.count <= 0) { e.itemID = null; e.count = 0; }
        }
    }
    public bool ServerRemoveItemFromSlot(int slot, int count)
    {
        if (slot < 0 || slot >= InventoryEntries.Count || count <= 0) return false;
        var e = InventoryEntries[slot];
        if (e.IsEmpty || count > e.count) return false;
        e.count -= count;
        if (e.count == 0) e.itemID = null;
        return true;
    }
    private int GetMaxItemStackCount(ItemDataSO item) => item.isStackable ? Math.Max(1, item.maxStackSize) : 1;
}

public class PlayerEquipment : MonoBehaviour
{
    public int CurrentSlot { get; private set; }
    public EquippedItem CurrentEquippedItem { get; private set; }
    public bool carrying;
    private string equippedID;
    private FirstPersonController player;
    private FirstPersonController Player => player != null ? player : (player = GetComponent<FirstPersonController>());
    public bool HasCarriable() => carrying;
    public string GetCurrentEquippedItemID()
    {
        var inventory = Player == null ? null : Player.InventorySystem;
        var entries = inventory == null ? null : inventory.InventoryEntries;
        if (entries == null || CurrentSlot < 0 || CurrentSlot >= entries.Count || entries[CurrentSlot].IsEmpty) return null;
        return entries[CurrentSlot].itemID;
    }
    public void Equip(int slot) { CurrentSlot = slot; Refresh(); }
    private void Update() { if (GetCurrentEquippedItemID() != equippedID) Refresh(); }
    private void Refresh()
    {
        equippedID = GetCurrentEquippedItemID();
        if (CurrentEquippedItem != null) { CurrentEquippedItem.StopUsing(); Destroy(CurrentEquippedItem.gameObject); }
        CurrentEquippedItem = null;
        var item = equippedID == null || ItemManager.Instance == null ? null : ItemManager.Instance.GetItemDataSoByID(equippedID);
        if (item == null || item.equippedItemPrefab == null || Player == null) return;
        var copy = Instantiate(item.equippedItemPrefab.gameObject, Player.fpsCameraTarget);
        copy.SetActive(true);
        CurrentEquippedItem = copy.GetComponent<EquippedItem>();
    }
}

public class PlayerInteraction : MonoBehaviour
{
    public ICrosshairTarget CurrentTarget { get; private set; }
    private FirstPersonController player;
    private FirstPersonController Player => player != null ? player : (player = GetComponent<FirstPersonController>());
    private static bool Alive(object target) => target is UnityEngine.Object o ? o != null : target != null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ICrosshairTarget RaycastForTarget()
    {
        var eye = Player == null ? null : Player.fpsCameraTarget;
        if (eye == null) return null;
        var hits = Physics.RaycastAll(eye.position, eye.forward, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
            if (hit.collider.GetComponentInParent<FirstPersonController>() != Player) return hit.collider.GetComponentInParent<ICrosshairTarget>();
        return null;
    }
    private void Update()
    {
        if (Player == null || !Player.isLocalPlayer) return;
        var target = RaycastForTarget();
        if (!Alive(target)) target = null;
        if (target != CurrentTarget)
        {
            if (Alive(CurrentTarget)) CurrentTarget.OnCrosshairExit();
            CurrentTarget = target;
            if (target != null) target.OnCrosshairEnter();
        }
        var hud = Hud.Instance;
        if (hud == null) return;
        if (target == null) { hud.HideInteractionLabels(); return; }
        hud.ShowInteractionLabel(target.GetInteractionText(), target.GetInteractionInput());
        hud.ShowInteractionStatInfoLabel(target.GetInteractionStatInfo(), target);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInteract(bool _Down)
    {
        if (!_Down) return;
        var target = RaycastForTarget() as Component;
        var interactable = target == null ? null : target.GetComponentInParent<IInteractable>();
        if (interactable != null) interactable.Interact(Player);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPrimaryAction(bool _B) { var item = Equipped(); if (item != null) item.OnPrimaryAction(_B); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSecondaryAction(bool _Obj) { var item = Equipped(); if (item != null) item.OnSecondaryAction(_Obj); }
    private EquippedItem Equipped() => Player == null || Player.PlayerEquipment == null ? null : Player.PlayerEquipment.CurrentEquippedItem;
}

public class FirstPersonController : NetworkBehaviour
{
    public PlayerStats PlayerStats; public InventorySystem InventorySystem; public PlayerEquipment PlayerEquipment;
    public PlayerInteraction PlayerInteraction;
    public Transform fpsCameraTarget;
    public ulong playerID; public bool IsAvailable = true;
    private void Awake()
    {
        PlayerStats = GetComponent<PlayerStats>(); InventorySystem = GetComponent<InventorySystem>();
        PlayerEquipment = GetComponent<PlayerEquipment>(); PlayerInteraction = GetComponent<PlayerInteraction>();
        fpsCameraTarget = new GameObject("Camera").transform;
        fpsCameraTarget.SetParent(transform, false);
        fpsCameraTarget.localPosition = new Vector3(0, 1.6f, 0);
    }
    public void Look(Vector3 eyes, float yaw, float pitch)
    {
        transform.position = eyes - Vector3.up * 1.6f;
        transform.rotation = Quaternion.Euler(0, yaw, 0);
        fpsCameraTarget.localRotation = Quaternion.Euler(pitch, 0, 0);
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }
    public FirstPersonController LocalPlayer; public bool IsInitialized;
    private void Awake() { Instance = this; }
}

public class DifficultyManager : MonoBehaviour
{
    public static DifficultyManager Instance { get; private set; }
    public string MapID = "MAP_001";
    private void Awake() { Instance = this; }
}

public class InputManager : MonoBehaviour
{
    public enum InputState { Gameplay, UI, Menu }
    public static InputManager Instance { get; private set; }
    public InputState CurrentInputState = InputState.Gameplay;
    public class InputAction { public bool Pressed; public bool IsPressed() => Pressed; }
    public class PlayerActions { public readonly InputAction PrimaryAction = new InputAction(); }
    public class InputActions { public readonly PlayerActions Player = new PlayerActions(); }
    public static readonly InputActions PlayerInputActions = new InputActions();
    private void Awake() { Instance = this; }
}

public class Hud : MonoBehaviour
{
    public static Hud Instance { get; private set; }
    public string InteractionLabel { get; private set; }
    public string InteractionInput { get; private set; }
    public string StatInfo { get; private set; }
    private void Awake() { Instance = this; }
    public void ShowInteractionLabel(string text, string input) { InteractionLabel = text; InteractionInput = input; }
    public void ShowInteractionStatInfoLabel(string text, ICrosshairTarget target) { StatInfo = text; }
    public void HideInteractionLabels() { InteractionLabel = InteractionInput = StatInfo = null; }
}
