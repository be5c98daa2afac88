/*
 * Shows a looping cloud of small spheres around a valuable whose gamble landed on face 1 (red) or
 * face 12 (green). Create sizes the emitter box to the item's visible renderers and records the
 * offset to that box's center. The emitter is not parented to the item, so LateUpdate moves it
 * each frame and destroys it once the item is gone, dead, inactive, out of play or in another
 * scene. The material it builds belongs to the component and is freed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles.Patches;

internal sealed class GamblerValueParticles : MonoBehaviour
{
    private PhysGrabObject item;
    private Scene scene;
    private Vector3 offset;
    private Material material;

    internal static void Create(PhysGrabObject item, int face)
    {
        if (item == null || face != 1 && face != 12) return;
        Shader shader = Shader.Find("Hidden/Internal-Colored");
        if (shader == null || !shader.isSupported) return;

        GameObject host = new("SyvoLor Gambled Valuable Particles");
        var component = host.AddComponent<GamblerValueParticles>();
        component.item = item;
        component.scene = SceneManager.GetActiveScene();
        // Fallback is a 0.4 cube at the item's position when no enabled mesh, skinned or sprite
        // renderer is found; the first match replaces it and later ones widen it.
        Bounds bounds = new(item.transform.position, Vector3.one * 0.4f);
        bool found = false;
        foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled || (renderer is not MeshRenderer and
                not SkinnedMeshRenderer and not SpriteRenderer)) continue;
            if (found) bounds.Encapsulate(renderer.bounds);
            else { bounds = renderer.bounds; found = true; }
        }
        component.offset = bounds.center - item.transform.position;
        host.transform.position = bounds.center;
        var particles = host.AddComponent<ParticleSystem>();
        var main = particles.main;
        main.loop = true;
        main.startLifetime = 1.3f;
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.0125f, 0.0275f);
        main.startColor = face == 1 ? new Color(1f, 0.12f, 0.12f) :
            new Color(0.18f, 1f, 0.25f);
        // World simulation leaves particles where they spawned while the emitter follows the item;
        // they drift upward at 0.35 and fade from 0.9 alpha to zero.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 20;
        var emission = particles.emission;
        emission.rateOverTime = 6f;
        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // Each axis is at least 0.2, so flat or tiny items still get a visible volume.
        shape.scale = new Vector3(Mathf.Max(0.2f, bounds.size.x),
            Mathf.Max(0.2f, bounds.size.y), Mathf.Max(0.2f, bounds.size.z));
        var velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.y = 0.35f;
        var colorOverLifetime = particles.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new();
        gradient.SetKeys(
            new GradientColorKey[] { new(Color.white, 0f), new(Color.white, 1f) },
            new GradientAlphaKey[] { new(0.9f, 0f), new(0f, 1f) });
        colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
        // The primitive is created only to borrow its built-in sphere mesh, and the shared mesh
        // stays usable after the object is destroyed.
        GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        var particleRenderer = host.GetComponent<ParticleSystemRenderer>();
        particleRenderer.renderMode = ParticleSystemRenderMode.Mesh;
        particleRenderer.mesh = sphere.GetComponent<MeshFilter>().sharedMesh;
        Destroy(sphere);
        // HideAndDontSave keeps the material from being unloaded with the scene, so OnDestroy
        // frees it explicitly.
        component.material = new Material(shader)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        // Alpha blending without depth writes, drawn in the transparent queue at 3000.
        component.material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
        component.material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        component.material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        component.material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        component.material.SetInt("_ZWrite", 0);
        component.material.renderQueue = 3000;
        particleRenderer.sharedMaterial = component.material;
        particles.Play();
    }

    private void LateUpdate()
    {
        if (item == null || item.dead || !item.gameObject.activeInHierarchy ||
            !RoleGameplayRelay.InPlay ||
            scene != SceneManager.GetActiveScene())
        {
            Destroy(gameObject); return;
        }
        transform.position = item.transform.position + offset;
    }

    private void OnDestroy()
    {
        if (material != null) Destroy(material);
    }
}
