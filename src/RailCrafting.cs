/*
 * Adds three craftable items (rail, cart and plank) to the game's item and recipe databases
 * through Harmony patches, and supplies their names, descriptions, icons and models. Ensure runs
 * after several managers wake. It builds each item once into static caches and reinserts it into
 * the database on every call. Recipes point at placeholder ingredient objects, and
 * IngredientPrefix redirects their lookup to RailRecipeMaterials. Crafter output slots and dropped
 * pickups swap in the cached models. The small classes after it forward tool clicks, crosshair
 * hits and interactions on placed rails, planks and carts to RailPlugin, and draw its notice or
 * hint box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NorlaLia
{
    public static class RailCrafting
    {
        public const string RailItem = "STONERAIL_RAIL", CartItem = "STONERAIL_CART", PlankItem = "STONERAIL_PLANK";
        /// <summary>
        /// Ids of items that already exist in the game and serve as ingredients; Ingredient throws
        /// if one is missing from ItemManager.
        /// </summary>
        public const string WoodItem = "WOODENPLANK", IronItem = "IRON", EmeraldItem = "EMERALD";
        /// <summary>
        /// Each product is created once and reused by later Ensure calls, so the database, recipes
        /// and equipped prefab keep referring to the same object; it is rebuilt only if Unity has
        /// destroyed it.
        /// </summary>
        private static readonly Dictionary<string, ItemDataSO> products = new Dictionary<string, ItemDataSO>();
        /// <summary>
        /// One placeholder ItemPerWorldDataSO per ingredient id, reused by every recipe that needs
        /// that ingredient.
        /// </summary>
        private static readonly Dictionary<string, ItemPerWorldDataSO> ingredients = new Dictionary<string, ItemPerWorldDataSO>();
        /// <summary>
        /// Table models parented under the hidden templates object; crafter slots and pickups copy
        /// them through Visual.
        /// </summary>
        private static readonly Dictionary<string, GameObject> visuals = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, string> labels = new Dictionary<string, string> { { RailItem, "Szyny górnicze" }, { CartItem, "Wagonik górniczy" }, { PlankItem, "Deska" } };
        private static readonly Dictionary<string, string> descriptions = new Dictionary<string, string> {
            { RailItem, "Wybierz w pasku i postaw lewym przyciskiem myszy. Końce łączą się automatycznie, a szyny dopasowują się do podłoża." },
            { CartItem, "Postaw na szynach. Interakcja: jedź lub zatrzymaj. Surowiec w ręce + lewy przycisk: załaduj. Prawy przycisk: odbierz ładunek." },
            { PlankItem, "Deska 1,4 × 2,4 m. Kładź lewym przyciskiem myszy — krawędzie łączą się automatycznie. Po deskach można prowadzić szyny nad wykopami. Rozbiórka kilofem." }
        };
        private static readonly FieldInfo databaseField = AccessTools.Field(typeof(ItemManager), "itemDataBase");
        private static readonly MethodInfo generateVisuals = AccessTools.Method(typeof(CrafterOutputSlot), "GenerateVisuals");
        /// <summary>
        /// Inactive root kept across scene loads, holding the models and equipped prefabs so these
        /// never render or run Awake on their own.
        /// </summary>
        private static GameObject templates;
        /// <summary>
        /// Blocks a nested Ensure while one is running; finally clears it even after an early
        /// return or exception.
        /// </summary>
        private static bool installing;

        public static bool IsProduct(string id) { return id == RailItem || id == CartItem || id == PlankItem; }
        /// <summary>
        /// Falls back to the id itself for unknown ids and returns null for null.
        /// </summary>
        public static string Label(string id) { string result; return id != null && labels.TryGetValue(id, out result) ? result : id; }
        public static GameObject Visual(string id) { GameObject result; return id != null && visuals.TryGetValue(id, out result) ? result : null; }

        /// <summary>
        /// Ensure hangs on three hooks, so registration happens whenever ItemManager or
        /// CraftManager becomes available and again before the craft menu builds its list; calls
        /// made before ItemManager exists return at once.
        /// </summary>
        public static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(ItemManager), "Awake"), postfix: new HarmonyMethod(typeof(RailCrafting), "Ensure"));
            h.Patch(AccessTools.Method(typeof(CraftManager), "Awake"), postfix: new HarmonyMethod(typeof(RailCrafting), "Ensure"));
            h.Patch(AccessTools.Method(typeof(UICraftMenu), "InitRecipes"), prefix: new HarmonyMethod(typeof(RailCrafting), "Ensure"));
            h.Patch(AccessTools.Method(typeof(ItemDataSO), "GetLocalizedName"), prefix: new HarmonyMethod(typeof(RailCrafting), "NamePrefix"));
            h.Patch(AccessTools.Method(typeof(ItemDataSO), "GetLocalizedDescription"), prefix: new HarmonyMethod(typeof(RailCrafting), "DescriptionPrefix"));
            h.Patch(AccessTools.Method(typeof(ItemPerWorldDataSO), "GetItemDataSO", new[] { typeof(string) }), prefix: new HarmonyMethod(typeof(RailCrafting), "IngredientPrefix"));
            h.Patch(AccessTools.Method(typeof(CrafterOutputSlot), "OnItemIDChanged"), postfix: new HarmonyMethod(typeof(RailCrafting), "SlotPostfix"));
            h.Patch(AccessTools.Method(typeof(PickableItem), "OnStartClient"), postfix: new HarmonyMethod(typeof(RailCrafting), "PickupPostfix"));
            h.Patch(AccessTools.Method(typeof(PickableItem), "NetworkInit"), postfix: new HarmonyMethod(typeof(RailCrafting), "PickupPostfix"));
        }

        /// <summary>
        /// Registers the items in ItemManager's database once it is ready,
        /// and if CraftManager exists, also adds the recipes to its database.
        /// </summary>
        public static void Ensure()
        {
            // Returns before setting the guard, so these early exits leave it untouched.
            if (installing || ItemManager.Instance == null || RailPlugin.Instance == null) return;
            installing = true;
            try
            {
                var db = databaseField.GetValue(ItemManager.Instance) as ItemDatabaseSO;
                if (db == null) return;
                // Prefers a ladder-tool item whose pickup prefab is exactly PickableItem, not a
                // subclass, and otherwise takes any non-scrap item with such a prefab; only that
                // pickup prefab is borrowed.
                var template = db.items.FirstOrDefault(i => i != null && !IsProduct(i.itemID) && i.equippedItemPrefab is LadderTool && i.pickableItemPrefab != null && i.pickableItemPrefab.GetType() == typeof(PickableItem))
                    ?? db.items.FirstOrDefault(i => i != null && !IsProduct(i.itemID) && !i.isScrapItem && i.pickableItemPrefab != null && i.pickableItemPrefab.GetType() == typeof(PickableItem));
                if (template == null) throw new InvalidOperationException("Brak standardowego prefabu PickableItem w bazie gry.");
                if (templates == null) { templates = new GameObject("SYRIVIO Kolejka item templates"); templates.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(templates); }

                foreach (var id in new[] { RailItem, CartItem, PlankItem })
                {
                    ItemDataSO item;
                    // Unity's overloaded null check also catches a destroyed instance, which is
                    // then rebuilt.
                    if (!products.TryGetValue(id, out item) || item == null)
                    {
                        item = ScriptableObject.CreateInstance<ItemDataSO>();
                        item.name = id; item.itemID = id; item.hideFlags = HideFlags.DontUnloadUnusedAsset; item.isStackable = true;
                        // Stack limits: rail 50, plank 20, cart 10.
                        item.maxStackSize = id == RailItem ? 50 : id == PlankItem ? 20 : 10; item.pickableItemPrefab = template.pickableItemPrefab;
                        item.isScrapItem = false; item.spawnWithVFX = true;
                        item.itemIcon = LoadIcon(id == RailItem ? "rail" : id == CartItem ? "cart" : "plank");
                        var model = RailPlugin.Instance.Visuals.ItemModel(id, templates.transform); model.name = "SYRIVIO " + id + " table visual";
                        visuals[id] = model; item.visualItemPrefabs = new List<GameObject> { model };
                        // Equipped prefab: an inactive root holding a Pivot with the Animator that
                        // RailBuildTool.Awake looks up, and a hand-sized copy of the model;
                        // RailBuildTool is added to the root.
                        var tool = new GameObject("SYRIVIO " + id + " equipped"); tool.SetActive(false); tool.transform.SetParent(templates.transform, false);
                        var pivot = new GameObject("Pivot"); pivot.transform.SetParent(tool.transform, false); pivot.AddComponent<Animator>();
                        var hand = UnityEngine.Object.Instantiate(model, pivot.transform); hand.SetActive(true); hand.transform.localScale = Vector3.one * 0.55f; hand.transform.localPosition = new Vector3(0.25f, -0.23f, 0.45f);
                        item.equippedItemPrefab = tool.AddComponent<RailBuildTool>(); products[id] = item;
                    }
                    // Drops other database entries with the same id, such as objects from an
                    // earlier run, leaving this item as the only one with that id.
                    db.items.RemoveAll(i => i != null && i.itemID == id && i != item); if (!db.items.Contains(item)) db.items.Add(item);
                }
                // Without CraftManager only the items are registered; its own Awake hook calls
                // Ensure again later.
                if (CraftManager.Instance != null) InstallRecipes(CraftManager.Instance.CraftRecipeDatabase);
            }
            catch (Exception ex) { RailPlugin.Instance.LogError("Rejestracja przedmiotów Craftera", ex); }
            finally { installing = false; }
        }

        /// <summary>
        /// Reads the embedded resource "NorlaLia.Icons.&lt;name&gt;.png" and calls
        /// ImageConversion.LoadImage through reflection, which replaces the 2×2 starter texture
        /// with the decoded image. It throws on a missing or undecodable icon, which Ensure catches
        /// and logs. The sprite is pivoted at its centre at 100 pixels per unit.
        /// </summary>
        private static Sprite LoadIcon(string name)
        {
            using (var source = typeof(RailCrafting).Assembly.GetManifestResourceStream("NorlaLia.Icons." + name + ".png"))
            {
                if (source == null) throw new FileNotFoundException("Brak ikony w DLL: " + name);
                using (var mem = new MemoryStream())
                {
                    source.CopyTo(mem);
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    var load = typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                    if (load == null || !(bool)load.Invoke(null, new object[] { tex, mem.ToArray(), true })) throw new InvalidDataException("Błędna ikona: " + name);
                    tex.name = "SYRIVIO icon " + name; tex.hideFlags = HideFlags.DontUnloadUnusedAsset; tex.filterMode = FilterMode.Bilinear;
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), 100f);
                }
            }
        }

        /// <summary>
        /// Checks that the real item exists, then returns a cached placeholder whose name carries
        /// the ingredient id for IngredientPrefix to read back.
        /// </summary>
        private static ItemPerWorldDataSO Ingredient(string id)
        {
            if (ItemManager.Instance.GetItemDataSoByID(id) == null) throw new InvalidOperationException("Brak składnika " + id);
            ItemPerWorldDataSO result;
            if (!ingredients.TryGetValue(id, out result) || result == null)
            {
                result = ScriptableObject.CreateInstance<ItemPerWorldDataSO>(); result.name = "SYRIVIOIngredient_" + id; result.hideFlags = HideFlags.DontUnloadUnusedAsset;
                ingredients[id] = result;
            }
            return result;
        }

        /// <summary>
        /// Rail: 2 iron + 3 wooden planks in 2.5 s. Cart: 5 iron + 2 emeralds in 8 s. Plank: 3
        /// wooden planks in 1.5 s. Ids and counts pair up by index.
        /// </summary>
        private static void InstallRecipes(CraftRecipeDatabaseSO db)
        {
            if (db == null || db.Recipes == null) return;
            AddRecipe(db, RailItem, 2.5f, new[] { IronItem, WoodItem }, new[] { 2, 3 });
            AddRecipe(db, CartItem, 8f, new[] { IronItem, EmeraldItem }, new[] { 5, 2 });
            AddRecipe(db, PlankItem, 1.5f, new[] { WoodItem }, new[] { 3 });
        }

        /// <summary>
        /// Leaves a recipe alone when it already crafts the cached product, so repeated Ensure
        /// calls add nothing. A recipe crafting a different object with the same id is replaced.
        /// Callers must run this after the product is in the products cache, since products[id]
        /// throws otherwise.
        /// </summary>
        private static void AddRecipe(CraftRecipeDatabaseSO db, string id, float seconds, string[] ids, int[] counts)
        {
            var old = db.Recipes.FirstOrDefault(r => r != null && r.itemCrafted != null && r.itemCrafted.itemID == id);
            if (old != null && old.itemCrafted == products[id]) return;
            if (old != null) db.Recipes.Remove(old);
            var recipe = ScriptableObject.CreateInstance<CraftRecipeSO>(); recipe.name = "SYRIVIO recipe " + id; recipe.hideFlags = HideFlags.DontUnloadUnusedAsset;
            recipe.itemCrafted = products[id]; recipe.timeToProduceItem = seconds; recipe.exclusiveClasses = new List<PlayerClass>();
            recipe.itemsRequired = new List<CraftRecipeSO.ItemRequired>();
            for (var i = 0; i < ids.Length; i++) recipe.itemsRequired.Add(new CraftRecipeSO.ItemRequired { itemPerWorld = Ingredient(ids[i]), countRequired = counts[i] });
            db.Recipes.Add(recipe);
        }

        /// <summary>
        /// __0 is the string argument passed to GetItemDataSO; it goes to Resolve together with the
        /// ingredient id taken from the placeholder's name. Other ItemPerWorldDataSO instances fall
        /// through to the game's code.
        /// </summary>
        private static bool IngredientPrefix(ItemPerWorldDataSO __instance, ref ItemDataSO __result, string __0)
        {
            if (__instance == null || !__instance.name.StartsWith("SYRIVIOIngredient_", StringComparison.Ordinal)) return true;
            // The 18 is the length of "SYRIVIOIngredient_", the prefix that Ingredient puts on the
            // name; changing the prefix means changing this count too. Returning false skips the
            // game's own lookup for these placeholders.
            __result = ItemManager.Instance == null ? null : RailRecipeMaterials.Resolve(ItemManager.Instance, __instance.name.Substring(18), __0); return false;
        }
        /// <summary>
        /// Replaces the localized name for the three products only; descriptions holds an entry for
        /// each of them, so the index in DescriptionPrefix always finds one.
        /// </summary>
        private static bool NamePrefix(ItemDataSO __instance, ref string __result) { if (__instance == null || !IsProduct(__instance.itemID)) return true; __result = Label(__instance.itemID); return false; }
        private static bool DescriptionPrefix(ItemDataSO __instance, ref string __result) { if (__instance == null || !IsProduct(__instance.itemID)) return true; __result = descriptions[__instance.itemID]; return false; }
        /// <summary>
        /// After an output slot changes item, a product gets its cached model passed to the slot's
        /// private GenerateVisuals; other items keep the game's visuals.
        /// </summary>
        private static void SlotPostfix(CrafterOutputSlot __instance) { var visual = Visual(__instance.ItemID); if (visual != null) generateVisuals.Invoke(__instance, new object[] { visual }); }
        /// <summary>
        /// Hooked on both client start and network init; the component is added at most once, and
        /// Refresh ignores a repeat of the same id.
        /// </summary>
        private static void PickupPostfix(PickableItem __instance) { if (!IsProduct(__instance.NetworkSyncItemID)) return; var visual = __instance.GetComponent<RailPickupVisual>() ?? __instance.gameObject.AddComponent<RailPickupVisual>(); visual.Refresh(__instance.NetworkSyncItemID); }
    }

    /// <summary>
    /// Hides the borrowed pickup prefab's own renderers and shows a copy of the product model in
    /// their place.
    /// </summary>
    public sealed class RailPickupVisual : MonoBehaviour
    {
        private string current;
        private Renderer[] originals;
        public void Refresh(string id)
        {
            if (current == id) return; var model = RailCrafting.Visual(id); if (model == null) return; current = id;
            // Renderers are collected before the copy is created, so the copy's own renderers stay
            // enabled.
            originals = GetComponentsInChildren<Renderer>(true); foreach (var r in originals) r.enabled = false;
            var copy = Instantiate(model, transform); copy.SetActive(true); copy.transform.localPosition = Vector3.zero; copy.transform.localRotation = Quaternion.identity;
        }
        /// <summary>
        /// Turns the original renderers off again every frame, in case other code re-enables them.
        /// </summary>
        private void LateUpdate() { if (originals != null) foreach (var r in originals) if (r != null) r.enabled = false; }
    }

    /// <summary>
    /// Equipped behaviour shared by all three products: a press of the primary button by the local
    /// player places the selected piece, and stopping use or hiding the tool clears the placement
    /// preview.
    /// </summary>
    public sealed class RailBuildTool : Tool
    {
        protected override void Awake()
        {
            // Stores the Pivot's Animator into the base class's private field before base.Awake
            // runs.
            var animator = GetComponentInChildren<Animator>(true);
            AccessTools.Field(typeof(EquippedItem), "itemAnimator").SetValue(this, animator);
            handRequirement = HandRequirement.Both;
            base.Awake();
        }
        public override void OnPrimaryAction(bool down) { if (down && Player != null && Player.isLocalPlayer) RailPlugin.Instance?.PlaceSelected(); }
        public override void OnSecondaryAction(bool down) { }
        public override void OnAnimationEvent(string id) { }
        public override void StopUsing(bool changed = false) { RailPlugin.Instance?.Visuals.HidePreview(); }
        public override void Hide() { base.Hide(); if (Player != null && Player.isLocalPlayer) RailPlugin.Instance?.Visuals.HidePreview(); }
    }

    public sealed class RailHud
    {
        private readonly RailPlugin plugin;
        private GUIStyle style;
        public RailHud(RailPlugin owner) { plugin = owner; }
        /// <summary>
        /// Only draws during gameplay. A timed notice wins over the placement hint until
        /// NoticeUntil, measured in unscaled time. The style is built on first use because GUI.skin
        /// is only usable inside OnGUI. Width is min(640, screen − 40): on a 1920-wide screen the
        /// box is 640 wide at x = 640, on a 600-wide screen 560 wide at x = 20.
        /// </summary>
        public void Draw()
        {
            if (!plugin.Gameplay) return;
            string text = Time.unscaledTime < plugin.NoticeUntil ? plugin.NoticeText : plugin.PlacementHint;
            if (string.IsNullOrEmpty(text)) return;
            if (style == null) style = new GUIStyle(GUI.skin.box) { fontSize = 16, alignment = TextAnchor.MiddleCenter, wordWrap = true, padding = new RectOffset(12, 12, 8, 8) };
            float w = Mathf.Min(640, Screen.width - 40);
            GUI.Box(new Rect((Screen.width - w) / 2f, Screen.height * .76f, w, 62), text, style);
        }
    }

    /// <summary>
    /// Sits on a placed rail, plank or cart; Kind and Id select which object in ViewState it stands
    /// for. Only carts show an interaction prompt.
    /// </summary>
    public sealed class RailHitTarget : MonoBehaviour, IInteractable, ICrosshairTarget, IDestructible
    {
        public RailTargetKind Kind;
        public int Id;
        public void OnCrosshairEnter() { RailPlugin.Instance?.Visuals.Highlight(Id, true); }
        public void OnCrosshairExit() { RailPlugin.Instance?.Visuals.Highlight(Id, false); }
        public float GetInteractionDistance() { return 4f; }
        public string GetInteractionInput() { return Kind == RailTargetKind.Cart ? "<style=Player/Interact> " : ""; }
        public string GetInteractionText()
        {
            var state = RailPlugin.Instance?.ViewState; if (state == null) return "";
            if (Kind == RailTargetKind.Rail) return "Szyny górnicze — demontaż kilofem";
            if (Kind == RailTargetKind.Plank) return "Deska — rozbiórka kilofem";
            var cart = state.Cart(Id); return cart == null ? "" : (cart.Running ? "Zatrzymaj wagonik" : "Uruchom wagonik");
        }
        public string GetInteractionStatInfo()
        {
            var state = RailPlugin.Instance?.ViewState; if (state == null) return "";
            CargoStore cargo = null; float health = 1f; string status = "";
            if (Kind == RailTargetKind.Rail) health = state.Track(Id)?.Health ?? 1f;
            else if (Kind == RailTargetKind.Plank) health = state.Plank(Id)?.Health ?? 1f;
            else { var c = state.Cart(Id); if (c != null) { cargo = c.Cargo; health = c.Health; status = c.Running ? "W ruchu" : c.StopReason; } }
            // The health fraction is rounded up: 0.341 shows as 35%. A missing rail or plank reads
            // as 100%.
            string text = "Wytrzymałość: " + Mathf.CeilToInt(health * 100f) + "%";
            if (cargo != null)
            {
                // Lists at most three cargo entries; on the fourth, n is 3, so an ellipsis is
                // added and the loop stops.
                text += "   Ładunek: " + cargo.Total + "/" + cargo.Capacity; int n=0; foreach (var item in cargo.Items) { if (n++ == 3) { text += "\n…"; break; } text += "\n" + RailPlugin.Instance.Bridge.Name(item.Key) + ": " + item.Value; }
                text += "\nSurowiec w ręce + LPM: włóż | PPM: odbierz";
            }
            if (!string.IsNullOrEmpty(status)) text += "\n" + status;
            return text;
        }
        public void Interact(FirstPersonController player)
        {
            var plugin = RailPlugin.Instance; if (plugin == null || !player.isLocalPlayer || !plugin.Gameplay) return;
            // The same Start action is sent whether the cart is running or stopped.
            if (Kind == RailTargetKind.Cart) plugin.Net.Send(ActionKind.Start, Id, null, 0, default(Vector3), 0f);
        }
        public void CmdTap(FirstPersonController owner, Vector3 position, Vector3 direction, float damage)
        {
            if (owner == null || !owner.isLocalPlayer) return;
            float strength = owner.PlayerStats.DigStrength.Value;
            // Sends damage scaled by the player's dig strength: damage 30 at strength 10 gives 3.
            // A strength of zero or less sends 1.
            RailPlugin.Instance?.Net.Send(ActionKind.Hit, Id, null, 0, position, strength > 0 ? damage / strength : 1f);
        }
    }
}
