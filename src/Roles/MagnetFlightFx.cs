/*
 * Owns an object under a given parent that holds a mote particle system and, created lazily, a
 * looping flight sound. Each Update moves that object to the cargo's hull centre and keeps the
 * sound playing. It then places the emitter on the hull surface facing the waypoint and emits
 * bursts of six motes, at most once every 0.10 seconds. Stop halts the sound and clears the
 * particles but keeps the objects for reuse. Dispose stops and then destroys the hierarchy, the
 * material and the texture. If the Sprites/Default shader is not found, particles stays null and
 * only the sound runs.
 */
namespace SynoRio.Roles;

using UnityEngine;
using UnityEngine.Rendering;

internal sealed class MagnetFlightFx
{
    private const int MotesPerBurst = 6;
    private readonly GameObject root;
    private readonly ParticleSystem particles;
    private readonly Material particleMaterial;
    private readonly Texture2D particleTexture;
    private AudioSource audio;
    private float nextEmission;

    internal MagnetFlightFx(Transform parent)
    {
        root = new GameObject("SyvoLor Magnet Flight");
        root.transform.SetParent(parent, false);
        root.SetActive(false);
        GameObject particleObject = new("Magnet Motes");
        particleObject.transform.SetParent(root.transform, false);
        ParticleSystem system = particleObject.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = system.main;
        // Local simulation keeps emitted motes moving with the emitter as it follows the cargo.
        main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Local; main.maxParticles = 48;
        main.startSpeed = 0f;
        // Emission and shape are off, so particles appear only through the explicit Emit calls in
        // Update.
        ParticleSystem.EmissionModule emission = system.emission; emission.enabled = false;
        ParticleSystem.ShapeModule shape = system.shape; shape.enabled = false;
        ParticleSystem.ColorOverLifetimeModule colorLifetime = system.colorOverLifetime; colorLifetime.enabled = true;
        Gradient gradient = new();
        // Alpha fades in to full at 25% of a mote's lifetime and then out to zero at its end.
        gradient.SetKeys(new GradientColorKey[] { new(Color.white, 0f), new(Color.white, 1f) },
            new GradientAlphaKey[] { new(0f, 0f), new(1f, 0.25f), new(0f, 1f) });
        colorLifetime.color = gradient;
        ParticleSystemRenderer particleRenderer = particleObject.GetComponent<ParticleSystemRenderer>();
        // Without this shader particles stays null, and Update returns before emitting.
        Shader shader = Shader.Find("Sprites/Default");
        if (shader != null)
        {
            particleTexture = CreateMoteTexture();
            particleMaterial = new Material(shader) { mainTexture = particleTexture };
            particleRenderer.sharedMaterial = particleMaterial;
            particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            particleRenderer.minParticleSize = 0f;
            particles = system;
        }
        root.SetActive(true);
    }

    // A soft round mote: opaque in the centre, fading out towards the texture edge.
    private static Texture2D CreateMoteTexture()
    {
        const int Size = 32;
        Texture2D texture = new(Size, Size, TextureFormat.RGBA32, false) { name = "SyvoLor Magnet round mote" };
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        Color32[] pixels = new Color32[Size * Size];
        const float Centre = Size / 2f;
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                Vector2 delta = new(x + 0.5f - Centre, y + 0.5f - Centre);
                // Centre is 16, so distances of 15.04 or more give alpha 0 and distances of 7.68
                // or less give full alpha. Between them SmoothStep eases the fade; a distance of
                // 11.36 gives about 128.
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Centre - 0.96f, Centre * 0.48f, delta.magnitude));
                pixels[y * Size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * alpha));
            }
        texture.SetPixels32(pixels);
        // No mipmaps are rebuilt, and the CPU copy of the pixels is released after upload.
        texture.Apply(false, true);
        return texture;
    }

    internal void Update(PhysGrabObject cargo, Vector3 waypoint)
    {
        // When the hull cannot be found, a 0.3-unit box around the rigidbody's centre of mass is
        // used instead.
        if (!MagnetPullPath.TryHull(cargo, out Bounds hull, out _))
            hull = new Bounds(cargo.rb.worldCenterOfMass, Vector3.one * 0.3f);
        root.transform.position = hull.center;
        // The sound source is created on the first Update; if creation yields null, the next call
        // tries again.
        audio ??= RoleAudio.CreateMagnetFlightLoop(root);
        if (audio != null && !audio.isPlaying) audio.Play();
        Vector3 outward = waypoint - hull.center;
        // Closer than 0.2 units to the waypoint (0.04 squared), the sound keeps playing but no
        // motes are placed or emitted.
        if (outward.sqrMagnitude < 0.04f || particles == null) return;
        Vector3 direction = outward.normalized;
        Vector3 absolute = new(Mathf.Abs(direction.x), Mathf.Abs(direction.y), Mathf.Abs(direction.z));
        // Distance from the centre to the box surface along the direction. Extents (1, 0.5, 0.5)
        // with direction (0.6, 0.8, 0) give 0.6 + 0.4 = 1.0.
        float leadSurface = Vector3.Dot(hull.extents, absolute);
        // The rotation maps local +Z onto the direction, so the positive z offsets and velocities
        // below push motes ahead of the hull.
        particles.transform.SetPositionAndRotation(hull.center + direction * leadSurface, Quaternion.FromToRotation(Vector3.forward, direction));
        if (Time.time < nextEmission) return;
        // Bursts are at most 0.10 seconds apart, which caps emission at about 60 motes per second.
        nextEmission = Time.time + 0.10f;
        if (!particles.isPlaying) particles.Play();
        for (int index = 0; index < MotesPerBurst; index++)
        {
            // Motes start within 0.30 of the forward axis and drift sideways at up to 0.52 per
            // second.
            Vector2 offset = Random.insideUnitCircle * 0.30f, spread = Random.insideUnitCircle * 0.52f;
            ParticleSystem.EmitParams emit = new()
            {
                position = new Vector3(offset.x, offset.y, Random.Range(0.09f, 0.27f)),
                velocity = new Vector3(spread.x, spread.y, Random.Range(0.12f, 0.26f)),
                startLifetime = Random.Range(0.24f, 0.36f),
                startSize = Random.Range(0.022f, 0.033f),
                startColor = new Color(0.64f, 0.85f, 1f, 0.65f)
            };
            particles.Emit(emit, 1);
        }
    }

    internal void Stop()
    {
        if (audio != null && audio.isPlaying) audio.Stop();
        if (particles != null && particles.isPlaying) particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        // Resetting the timer lets the first Update after a stop emit straight away.
        nextEmission = 0f;
    }

    internal void Dispose()
    {
        Stop();
        // Destroying the root also removes the particle system and sound source; the material and
        // texture are separate objects, so they are destroyed on their own.
        Object.Destroy(root);
        if (particleMaterial != null) Object.Destroy(particleMaterial);
        if (particleTexture != null) Object.Destroy(particleTexture);
    }
}
