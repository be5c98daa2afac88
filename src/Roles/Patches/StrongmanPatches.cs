/*
 * Adds Strongman gameplay. A prefix scales the third argument of SemiFunc.EnemyOvercharge when the
 * local player has the Strongman role. Every world-space value UI gets a second label showing the
 * mass and size class of the valuable a live local Strongman is holding. Install patches grabber
 * and melee methods at runtime: IL reads of PhysGrabber.grabStrength and grabRange are swapped for
 * calls into RoleGameplayRelay, so every read gets the role-adjusted value. The C key requests
 * inspiration through the avatar's relay.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace SynoRio.Roles.Patches;

[HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.EnemyOvercharge))]
internal static class StrongmanFatiguePatches
{
    [HarmonyPrefix]
    internal static void ReduceEnemyFatigue(ref float __2)
    {
        // The value is multiplied by the setting's percent, so 50 halves it and 100 leaves it
        // unchanged.
        if (RoleGameplayRelay.HasAssignedRole(PlayerAvatar.instance, RoleId.Strongman)) __2 *= RoleTuning.EnemyGrabFatiguePercent.Value / 100f;
    }
}

/// <summary>
/// The Awake postfix adds this component to each WorldSpaceUIValue and reuses that UI's price text
/// as the reference for layout.
/// </summary>
[HarmonyPatch(typeof(WorldSpaceUIValue), nameof(WorldSpaceUIValue.Awake))]
internal sealed class StrongmanHeldItemHud : MonoBehaviour
{
    private WorldSpaceUIValue value;
    private TextMeshProUGUI price;
    private TextMeshProUGUI details;
    private PhysGrabObject describedItem;
    private float describedMass;
    private bool describedInRussian;

    [HarmonyPostfix]
    private static void Attach(WorldSpaceUIValue __instance)
    {
        var hud = __instance.gameObject.AddComponent<StrongmanHeldItemHud>();
        hud.value = __instance;
        hud.price = __instance.text;
    }

    private void LateUpdate()
    {
        var local = PlayerAvatar.instance;
        // Only the component on the current WorldSpaceUIValue.instance draws. Every other case
        // hides the label and resets the cache.
        if (value != WorldSpaceUIValue.instance || price == null || !price.isActiveAndEnabled ||
            Sender.manager?.LocalRole != RoleId.Strongman || !RoleGameplayRelay.InPlay || !RoleGameplayRelay.Alive(local) || !local.isLocal)
        {
            Hide();
            return;
        }
        var grabber = local.physGrabber;
        PhysGrabObject item = grabber != null && grabber.grabbed ? grabber.grabbedPhysGrabObject : null;
        // Writing !(massOriginal > 0f) also rejects NaN, and the infinity check rejects unbounded
        // mass, so the grams text always gets a finite positive number.
        if (item == null || !item.isActiveAndEnabled || item.dead || item.isPlayer || item.isEnemy ||
            item.GetComponent<ValuableObject>() == null || !(item.massOriginal > 0f) || float.IsInfinity(item.massOriginal))
        {
            Hide();
            return;
        }
        if (details == null) details = CreateLabel();
        bool russian = ModLocalization.IsRussian;
        // The text is rebuilt only when the item, its mass or the language changes. The position
        // is updated every frame.
        if (describedItem != item || describedMass != item.massOriginal || describedInRussian != russian)
        {
            describedItem = item;
            describedMass = item.massOriginal;
            describedInRussian = russian;
            // Tiny and Small share the "Small" label, and every type other than Medium falls
            // through to "Large".
            string size = (ValuableVolume.Type)RoleGameplayRelay.CargoSize(item) switch
            {
                ValuableVolume.Type.Tiny or ValuableVolume.Type.Small => ModLocalization.Text("Small", "Мелкий"),
                ValuableVolume.Type.Medium => ModLocalization.Text("Medium", "Средний"),
                _ => ModLocalization.Text("Large", "Крупный"),
            };
            // massOriginal × 1000 is rounded to no decimals, so 1.25 becomes 1,250, with grouping
            // taken from the mod's number culture.
            string grams = (describedMass * 1000d).ToString("N0", ModLocalization.NumberCulture);
            details.text = grams + ModLocalization.Text(" g", " г") + " · " + size;
        }
        var detailsRect = details.rectTransform;
        var priceRect = price.rectTransform;
        // When the price label is showing this same item, the details are stacked under it,
        // lowered by 0.85 of the scaled font size. Otherwise they are placed at the item's screen
        // position, using the value UI's scale and offset.
        if (value.currentPhysGrabObject == item)
        {
            detailsRect.localScale = priceRect.localScale;
            detailsRect.anchoredPosition = priceRect.anchoredPosition - Vector2.up * (price.fontSize * detailsRect.localScale.y * 0.85f);
        }
        else
        {
            detailsRect.localScale = value.scale;
            detailsRect.anchoredPosition = SemiFunc.UIWorldToCanvasPosition(item.centerPoint) + value.positionOffset;
        }
        details.enabled = true;
    }

    /// <summary>
    /// The label copies the price text's parent, anchors, pivot, size, font and alignment. Its size
    /// is 60% of the value text size, and it does not block raycasts.
    /// </summary>
    private TextMeshProUGUI CreateLabel()
    {
        var go = new GameObject("SyvoLor Held Item Details", typeof(RectTransform));
        go.layer = price.gameObject.layer;
        var text = go.AddComponent<TextMeshProUGUI>();
        var source = price.rectTransform;
        var target = text.rectTransform;
        target.SetParent(source.parent, false);
        target.anchorMin = source.anchorMin;
        target.anchorMax = source.anchorMax;
        target.pivot = source.pivot;
        target.sizeDelta = source.sizeDelta;
        target.localRotation = source.localRotation;
        text.font = price.font;
        text.fontSharedMaterial = price.fontSharedMaterial;
        text.fontStyle = price.fontStyle;
        text.fontSize = value.textSizeValue * 0.6f;
        text.alignment = price.alignment;
        text.color = new Color(0.95f, 0.96f, 1f);
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        text.richText = false;
        text.raycastTarget = false;
        ModLocalization.EnsureCyrillicFallback(text);
        return text;
    }

    private void Hide()
    {
        describedItem = null;
        if (details != null) details.enabled = false;
    }

    private void OnDisable() => Hide();
    /// <summary>
    /// The label lives under the price's parent rather than under this object, so it must be
    /// destroyed explicitly.
    /// </summary>
    private void OnDestroy() { if (details != null) Destroy(details.gameObject); }
}

internal static class StrongmanPatches
{
    internal static void Install(Harmony harmony)
    {
        // Methods that cannot be found are skipped, so a missing target causes no patch and no
        // error.
        var standardStrength = new[]
        {
            (typeof(PhysGrabObject), nameof(PhysGrabObject.PhysicsGrabbingManipulation)),
            (typeof(PhysGrabObject), nameof(PhysGrabObject.GrabTorqueGet)),
            (typeof(PhysGrabber), nameof(PhysGrabber.ObjectTurning)),
            (typeof(ItemMelee), nameof(ItemMelee.MeleeStrengthBonus)),
        };
        var strength = new HarmonyMethod(typeof(StrongmanPatches), nameof(UseInspiredStrength));
        foreach (var target in standardStrength)
        {
            var method = AccessTools.Method(target.Item1, target.Item2);
            if (method != null) harmony.Patch(method, transpiler: strength);
        }

        var range = new HarmonyMethod(typeof(StrongmanPatches), nameof(UseEffectiveRange));
        foreach (var name in new[] { "GrabStateClimb", "Update", "PhysGrabLogic", "RayCheck" })
        {
            var method = AccessTools.Method(typeof(PhysGrabber), name);
            if (method != null) harmony.Patch(method, transpiler: range);
        }
    }

    internal static void UpdateLocalPlayer(PlayerController controller)
    {
        // The key check comes first, so the other conditions are only evaluated in the frame C is
        // pressed.
        if (!Input.GetKeyDown(KeyCode.C) || controller == null || controller.InputDisableTimer > 0f ||
            GameDirector.instance == null || GameDirector.instance.DisableInput ||
            (ChatManager.instance != null && ChatManager.instance.chatActive) ||
            (MenuManager.instance != null && MenuManager.instance.textInputActive)) return;
        var local = PlayerAvatar.instance;
        if (local != null) local.GetComponent<RoleGameplayRelay>()?.RequestInspiration();
    }

    private static IEnumerable<CodeInstruction> UseInspiredStrength(IEnumerable<CodeInstruction> instructions)
        => ReplaceRead(instructions, nameof(PhysGrabber.grabStrength), nameof(EffectiveStrength));

    private static IEnumerable<CodeInstruction> UseEffectiveRange(IEnumerable<CodeInstruction> instructions)
        => ReplaceRead(instructions, nameof(PhysGrabber.grabRange), nameof(EffectiveRange));

    /// <summary>
    /// Each ldfld of the named PhysGrabber field becomes a call to a static method that takes the
    /// PhysGrabber and returns a float. The same instance that ldfld would consume is passed in, so
    /// the stack stays balanced. Stores to the field and reads of other fields are left unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceRead(IEnumerable<CodeInstruction> instructions, string fieldName, string methodName)
    {
        FieldInfo field = AccessTools.Field(typeof(PhysGrabber), fieldName);
        MethodInfo read = AccessTools.Method(typeof(StrongmanPatches), methodName);
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = read;
            }
            yield return instruction;
        }
    }

    private static float EffectiveStrength(PhysGrabber grabber) => RoleGameplayRelay.InspiredGrabStrength(grabber);
    private static float EffectiveRange(PhysGrabber grabber) => RoleGameplayRelay.EffectiveGrabRange(grabber);
}
