/*
 * Flies a purely visual steel shot along a straight line and plays its impact feedback, with every
 * call tied to the same integer key. Spawn builds the object, its trail and its model, then
 * registers it. StopAt later ends that flight at the reported point; if the object is already
 * gone, it plays the impact directly instead. Three static tables link the calls by key: the live
 * projectile, whether the shot was large, and whether its impact has already been shown. This
 * keeps a repeated stop report for one key from replaying the impact.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SynoRio.Roles
{
    internal sealed class MagnetProjectile : MonoBehaviour
    {
        /// <summary>
        /// Live projectile for each key. Entries leave through OnDestroy or ClearFor, so the lookup
        /// in StopAt fails once the object is gone.
        /// </summary>
        private static readonly Dictionary<int, MagnetProjectile> Active = new Dictionary<int, MagnetProjectile>();
        /// <summary>
        /// Size of each spawned key, kept after the object is destroyed so a late StopAt can still
        /// choose the large feedback.
        /// </summary>
        private static readonly Dictionary<int, bool> KnownLarge = new Dictionary<int, bool>();
        /// <summary>
        /// Keys whose impact has already played. Spawn removes the key, so a reused key can show a
        /// new impact.
        /// </summary>
        private static readonly HashSet<int> KnownImpacted = new HashSet<int>();
        private static Material trailMaterial;

        private int key;
        private Vector3 start;
        private Vector3 end;
        private float duration;
        private float elapsed;
        private bool large;
        private bool hitSurface;
        private bool wall;
        private bool arrived;
        private bool impactPlayed;

        internal static void Spawn(int key, Vector3 origin, Vector3 direction, bool large)
        {
            // A zero or near-zero direction cannot be normalized or aimed, so no sound or object
            // is created.
            if (direction.sqrMagnitude <= 0.0001f) return;
            direction.Normalize();
            // The flight path always has this fixed length; only StopAt shortens it.
            float distance = 60f;
            MagnetShotAudio.PlayShoot(origin);

            var root = new GameObject("SyvoLor Magnet Steel Shot");
            root.transform.position = origin;
            root.transform.rotation = Quaternion.LookRotation(direction);

            float visualScale = 1f;
            // If the model fails, a flying object with its trail still remains, just without a
            // mesh.
            try
            {
                var visual = MagnetShotAudio.CreateProjectileModel(large, out visualScale);
                visual.transform.SetParent(root.transform, false);
                visual.transform.localPosition = Vector3.zero;
                // visualScale is a scale factor, not a size: the model is multiplied by it to
                // reach its target diameter.
                visual.transform.localScale = Vector3.one * visualScale;
            }
            catch (Exception ex) { SynoRioPlugin.Logger.LogWarning("Magnet flight visual fallback: " + ex.Message); }

            var trail = root.AddComponent<TrailRenderer>();
            trail.time = 0.09f;
            trail.minVertexDistance = 0.02f;
            trail.startWidth = large ? 0.14f : 0.08f;
            trail.endWidth = 0.01f;
            trail.numCapVertices = 2;
            // Kept off so that the object's lifetime is controlled only by the Destroy calls in
            // Update and Stop.
            trail.autodestruct = false;
            var material = CreateTrailMaterial();
            if (material != null) trail.material = material;
            trail.startColor = new Color(0.78f, 0.9f, 1f, 0.85f);
            trail.endColor = new Color(0.78f, 0.9f, 1f, 0f);

            var projectile = root.AddComponent<MagnetProjectile>();
            projectile.key = key;
            projectile.start = origin;
            projectile.end = origin + direction * distance;
            projectile.duration = MagnetShotRules.FlightDuration(distance);
            projectile.large = large;
            projectile.hitSurface = false;
            projectile.elapsed = 0f;
            projectile.arrived = false;
            projectile.impactPlayed = false;
            // Overwrites any earlier projectile with the same key. That older object keeps flying
            // on its own timer, and its OnDestroy will not remove this new entry.
            Active[key] = projectile;
            KnownLarge[key] = large;
            KnownImpacted.Remove(key);
        }

        internal static void StopAt(int key, Vector3 impact, bool hitSurface, bool wall)
        {
            MagnetProjectile projectile;
            if (Active.TryGetValue(key, out projectile) && projectile != null)
            {
                projectile.Stop(impact, hitSurface, wall);
                return;
            }
            // A muzzle facing a wall can report this almost immediately; draw it without waiting for Start.
            if (hitSurface && KnownImpacted.Add(key))
            {
                // Unknown keys default to small, because TryGetValue leaves the flag false.
                bool large; KnownLarge.TryGetValue(key, out large); ImpactFeedback(impact, large, wall);
            }
        }

        internal static void ClearFor(int viewId)
        {
            // Keys are gathered first, because removing entries while enumerating the dictionary
            // would throw.
            var keys = new List<int>();
            foreach (var item in Active)
                if (viewId == 0 || item.Key / 100003 == viewId) keys.Add(item.Key);
            foreach (int foundKey in keys)
            {
                if (Active[foundKey] != null) UnityEngine.Object.Destroy(Active[foundKey].gameObject);
                Active.Remove(foundKey); KnownLarge.Remove(foundKey); KnownImpacted.Remove(foundKey);
            }
        }

        private void Update()
        {
            if (arrived) return;
            elapsed += Time.deltaTime;
            // Moves at constant speed from start to end. A duration at or below 0.0001 jumps
            // straight to the end.
            float t = duration <= 0.0001f ? 1f : Mathf.Clamp01(elapsed / duration);
            transform.position = Vector3.Lerp(start, end, t);
            if (t >= 1f)
            {
                arrived = true;
                transform.position = end;
                // Reaching the end without a StopAt plays no impact. The 0.75 s delay outlasts the
                // 0.09 s trail.
                UnityEngine.Object.Destroy(gameObject, 0.75f);
            }
        }

        /// <summary>
        /// Setting arrived stops Update, so the shot stays at the impact point until it is
        /// destroyed 0.12 s later. A stop that is not a surface hit shows nothing.
        /// </summary>
        private void Stop(Vector3 impact, bool surface, bool wall)
        {
            end = impact;
            hitSurface = surface;
            this.wall = wall;
            transform.position = impact;
            arrived = true;
            if (surface) PlayImpact();
            UnityEngine.Object.Destroy(gameObject, 0.12f);
        }

        private void PlayImpact()
        {
            // Guards this instance, while KnownImpacted also blocks the fallback in StopAt for the
            // same key.
            if (impactPlayed) return;
            impactPlayed = true;
            KnownImpacted.Add(key);
            ImpactFeedback(end, large, wall);
        }

        private static void ImpactFeedback(Vector3 position, bool large, bool wall)
        {
            // Walls get the magnet impact visual and cue. Other surfaces use the game's physics
            // impact effect and the borrowed hit sound. Large shots add the explosion effect
            // either way, and that effect plays its own sound.
            if (wall)
            {
                MagnetImpactVisual.Spawn(position, large);
                RoleAudio.PlayAtPoint(RoleCue.MagnetImpact, position, 1f);
            }
            else
            {
                if (AssetManager.instance != null) AssetManager.instance.PhysImpactEffect(position);
                MagnetShotAudio.PlayHit(position);
            }
            if (large) MagnetExplosionVisual.Spawn(position);
        }

        private void OnDestroy()
        {
            MagnetProjectile projectile;
            // Only removes the entry if it still points to this object, since a later Spawn with
            // the same key may have replaced it.
            if (Active.TryGetValue(key, out projectile) && projectile == this) Active.Remove(key);
        }

        private static Material CreateTrailMaterial()
        {
            // One shared material serves all trails and is created on first use. It is null when
            // neither shader exists, which leaves the trail's default material in place.
            if (trailMaterial != null) return trailMaterial;
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null) return null;
            // HideAndDontSave keeps the cached material alive and out of the hierarchy across
            // scene loads.
            trailMaterial = new Material(shader) { name = "SyvoLor Magnet Shot Trail", hideFlags = HideFlags.HideAndDontSave };
            trailMaterial.color = Color.white;
            return trailMaterial;
        }
    }
}
