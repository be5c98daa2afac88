/*
 * Borrows models and sounds from the game's Cart Cannon item for the magnet shot, and reuses the
 * game's explosion prefab as a harmless blast effect. The Template property finds the cannon
 * component lazily and caches it. Each public method falls back to a primitive sphere or a
 * RoleAudio cue when the cannon or its assets are missing, or when the call fails. Borrowed sounds
 * play on temporary spatial objects that destroy themselves after their clip ends.
 * MagnetExplosionVisual loads the explosion prefab from Resources, strips its damage colliders
 * before enabling it, and separately measures its blast radius once.
 */
using System;
using UnityEngine;

namespace SynoRio.Roles
{
    internal static class MagnetShotAudio
    {
        private static readonly Color SteelColor = new Color(0.62f, 0.65f, 0.69f, 1f);
        /// <summary>
        /// The cannon component found by Template; null until a lookup succeeds.
        /// </summary>
        private static ItemCartCannon template;
        /// <summary>
        /// Set once a lookup has been tried with StatsManager available. After that, the result is
        /// reused even when it is null.
        /// </summary>
        private static bool templateChecked;
        /// <summary>
        /// Source of the charge sound now playing, so StopCharge can cut it and PlayCharge can
        /// replace it.
        /// </summary>
        private static AudioSource chargeSource;

