/*
 * Shows a healing cloud that follows a player but heals nothing itself. Pulse attaches or reuses
 * the component and extends its emission. Refresh builds the cloud once from the enemy aura prefab
 * and strips its gameplay parts. Update keeps the cloud on its owner and ends emission when time
 * runs out or the Mage role is gone; the cloud is destroyed four seconds later, or at once on a
 * scene change or when the component is disabled.
 */
using SynoRio;
using SynoRio.Roles;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles
{
    // Cosmetic copy of the native healing aura that follows a Mage while a pulse lasts. Its colliders,
    // healing pool and own logic are disabled; only the particles and the heal loop remain.
    internal sealed class MageHealCloudVisual : MonoBehaviour
    {
        const string PrefabPath = "Enemies/Enemy - Tick Heal Aura";
        const float OriginalHealRadius = 0.75f;
        static GameObject prefab;
        static bool missingPrefabLogged;

        PlayerAvatar owner;
        EnemyTickHealAura cloud;
        UnityEngine.AudioSource healLoop;
        Scene scene;
        float until;
        float destroyAt;
        bool emitting;

        internal bool Active => emitting;

        /// <summary>
        /// Loads the prefab lazily and keeps retrying on each call until it loads, but logs the
        /// failure only once.
        /// </summary>
        internal static bool Available
        {
            get
            {
                if (prefab == null)
                    prefab = Resources.Load<GameObject>(PrefabPath);
                if (prefab != null) return true;
                if (!missingPrefabLogged)
                {
                    missingPrefabLogged = true;
                    SynoRioPlugin.Logger.LogError("Mage healing cloud: the native healing aura prefab could not be loaded.");
                }
                return false;
            }
        }

        internal static void Pulse(PlayerAvatar player, float duration)
        {
            MageHealCloudVisual visual = player.GetComponent<MageHealCloudVisual>()
                ?? player.gameObject.AddComponent<MageHealCloudVisual>();
            visual.owner = player;
            visual.Refresh(duration);
        }

        internal static void Stop(PlayerAvatar player)
        {
            if (player != null)
                player.GetComponent<MageHealCloudVisual>()?.EndEmission();
        }

        void Refresh(float duration)
        {
            if (cloud == null)
            {
                if (!Available) return;
                GameObject clone = Instantiate(prefab, CloudPosition(), Quaternion.identity);
                // Scales the clone by 3 / 0.75 = 4, which takes the native aura's radius up to 3.
                clone.transform.localScale *= 3f / OriginalHealRadius;
                cloud = clone.GetComponent<EnemyTickHealAura>();
                cloud.StopAllCoroutines();
                cloud.enabled = false;
                // Native behaviour is halted, with coroutines stopped, the component disabled, the
                // pool emptied and the colliders off, so the clone's own logic stays inert.
                cloud.healthPool = 0;
                foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
                foreach (ParticleSystem particle in clone.GetComponentsInChildren<ParticleSystem>(true))
                {
                    particle.gameObject.layer = LayerMask.NameToLayer("Default");
                    ParticleSystem.MainModule main = particle.main;
                    // Particles keep simulating off-screen, inherit the 4x scale and move with the
                    // cloud as it follows the player.
                    main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                }
                // When no custom loop is created, Update falls back to the aura's own loop sound.
                healLoop = RoleAudio.CreateMageHealLoop(clone);
                scene = SceneManager.GetActiveScene();
            }
            cloud.transform.position = CloudPosition();
            if (!emitting && healLoop != null)
                healLoop.Play();
            emitting = true;
            // Each pulse resets the end time to now plus duration rather than adding to the time
            // left.
            until = Time.time + duration;
            foreach (ParticleSystem particle in cloud.particles)
            {
                if (particle == null) continue;
                ParticleSystem.MainModule main = particle.main;
                main.loop = true;
                if (!particle.isPlaying) particle.Play(true);
            }
            if (cloud.healImpactParticle != null) cloud.healImpactParticle.Play();
            if (cloud.healImpactSmokeParticles != null) cloud.healImpactSmokeParticles.Play();
        }

        void Update()
        {
            if (cloud == null) return;
            // The cloud belongs to the scene it was created in, so a new scene removes it
            // immediately.
            if (scene != SceneManager.GetActiveScene()) { DestroyCloud(); return; }
            if (emitting && (Time.time >= until || RoleGameplayRelay.ForRole(owner, RoleId.Mage) == null))
                EndEmission();
            if (emitting)
                cloud.transform.position = CloudPosition();
            if (healLoop == null)
                cloud.auraLoop.PlayLoop(emitting, 5f, 0.5f, 1f, 1f);
            if (!emitting && Time.time >= destroyAt)
                DestroyCloud();
        }

        Vector3 CloudPosition() => RoleGameplayRelay.MageHealCenter(owner);

        void EndEmission()
        {
            if (!emitting || cloud == null) return;
            emitting = false;
            if (healLoop != null) healLoop.Stop();
            // StopEmitting lets existing particles finish, and the four-second delay gives them
            // time before Update destroys the cloud.
            destroyAt = Time.time + 4f;
            foreach (ParticleSystem particle in cloud.particles)
                if (particle != null) particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        void DestroyCloud()
        {
            emitting = false;
            if (cloud != null)
                Destroy(cloud.gameObject);
            cloud = null;
            healLoop = null;
        }

        void OnDisable() => DestroyCloud();
        void OnDestroy() => DestroyCloud();
    }
}
