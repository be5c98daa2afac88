/*
 * Loads a zero-gravity staff projectile from Resources, reads its area-of-effect component and the
 * effect prefab it refers to through reflection, and keeps both in static fields so later calls
 * skip the load. Duration picks a random time between the component's minimum and maximum. Apply
 * spawns the effect prefab at a player and configures it, either through the single-player setup
 * or through a network Setup method found by name. Both methods call LoadTemplate themselves and
 * return 0 or false when it fails.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SynoRio.Roles;

// Applies the zero-gravity staff's area effect directly to a single player.
internal static class MageZeroGravity
{
    private const string StaffProjectilePath = "Effects/Slow Projectile - Zero Gravity Staff";

    private static Component area;
    private static GameObject effectPrefab;
    // The network Setup() asks for the resource path the prefab was spawned from; store
    // it when we cache the prefab.
    private static string effectPath = string.Empty;

    internal static bool Available => LoadTemplate();

    // Field lookups go by name; the template is cached once it loads successfully.
    private static bool LoadTemplate()
    {
        // The cache counts as loaded only when both values are set, so a partial load is attempted
        // again on each call.
        if (effectPrefab != null && area != null) return true;

        GameObject projectile = Resources.Load<GameObject>(StaffProjectilePath);
        area = projectile != null ? projectile.GetComponentInChildren<SemiAreaOfEffect>(true) : null;
        if (area == null) return false;

        // The field holds either a GameObject or a wrapper object; the wrapper case is handled
        // below.
        object prefab = AccessTools.Field(typeof(SemiAreaOfEffect), "semiAffectPrefab").GetValue(area);
        effectPrefab = prefab as GameObject;
        // effectPath is filled only in the wrapper case, so it keeps its previous value, initially
        // empty, when the field holds the GameObject directly.
        if (effectPrefab == null && prefab != null)
        {
            effectPrefab = AccessTools.Property(prefab.GetType(), "Prefab")?.GetValue(prefab) as GameObject;
            effectPath = AccessTools.Property(prefab.GetType(), "ResourcePath")?.GetValue(prefab) as string ?? string.Empty;
        }
        return effectPrefab != null;
    }

    internal static float Duration()
    {
        if (!LoadTemplate()) return 0f;
        // The unboxing casts need both fields to be stored as float.
        float min = (float)AccessTools.Field(typeof(SemiAreaOfEffect), "affectTimeMin").GetValue(area);
        float max = (float)AccessTools.Field(typeof(SemiAreaOfEffect), "affectTimeMax").GetValue(area);
        // Random.Range with floats can return either bound, so a range of 3 to 5 gives a value
        // from 3 through 5.
        return Random.Range(min, max);
    }

    /// <summary>
    /// endTime is only passed to the five-parameter network Setup; the other paths ignore it.
    /// </summary>
    internal static bool Apply(PlayerAvatar player, float duration, double endTime)
    {
        if (!LoadTemplate() || player == null || player.tumble == null
            || player.tumble.physGrabObject == null) return false;

        GameObject spawned = Object.Instantiate(effectPrefab, player.transform.position, Quaternion.identity);
        try
        {
            var semi = spawned.GetComponent<SemiAffect>();
            // The null-conditional skips this flag when the field cannot be found.
            AccessTools.Field(typeof(SemiAffect), "staffFeedback")?.SetValue(semi, true);
            semi.direction = player.transform.forward;
            semi.positionOfOriginalAreaOfEffect = player.transform.position;

            if (!SemiFunc.IsMultiplayer())
                semi.SetupSingleplayer(player.transform, player.tumble.physGrabObject, duration, player);
            else
            {
                // The method is looked up by name only, and its parameter count decides which
                // argument list is built.
                MethodInfo setup = AccessTools.Method(typeof(SemiAffect), "Setup");

                // The network Setup overload takes either two or five parameters.
                object[] args = setup.GetParameters().Length == 2
                    ? (object[])[player.photonView.ViewID, duration]
                    : [player.photonView.ViewID, duration, 0, endTime, effectPath];

                setup.Invoke(semi, args);
            }
        }
        catch (System.Exception exception)
        {
            // Destroying the spawned object on any failure keeps a half-configured effect out of
            // the scene.
            Object.Destroy(spawned);
            SynoRioPlugin.Logger.LogError($"Mage Zero Gravity failed: {exception}");
            return false;
        }
        return true;
    }
}
