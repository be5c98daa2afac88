/*
 * Builds and drives a rectangular shield that floats in front of a player's camera, borrowing
 * mesh, materials, layers and physics material from a ladder item's bridge found by reflection.
 * Show creates the barrier once per player, extends its expiry and registers it in the static
 * Active set, which BlocksAttack and TryHitIncomingShield scan to stop attacks and rays, while
 * Barriers maps each shield collider back to its component. Every physics step and frame,
 * RefreshPose hides the barrier on expiry, scene change, loss of the tank role or a missing
 * camera, and otherwise repositions it. FixedUpdate then refreshes which held weapons pass
 * through, and LateUpdate adds a movement-driven sway to the visible surface only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles;

internal sealed class TankShieldVisual : MonoBehaviour
{
    /// <summary>
    /// Panel size in world units along local x (width), y (height) and z (depth); the collider,
    /// surface mesh, rim and TankShieldGeometry tests all use these.
    /// </summary>
    internal const float Width = 1.5f;
    internal const float Height = 2f;
    internal const float Thickness = 0.12f;
    /// <summary>
    /// Length cut off each corner of the panel outline, which gives it eight sides.
    /// </summary>
    private const float CornerCut = 0.135f;

    /// <summary>
    /// Cached from the first ladder prefab whose bridge renderer, mesh and collider are all found;
    /// shared by every shield.
    /// </summary>
    private static MeshRenderer bridge;
    private static Collider bridgeCollider;
    private PlayerAvatar owner;
    private GameObject barrier;
    private AudioSource holdAudio;
    private Transform surfacePivot;
    private BoxCollider shieldCollider;
    private Mesh surfaceMesh;
    private Mesh rimMesh;
    private Material rimMaterial;
    private Scene scene;
    /// <summary>
    /// Time.time at which the barrier expires; zero once hidden.
    /// </summary>
    private float until;
    /// <summary>
    /// Sway phase accumulates; movement and sprint are smoothed blends kept in 0..1.
    /// </summary>
    private float swayPhase;
    private float swayMovement;
    private float swaySprint;
    /// <summary>
    /// Shields whose barrier is currently shown; only these are tested by the static attack and ray
    /// queries.
    /// </summary>
    private static readonly HashSet<TankShieldVisual> Active = [];
    /// <summary>
    /// Lets a collider hit be traced back to its shield; entries are removed only in OnDestroy.
    /// </summary>
    private static readonly Dictionary<Collider, TankShieldVisual> Barriers = [];
    /// <summary>
    /// Weapon colliders currently ignored by this shield; swapped with heldWeapons at the end of
    /// each UpdateWeaponCollisions so no new set is allocated.
    /// </summary>
    private HashSet<Collider> ignoredWeapons = [];
    private HashSet<Collider> heldWeapons = [];
    /// <summary>
    /// Reused buffer for GetComponentsInChildren so each step does not allocate a list.
    /// </summary>
    private readonly List<Collider> weaponParts = [];

    /// <summary>
    /// Reading this can scan the item dictionary and fill the cached bridge fields.
    /// </summary>
    internal static bool Available => FindBridge();
    internal static bool AnyActive => Active.Count != 0;

    /// <summary>
    /// The aim point is 0.4 below the target's vision transform, or 0.5 above its root without one.
    /// Both points go into each shield collider's local space, and passing whether the target owns
    /// that shield relaxes the origin-side check in TankShieldGeometry.Blocks.
    /// </summary>
    internal static bool BlocksAttack(PlayerAvatar target, Vector3 origin)
    {
        if (Active.Count == 0 || !RoleGameplayRelay.Alive(target)) return false;
        var vision = target.PlayerVisionTarget?.VisionTransform;
        var point = vision != null ? vision.position - Vector3.up * 0.4f : target.transform.position + Vector3.up * 0.5f;
        foreach (var shield in Active)
        {
            var local = shield.shieldCollider.transform.InverseTransformPoint(point);
            var localOrigin = shield.shieldCollider.transform.InverseTransformPoint(origin);
            if (TankShieldGeometry.Blocks(localOrigin, local, Width, Height, shield.owner == target)) return true;
        }
        return false;
    }

    /// <summary>
    /// True only for a registered shield collider when the ray starts on or behind the panel plane
    /// and travels along its forward; since UpdatePose aims the panel along the owner's camera,
    /// this is a ray leaving from the owner's side.
    /// </summary>
    internal static bool PassesOutward(Collider collider, Vector3 origin, Vector3 direction)
    {
        if (collider == null || !Barriers.TryGetValue(collider, out var shield)) return false;
        var pivot = shield.shieldCollider.transform;
        return Vector3.Dot(origin - pivot.position, pivot.forward) <= 0f &&
               Vector3.Dot(direction, pivot.forward) > 0f;
    }

    /// <summary>
    /// Keeps the nearest hit: each hit shrinks range to its distance, so a later shield counts only
    /// if closer. Hits at 5 then 3 leave range 3 and report the 3 hit.
    /// </summary>
    internal static bool TryHitIncomingShield(Vector3 origin, Vector3 direction, float range, out RaycastHit hit)
    {
        hit = default;
        // A zero direction cannot be normalised into a ray.
        if (Active.Count == 0 || direction.sqrMagnitude <= 0f) return false;
        var any = false;
        var ray = new Ray(origin, direction.normalized);
        foreach (var shield in Active)
        {
            var collider = shield.shieldCollider;
            if (PassesOutward(collider, origin, direction) || !collider.Raycast(ray, out var candidate, range)) continue;
            hit = candidate;
            range = candidate.distance;
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Reuses the cached bridge while it is still valid; otherwise scans item prefabs for an
    /// ItemLadder component and reads its bridge and colliderPivot fields by reflection, stopping
    /// at the first that yields a meshed renderer and a collider. Returns false while stats are not
    /// loaded.
    /// </summary>
    private static bool FindBridge()
    {
        // These checks use Unity's overloaded equality, so a destroyed cached object fails them
        // and forces a rescan.
        if (bridge != null && bridgeCollider != null && bridge.GetComponent<MeshFilter>()?.sharedMesh != null) return true;
        if (StatsManager.instance == null || StatsManager.instance.itemDictionary == null) return false;

        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            if (item == null || item.prefab == null || !item.prefab.IsValid()) continue;
            var ladder = item.prefab.Prefab.GetComponent("ItemLadder");
            if (ladder == null) continue;
            var type = ladder.GetType();
            bridge = AccessTools.Field(type, "bridge")?.GetValue(ladder) as MeshRenderer;
            var pivot = AccessTools.Field(type, "colliderPivot")?.GetValue(ladder) as Transform;
            bridgeCollider = pivot != null ? pivot.GetComponent<Collider>() : null;
            if (bridge != null && bridgeCollider != null && bridge.GetComponent<MeshFilter>()?.sharedMesh != null) return true;
        }
        return false;
    }

    /// <summary>
    /// A repeat call while shown only moves the expiry to now + duration; registration, owner
    /// collision ignoring and the first weapon pass happen only when a hidden barrier becomes
    /// shown.
    /// </summary>
    internal static void Show(PlayerAvatar player, float duration)
    {
        if (player == null || duration <= 0f || !FindBridge()) return;
        // One component per player, reused if present.
        var shield = player.GetComponent<TankShieldVisual>() ?? player.gameObject.AddComponent<TankShieldVisual>();
        shield.owner = player;
        shield.scene = SceneManager.GetActiveScene();
        shield.until = Time.time + duration;
        if (shield.barrier == null)
            shield.CreateBarrier();
        // Posed before activation, so the barrier is already in front of the camera when enabled.
        shield.UpdatePose();
        var activating = !shield.barrier.activeSelf;
        shield.barrier.SetActive(true);
        if (activating)
        {
            Active.Add(shield);
            shield.IgnoreOwnerCollisions();
            shield.UpdateWeaponCollisions();
        }
        // The loop source is created on the barrier once and restarted on each Show if stopped.
        if (shield.holdAudio == null)
            shield.holdAudio = RoleAudio.CreateTankShieldLoop(shield.barrier);
        if (shield.holdAudio != null && !shield.holdAudio.isPlaying)
            shield.holdAudio.Play();
    }

    /// <summary>
    /// Hides the barrier but keeps the component and its objects for reuse by the next Show.
    /// </summary>
    internal static void Stop(PlayerAvatar player)
    {
        if (player == null) return;
        var shield = player.GetComponent<TankShieldVisual>();
        if (shield == null) return;
        shield.HideBarrier();
    }

    /// <summary>
    /// Builds the hidden hierarchy: a kinematic, gravity-free root carrying the box collider, a
    /// sway pivot child, and under it the surface and rim. It dereferences bridge and
    /// bridgeCollider, so FindBridge must have succeeded first.
    /// </summary>
    private void CreateBarrier()
    {
        barrier = new GameObject("SyvoLor Tank Shield");
        barrier.SetActive(false);
        barrier.layer = bridgeCollider.gameObject.layer;
        var body = barrier.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;

        shieldCollider = barrier.AddComponent<BoxCollider>();
        shieldCollider.size = new Vector3(Width, Height, Thickness);
        Barriers.Add(shieldCollider, this);
        // Copies the bridge collider's physics material onto the shield collider.
        var material = AccessTools.Property(typeof(Collider), "sharedMaterial");
        material.SetValue(shieldCollider, material.GetValue(bridgeCollider));

        surfacePivot = new GameObject("Phase Bridge Sway").transform;
        surfacePivot.SetParent(barrier.transform, false);
        var shield = new GameObject("Phase Bridge Surface", typeof(MeshFilter), typeof(MeshRenderer));
        shield.layer = bridge.gameObject.layer;
        shield.transform.SetParent(surfacePivot, false);
        var sourceMesh = bridge.GetComponent<MeshFilter>().sharedMesh;
        // The surface mesh is built in the bridge mesh's own coordinates from its bounds, so the
        // transform below can fit it the same way.
        shield.GetComponent<MeshFilter>().sharedMesh = surfaceMesh = CreateSurfaceMesh(sourceMesh.bounds);
        var renderer = shield.GetComponent<MeshRenderer>();
        renderer.sharedMaterials = bridge.sharedMaterials;
        renderer.shadowCastingMode = bridge.shadowCastingMode;
        renderer.receiveShadows = bridge.receiveShadows;

        var native = sourceMesh.bounds.size;
        // Target size over bounds size, e.g. bounds x of 3 gives x scale 0.5; the 0.001 floor
        // avoids dividing by zero on a flat axis.
        var scale = new Vector3(Width / Mathf.Max(0.001f, native.x), Thickness / Mathf.Max(0.001f, native.y), Height / Mathf.Max(0.001f, native.z));
        // Rotating -90 about x sends mesh z (height) to local y and mesh y (thickness) to -z,
        // matching the collider's Width x Height x Thickness box.
        var rotation = Quaternion.Euler(-90f, 0f, 0f);
        shield.transform.localRotation = rotation;
        shield.transform.localScale = scale;
        // Offsets by the rotated, scaled bounds centre so the panel is centred on the pivot.
        shield.transform.localPosition = -(rotation * Vector3.Scale(sourceMesh.bounds.center, scale));
        CreateRim(shield.layer);
    }

    /// <summary>
    /// Corners run counter-clockwise from the bottom edge, shrunk by inset on every side. With
    /// inset 0, half width is 0.75, half height 1 and cut 0.135, so the bottom edge spans x -0.615
    /// to 0.615.
    /// </summary>
    private static Vector2[] PanelOutline(float inset)
    {
        var halfWidth = Width * 0.5f - inset;
        var halfHeight = Height * 0.5f - inset;
        var cut = CornerCut - inset * 0.4142f;
        return
        [
            new(-halfWidth + cut, -halfHeight), new(halfWidth - cut, -halfHeight),
            new(halfWidth, -halfHeight + cut), new(halfWidth, halfHeight - cut),
            new(halfWidth - cut, halfHeight), new(-halfWidth + cut, halfHeight),
            new(-halfWidth, halfHeight - cut), new(-halfWidth, -halfHeight + cut)
        ];
    }

    /// <summary>
    /// Outline x maps across bounds x, outline y across bounds z, and the two faces sit at plus and
    /// minus extents.y from the centre. Two eight-vertex faces plus eight four-vertex side quads
    /// give 48 vertices, matching the 6 × count capacity.
    /// </summary>
    private static Mesh CreateSurfaceMesh(Bounds native)
    {
        var outline = PanelOutline(0f);
        var count = outline.Length;
        var vertices = new List<Vector3>(6 * count);
        var uvs = new List<Vector2>(vertices.Capacity);
        var triangles = new List<int>(12 * count);
        var size = native.size;
        var center = native.center;
        Vector3 Position(Vector2 point, float face) =>
            center + new Vector3(point.x / Width * size.x, -face * native.extents.y, point.y / Height * size.z);
        for (var faceIndex = 0; faceIndex < 2; faceIndex++)
        {
            // The sign picks the face's side, reverses its winding and mirrors U so the texture
            // reads the same from both faces.
            var normalSign = faceIndex == 0 ? 1f : -1f;
            var face = vertices.Count;
            foreach (var point in outline)
            {
                vertices.Add(Position(point, normalSign));
                // 0.5 + x / Width maps the outline's -Width/2..Width/2 to 0..1 before
                // interpolating between fixed texture coordinates.
                uvs.Add(new(Mathf.Lerp(0.0120213f, 0.723428f, 0.5f + normalSign * point.x / Width), Mathf.Lerp(0.984922f, 0.711341f, 0.5f + point.y / Height)));
            }
            // Fan from the face's first vertex: 8 corners give 6 triangles.
            for (var i = 1; i < count - 1; i++)
            {
                triangles.Add(face);
                triangles.Add(face + (faceIndex == 0 ? i : i + 1));
                triangles.Add(face + (faceIndex == 0 ? i + 1 : i));
            }
        }
        // Side quads get their own vertices instead of sharing face vertices, so
        // RecalculateNormals keeps the edges hard.
        for (var i = 0; i < count; i++)
        {
            var start = outline[i];
            var end = outline[(i + 1) % count];
            var top = vertices.Count;
            vertices.Add(Position(start, 1f));
            vertices.Add(Position(start, -1f));
            vertices.Add(Position(end, -1f));
            vertices.Add(Position(end, 1f));
            // Diagonal corner cuts have equal x and y extents and therefore take the horizontal
            // strip.
            var horizontal = Mathf.Abs(end.x - start.x) >= Mathf.Abs(end.y - start.y);
            float left = horizontal ? 0.0120213f : 0.0143092f;
            float right = horizontal ? 0.723428f : 0.287891f;
            float top1 = horizontal ? 0.68873f : 0.66527f;
            float bottom = horizontal ? 0.702885f : 0.679425f;
            uvs.Add(new(left, top1));
            uvs.Add(new(left, bottom));
            uvs.Add(new(right, bottom));
            uvs.Add(new(right, top1));
            triangles.Add(top);
            triangles.Add(top + 1);
            triangles.Add(top + 2);
            triangles.Add(top);
            triangles.Add(top + 2);
            triangles.Add(top + 3);
        }
        // HideAndDontSave keeps the mesh from being unloaded with scenes, which is why OnDestroy
        // destroys it explicitly.
        var mesh = new Mesh { name = "SyvoLor Beveled Shield Panel", hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        return mesh;
    }

    /// <summary>
    /// Draws a thin blended border on both faces with depth test but no depth write, queued just
    /// after transparent geometry. Without the shader the shield simply has no rim.
    /// </summary>
    private void CreateRim(int layer)
    {
        var shader = Shader.Find("Hidden/Internal-Colored");
        if (shader == null || !shader.isSupported)
        {
            SynoRioPlugin.Logger.LogWarning("Tank shield rim shader is unavailable.");
            return;
        }
        rimMaterial = new Material(shader) { name = "SyvoLor Tank Shield Rim", hideFlags = HideFlags.HideAndDontSave };
        rimMaterial.SetColor("_Color", new(0.24f, 0.78f, 0.82f, 1f));
        rimMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        rimMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        rimMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        rimMaterial.SetInt("_ZWrite", 0);
        rimMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
        rimMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 1;

        // Three nested outlines 0.009 apart form two bands per face; only the middle loop is
        // opaque at 0.72 alpha, so each band fades to zero at its outer or inner edge.
        var loops = new[] { PanelOutline(0f), PanelOutline(0.009f), PanelOutline(0.018f) };
        // 3 loops × 8 corners × 2 faces = 48 vertices; 2 bands × 8 segments × 2 faces × 6 indices
        // = 192 triangle indices.
        var vertices = new Vector3[loops.Length * 8 * 2];
        var colors = new Color[vertices.Length];
        var triangles = new int[(loops.Length - 1) * 8 * 2 * 6];
        var triangle = 0;
        for (var faceIndex = 0; faceIndex < 2; faceIndex++)
        {
            // 0.063 places the rim just outside the surface's half-thickness of 0.06.
            var depth = (faceIndex == 0 ? 1f : -1f) * 0.063f;
            for (var loop = 0; loop < loops.Length; loop++)
            {
                var outline = loops[loop];
                for (var corner = 0; corner < 8; corner++)
                {
                    // 24 vertices per face and 8 per loop, so face 1, loop 2, corner 3 is index
                    // 43.
                    var vertex = faceIndex * 8 * 3 + loop * 8 + corner;
                    vertices[vertex] = new(outline[corner].x, outline[corner].y, depth);
                    colors[vertex] = new(1f, 1f, 1f, loop == 1 ? 0.72f : 0f);
                }
            }
            // Each band joins a loop to the next inner loop, 8 indices on; the back face swaps two
            // indices per triangle to reverse winding, since back faces are culled.
            for (var segment = 0; segment < 2; segment++)
            {
                for (var corner = 0; corner < 8; corner++)
                {
                    var outerStart = faceIndex * 8 * 3 + segment * 8 + corner;
                    var outerEnd = faceIndex * 8 * 3 + segment * 8 + (corner + 1) % 8;
                    var innerStart = outerStart + 8;
                    var innerEnd = outerEnd + 8;
                    triangles[triangle++] = outerStart;
                    triangles[triangle++] = faceIndex == 0 ? outerEnd : innerStart;
                    triangles[triangle++] = faceIndex == 0 ? innerStart : outerEnd;
                    triangles[triangle++] = outerEnd;
                    triangles[triangle++] = faceIndex == 0 ? innerEnd : innerStart;
                    triangles[triangle++] = faceIndex == 0 ? innerStart : innerEnd;
                }
            }
        }
        rimMesh = new Mesh { name = "SyvoLor Tank Shield Rim", hideFlags = HideFlags.HideAndDontSave };
        rimMesh.vertices = vertices;
        rimMesh.colors = colors;
        rimMesh.triangles = triangles;
        rimMesh.RecalculateBounds();
        var rimObject = new GameObject("Tank Shield Rim", typeof(MeshFilter), typeof(MeshRenderer));
        rimObject.layer = layer;
        rimObject.transform.SetParent(surfacePivot, false);
        rimObject.GetComponent<MeshFilter>().sharedMesh = rimMesh;
        var renderer = rimObject.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = rimMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    /// <summary>
    /// Stops contacts between the shield and every active collider on the owner's avatar, and for
    /// the local player the PlayerController's colliders too, so the owner does not collide with
    /// their own barrier.
    /// </summary>
    private void IgnoreOwnerCollisions()
    {
        foreach (var collider in owner.GetComponentsInChildren<Collider>(true))
            if (collider.gameObject.activeInHierarchy)
                Physics.IgnoreCollision(shieldCollider, collider, true);
        if (owner.isLocal && PlayerController.instance != null)
            foreach (var collider in PlayerController.instance.GetComponentsInChildren<Collider>(true))
                if (collider.gameObject.activeInHierarchy)
                    Physics.IgnoreCollision(shieldCollider, collider, true);
    }

    /// <summary>
    /// Every enabled collider of a weapon grabbed by any player is ignored. A previously ignored
    /// collider no longer held stays ignored while WeaponLeavingShield sees it moving out near the
    /// panel, otherwise collisions are restored; destroyed, disabled or inactive colliders are just
    /// dropped from the set. The swap leaves the old set as scratch for the next call.
    /// </summary>
    private void UpdateWeaponCollisions()
    {
        heldWeapons.Clear();
        foreach (var player in SemiFunc.PlayerGetAll())
        {
            var held = player != null ? player.physGrabber?.grabbedPhysGrabObject : null;
            if (held == null || !IsWeapon(held)) continue;
            held.GetComponentsInChildren(false, weaponParts);
            foreach (var collider in weaponParts)
            {
                if (!collider.enabled || !heldWeapons.Add(collider)) continue;
                // Calls IgnoreCollision only for new colliders or when physics no longer reports
                // the pair as ignored.
                if (!ignoredWeapons.Contains(collider) || !Physics.GetIgnoreCollision(shieldCollider, collider))
                    Physics.IgnoreCollision(shieldCollider, collider, true);
            }
        }
        foreach (var collider in ignoredWeapons)
        {
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy || heldWeapons.Contains(collider))
                continue;
            if (WeaponLeavingShield(collider))
                heldWeapons.Add(collider);
            else
                Physics.IgnoreCollision(shieldCollider, collider, false);
        }
        (ignoredWeapons, heldWeapons) = (heldWeapons, ignoredWeapons);
    }

    /// <summary>
    /// True while the item moves along the panel's forward faster than 0.05 and its bounds centre
    /// is no further in front of the panel plane than its bounds radius plus Thickness; a part of
    /// radius 0.3 stays ignored until its centre passes 0.42.
    /// </summary>
    private bool WeaponLeavingShield(Collider part)
    {
        var item = part.GetComponentInParent<PhysGrabObject>();
        var pivot = shieldCollider.transform;
        return item != null && Vector3.Dot(item.rbVelocity, pivot.forward) > 0.05f &&
               Vector3.Dot(part.bounds.center - pivot.position, pivot.forward) <=
               part.bounds.extents.magnitude + Thickness;
    }

    private static bool IsWeapon(PhysGrabObject item)
    {
        // Items without ItemAttributes yield a null type and fall back to the flag and staff
        // checks.
        var itemType = item.GetComponent<ItemAttributes>()?.item?.itemType;
        return item.isGun || item.isMelee ||
               itemType is SemiFunc.itemType.grenade or SemiFunc.itemType.melee or
                   SemiFunc.itemType.gun or SemiFunc.itemType.mine or
                   SemiFunc.itemType.cart_laser ||
               item.GetComponent<ValuableWizardStaff>() != null;
    }

    /// <summary>
    /// Places the barrier 1.25 ahead of the camera override transform and 0.4 below it, facing
    /// along the camera's forward, so local +z points away from the owner.
    /// </summary>
    private void UpdatePose()
    {
        if (barrier == null || owner == null || owner.localCamera == null) return;
        var camera = owner.localCamera.GetOverrideTransform();
        barrier.transform.SetPositionAndRotation(
            camera.position + camera.forward * 1.25f - Vector3.up * 0.4f,
            Quaternion.LookRotation(camera.forward, camera.up));
    }

    /// <summary>
    /// Shared guard for both update loops: false when already hidden, hides and returns false on
    /// expiry, scene change, lost tank role or missing camera, and otherwise reposes and returns
    /// true.
    /// </summary>
    private bool RefreshPose()
    {
        if (barrier == null || !barrier.activeSelf) return false;
        if (Time.time >= until || scene != SceneManager.GetActiveScene() ||
            RoleGameplayRelay.ForRole(owner, RoleId.Tank) == null || owner.localCamera == null)
        {
            HideBarrier();
            return false;
        }
        UpdatePose();
        return true;
    }

    private void FixedUpdate()
    {
        // Weapon exclusions are refreshed at the physics rate alongside collision processing.
        if (RefreshPose()) UpdateWeaponCollisions();
    }

    private void LateUpdate()
    {
        if (!RefreshPose()) return;
        // Horizontal speed only; vertical movement adds no sway.
        var speed = Vector3.ProjectOnPlane(owner.rbVelocity, Vector3.up).magnitude;
        // Frame-rate independent smoothing factor, about 0.095 at 60 fps.
        var response = 1f - Mathf.Exp(-6f * Time.deltaTime);
        // Movement blend reaches 1 at horizontal speed 2; the sprint blend follows it only while
        // sprinting.
        swayMovement = Mathf.Lerp(swayMovement, Mathf.Clamp01(speed / 2f), response);
        swaySprint = Mathf.Lerp(swaySprint, owner.isSprinting ? swayMovement : 0f, response);
        // Width serves here as the sprint phase multiplier of 1.5.
        swayPhase += Time.deltaTime * (1.4f + 3f * swayMovement + Width * swaySprint);
        // Sway moves only the surface pivot, leaving the collider on the root still; amplitude
        // goes from 0.005 at rest to 0.025 at full sprint.
        var shift = 0.005f + 0.012f * swayMovement + 0.008f * swaySprint;
        surfacePivot.localPosition = new(
            Mathf.Sin(swayPhase) * shift,
            Mathf.Sin(swayPhase * 2f) * shift * 0.45f,
            0f);
        surfacePivot.localRotation = Quaternion.Euler(
            Mathf.Sin(swayPhase * 2f) * (0.3f + swayMovement),
            0f,
            Mathf.Sin(swayPhase) * (0.4f + swayMovement + swaySprint));
    }

    /// <summary>
    /// Clears expiry, leaves Active, empties both weapon sets, stops audio and deactivates the
    /// barrier; repeating it has no further effect.
    /// </summary>
    private void HideBarrier()
    {
        until = 0f;
        Active.Remove(this);
        ignoredWeapons.Clear();
        heldWeapons.Clear();
        if (holdAudio != null) holdAudio.Stop();
        if (barrier != null) barrier.SetActive(false);
    }

    private void OnDisable()
    {
        // Disabling the component also takes the shield out of Active.
        HideBarrier();
    }

    /// <summary>
    /// Destroys only objects this component created; the bridge's shared meshes and materials are
    /// left alone.
    /// </summary>
    private void OnDestroy()
    {
        if (shieldCollider != null) Barriers.Remove(shieldCollider);
        if (barrier != null) Destroy(barrier);
        if (surfaceMesh != null) Destroy(surfaceMesh);
        if (rimMesh != null) Destroy(rimMesh);
        if (rimMaterial != null) Destroy(rimMaterial);
    }
}
