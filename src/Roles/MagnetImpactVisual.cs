/*
 * Spawns a short burst of physics cubes at a point. Spawn makes 6 or 10 randomly sized cube shards
 * under one root, removes their colliders, and gives each a light rigidbody with an outward,
 * upward kick and a spin. The root is destroyed 1.15 seconds later, taking the shards with it. Any
 * exception is caught and logged as a warning rather than passed on.
 */
using System;
using UnityEngine;

namespace SynoRio.Roles;

/// Temporary slab fragments for a loaded hoverboard impact. The material is a steel-tinted clone
/// of the primitive's default material, created once and shared.
internal static class MagnetImpactVisual
{
    /// <summary>
    /// Created from the first shard's renderer, then reused by every later call. HideAndDontSave
    /// keeps it out of scene saves and out of unused-asset unloading.
    /// </summary>
    private static Material? shardMaterial;
    private static readonly Color SteelColor = new(0.62f, 0.65f, 0.69f, 1f);

    internal static void Spawn(Vector3 position, bool large)
    {
        try
        {
            int count = large ? 10 : 6;
            float size = large ? 0.07f : 0.045f;
            var root = new GameObject("SyvoLor Magnet Impact Shards");
            root.transform.position = position;
            for (int i = 0; i < count; i++)
            {
                var shard = GameObject.CreatePrimitive(PrimitiveType.Cube);
                shard.name = "SyvoLor Magnet Shard";
                shard.transform.SetParent(root.transform, worldPositionStays: false);
                shard.transform.localPosition = UnityEngine.Random.insideUnitSphere * (large ? 0.06f : 0.04f);
                shard.transform.localRotation = UnityEngine.Random.rotation;
                shard.transform.localScale = new Vector3(
                    size * UnityEngine.Random.Range(0.55f, 1.25f),
                    size * UnityEngine.Random.Range(0.45f, 1.10f),
                    size * UnityEngine.Random.Range(0.75f, 1.35f));
                var collider = shard.GetComponent<Collider>();
                // Removed immediately, so the shards fly through geometry and each other.
                if (collider != null) UnityEngine.Object.DestroyImmediate(collider);
                var renderer = shard.GetComponent<Renderer>();
                if (renderer != null) renderer.sharedMaterial = ShardMaterial(renderer);
                var body = shard.AddComponent<Rigidbody>();
                body.mass = 0.02f;
                body.useGravity = true;
                float shatter = large ? 4.2f : 3.1f;
                // VelocityChange ignores mass. The upward bias shifts the vertical kick to between
                // -0.45 and 1.55 times the shatter value.
                body.AddForce((UnityEngine.Random.insideUnitSphere + Vector3.up * 0.55f) * shatter, ForceMode.VelocityChange);
                body.AddTorque(UnityEngine.Random.insideUnitSphere * (large ? 5f : 3f), ForceMode.VelocityChange);
            }
            UnityEngine.Object.Destroy(root, 1.15f);
        }
        catch (Exception e)
        {
            // If the plugin logger itself throws, the warning falls back to Unity's Debug log.
            try { SynoRioPlugin.Logger.LogWarning("Magnet impact shatter failed: " + e.Message); }
            catch { Debug.LogWarning("Magnet impact shatter failed: " + e.Message); }
        }
    }

    private static Material ShardMaterial(Renderer renderer)
    {
        // Only the first renderer seen serves as the template; later renderers just receive the
        // cached clone.
        if (shardMaterial != null) return shardMaterial;
        shardMaterial = new Material(renderer.sharedMaterial)
        {
            name = "SyvoLor Magnet Impact Shard",
            hideFlags = HideFlags.HideAndDontSave
        };
        shardMaterial.color = SteelColor;
        return shardMaterial;
    }
}
