/*
 * Harmony postfix on PunManager.Start that attaches a StrengthManager, a HealthManager and a
 * ScoutMarker component to the same object. Each is added only when absent, so running Start again
 * never stacks duplicate components.
 */
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;
using SynoRio.Roles.Patches;


namespace SynoRio
{
    [HarmonyPatch(typeof(PunManager))]
    internal static class PunManagerPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        static void Start_Postfix(PunManager __instance)
        {
            if (__instance.GetComponent<StrengthManager>() == null)
            {
                __instance.AddComponent<StrengthManager>();
            }
            if (__instance.GetComponent<HealthManager>() == null)
            {
                __instance.AddComponent<HealthManager>();
            }
            if (__instance.GetComponent<ScoutMarker>() == null)
            {
                __instance.AddComponent<ScoutMarker>();
            }
        }
    }
}
