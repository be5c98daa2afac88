/*
 * Installs Harmony prefixes on PhysGrabObject's local and networked grab-start methods, so that
 * starting a grab first releases the item from the relay's magnet top slot. EnsureInstalled can be
 * called repeatedly: each method is patched at most once, and the installed flag is set only once
 * both patches exist. If a method is missing, later calls retry and skip whatever is already
 * patched. The RPC prefix releases only when the message sender owns the grabber's view. Any
 * exception in a prefix is logged rather than thrown into the game's grab path.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace SynoRio.Roles;

internal static class MagnetSlotPatches
{
    private static bool installed;
    private static bool grabStartedPatched;
    private static bool grabStartedRpcPatched;

    internal static void EnsureInstalled()
    {
        if (installed) return;

        try
        {
            var harmony = new Harmony("SyvoLor.MagnetSlots");
            MethodInfo local = AccessTools.Method(typeof(PhysGrabObject), "GrabStarted");
            if (local != null && !grabStartedPatched)
            {
                harmony.Patch(local,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(MagnetSlotPatches), nameof(BeforeGrabStarted))));
                grabStartedPatched = true;
            }

            MethodInfo remote = AccessTools.Method(typeof(PhysGrabObject), "GrabStartedRPC");
            if (remote != null && !grabStartedRpcPatched)
            {
                harmony.Patch(remote,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(MagnetSlotPatches), nameof(BeforeGrabStartedRpc))));
                grabStartedRpcPatched = true;
            }

            // Stays false if either target method was not found, so the next call tries the
            // missing patch again.
            installed = grabStartedPatched && grabStartedRpcPatched;
        }
        catch (Exception error)
        {
            LogError($"Magnet top-slot grab patch failed: {error}");
        }
    }


    private static void LogError(string message)
    {
        // Falls back to Unity's own log if the plugin logger throws.
        try { SynoRioPlugin.Logger.LogError(message); }
        catch { Debug.LogError(message); }
    }

    private static void BeforeGrabStarted(PhysGrabObject __instance)
    {
        try { RoleGameplayRelay.ReleaseTopSlotForGrab(__instance); }
        catch (Exception error) { LogError($"Magnet top-slot grab release failed: {error}"); }
    }

    private static void BeforeGrabStartedRpc(
        PhysGrabObject __instance,
        int __0,
        PhotonMessageInfo __1)
    {
        try
        {
            // __0 and __1 are Harmony's positional bindings for the RPC's first two arguments: the
            // grabber's view id and the Photon message info.
            PhysGrabber grabber = PhotonView.Find(__0)?.GetComponent<PhysGrabber>();
            if (grabber == null || grabber.photonView == null ||
                grabber.photonView.Owner == null || __1.Sender == null ||
                __1.Sender.ActorNumber != grabber.photonView.Owner.ActorNumber)
            {
                return; // invalid callback; let the stock RPC reject it
            }
            RoleGameplayRelay.ReleaseTopSlotForGrab(__instance);
        }
        catch (Exception error)
        {
            LogError($"Magnet top-slot remote grab release failed: {error}");
        }
    }
}
