/*
 * Hides a grabbable object without destroying it. Store turns off its enabled colliders and
 * renderers and holds off its deactivation indefinitely. Restore turns exactly those parts back on
 * and resets the deactivation override.
 */
using System;
using UnityEngine;

namespace SynoRio.Roles;

/// <summary>Keeps one PhysGrabObject alive while hiding it from the scene.</summary>
internal sealed class StowedCargo : MonoBehaviour
{
    private PhysGrabObject item;
    private Collider[] colliders = Array.Empty<Collider>();
    private Renderer[] renderers = Array.Empty<Renderer>();

    internal bool Stored { get; private set; }

    internal void Store(PhysGrabObject target)
    {
        if (Stored) return;

        item = target;
        // Only parts enabled at store time are recorded, so parts that were already off stay off
        // after Restore.
        colliders = Array.FindAll(target.GetComponentsInChildren<Collider>(true),
            collider => collider.enabled);
        renderers = Array.FindAll(target.GetComponentsInChildren<Renderer>(true),
            renderer => renderer.enabled);
        foreach (var collider in colliders) collider.enabled = false;
        foreach (var renderer in renderers) renderer.enabled = false;

        Stored = true;
        enabled = true;
        target.OverrideDeactivate(float.PositiveInfinity);
    }

    internal void Restore()
    {
        // Parts destroyed while stowed are skipped, and the override is reset only on a living
        // item.
        if (!Stored) return;

        Stored = false;
        enabled = false;
        foreach (var collider in colliders)
            if (collider != null) collider.enabled = true;
        foreach (var renderer in renderers)
            if (renderer != null) renderer.enabled = true;
        if (item != null && !item.dead) item.OverrideDeactivateReset();
        item = null;
        colliders = Array.Empty<Collider>();
        renderers = Array.Empty<Renderer>();
    }
}
