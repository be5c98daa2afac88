/*
 * Lets a Strongman store carried objects in inventory spots, and keeps the rest of the inventory
 * away from those spots. Pressing a spot asks the role relay either to store the grabbed object or
 * to empty the spot. The host refuses equips into a spot holding cargo, and free-spot searches
 * skip such spots. While a spot holds cargo, its label shows the cargo's value or weight and is
 * restored afterwards. The host drops all cargo before a level change.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Runtime.CompilerServices;
using SynoRio.Roles;

namespace SynoRio.Roles.Patches;

/// <summary>Strongman's three-slot cargo storage through the game's normal inventory UI.</summary>
[HarmonyPatch]
internal static class CargoInventoryPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventorySpot), nameof(InventorySpot.HandleInput))]
    private static bool HandleCargoSlot(InventorySpot __instance)
    {
        var player = PlayerAvatar.instance;
        // A player who is not a living Strongman with input enabled gets the game's normal slot
        // handling.
        if (player == null || !RoleGameplayRelay.Alive(player)
            || !RoleGameplayRelay.HasAssignedRole(player, RoleId.Strongman)
            || PlayerController.instance == null || PlayerController.instance.InputDisableTimer > 0f)
            return true;
        var relay = player.GetComponent<RoleGameplayRelay>();
        var grabber = player.physGrabber;
        int slot = __instance.inventorySpotIndex;
        // A spot holding cargo never runs the game's handler, and it is emptied only when nothing
        // is grabbed, so pressing it while holding something does nothing.
        if (relay.CargoAt(slot) != null) { if (!grabber.grabbed) relay.RequestCargoSlot(slot, null); return false; }
        var carried = grabber.grabbed ? grabber.grabbedPhysGrabObject : null;
        // Storing needs an unoccupied spot and a grabbed object that qualifies as cargo; otherwise
        // the game handles the press.
        if (__instance.IsOccupied() || !RoleGameplayRelay.IsCargoCandidate(carried)) return true;
        relay.RequestCargoSlot(slot, carried);
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.RPC_RequestEquip))]
    private static bool KeepCargoSlot(int __0, int __1)
    {
        if (!RoleGameplayRelay.InPlay || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
        // The first argument is used as the spot index, and the second finds the requester by
        // Photon ID in multiplayer (the local player otherwise). Returning false blocks an equip
        // into a spot holding that player's cargo.
        var who = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance;
        if (who == null) return true;
        var relay = who.GetComponent<RoleGameplayRelay>();
        return relay is null || relay.CargoAt(__0) == null;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetFirstFreeInventorySpotIndex))]
    private static void SkipCargoSlots(Inventory __instance, ref int __result)
    {
        var player = PlayerAvatar.instance;
        var relay = player != null ? player.GetComponent<RoleGameplayRelay>() : null;
        // Only the local player's cargo is considered. Example: if spot 0 holds cargo, spot 1 is
        // occupied and spot 2 is free, the result becomes 2; if no such spot exists, it becomes
        // -1.
        if (relay == null || relay.CargoAt(__result) == null) return;
        var spots = __instance.GetAllSpots();
        for (int i = 0; i < spots.Count; i++)
            if (spots[i] != null && !spots[i].IsOccupied() && relay.CargoAt(i) == null)
            { __result = i; return; }
        __result = -1;
    }

    /// <summary>
    /// Snapshot of a spot label's settings, taken when cargo first appears, plus the last cargo
    /// values shown and their rendered text.
    /// </summary>
    private sealed class SlotLabel
    {
        internal string OriginalText;
        internal float FontSize;
        internal float FontSizeMin;
        internal float FontSizeMax;
        internal bool AutoSizing;
        internal bool WordWrapping;
        internal bool RichText;
        internal TextAlignmentOptions Alignment;
        internal Vector2 SizeDelta;
        internal Vector2 AnchoredPosition;
        internal (float Kilograms, int Worth, bool Russian)? Cargo;
        internal string CargoText = string.Empty;
    }

    private static readonly ConditionalWeakTable<InventorySpot, SlotLabel> Labels = new();

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventorySpot), nameof(InventorySpot.Update))]
    private static void RefreshLabels(InventorySpot __instance)
    {
        var label = __instance.noItem;
        if (label == null) return;
        var player = PlayerAvatar.instance;
        var relay = player != null ? player.GetComponent<RoleGameplayRelay>() : null;
        int slot = __instance.inventorySpotIndex;
        var cargo = relay?.CargoAt(slot);
        // Spots that have never held cargo return here every frame without creating any state.
        if (!Labels.TryGetValue(__instance, out var state) && cargo == null) return;
        state ??= Labels.GetValue(__instance, static _ => new SlotLabel());
        if (cargo is { } loaded && !__instance.IsOccupied())
        {
            var next = (loaded.Kilograms, loaded.Worth, ModLocalization.IsRussian);
            // The text is rebuilt only when weight, worth or language differ from the last values
            // shown. A worth above zero shows dollars; otherwise the weight is shown.
            if (state.Cargo is not (var previous, var previousWorth, var previousRussian)
                || previous != next.Kilograms || previousWorth != next.Worth || previousRussian != next.Item3)
            {
                state.Cargo = next;
                string value = loaded.Worth > 0 ? "$" + SemiFunc.DollarGetString(loaded.Worth) : Weight(loaded.Kilograms);
                // The spot number remains readable above the loaded item's value.
                state.CargoText = $"{slot + 1}\n<size=65%>{value}</size>";
            }
            ShowCargoPrice(label, state);
            return;
        }
        // Once the cargo is gone or the spot is occupied, the snapshot is restored a single time
        // and then cleared, so the next cargo takes a fresh one.
        if (state.OriginalText != null)
        {
            label.text = state.OriginalText;
            label.enableWordWrapping = state.WordWrapping;
            label.enableAutoSizing = state.AutoSizing;
            label.richText = state.RichText;
            label.fontSizeMin = state.FontSizeMin;
            label.fontSizeMax = state.FontSizeMax;
            label.fontSize = state.FontSize;
            label.alignment = state.Alignment;
            label.rectTransform.sizeDelta = state.SizeDelta;
            label.rectTransform.anchoredPosition = state.AnchoredPosition;
            state.OriginalText = null;
            state.Cargo = null;
        }
    }

    private static void ShowCargoPrice(TextMeshProUGUI label, SlotLabel state)
    {
        if (state.OriginalText == null)
        {
            // Remember the slot's own label so it can be restored once the cargo leaves.
            state.OriginalText = label.text;
            state.FontSize = label.fontSize;
            state.FontSizeMin = label.fontSizeMin;
            state.FontSizeMax = label.fontSizeMax;
            state.AutoSizing = label.enableAutoSizing;
            state.WordWrapping = label.enableWordWrapping;
            state.RichText = label.richText;
            state.Alignment = label.alignment;
            state.SizeDelta = label.rectTransform.sizeDelta;
            state.AnchoredPosition = label.rectTransform.anchoredPosition;
            label.enableWordWrapping = false;
            label.enableAutoSizing = true;
            label.richText = true;
            label.alignment = TextAlignmentOptions.Center;
            // Prepare a smaller second line without forcing it to look tiny in the normal spot.
            label.fontSizeMin = Mathf.Min(4f, state.FontSize);
            label.fontSizeMax = state.FontSize;
            label.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(label.rectTransform.rect.height, state.FontSize * 1.8f));
            label.rectTransform.anchoredPosition = state.AnchoredPosition + Vector2.up * (state.FontSize * 0.25f);
            ModLocalization.EnsureCyrillicFallback(label);
        }
        // Only assign the text when it changed, so the mesh is not rebuilt every frame.
        if (label.text != state.CargoText) label.text = state.CargoText;
    }

    /// <summary>
    /// Rounds up to a tenth: 2.31 gives CeilToInt(23.1) = 24, so "2.4", while 3.0 gives "3" because
    /// the decimal is optional.
    /// </summary>
    private static string Number(float kilograms) => (Mathf.CeilToInt(kilograms * 10f) / 10f)
        .ToString("0.#", ModLocalization.NumberCulture);
    private static string Weight(float kilograms) => Number(kilograms) + ModLocalization.Text(" kg", " кг");

    // Drop all stored cargo before the level changes.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    private static void ReturnCargoBeforeLevelChange()
    {
        if (!RoleGameplayRelay.InPlay || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var player in SemiFunc.PlayerGetAll())
            if (player != null) player.GetComponent<RoleGameplayRelay>()?.DropAllCargo();
    }
}
