/*
 * Drives the hoverboard's look and sound: a chassis assembly animation, banking and pitch tilt,
 * emissive light strength, repulsor jets and an engine hum. Awake records the rest pose of each
 * chassis child and collapses them to the start of the assembly. Each Tick takes assembly
 * progress, power, boost, turn and speed, then updates pose, lights and engines from them. Jets
 * and hum are built lazily on the first powered Tick, from a scooter prefab loaded from Resources
 * and cached for all instances. Configure must run before Awake, because Awake reads the chassis.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace SynoRio.Roles;

/// A magnetic assembly: each chassis component is pulled into place with a twist, the lights
/// come up, then the repulsor jets light. The jet mesh and engine loop are borrowed from the
/// base game's small scooter item.
internal sealed class MagnetHoverboardPresentation : MonoBehaviour
{
    internal const float AssemblySeconds = 0.92f;
    private const string ScoutPrefab = "Items/Item Vehicle Semiscooter Small";

    [SerializeField] private Transform? chassis;
    [SerializeField] private Renderer[] lights = Array.Empty<Renderer>();
    /// <summary>
    /// Each part remembers its rest pose and precomputes where it flies in from, its start twist
    /// and when it starts moving.
    /// </summary>
    private readonly struct AssemblyPart
    {
        private readonly Transform part;
        private readonly Vector3 location, scale;
        private readonly Quaternion rotation, twist;
        private readonly Vector3 spread;
        private readonly float startsAt;

        internal AssemblyPart(Transform part, int index)
        {
            this.part = part;
            location = part.localPosition;
            scale = part.localScale;
            rotation = part.localRotation;
            // Even indices use side -1 and odd ones +1, so neighbouring parts come in from
            // mirrored directions.
            float side = index % 2 == 0 ? -1f : 1f;
            // Index 0 starts at 0.17 and index 1 at 0.226. The index is capped at 5, so every part
            // from index 5 on starts at 0.45.
            startsAt = 0.17f + Mathf.Min(index, 5) * 0.056f;
            // Parts 1 and 2 start below the chassis at -0.28, and all the others start above it at
            // 0.29.
            spread = new(side * 0.38f, index is 1 or 2 ? -0.28f : 0.29f, side * 0.19f);
            twist = Quaternion.Euler(40f * side, 65f * side, 16f * side);
        }

        internal void Apply(float progress)
        {
            // Stays 0 until progress reaches startsAt, then rises to 1 at progress 1. For example,
            // startsAt 0.45 with progress 0.725 gives 0.5.
            float local = Mathf.InverseLerp(startsAt, 1f, progress);
            // Cubic ease-out: local 0.5 gives 1 - 0.125 = 0.875.
            float eased = 1f - Mathf.Pow(1f - local, 3f);
            // The hop is zero at both ends. At local 0.5 it is sin(π/2)·0.5 = 0.5, which lifts the
            // part 0.095.
            float arc = Mathf.Sin(local * Mathf.PI) * (1f - local);
            part.localPosition = Vector3.Lerp(spread, location, eased) + Vector3.up * (arc * 0.19f);
            part.localRotation = Quaternion.Slerp(twist * rotation, rotation, eased);
            // The scale is zero until the part's start time, so parts that haven't started are
            // invisible.
            part.localScale = scale * eased;
        }
    }

    private AssemblyPart[] parts = Array.Empty<AssemblyPart>();
    private MaterialPropertyBlock? glow;
    private AudioSource? hum;
    private Transform[] thrust = Array.Empty<Transform>();
    /// <summary>
    /// Latches true once progress reaches 1. After that, Tick stops rewriting part poses.
    /// </summary>
    private bool assembled;
    private bool enginesInitialized;
    private float visualSpeed;
    private float thrustPower;
    /// <summary>
    /// Static, so the scooter prefab is loaded once and shared by every board.
    /// </summary>
    private static GameObject? scout;

    internal void Configure(Transform board, Renderer[] emitters) { chassis = board; lights = emitters; }

    private void Awake()
    {
        glow = new();
        // Only the children present at Awake are animated. The jet mounts that CreateJet adds
        // later are left out.
        var assemblyParts = new AssemblyPart[chassis!.childCount];
        for (int i = 0; i < assemblyParts.Length; i++) assemblyParts[i] = new(chassis.GetChild(i), i);
        parts = assemblyParts;
        Assemble(0f);
    }

    internal void Tick(float assembly, bool powered, bool boost, float turn, float speed)
    {
        if (!assembled) Assemble(assembly);
        // A frame-rate independent blend factor. At 60 fps it is 1 - e^-0.15 ≈ 0.139.
        float response = 1f - Mathf.Exp(-9f * Time.deltaTime);
        float ratio = Mathf.Clamp01(speed / 10.5f);
        // Roll leans against the turn and grows with speed. Turn 1 at speed 5.25 (ratio 0.5)
        // targets -9 degrees.
        float target = powered ? -turn * Mathf.Lerp(5f, 13f, ratio) : 0f;
        // Pitch comes from the gap between the real speed and the lagging visualSpeed, read before
        // visualSpeed updates. Speed 8 against visualSpeed 6 gives -6, the clamp limit.
        float pitch = powered ? -Mathf.Clamp((speed - visualSpeed) * 3f, -6f, 6f) : 0f;
        visualSpeed = Mathf.Lerp(visualSpeed, speed, 1f - Mathf.Exp(-4f * Time.deltaTime));
        chassis!.localRotation = Quaternion.Slerp(chassis.localRotation, Quaternion.Euler(pitch, 0f, target), response);

        // Powered glow runs from 1.9 to 3.6 with speed, plus a flicker of ±0.12.
        float intensity = powered ? 1.9f + ratio * 1.7f + Mathf.Sin(Time.time * 12f) * 0.12f : 1f;
        // While assembling, the glow follows progress instead: assembly 0.4 gives 1.0.
        if (!assembled) intensity = Mathf.Lerp(0f, 2.5f, assembly);
        foreach (var emitter in lights!)
        {
            // Scales each renderer's own material emission through the property block, which
            // leaves the shared material unchanged. One block is reused for every emitter.
            glow!.SetColor("_EmissionColor", emitter.sharedMaterial.GetColor("_EmissionColor") * intensity);
            emitter.SetPropertyBlock(glow);
        }

        UpdateEngines(powered, boost, speed, response);
    }

    private void Assemble(float progress)
    {
        foreach (var part in parts) part.Apply(progress);
        // Also flips the assembled flag once progress reaches 1.
        assembled = progress >= 1f;
    }

    /// The jets hide when unpowered and ease toward their target power instead of jumping to it.
    private void UpdateEngines(bool powered, bool boost, float speed, float blend)
    {
        // Setup runs once per instance, on the first powered tick. The flag is set even when the
        // assets are missing, so setup is not retried.
        if (powered && !enginesInitialized) SetupEngines();
        // When setup found no engine clip, this falls back to RoleAudio's loop, and it retries on
        // each powered tick while hum is still null.
        if (powered && hum == null) hum = RoleAudio.CreateMagnetFlightLoop(gameObject);
        // Uses a 15.75 speed scale rather than Tick's 10.5, so speed 7.875 gives 0.5 here.
        float speedRatio = Mathf.Clamp01(speed / 15.75f);
        // Ratio 0.5 gives 0.64, or 0.77 with boost. The clamp caps it at 1.
        float target = powered ? Mathf.Clamp01(0.34f + 0.6f * speedRatio + (boost ? 0.13f : 0f)) : 0f;
        thrustPower = Mathf.Lerp(thrustPower, target, blend);
        foreach (var jet in thrust)
        {
            // Once unpowered, thrustPower decays toward zero and each jet hides after it falls
            // below 0.015.
            bool visible = thrustPower > 0.015f;
            if (jet.gameObject.activeSelf != visible) jet.gameObject.SetActive(visible);
            float length = 0.31f * thrustPower;
            jet.localScale = new(0.067f, length, 0.067f);
            // The nozzle sits 2.15 lengths below the mount. At full power the length is 0.31 and
            // the offset 0.6665.
            jet.localPosition = Vector3.down * (length * 2.15f);
        }
        // The volume and pitch blends below need a hum, so nothing happens until one exists.
        if (hum == null) return;
        float targetVolume = powered ? Mathf.Lerp(0.16f, 0.52f, speedRatio) : 0f;
        hum.volume = Mathf.Lerp(hum.volume, targetVolume, blend);
        hum.pitch = Mathf.Lerp(hum.pitch, 0.86f + speedRatio * 0.44f, blend);
        if (powered && !hum.isPlaying) hum.Play();
        else if (!powered && hum.isPlaying && hum.volume < 0.008f) hum.Stop();
    }

    private void SetupEngines()
    {
        enginesInitialized = true;
        // The result is cached statically. If the load fails, a board whose engines are not yet
        // set up tries again.
        if (scout == null) scout = Resources.Load<GameObject>(ScoutPrefab);
        // Takes the first child mesh named "Thrust Effect", including inactive children.
        var thrustEffect = Array.Find(scout != null ? scout.GetComponentsInChildren<MeshFilter>(true) : Array.Empty<MeshFilter>(),
            part => part.name == "Thrust Effect" && part.sharedMesh != null);
        var effectRenderer = thrustEffect != null ? thrustEffect.GetComponent<MeshRenderer>() : null;
        // Jets are made only when both mesh and material exist. Otherwise thrust stays empty and
        // UpdateEngines has no jets to drive.
        if (thrustEffect != null && effectRenderer != null && effectRenderer.sharedMaterial != null)
            thrust = new[]
            {
                CreateJet(MagnetHoverboardModel.ForwardEngine, thrustEffect.sharedMesh, effectRenderer.sharedMaterial),
                CreateJet(MagnetHoverboardModel.RearEngine, thrustEffect.sharedMesh, effectRenderer.sharedMaterial)
            };

        var vehicle = scout != null ? scout.GetComponent<ItemVehicle>() : null;
        var clips = vehicle != null ? vehicle.audioEngineLoop?.Sounds : null;
        // Uses the first engine loop clip. It starts silent, and UpdateEngines fades it in.
        if (clips != null && clips.Length > 0 && clips[0] != null)
        {
            hum = RoleAudio.AddSpatialSource(gameObject);
            hum.clip = clips[0];
            hum.loop = true;
            hum.volume = 0f;
            hum.minDistance = 1.2f;
            hum.maxDistance = 15f;
        }
    }

    private Transform CreateJet(Vector3 engine, Mesh mesh, Material material)
    {
        var mount = new GameObject("Repulsor nozzle").transform;
        // Mounted under the chassis, so the jets tilt along with the board's lean.
        mount.SetParent(chassis, false);
        mount.localPosition = engine;
        var jet = new GameObject("Scout thrust") { };
        // Starts inactive; UpdateEngines activates it once thrust passes the visibility threshold.
        jet.SetActive(false);
        jet.transform.SetParent(mount, false);
        jet.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = jet.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return jet.transform;
    }
}
