/*
 * Harmony prefixes take over the local player's targeting, interact, primary, secondary and
 * digging-hit input whenever a rail object is under the crosshair. They turn that input into rail
 * requests sent through the plugin's network layer instead of letting the game handle it. Each
 * prefix returns true, so the original method runs, when the plugin is missing, gameplay is off,
 * the call belongs to another player or no rail target is found; otherwise it returns false and
 * the original is skipped. Patch must run before any of this takes effect. Update repeats deposits
 * while primary is held and refreshes the HUD labels; Update and Load share two unscaled-time
 * throttles.
 */
using HarmonyLib;
using UnityEngine;

namespace NorlaLia
{
    public static class RailInteractions
    {
        /// <summary>
        /// Unscaled time before which Load sends nothing. PrimaryPrefix and Update share it, so a
        /// press event and a held button together still send at most one deposit every 0.12
        /// seconds.
        /// </summary>
        private static float nextLoad;
        /// <summary>
        /// Unscaled time of the next HUD label refresh in Update, which limits refreshes to one
        /// every 0.2 seconds.
        /// </summary>
        private static float nextStat;

        /// <summary>
        /// Harmony matches prefix parameters to the original method by name (__instance, __result,
        /// and the original parameter names such as _Down, _B, _Obj and digMultiplier), so these
        /// names must stay exactly as written.
        /// </summary>
        public static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(PlayerInteraction), "RaycastForTarget"), prefix: new HarmonyMethod(typeof(RailInteractions), nameof(TargetPrefix)));
            h.Patch(AccessTools.Method(typeof(PlayerInteraction), "OnInteract"), prefix: new HarmonyMethod(typeof(RailInteractions), nameof(InteractPrefix)));
            h.Patch(AccessTools.Method(typeof(PlayerInteraction), "OnPrimaryAction"), prefix: new HarmonyMethod(typeof(RailInteractions), nameof(PrimaryPrefix)));
            h.Patch(AccessTools.Method(typeof(PlayerInteraction), "OnSecondaryAction"), prefix: new HarmonyMethod(typeof(RailInteractions), nameof(SecondaryPrefix)));
            h.Patch(AccessTools.Method(typeof(DiggingTool), "OnHit"), prefix: new HarmonyMethod(typeof(RailInteractions), nameof(HitPrefix)));
        }

        private static bool TargetPrefix(PlayerInteraction __instance, ref ICrosshairTarget __result)
        {
            RailPlugin p = RailPlugin.Instance;
            // Only the local player's own PlayerInteraction is intercepted; any other instance
            // passes straight to the game.
            if (p == null || !p.Gameplay || __instance != p.LocalPlayer.PlayerInteraction) return true;
            // A 4-unit reach is used here, in every input prefix and in Update, so the crosshair
            // shows the same target that a click acts on.
            RailHitTarget target = RailTerrain.Target(p.LocalPlayer, 4f);
            if (target == null) return true;
            // Replaces the game's crosshair result with the rail target, and returning false skips
            // the game's own raycast.
            __result = target;
            return false;
        }

        private static bool InteractPrefix(PlayerInteraction __instance, bool _Down)
        {
            RailPlugin p = RailPlugin.Instance;
            if (p == null || !p.Gameplay || __instance != p.LocalPlayer.PlayerInteraction) return true;
            RailHitTarget target = RailTerrain.Target(p.LocalPlayer, 4f);
            if (target == null) return true;
            // Interaction happens only with empty hands, but false is returned either way, so the
            // game's interact is suppressed whenever a rail target is aimed at.
            if (!p.LocalPlayer.PlayerEquipment.HasCarriable()) target.Interact(p.LocalPlayer);
            return false;
        }

        private static bool PrimaryPrefix(PlayerInteraction __instance, bool _B)
        {
            RailPlugin p = RailPlugin.Instance;
            if (p == null || !p.Gameplay || __instance != p.LocalPlayer.PlayerInteraction) return true;
            RailHitTarget target = RailTerrain.Target(p.LocalPlayer, 4f);
            // Falls through to the game unless the target is a cart, hands are free and the bridge
            // recognises the selected item as a resource.
            if (target == null || target.Kind != RailTargetKind.Cart || p.LocalPlayer.PlayerEquipment.HasCarriable() || !p.Bridge.IsResource(p.SelectedItem)) return true;
            // Only the press (_B true) deposits; a release goes on to the original method.
            if (!_B) return true;
            Load(p, target);
            return false;
        }

        private static bool SecondaryPrefix(PlayerInteraction __instance, bool _Obj)
        {
            RailPlugin p = RailPlugin.Instance;
            if (p == null || !p.Gameplay || __instance != p.LocalPlayer.PlayerInteraction) return true;
            RailHitTarget target = RailTerrain.Target(p.LocalPlayer, 4f);
            // Falls through for non-cart targets, a carried object, an equipped digging tool or a
            // selected item that RailCrafting treats as a product.
            if (target == null || target.Kind != RailTargetKind.Cart || p.LocalPlayer.PlayerEquipment.HasCarriable() ||
                p.LocalPlayer.PlayerEquipment.CurrentEquippedItem is DiggingTool || RailCrafting.IsProduct(p.SelectedItem)) return true;
            // Sends a withdraw with amount 10000, naming the selected item only if it is a
            // resource and otherwise sending null. Release events send nothing but are still
            // swallowed.
            if (_Obj) p.Net.Send(ActionKind.Withdraw, target.Id, p.Bridge.IsResource(p.SelectedItem) ? p.SelectedItem : null, 10000);
            return false;
        }

        private static bool HitPrefix(DiggingTool __instance, float digMultiplier)
        {
            RailPlugin p = RailPlugin.Instance;
            if (p == null || !p.Gameplay || __instance.Player != p.LocalPlayer) return true;
            RaycastHit hit;
            // The hit uses a 3.0 reach, shorter than the 4 used for targeting, and a physics hit
            // so the exact impact point is known.
            if (!RailTerrain.Aim(p.LocalPlayer, 3.0f, out hit)) return true;
            // The collider may belong to a child object, so the target is searched for upward
            // through the parents.
            RailHitTarget target = hit.collider.GetComponentInParent<RailHitTarget>();
            if (target == null) return true;
            // Forwards the hit point and digMultiplier in the request; returning false keeps the
            // tool from digging terrain.
            p.Net.Send(ActionKind.Hit, target.Id, null, 0, hit.point, digMultiplier);
            return false;
        }

        private static void Load(RailPlugin p, RailHitTarget target)
        {
            if (Time.unscaledTime < nextLoad) return;
            // For example, a deposit at t = 5.00 sets nextLoad to 5.12; calls at 5.05 are dropped
            // and the next send happens at 5.12 or later.
            nextLoad = Time.unscaledTime + 0.12f;
            // The current equipment slot travels in the request's amount field.
            p.Net.Send(ActionKind.Deposit, target.Id, p.SelectedItem, p.LocalPlayer.PlayerEquipment.CurrentSlot);
        }

        public static void Update(RailPlugin p)
        {
            if (!p.Gameplay || p.LocalPlayer.PlayerEquipment.HasCarriable()) return;
            RailHitTarget target = RailTerrain.Target(p.LocalPlayer, 4f);
            if (target == null) return;
            // Deposits repeat for as long as the primary action is held, because PrimaryPrefix
            // only sees press and release events.
            if (target.Kind == RailTargetKind.Cart && p.Bridge.IsResource(p.SelectedItem) && InputManager.PlayerInputActions.Player.PrimaryAction.IsPressed()) Load(p, target);
            if (Time.unscaledTime >= nextStat && Hud.Instance != null)
            {
                nextStat = Time.unscaledTime + 0.2f;
                Hud.Instance.ShowInteractionStatInfoLabel(target.GetInteractionStatInfo(), target);
                Hud.Instance.ShowInteractionLabel(target.GetInteractionText(), target.GetInteractionInput());
            }
        }
    }
}
