using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NorlaLia.Host;

// The game's part before the first frame: BepInEx's loader, the managers with their made-up
// databases, the level and the players.
public sealed partial class HostGame
{
    // As BepInEx does: every [BepInPlugin] class of the plug-in goes onto one kept GameObject.
    static void LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (var type in typeof(RailPlugin).Assembly.GetTypes())
            if (type.IsDefined(typeof(BepInPlugin), false)) manager.AddComponent(type);
    }

    void BuildManagers()
    {
        var db = ScriptableObject.CreateInstance<ItemDatabaseSO>();
        foreach (var id in new[] { "IRON", "EMERALD", "STONE", "GOLD", "DIAMOND", "COAL", "ICE_IRON", "ICE_EMERALD", "LANTERN" })
            db.items.Add(Item<ItemDataSO>(id));
        var plank = Item<ItemDataSO>("WOODENPLANK");
        var visual = Template("WOODENPLANK visual");
        Model("plank model", new Vector3(0.25f, 0.05f, 1f), visual.transform);
        plank.visualItemPrefabs.Add(visual);
        var ladder = Item<ItemDataSO>("LADDER");
        ladder.equippedItemPrefab = Template("LADDER equipped").AddComponent<LadderTool>();
        ladder.pickableItemPrefab = Pickable("LADDER pickable", "ladder model");
        var pickaxe = Item<DiggingToolDataSO>("PICKAXE");
        pickaxe.hitByTerrainTypes.Add(new DiggingToolDataSO.HitByTerrainType { materialType = ETerrainMaterialType.ROCK_4, hitsPerDig = 4 });
        pickaxe.equippedItemPrefab = Template("PICKAXE equipped").AddComponent<DiggingTool>();
        db.items.AddRange(new ItemDataSO[] { plank, ladder, pickaxe });
        ItemDataSO Find(string id) => db.items.Find(i => i.itemID == id);

        ScriptableObject.CreateInstance<DigMatterProfileSO>().AddCluster(Find("COAL")); // COAL is a resource only through it

        // The game's own recipe: its ingredients are per-world tables (the snow map has its own ores).
        MapSO Map(string id) { var m = ScriptableObject.CreateInstance<MapSO>(); m.name = m.ID = id; return m; }
        MapSO map1 = Map("MAP_001"), map2 = Map("MAP_002");
        var lantern = ScriptableObject.CreateInstance<CraftRecipeSO>();
        lantern.name = "LANTERN recipe"; lantern.itemCrafted = Find("LANTERN"); lantern.timeToProduceItem = 1f;
        foreach (var ore in new[] { "IRON", "EMERALD" })
        {
            var table = ScriptableObject.CreateInstance<ItemPerWorldDataSO>();
            table.name = ore + " per world";
            table.Add(map1, Find(ore));
            table.Add(map2, Find("ICE_" + ore));
            lantern.itemsRequired.Add(new CraftRecipeSO.ItemRequired { itemPerWorld = table, countRequired = 1 });
        }
        var recipes = ScriptableObject.CreateInstance<CraftRecipeDatabaseSO>();
        recipes.Recipes.Add(lantern);

        Manager<ItemManager>("ItemManager", m => m.Init(db));
        Manager<CraftManager>("CraftManager", m => m.CraftRecipeDatabase = recipes);
        craftMenu = Manager<UICraftMenu>("UICraftMenu");
        crafter = Manager<CrafterOutputSlot>("Crafter", c => c.transform.position = new Vector3(5, 0, -5));
        Manager<Hud>("Hud");
        Manager<InputManager>("InputManager");
        Manager<GameManager>("GameManager");
        Manager<DifficultyManager>("DifficultyManager", m => m.MapID = mapId);
    }

    // The level: the scene, a flat floor with its top at y = 0, the local player at the origin, networking.
    void EnterLevel(string scene)
    {
        SceneManager.LoadScene(scene);
        var floor = new GameObject("Floor");
        floor.transform.position = new Vector3(0, -0.5f, 0);
        floor.AddComponent<BoxCollider>().size = new Vector3(400, 1, 400);
        if (player == null) player = MakePlayer(1, true);
        eyes = new Vector3(0, 1.6f, 0); yaw = pitch = 0;
        player.Look(eyes, yaw, pitch);
        GameManager.Instance.LocalPlayer = player;
        GameManager.Instance.IsInitialized = true;
        if (!Mirror.NetworkServer.active && !Mirror.NetworkClient.active) StartNetwork();
        Say("level " + scene + " on " + mapId);
    }

    static FirstPersonController MakePlayer(ulong id, bool local)
    {
        var go = Template("Player " + id);
        go.AddComponent<PlayerStats>(); go.AddComponent<InventorySystem>(); go.AddComponent<PlayerEquipment>();
        go.AddComponent<PlayerInteraction>(); go.AddComponent<Mirror.NetworkIdentity>();
        var fpc = go.AddComponent<FirstPersonController>();
        fpc.isLocalPlayer = local; fpc.playerID = id;
        go.SetActive(true);
        return fpc;
    }

    static T Manager<T>(string name, Action<T> init = null) where T : Component
    {
        var go = Template(name);
        var c = go.AddComponent<T>();
        init?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    // Every item is stackable by 100 and has its own plain pickable prefab with a model.
    static T Item<T>(string id) where T : ItemDataSO
    {
        var item = ScriptableObject.CreateInstance<T>();
        item.name = item.itemID = id; item.isStackable = true; item.maxStackSize = 100;
        item.visualItemPrefabs = new List<GameObject>();
        item.pickableItemPrefab = Pickable(id + " pickable", id + " model");
        return item;
    }

    static PickableItem Pickable(string name, string model)
    {
        var go = Template(name);
        Model(model, new Vector3(0.3f, 0.3f, 0.3f), go.transform);
        return go.AddComponent<PickableItem>();
    }

    // An inactive, kept GameObject: a prefab or a manager before its fields are set.
    static GameObject Template(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go;
    }

    // A box mesh centred on its object, built with the plug-in's own RailMesh.
    static GameObject Model(string name, Vector3 size, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var mesh = new RailMesh(1);
        mesh.Box(Vector3.zero, size, Quaternion.identity, 0);
        go.AddComponent<MeshFilter>().sharedMesh = mesh.Finish(name);
        go.AddComponent<MeshRenderer>();
        return go;
    }
}
