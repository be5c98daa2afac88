/*
 * Reveals enemies to a local scout player and maintains the scout's cooldown and valuable markers.
 * Each frame ScoutEnemyReveal rebuilds a camera command buffer that paints only the hidden parts
 * of living enemies, and enemies it cannot mask are drawn as diamonds in OnGUI. ScoutMarker
 * attaches the enemy visuals, turns key presses into relay requests and shows the loot banner on
 * the map. Harmony postfixes record grabbed valuables and cosmetics in the round's
 * ScoutCosmeticScan. ScoutValuableVisual reads those scan lists and adds a faint, lasting
 * discovery graphic to each valuable that has never been grabbed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;

using BepInEx.Logging;

using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using SynoRio.Roles;
using Photon.Pun;
using REPOLib.Objects.Databased;
using UnityEngine;

using UnityEngine.Audio;

using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Slider = UnityEngine.UI.Slider;

namespace SynoRio
{
    // Highlights living enemies where scene geometry hides them; far or meshless ones get screen markers.
    internal sealed class ScoutEnemyReveal : MonoBehaviour
    {
        /// <summary>
        /// The silhouette colour and the inner fill of fallback markers; with the composite's
        /// blending its alpha gives a partly transparent tint.
        /// </summary>
        private static readonly Color Highlight = new Color(1f, 0.12f, 0.08f, 0.65f);
        /// <summary>
        /// Shader property ID used as the handle of the temporary mask render texture that
        /// RecordMask allocates and releases inside the same buffer.
        /// </summary>
        private static readonly int MaskTarget = Shader.PropertyToID("_SyvoLorPredatorMask");
        private const CameraEvent DrawEvent = CameraEvent.AfterForwardAlpha;
        /// <summary>
        /// Renderer lists cached per enemy, including inactive children, so the hierarchy is
        /// searched once per enemy; entries for dead enemies are pruned at the end of LateUpdate.
        /// </summary>
        private readonly Dictionary<EnemyParent, Renderer[]> renderers = new Dictionary<EnemyParent, Renderer[]>();
        /// <summary>
        /// Rebuilt every frame; the int holds the mesh's submesh count, not an index, and
        /// DrawMeshes draws submeshes 0 to count-1.
        /// </summary>
        private readonly List<(Renderer renderer, int subMesh)> meshes = new List<(Renderer renderer, int subMesh)>();
        private readonly List<EnemyParent> removed = new List<EnemyParent>();
        /// <summary>
        /// Viewport positions of enemies that get a GUI marker instead of a mask: beyond the far
        /// plane, with no drawable mesh, or when the materials could not be created.
        /// </summary>
        private readonly List<Vector3> fallback = new List<Vector3>();
        private CommandBuffer commands;
        private Material silhouette;
        private Material eraseVisible;
        private Material composite;
        private Camera camera;

        private void Awake()
        {
            var color = Shader.Find("Hidden/Internal-Colored");
            var blit = Shader.Find("Sprites/Default");
            // If either shader is missing, commands stays null, no buffer is ever attached, and
            // every enemy falls back to a GUI marker.
            if (color == null || !color.isSupported || blit == null || !blit.isSupported) return;
            silhouette = CreateMaskMaterial(color, Highlight, CompareFunction.Always);
            // Writes transparent pixels only where the enemy surface passes the camera depth test,
            // so visible parts are removed from the mask and hidden parts stay red.
            eraseVisible = CreateMaskMaterial(color, Color.clear, CompareFunction.LessEqual);
            composite = new Material(blit) { hideFlags = HideFlags.HideAndDontSave };
            commands = new CommandBuffer { name = "SyvoLor Predator Sense" };
        }

        private static Material CreateMaskMaterial(Shader shader, Color color, CompareFunction depthTest)
        {
            // Blend One/Zero makes each draw overwrite the mask pixel instead of mixing with it,
            // which lets the erase pass fully clear what the silhouette pass painted.
            var material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            material.SetColor("_Color", color);
            material.SetInt("_SrcBlend", (int)BlendMode.One);
            material.SetInt("_DstBlend", (int)BlendMode.Zero);
            material.SetInt("_ZWrite", 0);
            material.SetInt("_ZTest", (int)depthTest);
            material.SetInt("_Cull", (int)CullMode.Off);
            return material;
        }

        private void LateUpdate()
        {
            var avatar = PlayerAvatar.instance;
            var director = EnemyDirector.instance;
            // Sense is active only with a usable, enabled relay whose predator sense is on, for a
            // scout, while an enemy director exists; otherwise view stays null.
            var relay = ScoutSenseRelay.CanUse(avatar) ? avatar.GetComponent<ScoutSenseRelay>() : null;
            var view = relay != null && relay.isActiveAndEnabled && relay.PredatorActive &&
                ClassManager.isScout && director != null ? Camera.main : null;
            if (view == null || director == null)
            {
                // Clears only when something is left over, so an idle scene does no work each
                // frame.
                if (camera != null || renderers.Count > 0 || fallback.Count > 0) Clear();
                return;
            }

            if (camera != view)
            {
                // A new main camera gets the buffer and the old one loses it, so the buffer is
                // never attached to two cameras.
                Clear();
                camera = view;
                if (commands != null) view.AddCommandBuffer(DrawEvent, commands);
            }

            // The buffer is re-recorded from scratch each frame because enemies move and their
            // visible renderers change.
            commands?.Clear();
            meshes.Clear();
            fallback.Clear();
            foreach (var parent in director.enemiesSpawned)
            {
                var enemy = ScoutSenseRelay.LivingEnemy(parent);
                if (enemy == null) continue;
                var center = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
                var screen = view.WorldToViewportPoint(center);
                // A viewport z of zero or less means the enemy is behind the camera, so it gets
                // neither a mask nor a marker.
                if (screen.z <= 0f) continue;
                if (screen.z > view.farClipPlane || commands == null || !CollectMeshes(parent))
                    fallback.Add(screen);
            }

            // A zero-sized camera cannot back a temporary texture, so no mask is recorded for it.
            if (commands != null && meshes.Count > 0 && view.scaledPixelWidth > 0 && view.scaledPixelHeight > 0)
                RecordMask(commands, view);

            removed.Clear();
            // Dead keys are collected first because removing from the dictionary while enumerating
            // its keys would throw.
            foreach (var parent in renderers.Keys)
                if (ScoutSenseRelay.LivingEnemy(parent) == null) removed.Add(parent);
            foreach (var parent in removed)
                renderers.Remove(parent);
        }

        private bool CollectMeshes(EnemyParent parent)
        {
            Renderer[] cached;
            if (!renderers.TryGetValue(parent, out cached))
            {
                // The true argument includes inactive children, so renderers activated later are
                // already in the cache and are filtered per frame below.
                cached = parent.EnableObject.GetComponentsInChildren<Renderer>(true);
                renderers.Add(parent, cached);
            }
            var count = meshes.Count;
            foreach (var renderer in cached)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                    renderer.forceRenderingOff || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                var skinned = renderer as SkinnedMeshRenderer;
                var mesh = skinned != null ? skinned.sharedMesh :
                    renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (mesh == null || mesh.subMeshCount <= 0) continue;
                meshes.Add((renderer, mesh.subMeshCount));
            }
            // True only if this enemy added at least one mesh; otherwise LateUpdate shows it as a
            // GUI marker.
            return meshes.Count > count;
        }

        // Draws enemy silhouettes into a mask, erases the directly visible parts and blends
        // the remaining occluded parts onto the camera target.
        private void RecordMask(CommandBuffer buffer, Camera view)
        {
            var target = view.targetTexture;
            // The mask has no depth bits (0) and is the camera's scaled size; it copies the
            // target's antialiasing, or 1 when drawing to the screen.
            buffer.GetTemporaryRT(MaskTarget, view.scaledPixelWidth, view.scaledPixelHeight, 0,
                FilterMode.Point, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default,
                target != null ? target.antiAliasing : 1);
            // Colour goes to the mask while depth stays on the active camera buffer, which is what
            // lets the erase pass test against scene depth.
            buffer.SetRenderTarget(MaskTarget, BuiltinRenderTextureType.CurrentActive);
            // Clears colour only, keeping the camera's depth intact.
            buffer.ClearRenderTarget(false, true, Color.clear);
            DrawMeshes(buffer, silhouette);
            // Must follow the silhouette pass; in the other order the silhouette would repaint the
            // erased parts and the whole enemy would show.
            DrawMeshes(buffer, eraseVisible);
            // The Sprites/Default material blends the mask over the camera image by its alpha, so
            // cleared pixels leave the scene unchanged.
            buffer.Blit(MaskTarget, BuiltinRenderTextureType.CameraTarget, composite, 0);
            buffer.ReleaseTemporaryRT(MaskTarget);
        }

        private void DrawMeshes(CommandBuffer buffer, Material material)
        {
            foreach (var r in meshes)
                for (var i = 0; i < r.subMesh; i++)
                    buffer.DrawRenderer(r.renderer, material, i, 0);
        }

        private void OnGUI()
        {
            // Drawing only on Repaint avoids doing the work again for layout and input events.
            if (camera == null || fallback.Count == 0 || Event.current.type != EventType.Repaint) return;
            var savedColor = GUI.color;
            var savedMatrix = GUI.matrix;
            foreach (var screen in fallback)
            {
                // Markers exactly on or outside the viewport edge are dropped rather than clamped
                // to the border.
                if (screen.x <= 0f || screen.x >= 1f || screen.y <= 0f || screen.y >= 1f) continue;
                // Viewport y runs bottom to top while GUI y runs top to bottom, so y is flipped;
                // on a 1920x1080 screen, (0.25, 0.8) maps to (480, 216).
                var point = new Vector2(screen.x * Screen.width, (1f - screen.y) * Screen.height);
                // The 45 degree turn draws the squares as diamonds, a dark 10 px outline with a 6
                // px highlight inside.
                GUIUtility.RotateAroundPivot(45f, point);
                GUI.color = new Color(0.24f, 0.015f, 0.01f, 1f);
                GUI.DrawTexture(new Rect(point.x - 5, point.y - 5, 10, 10), Texture2D.whiteTexture);
                GUI.color = Highlight;
                GUI.DrawTexture(new Rect(point.x - 3, point.y - 3, 6, 6), Texture2D.whiteTexture);
                // RotateAroundPivot multiplies into GUI.matrix, so restoring it each pass keeps
                // the rotations from adding up.
                GUI.matrix = savedMatrix;
            }
            GUI.color = savedColor;
        }

        private void Clear()
        {
            if (camera != null && commands != null) camera.RemoveCommandBuffer(DrawEvent, commands);
            camera = null;
            commands?.Clear();
            renderers.Clear(); meshes.Clear(); removed.Clear(); fallback.Clear();
        }

        private void OnDisable() => Clear();
        private void OnDestroy()
        {
            // The buffer is released only after Clear has detached it from the camera.
            Clear(); commands?.Release();
            Destroy(silhouette); Destroy(eraseVisible); Destroy(composite);
        }
    }
    [HarmonyPatch]
    internal static class ScoutGrabPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PhysGrabObject), "GrabStarted")]
        private static void LocalGrab(PhysGrabObject __instance)
        {
            // Records only grabs started by this client; grabs by others arrive through the RPC
            // patch below.
            if (__instance.grabbedLocal) Record(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PhysGrabObject), "GrabPlayerAddRPC")]
        private static void NetworkGrab(PhysGrabObject __instance)
        {
            // Runs once the RPC has run, so any object with at least one grabbing player is
            // recorded.
            if (__instance.playerGrabbing.Count > 0) Record(__instance);
        }

        private static void Record(PhysGrabObject item)
        {
            var round = RoundDirector.instance;
            if (round == null) return;
            // Only valuables and cosmetic world objects are recorded; the scan component lives on
            // the round director and is created on first use.
            if (item.TryGetComponent<ValuableObject>(out _) || item.TryGetComponent<CosmeticWorldObject>(out _))
                ScoutCosmeticScan.GetOrAdd(round).MarkGrabbed(item);
        }
    }

    public class ScoutMarker : MonoBehaviour
    {
        private void Awake()
        {
            // Both visual components go on this object, so they live and are destroyed with the
            // marker.
            gameObject.AddComponent<ScoutEnemyReveal>();
            gameObject.AddComponent<ScoutEnemyMap>();
        }

        private ScoutSenseRelay LocalRelay =>
            PlayerAvatar.instance != null ? PlayerAvatar.instance.GetComponent<ScoutSenseRelay>() : null;

        private void Update()
        {
            var relay = LocalRelay;
            if (relay == null || !ClassManager.isScout || !ScoutSenseRelay.CanUse(PlayerAvatar.instance) ||
                !SemiFunc.NoTextInputsActive()) return;
            if (Input.GetKeyDown(SynoRioPlugin.Settings.ScoutKey.Value)) relay.Request(ScoutSense.Treasure);
            if (Input.GetKeyDown(SynoRioPlugin.Settings.ScoutPredatorKey.Value)) relay.Request(ScoutSense.Predator);
        }

        private void OnGUI()
        {
            if (!ClassManager.isScout || LocalRelay == null || !ScoutSenseRelay.CanUse(PlayerAvatar.instance)) return;
            // The banner shows only while the map is open and the relay has a loot summary.
            if (Map.Instance == null || !Map.Instance.Active || !LocalRelay.TryGetLootSummary(out var count, out var value)) return;
            var text = ModLocalization.Text($"Valuables: {count}  |  Value: ${SemiFunc.DollarGetString(value)}",
                $"Ценностей: {count}  |  Стоимость: ${SemiFunc.DollarGetString(value)}");
            var banner = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 26,
                font = ModLocalization.GuiFont };
            // Width is capped at 780 px and kept 10 px from each side on small screens; at 1920 px
            // wide it is 780 and starts at x = 570.
            var width = Mathf.Min(780f, Screen.width - 20f);
            var x = (Screen.width - width) * 0.5f;
            GUI.Label(new Rect(x, 32f, width, 44f), text, banner);
        }
    }
    public sealed class ScoutSenseState
    {
        /// <summary>
        /// Highest request number seen; TryActivate accepts only larger ones and Acknowledge never
        /// lowers it, so a repeated or late request cannot fire twice.
        /// </summary>
        private int lastRequest;
        public bool Used { get; private set; }
        public double ActivatedAt { get; private set; }
        public float BaseCooldown { get; private set; }
        public float SecondsPerLevel { get; private set; } = 5f;
        public float ActiveDuration { get; private set; }
        public int UpgradeLevel { get; private set; }
        public int MaximumLevel { get; private set; } = 5;
        internal float EffectiveCooldown => Cooldown(BaseCooldown, UpgradeLevel, SecondsPerLevel, MaximumLevel);

        public void Acknowledge(int request) => lastRequest = Math.Max(lastRequest, request);

        /// <summary>
        /// Each effective upgrade level takes secondsPerLevel off the base, never below zero; base
        /// 60 at level 3 with 5 s per level gives 45 s.
        /// </summary>
        public static float Cooldown(float baseSeconds, int level, float secondsPerLevel = 5f,
            int maximumLevel = 5) =>
            Math.Max(0f, baseSeconds - RoleUpgradeProgression.EffectiveLevel(level, maximumLevel) *
                Math.Max(0f, secondsPerLevel));

        /// <summary>
        /// The cooldown starts only after the active phase ends; activated at 100 with 10 s active
        /// and 45 s cooldown, Remaining is 0 at 105 and 35 at 120.
        /// </summary>
        public double Remaining(double now) => Used && ActiveRemaining(now) == 0 ?
            Math.Max(0, ActivatedAt + ActiveDuration + EffectiveCooldown - now) : 0;

        public double ActiveRemaining(double now) => Used ? Math.Max(0, ActivatedAt + ActiveDuration - now) : 0;

        /// <summary>
        /// Ending early moves ActivatedAt to now with zero duration, so the cooldown runs from the
        /// moment the sense stopped, not from the scheduled end.
        /// </summary>
        internal bool EndActive(double now)
        {
            if (ActiveRemaining(now) == 0) return false;
            ActivatedAt = now;
            ActiveDuration = 0;
            return true;
        }

        public bool TryActivate(int request, double now, float baseSeconds, int level, float duration)
        {
            if (request <= lastRequest) return false;
            // The request number is consumed even when the sense is still busy, so retrying the
            // same number later is rejected.
            lastRequest = request;
            if (Remaining(now) > 0 || ActiveRemaining(now) > 0) return false;
            // The stored secondsPerLevel and maximum level are kept, so only the base cooldown,
            // level and duration come from the caller.
            Apply(true, now, baseSeconds, level, duration, SecondsPerLevel, MaximumLevel);
            return true;
        }

        public void Apply(bool used, double activatedAt, float baseSeconds, int level, float duration, float secondsPerLevel = 5f,
            int maximumLevel = 5)
        {
            Used = used;
            ActivatedAt = activatedAt;
            BaseCooldown = Math.Max(0, baseSeconds);
            SetUpgrade(level, secondsPerLevel, maximumLevel);
            ActiveDuration = Math.Max(0, duration);
        }

        public bool SetUpgrade(int level, float secondsPerLevel = 5f, int maximumLevel = 5)
        {
            // The comparison uses the effective level, so a raw level that maps to the same
            // effective level counts as no change and returns false.
            level = RoleUpgradeProgression.EffectiveLevel(level, maximumLevel);
            if (level == UpgradeLevel && SecondsPerLevel == secondsPerLevel && MaximumLevel == maximumLevel) return false;
            UpgradeLevel = level;
            SecondsPerLevel = secondsPerLevel;
            MaximumLevel = maximumLevel;
            return true;
        }

        internal bool SetBaseCooldown(float seconds)
        {
            seconds = Math.Max(0, seconds);
            if (BaseCooldown == seconds) return false;
            BaseCooldown = seconds;
            return true;
        }
    }

    internal sealed class ScoutValuableVisual : MonoBehaviour
    {
        private readonly Dictionary<ValuableObject, ValuableDiscoverGraphic> graphics = new Dictionary<ValuableObject, ValuableDiscoverGraphic>();
        /// <summary>
        /// Time at which a lasting graphic may be created for each valuable, set when it is first
        /// seen.
        /// </summary>
        private readonly Dictionary<ValuableObject, float> readyAt = new Dictionary<ValuableObject, float>();
        private readonly List<ValuableObject> valuables = new List<ValuableObject>();
        private readonly List<ValuableObject> removed = new List<ValuableObject>();
        internal void Forget(PhysGrabObject item)
        {
            if (item.TryGetComponent<ValuableObject>(out var valuable)) RemoveGraphic(valuable);
        }

        private void RemoveGraphic(ValuableObject valuable)
        {
            // The graphic may already be destroyed by Unity, so it is destroyed only if still
            // alive, and both entries are removed either way.
            if (graphics.TryGetValue(valuable, out var graphic) && graphic != null)
                Destroy(graphic.gameObject);
            graphics.Remove(valuable);
            readyAt.Remove(valuable);
        }

        private void OnDisable()
        {
            ClearValuableGraphics();
        }

        private void ClearValuableGraphics()
        {
            foreach (var graphic in graphics.Values)
                if (graphic != null) Destroy(graphic.gameObject);
            graphics.Clear(); readyAt.Clear(); valuables.Clear(); removed.Clear();
        }

        private void Update()
        {
            // The scan component shares this object; without it there is nothing to show.
            var scan = GetComponent<ScoutCosmeticScan>();
            var discover = ValuableDiscover.instance;
            if (scan == null) return;
            if (!ClassManager.isScout)
            {
                if (scan.ValuableViews.Count > 0 || scan.OfflineValuables.Count > 0 ||
                    graphics.Count > 0 || readyAt.Count > 0)
                {
                    scan.ClearValuableDiscoveries();
                    ClearValuableGraphics();
                }
            }
            removed.Clear();
            foreach (var valuable in readyAt.Keys)
                if (!valuable) removed.Add(valuable);
            foreach (var valuable in removed)
            {
                RemoveGraphic(valuable);
                scan.OfflineValuables.Remove(valuable);
            }

            removed.Clear();
            valuables.Clear();
            // A copy is iterated, so the scan lists can be edited inside the loop without breaking
            // enumeration.
            valuables.AddRange(scan.OfflineValuables);
            foreach (var view in scan.ValuableViews)
            {
                // View IDs not found on this client are skipped.
                var photonView = PhotonView.Find(view);
                if (photonView != null && photonView.TryGetComponent<ValuableObject>(out var valuable))
                    valuables.Add(valuable);
            }

            foreach (var valuable in valuables)
            {
                if (valuable == null)
                {
                    scan.OfflineValuables.Remove(valuable);
                    continue;
                }
                var grab = valuable.physGrabObject;
                // A valuable that is inactive, dead or already grabbed no longer needs a marker,
                // so it leaves both scan lists and loses its graphic.
                if (!valuable.gameObject.activeInHierarchy || grab == null || grab.dead || !grab.hasNeverBeenGrabbed)
                {
                    scan.OfflineValuables.Remove(valuable);
                    if (valuable.TryGetComponent<PhotonView>(out var photonView))
                        scan.ValuableViews.Remove(photonView.ViewID);
                    RemoveGraphic(valuable);
                    continue;
                }
                if (discover == null || discover.graphicPrefab == null || graphics.ContainsKey(valuable)) continue;
                // Wait until the native discovery graphic would have finished before adding a lasting one.
                if (!readyAt.TryGetValue(valuable, out var ready))
                {
                    var prefabGraphic = discover.graphicPrefab.GetComponent<ValuableDiscoverGraphic>();
                    // Lifetime of the native graphic: wait time plus one over intro and outro
                    // speed, with speeds floored at 0.01 to avoid dividing by zero; wait 1, intro
                    // 2, outro 4 gives 1.75 s.
                    var visibleDuration = prefabGraphic != null
                        ? prefabGraphic.waitTime + 1f / Mathf.Max(0.01f, prefabGraphic.introSpeed) +
                            1f / Mathf.Max(0.01f, prefabGraphic.outroSpeed)
                        : 0f;
                    readyAt[valuable] = Time.time + visibleDuration;
                    continue;
                }
                if (Time.time < ready) continue;
                var graphic = Instantiate(discover.graphicPrefab, discover.transform).GetComponent<ValuableDiscoverGraphic>();
                graphic.target = grab;
                // An infinite wait time keeps the graphic on screen until RemoveGraphic destroys
                // it.
                graphic.waitTime = float.MaxValue;
                // An empty clip list silences the copy so it does not replay the discovery sound.
                graphic.sound.Sounds = Array.Empty<AudioClip>();
                foreach (var icon in graphic.GetComponentsInChildren<Image>(true))
                {
                    var color = icon.color;
                    // Each image keeps 10% of its alpha, so the lasting marker stays faint.
                    color.a *= 0.1f;
                    icon.color = color;
                }
                graphic.middle.GetComponent<Image>().enabled = false;
                graphics.Add(valuable, graphic);
            }

            valuables.Clear();
            if (scan.HasReveals && RoundDirector.instance != null)
            {
                foreach (var cosmetic in RoundDirector.instance.cosmeticWorldObjects)
                {
                    if (cosmetic == null || cosmetic.physGrabObject == null) continue;
                    // Cosmetics that are dead or have been grabbed lose their reveal entries in
                    // both scan lists.
                    if (cosmetic.physGrabObject.dead || !cosmetic.physGrabObject.hasNeverBeenGrabbed)
                    {
                        scan.OfflineReveals.Remove(cosmetic);
                        if (cosmetic.TryGetComponent<PhotonView>(out var view)) scan.RevealedViews.Remove(view.ViewID);
                    }
                }
            }
        }
    }
}