        internal static GameObject CreateProjectileModel(bool large, out float diameter)
        {
            // Wanted world diameter of the shot. The out value is the scale factor that reaches
            // it.
            float target = large ? 0.34f : 0.2f;
            var cannon = Template;
            var prefab = cannon != null ? cannon.bulletPrefab : null;
            if (prefab != null)
            {
                try
                {
                    // Only the first mesh that has a renderer, a material and a mesh is copied;
                    // later meshes in the prefab are ignored.
                    foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                    {
                        var sourceRenderer = filter.GetComponent<MeshRenderer>();
                        var mesh = filter.sharedMesh;
                        if (sourceRenderer == null || sourceRenderer.sharedMaterial == null || mesh == null) continue;
                        var model = new GameObject("SyvoLor Cannon Ball Visual");
                        model.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var renderer = model.AddComponent<MeshRenderer>();
                        // Use the game's own metallic shader/material rather than URP-looking primitive shading.
                        renderer.sharedMaterial = sourceRenderer.sharedMaterial;
                        float size = Mathf.Max(mesh.bounds.size.x, Mathf.Max(mesh.bounds.size.y, mesh.bounds.size.z));
                        // The mesh's largest bounds side is scaled to the target. For example, a
                        // 0.5-unit ball for a small shot gives 0.2 / 0.5 = 0.4.
                        diameter = size > 0.0001f ? target / size : target;
                        return model;
                    }
                }
                catch (Exception ex)
                {
                    SynoRioPlugin.Logger.LogWarning("Magnet shot visual fallback: " + ex.Message);
                }
            }

            diameter = 1f;
            // Unity's primitive sphere is one unit across, so the target itself is the scale
            // factor set below.
            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.name = "SyvoLor Magnet Steel Shot Visual";
            var collider = sphere.GetComponent<Collider>();
            // Removed at once so the visual shot does not collide with anything.
            if (collider != null) UnityEngine.Object.DestroyImmediate(collider);
            var visual = sphere.GetComponent<Renderer>();
            if (visual != null)
            {
                // Reading material gives this renderer its own copy, so the colour and gloss
                // changes do not touch the shared default material.
                var material = visual.material;
                material.color = SteelColor;
                // Checked first, because the shader may lack these properties.
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.95f);
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.82f);
            }
            diameter = target;
            return sphere;
        }

        internal static void PlayCharge(PlayerAvatar player)
        {
            if (player == null) return;
            // Cuts any earlier charge first, so only one charge sound is tracked at a time.
            StopCharge();
            var cannon = Template;
            try
            {
                if (cannon != null && cannon.buildup1 != null)
                {
                    // Played at the player's position when the charge starts; the audio object
                    // does not follow the player.
                    var source = PlayBorrowed(cannon.buildup1, player.transform.position);
                    if (source != null) chargeSource = source;
                }
            }
            catch (Exception ex) { SynoRioPlugin.Logger.LogWarning("Magnet charge sound fallback: " + ex.Message); }
        }

        internal static void StopCharge()
        {
            // Unity's null check is also true once the temporary audio object has destroyed itself
            // after its clip.
            if (chargeSource == null) return;
            try { chargeSource.Stop(); } catch { }
            chargeSource = null;
        }

        internal static void PlayShoot(Vector3 position)
        {
            RoleAudio.PlayAtPoint(RoleCue.MagnetShot, position, 1f);
        }

        internal static void PlayHit(Vector3 position)
        {
            var cannon = Template;
            // Falls through to the fallback cue when there is no cannon, no playable clip, or an
            // exception.
            try { if (cannon != null && PlayBorrowed(cannon.soundHit, position) != null) return; }
            catch (Exception ex) { SynoRioPlugin.Logger.LogWarning("Magnet hit sound fallback: " + ex.Message); }
            RoleAudio.PlayAtPoint(RoleCue.MageFlight, position, 0.85f);
        }

        internal static void PlayExplosion(Vector3 position)
        {
            var cannon = Template;
            try
            {
                var explosion = cannon != null ? cannon.particleScriptExplosion : null;
                // Tries the big sound first; the medium one plays only if the big one returned
                // null.
                if (explosion != null && explosion.explosionPreset != null &&
                    (PlayBorrowed(explosion.explosionPreset.explosionSoundBig, position) != null ||
                     PlayBorrowed(explosion.explosionPreset.explosionSoundMedium, position) != null))
                    return;
            }
            catch (Exception ex) { SynoRioPlugin.Logger.LogWarning("Magnet explosion sound fallback: " + ex.Message); }
            RoleAudio.PlayAtPoint(RoleCue.MageFlight, position, 0.7f);
        }

        private static AudioSource PlayBorrowed(Sound sound, Vector3 position)
        {
            if (sound == null || sound.Sounds == null || sound.Sounds.Length == 0) return null;
            // The int overload of Random.Range excludes the upper bound, so any clip index can be
            // picked.
            var clip = sound.Sounds[UnityEngine.Random.Range(0, sound.Sounds.Length)];
            if (clip == null) return null;
            var root = new GameObject("SyvoLor Cart Cannon Audio");
            root.transform.position = position;
            var source = RoleAudio.AddSpatialSource(root);
            source.clip = clip;
            source.volume = Mathf.Clamp01(sound.Volume);
            // Pitch is the base pitch plus a random offset within plus or minus PitchRandom, kept
            // between 0.1 and 3.
            source.pitch = Mathf.Clamp(sound.Pitch + UnityEngine.Random.Range(-sound.PitchRandom, sound.PitchRandom), 0.1f, 3f);
            source.Play();
            // A lower pitch makes a clip play longer, so the lifetime divides by pitch: a 2 s clip
            // at pitch 0.5 lives 4.1 s.
            UnityEngine.Object.Destroy(root, clip.length / Mathf.Max(0.05f, source.pitch) + 0.1f);
            return source;
        }

        private static ItemCartCannon Template
        {
            get
            {
                if (templateChecked) return template;
                if (StatsManager.instance == null) return null; // do not let a load failure become permanent.
                // The flag is set before the lookup, so a failed lookup is not retried once
                // StatsManager exists.
                templateChecked = true;
                try
                {
                    Item item;
                    // The exact item name is tried first. Otherwise the first item whose name
                    // contains "Cannon", in any case, and whose prefab carries the component is
                    // used, in dictionary order.
                    if (StatsManager.instance.itemDictionary.TryGetValue("Item Cart Cannon", out item) &&
                        item != null && item.prefab != null)
                        template = item.prefab.Prefab != null ? item.prefab.Prefab.GetComponent<ItemCartCannon>() : null;
                    if (template == null)
                        foreach (var candidate in StatsManager.instance.itemDictionary.Values)
                        {
                            if (candidate == null || candidate.prefab == null || candidate.name == null) continue;
                            if (candidate.name.IndexOf("Cannon", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            var prefab = candidate.prefab.Prefab;
                            if (prefab == null) continue;
                            var found = prefab.GetComponent<ItemCartCannon>();
                            if (found != null) { template = found; break; }
                        }
                }
                catch (Exception ex) { SynoRioPlugin.Logger.LogWarning("Magnet Cart Cannon lookup failed: " + ex.Message); }
                return template;
            }
        }
    }

    // Vanilla "radar blast" (Banger): Particle Prefab Explosion, with gameplay colliders disabled.
    internal static class MagnetExplosionVisual
    {
        private static float measuredRadius;
        private static bool radiusChecked;

        /// <summary>The actual prefab blast radius, measured once from the vanilla Banger collider.</summary>
        internal static float BangerRadius
        {
            get
            {
                // Starts from 3 and keeps it if the prefab, its script, its hurt collider or a
                // recognised shape is missing, or if measuring throws.
                if (radiusChecked) return measuredRadius;
                radiusChecked = true;
                measuredRadius = 3f;
                try
                {
                    var prefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
                    if (prefab != null)
                    {
                        var probe = UnityEngine.Object.Instantiate(prefab);
                        // The probe is only read for collider data and is destroyed below.
                        probe.SetActive(false);
                        var script = probe.GetComponent<ParticlePrefabExplosion>();
                        if (script != null && script.HurtCollider != null)
                        {
                            var shape = script.HurtCollider.GetComponent<Collider>();
                            var sphere = shape as SphereCollider;
                            if (sphere != null)
                            {
                                // Collider sizes are local, so they are multiplied by the hurt
                                // collider's x scale: radius 2 at scale 1.5 gives 3. Every result
                                // is at least 0.05.
                                measuredRadius = Mathf.Max(0.05f, sphere.radius * script.HurtCollider.transform.lossyScale.x);
                            }
                            else
                            {
                                var box = shape as BoxCollider;
                                if (box != null)
                                    measuredRadius = Mathf.Max(0.05f, Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z)) * script.HurtCollider.transform.lossyScale.x * 0.5f);
                                else
                                {
                                    var capsule = shape as CapsuleCollider;
                                    if (capsule != null)
                                        measuredRadius = Mathf.Max(0.05f, Mathf.Max(capsule.radius, capsule.height * 0.5f) * script.HurtCollider.transform.lossyScale.x);
                                    else if (shape != null)
                                        measuredRadius = Mathf.Max(0.05f, Mathf.Max(shape.bounds.extents.x, Mathf.Max(shape.bounds.extents.y, shape.bounds.extents.z)));
                                }
                            }
                        }
                        UnityEngine.Object.Destroy(probe);
                    }
                }
                catch (Exception ex) { SynoRioPlugin.Logger.LogWarning("Banger blast radius fallback: " + ex.Message); }
                return measuredRadius;
            }
        }

        internal static void Spawn(Vector3 position)
        {
            try
            {
                var prefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
                // A missing prefab returns before the sound below is played, while an exception
                // still reaches it.
                if (prefab == null) return;
                var instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                // Configured while inactive, so these settings are in place before the object is
                // enabled again below.
                instance.SetActive(false);
                var explosion = instance.GetComponent<ParticlePrefabExplosion>();
                if (explosion != null)
                {
                    explosion.onlyParticleEffect = true;
                    explosion.SkipHurtColliderSetup = true;
                    explosion.explosionSize = 1f;                 // keep the copied vanilla blast scale
                    // Hurt colliders are disabled and every collider is destroyed, so the copy has
                    // no collider left to touch anything.
                    foreach (var hurt in instance.GetComponentsInChildren<HurtCollider>(true)) hurt.enabled = false;
                    foreach (var collider in instance.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
                }
                instance.SetActive(true);
            }
            catch (Exception ex) { SynoRioPlugin.Logger.LogWarning("Magnet explosion visual failed: " + ex.Message); }
            MagnetShotAudio.PlayExplosion(position);
        }
    }
}
