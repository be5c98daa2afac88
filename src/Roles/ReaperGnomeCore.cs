/*
 * Makes enemies fight a ReaperGnome and gives the gnome a ghostly look. Provoke attaches a
 * ReaperGnomeRetaliation component that holds one target. On the master client or in singleplayer,
 * its LateUpdate chases that target and attacks it when in reach. An EnemyGnome is driven through
 * its own wind-up and attack states, with PickaxeHit dealing the damage. Any other enemy is handed
 * to ReaperGnomeEnemyAttacks.TryStart, which pushes its AI into an attack state aimed at the
 * target. ReaperGnomeLifetime keeps an expiry deadline, and ReaperGnomeVisual swaps renderer
 * materials for transparent copies with grayscale textures that are shared between instances and
 * freed by the last one.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Rendering;
using SynoRio.Shared;

namespace SynoRio.Roles
{
internal static class ReaperGnomeEnemyAttacks
{
    /// <summary>
    /// Tests the attacker's enemy components in a fixed order, and the first active one in an
    /// allowed state is forced into its attack-like state aimed at the target's combat point.
    /// Returns true only when an attack was started; LateUpdate then waits 2.5 s before the next
    /// try, or 0.25 s after a false.
    /// </summary>
    internal static bool TryStart(Enemy attacker, Enemy target)
    {
        Vector3 aim = ReaperGnome.CombatPoint(target);
        // Only the listed states are interrupted; a component in any other state falls through to
        // the next type check.
        if (attacker.TryGetComponent(out EnemyRobe robe) && robe.isActiveAndEnabled &&
            robe.currentState is EnemyRobe.State.Idle or EnemyRobe.State.Wander or EnemyRobe.State.Hunt
                or EnemyRobe.State.Investigate or EnemyRobe.State.Firing or EnemyRobe.State.Leave)
        {
            robe.stuckAttackTarget = aim;
            robe.UpdateState(EnemyRobe.State.StuckAttack);
            return true;
        }

        if (attacker.TryGetComponent(out EnemyBeamer beamer) && beamer.isActiveAndEnabled &&
            beamer.currentState is EnemyBeamer.State.Idle or EnemyBeamer.State.Charge or EnemyBeamer.State.Move
                or EnemyBeamer.State.Melee or EnemyBeamer.State.MoveBack)
        {
            beamer.meleeTarget = aim;
            beamer.meleePlayer = false;
            beamer.UpdateState(EnemyBeamer.State.MeleeAttack);
            return true;
        }

        if (attacker.TryGetComponent(out EnemyRunner runner) && runner.isActiveAndEnabled &&
            runner.currentState is EnemyRunner.State.Idle or EnemyRunner.State.Patrol or EnemyRunner.State.Chase
                or EnemyRunner.State.Scanning or EnemyRunner.State.SpawnRun or EnemyRunner.State.Leave)
        {
            runner.stuckAttackTarget = aim;
            runner.UpdateState(EnemyRunner.State.StuckAttack);
            return true;
        }

        if (attacker.TryGetComponent(out EnemySlowWalker slow) && slow.isActiveAndEnabled &&
            slow.currentState is EnemySlowWalker.State.Idle or EnemySlowWalker.State.Wander or EnemySlowWalker.State.Look
                or EnemySlowWalker.State.Notice or EnemySlowWalker.State.Attack or EnemySlowWalker.State.Resting)
        {
            // The direction is flattened so the rotation is yaw only; squared length 0.0025 is
            // 0.05 units, below which LookRotation would get a near-zero vector and is skipped.
            Vector3 currentToTarget = aim - ReaperGnome.NavPosition(attacker);
            currentToTarget.y = 0f;
            if (currentToTarget.sqrMagnitude > 0.0025f)
                slow.rotationTarget = Quaternion.LookRotation(currentToTarget);
            attacker.NavMeshAgent.Stop(0.15f);
            slow.targetPlayer = null;
            slow.UpdateState(EnemySlowWalker.State.StuckAttack);
            return true;
        }

        if (attacker.TryGetComponent(out EnemyFloater floater) && floater.isActiveAndEnabled &&
            floater.currentState is EnemyFloater.State.Idle or EnemyFloater.State.Roaming or EnemyFloater.State.Patrol
                or EnemyFloater.State.Investigate or EnemyFloater.State.RoamTarget or EnemyFloater.State.PlayerFollow
                or EnemyFloater.State.Leave)
        {
            floater.UpdateState(EnemyFloater.State.Attach);
            return true;
        }

        if (attacker.TryGetComponent(out EnemyBang bang) && bang.isActiveAndEnabled &&
            bang.currentState is EnemyBang.State.Idle or EnemyBang.State.Hug)
        {
            bang.UpdateState(EnemyBang.State.Attach);
            return true;
        }

        // Because of short-circuiting, AttackSet is only called once the state matches; if it
        // returns false the checks continue with the next type.
        if (attacker.TryGetComponent(out EnemyHeadGrabber grabber) && grabber.isActiveAndEnabled &&
            grabber.currentState is EnemyHeadGrabber.State.Wander or
                EnemyHeadGrabber.State.Normal or EnemyHeadGrabber.State.Hug or EnemyHeadGrabber.State.Fight or
                EnemyHeadGrabber.State.Drool &&
            grabber.AttackSet(ReaperGnome.NavPosition(target)))
        {
            Vector3 currentToTarget = aim - ReaperGnome.NavPosition(attacker);
            currentToTarget.y = 0f;
            if (currentToTarget.sqrMagnitude > 0.0025f)
                grabber.horizontalRotationTarget = Quaternion.LookRotation(currentToTarget);
            return true;
        }

        if (attacker.TryGetComponent(out EnemyTricycle tricycle) && tricycle.isActiveAndEnabled &&
            tricycle.currentState is EnemyTricycle.State.Idle or
                EnemyTricycle.State.Patrol or EnemyTricycle.State.Search or EnemyTricycle.State.Investigate
                or EnemyTricycle.State.Leave)
        {
            tricycle.SetState(EnemyTricycle.State.Charge);
            return true;
        }

        if (attacker.TryGetComponent(out EnemyShadow shadow) && shadow.isActiveAndEnabled &&
            shadow.currentState is EnemyShadow.State.Idle or EnemyShadow.State.Resting or EnemyShadow.State.Darkness)
        {
            shadow.stuckAttackTarget = aim;
            shadow.UpdateState(EnemyShadow.State.StuckAttack);
            return true;
        }

        // Investigate is requested, and success is judged by whether the hunter actually entered
        // Investigate; if it did not, the result is false without trying the stuck-object fallback
        // below.
        if (attacker.TryGetComponent(out EnemyHunter hunter) && hunter.isActiveAndEnabled && attacker.HasStateInvestigate &&
            hunter.currentState is EnemyHunter.State.Roaming or EnemyHunter.State.RoamTarget
                or EnemyHunter.State.PlayerFollow or EnemyHunter.State.Leave)
        {
            attacker.StateInvestigate.Set(aim, false);
            if (hunter.currentState != EnemyHunter.State.Investigate)
                return false;
            // Points the investigation at the target's center transform so it follows the target,
            // seeded with the current aim point.
            hunter.investigatePointTransform = target.CenterTransform;
            hunter.investigatePointTransformPrevious = aim;
            hunter.investigatePointHasTransform = target.CenterTransform != null;
            return true;
        }

        // The fallback needs an idle stuck-attack component whose timer has run out and which has
        // at least one persistent listener on OnActiveImpulse; otherwise the invoke below would do
        // nothing, so false is returned instead.
        EnemyAttackStuckPhysObject stuck = attacker.AttackStuckPhysObject;
        if (stuck == null || stuck.Active || stuck.AttackedTimer > 0f || stuck.OnActiveImpulse.GetPersistentEventCount() == 0)
            return false;
        stuck.TargetObject = target.Rigidbody.physGrabObject;
        stuck.Active = true;
        stuck.Check();
        stuck.OnActiveImpulse.Invoke();
        return true;
    }
}

/// <summary>
/// An expiry deadline held either as local time in seconds or as server time in milliseconds,
/// chosen by Networked.
/// </summary>
internal readonly struct ReaperGnomeLifetime
{
    internal readonly bool Networked;
    internal readonly double LocalDeadline;
    internal readonly int NetworkDeadline;

    private ReaperGnomeLifetime(bool networked, double localDeadline, int networkDeadline)
    {
        Networked = networked;
        LocalDeadline = localDeadline;
        NetworkDeadline = networkDeadline;
    }

    /// <summary>
    /// Example: seconds 30, localTime 100.5 and serverTime 5000 give LocalDeadline 130.5 and
    /// NetworkDeadline 35000.
    /// </summary>
    internal static ReaperGnomeLifetime Start(bool networked, double localTime, int serverTime, int seconds) =>
        new ReaperGnomeLifetime(networked, localTime + seconds, serverTime + seconds * 1000);

    /// <summary>
    /// Only the server deadline is meaningful here; LocalDeadline 0 is never read because Networked
    /// is true.
    /// </summary>
    internal static ReaperGnomeLifetime FromServerDeadline(int deadline) => new ReaperGnomeLifetime(true, 0, deadline);

    internal bool Expired(bool authority, bool inRoom, double localTime, int serverTime)
    {
        // Only the authority ever sees expiry, and a networked lifetime never expires outside a
        // room. Subtracting before comparing lets default unchecked int arithmetic survive
        // wraparound: a deadline of int.MaxValue-10 against a wrapped server time of
        // int.MinValue+5 gives 16, which counts as expired.
        return authority && (Networked ? inRoom && serverTime - NetworkDeadline >= 0 : localTime >= LocalDeadline);
    }
}

internal sealed class ReaperGnomeRetaliation : MonoBehaviour
{
    /// <summary>
    /// Time.time at which the next wind-up or TryStart may happen; nextPathUpdate limits re-pathing
    /// to once every 0.2 s.
    /// </summary>
    private float nextAttack;
    private float nextPathUpdate;
    /// <summary>
    /// True from a wind-up until PickaxeHit consumes it, the cooldown moves the gnome to Attack, or
    /// a stun or clear cancels it.
    /// </summary>
    private bool gnomeSwing;
    private Vector3 destination;
    private bool hasDestination;
    private Enemy enemy;
    private ReaperGnome target;
    private const float MeleeReach = 1.2f;
    /// <summary>
    /// The reach checked at impact is 1.75 against 1.2 at wind-up, so a target that moved up to
    /// 0.55 units farther away is still hit.
    /// </summary>
    private const float HostileGnomePickaxeReach = 1.75f;
    private const int HostileGnomePickaxeDamage = 10;

    /// <summary>
    /// Adds the component on first use. A target that is still alive is kept, so later calls with
    /// another gnome are ignored until it dies. A new target may be attacked and pathed to at once.
    /// Enemies other than EnemyGnome and EnemyHunter are also told to investigate the attacker's
    /// position.
    /// </summary>
    internal static void Provoke(Enemy enemy, ReaperGnome attacker)
    {
        if (!enemy.TryGetComponent(out ReaperGnomeRetaliation retaliation))
        {
            retaliation = enemy.gameObject.AddComponent<ReaperGnomeRetaliation>();
            retaliation.enemy = enemy;
        }
        if (retaliation.target != null && retaliation.target.Alive)
            return;
        retaliation.target = attacker;
        retaliation.nextAttack = Time.time;
        retaliation.nextPathUpdate = 0f;
        if (enemy.HasStateInvestigate && !enemy.TryGetComponent(out EnemyGnome _) &&
            !enemy.TryGetComponent(out EnemyHunter _))
            enemy.StateInvestigate.Set(ReaperGnome.NavPosition(attacker.AsEnemy), true);
    }

    internal static bool TryGetTarget(Enemy enemy, out ReaperGnome gnome)
    {
        // Stale components report nothing: the target must be alive and the enemy spawned.
        if (enemy != null && enemy.TryGetComponent(out ReaperGnomeRetaliation retaliation) &&
            retaliation.target != null && retaliation.target.Alive && ReaperGnome.IsSpawned(enemy))
        {
            gnome = retaliation.target;
            return true;
        }
        gnome = null;
        return false;
    }

    internal bool TryGetDestination(out Vector3 point)
    {
        // The stored point is written even when the result is false, so callers must check the
        // return value.
        point = destination;
        return hasDestination && target != null && target.Alive && ReaperGnome.IsSpawned(enemy);
    }

    private void LateUpdate()
    {
        // The ReferenceEquals check skips work when no target was ever set or after ClearTarget.
        // The next test uses Unity's overloaded null to catch a gnome whose object was destroyed.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || ReferenceEquals(target, null))
            return;
        if (target == null || !target.Alive || !RoleGameplayRelay.InPlay || !ReaperGnome.IsSpawned(enemy))
        {
            ClearTarget();
            return;
        }

        // While stunned or frozen, a pending swing is cancelled and a stunned EnemyGnome is held
        // in Stun each frame; chasing resumes afterwards.
        if (enemy.IsStunned() || enemy.FreezeTimer > 0f)
        {
            gnomeSwing = false;
            if (enemy.IsStunned() && enemy.TryGetComponent(out EnemyGnome stunnedGnome))
                stunnedGnome.UpdateState(EnemyGnome.State.Stun);
            return;
        }

        Enemy current = target.AsEnemy;
        float now = Time.time;
        // EnemyHunter engages from 8 units away, every other enemy from MeleeReach.
        float reach = enemy.TryGetComponent(out EnemyHunter _) ? 8f : MeleeReach;
        enemy.TryGetComponent(out EnemyGnome gnome);
        // If a wind-up's 2.5 s cooldown runs out while its swing is still unresolved, the gnome is
        // moved to Attack.
        if (gnome != null && gnomeSwing && now >= nextAttack)
        {
            gnomeSwing = false;
            gnome.UpdateState(EnemyGnome.State.Attack);
        }
        // In reach, pathing stops. A usable EnemyGnome faces the target, halts, and winds up when
        // the cooldown allows and it is not jumping. A gnome that is grabbed or disabled does
        // nothing, because the TryStart branch requires gnome to be null.
        if (ReaperGnome.CanHit(enemy, current, reach))
        {
            hasDestination = false;
            if (gnome != null && gnome.isActiveAndEnabled && !enemy.Rigidbody.grabbed)
            {
                ReaperGnome.Face(gnome.rotationTransform, ReaperGnome.CombatPoint(current) - ReaperGnome.CombatPoint(enemy));
                enemy.NavMeshAgent.Stop(0.15f);
                if (now >= nextAttack && !enemy.Jump.jumping)
                {
                    gnomeSwing = true;
                    nextAttack = now + 2.5f;
                    gnome.UpdateState(EnemyGnome.State.WindUp);
                }
            }
            else if (gnome == null && now >= nextAttack)
                nextAttack = now + (ReaperGnomeEnemyAttacks.TryStart(enemy, current) ? 2.5f : 0.25f);
            return;
        }
        // Out of reach, the path is refreshed at most every 0.2 s, and a gnome without a pending
        // swing goes back to Walk.
        if (!enemy.HasNavMeshAgent || now < nextPathUpdate)
            return;
        if (gnome != null && !gnomeSwing && !enemy.Rigidbody.grabbed)
            gnome.UpdateState(EnemyGnome.State.Walk);
        nextPathUpdate = now + 0.2f;
        // Looks for a navmesh point within 1.5 units of the target on the agent's area mask. If
        // none is found, only hasDestination is cleared and the agent keeps its old path.
        if (NavMesh.SamplePosition(ReaperGnome.NavPosition(current), out NavMeshHit hit, 1.5f, enemy.NavMeshAgent.Agent.areaMask))
        {
            hasDestination = true;
            destination = hit.position;
            enemy.NavMeshAgent.SetDestination(destination);
        }
        else
            hasDestination = false;
    }

    /// <summary>
    /// Runs at most once per wind-up, because the flag is cleared before any other check. It then
    /// deals 10 damage along the direction from the enemy to the target, if the target is still
    /// alive and within 1.75 units.
    /// </summary>
    internal void PickaxeHit()
    {
        if (!gnomeSwing)
            return;
        gnomeSwing = false;
        if (target == null || !target.Alive || enemy.IsStunned() || enemy.Rigidbody.grabbed)
            return;
        Enemy current = target.AsEnemy;
        if (ReaperGnome.CanHit(enemy, current, HostileGnomePickaxeReach))
            current.Health.Hurt(HostileGnomePickaxeDamage, (ReaperGnome.CombatPoint(current) - ReaperGnome.CombatPoint(enemy)).normalized);
    }

    /// <summary>
    /// Clearing here also resets the agent's path when the component is disabled or destroyed.
    /// </summary>
    private void OnDisable() => ClearTarget();

    private void ClearTarget()
    {
        target = null;
        gnomeSwing = false;
        // The path is reset only if this component set one and the agent still exists.
        if (hasDestination && enemy != null && enemy.NavMeshAgent != null && enemy.NavMeshAgent.Agent != null)
            enemy.NavMeshAgent.ResetPath();
        hasDestination = false;
    }
}

internal sealed class ReaperGnomeVisual : MonoBehaviour
{
    /// <summary>
    /// Shader property IDs: the game's albedo texture, the Standard tint, and the hurt overlay
    /// amount read from the original materials.
    /// </summary>
    private static readonly int Albedo = Shader.PropertyToID("_AlbedoTexture");
    private static readonly int Tint = Shader.PropertyToID("_Color");
    private static readonly int HurtAmount = Shader.PropertyToID("_ColorOverlayAmount");
    /// <summary>
    /// Resolved by name through HarmonyLib; when the type is absent this is null and the candle
    /// step is skipped.
    /// </summary>
    private static readonly Type CandleType = AccessTools.TypeByName("PumpkinCandleLight");
    private static readonly Color GhostColor = new Color(0.92f, 0.97f, 1f, 0.62f);
    /// <summary>
    /// Keeps the ghost alpha, so the hurt flash changes only the hue and not the transparency.
    /// </summary>
    private static readonly Color HurtColor = new Color(1f, 0.47f, 0.47f, GhostColor.a);
    private static readonly Color Emission = new Color(0.28f, 0.31f, 0.34f);
    /// <summary>
    /// Counts instances that built materials; the pale textures are shared by all of them, keyed by
    /// source texture, and are destroyed when the count returns to zero.
    /// </summary>
    private static int paletteUsers;
    private static readonly Dictionary<Texture, Texture2D> paleTextures = new Dictionary<Texture, Texture2D>();
    /// <summary>
    /// Maps each original material to one replacement, so a material shared by several renderers is
    /// copied once per instance.
    /// </summary>
    private readonly Dictionary<Material, Material> materials = new Dictionary<Material, Material>();
    private readonly List<(Renderer renderer, Material[] originals, Material[] replacements, ShadowCastingMode originalShadow)> parts =
        new List<(Renderer, Material[], Material[], ShadowCastingMode)>();
    private Behaviour candle;
    private bool candleEnabled;
    private bool initialized;
    private bool ownsPalette;

    /// <summary>
    /// Apply waits until the first LateUpdate. Each frame the tint then follows the hurt overlay
    /// amount of the original material: at 0.5 the color is (0.96, 0.72, 0.735, 0.62).
    /// </summary>
    private void LateUpdate()
    {
        if (!initialized)
        {
            initialized = true;
            Apply();
        }

        foreach (KeyValuePair<Material, Material> pair in materials)
        {
            if (pair.Key == null || !pair.Key.HasProperty(HurtAmount))
                continue;
            Color wanted = Color.Lerp(GhostColor, HurtColor, pair.Key.GetFloat(HurtAmount));
            if (pair.Value.color != wanted)
                pair.Value.SetColor(Tint, wanted);
        }
    }

    /// <summary>
    /// If the Standard shader is unavailable, the renderers are left untouched and ownsPalette
    /// stays false, so OnDestroy does not decrement the shared count.
    /// </summary>
    private void Apply()
    {
        Shader shader = Shader.Find("Standard");
        if (shader == null || !shader.isSupported)
        {
            SynoRioPlugin.Logger.LogWarning("The Reaper gnome's transparent shader is unavailable.");
            return;
        }
        paletteUsers++;
        ownsPalette = true;

        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            // Only mesh and skinned mesh renderers are converted; other renderers keep their
            // materials.
            if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                continue;
            Material[] originals = renderer.sharedMaterials;
            if (originals.Length == 0)
                continue;
            Material[] replacements = new Material[originals.Length];
            for (int i = 0; i < originals.Length; i++)
            {
                Material source = originals[i];
                // Null material slots stay null in the replacement array.
                if (source == null)
                    continue;
                if (!materials.TryGetValue(source, out Material replacement))
                {
                    replacement = CreateMaterial(shader, source);
                    materials.Add(source, replacement);
                }
                replacements[i] = replacement;
            }
            parts.Add((renderer, originals, replacements, renderer.shadowCastingMode));
            renderer.sharedMaterials = replacements;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
        // The candle behaviour is switched off, and its prior enabled state is kept for OnDestroy.
        candle = CandleType != null ? GetComponentInChildren(CandleType, true) as Behaviour : null;
        if (candle != null)
        {
            candleEnabled = candle.enabled;
            candle.enabled = false;
        }
    }

    /// <summary>
    /// Configures the Standard shader for its Fade mode (_Mode 2): alpha blending, no depth writes
    /// and the transparent queue. The pale texture also serves as the emission map under a dim gray
    /// emission color. HideAndDontSave materials are neither saved nor shown, so OnDestroy destroys
    /// them explicitly.
    /// </summary>
    private static Material CreateMaterial(Shader shader, Material source)
    {
        Material material = new Material(shader)
        {
            name = "SyvoLor Reaper Gnome",
            hideFlags = HideFlags.HideAndDontSave
        };
        material.SetOverrideTag("RenderType", "Transparent");
        material.SetFloat("_Mode", 2f);
        material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        material.SetInt("_ZWrite", 0);
        material.EnableKeyword("_ALPHABLEND_ON");
        material.renderQueue = (int)RenderQueue.Transparent;
        material.SetColor(Tint, GhostColor);
        material.SetFloat("_Glossiness", 0.17f);
        material.SetColor("_EmissionColor", Emission);
        material.EnableKeyword("_EMISSION");
        // Uses the game's _AlbedoTexture when the source has it, otherwise mainTexture.
        Texture texture = source.HasProperty(Albedo) ? source.GetTexture(Albedo) : source.mainTexture;
        if (texture != null)
        {
            if (!paleTextures.TryGetValue(texture, out Texture2D pale))
            {
                pale = CreatePaleTexture(texture);
                paleTextures.Add(texture, pale);
            }
            material.mainTexture = pale;
            material.SetTexture("_EmissionMap", pale);
        }
        return material;
    }

    /// <summary>
    /// Copies the source through a temporary render texture on the GPU, so a source the CPU cannot
    /// read still works. It then reads the pixels back and restores the previous active render
    /// texture and sRGB write state even on failure.
    /// </summary>
    private static Texture2D CreatePaleTexture(Texture source)
    {
        int width = source.width;
        int height = source.height;
        RenderTexture previous = RenderTexture.active;
        bool previousSrgb = GL.sRGBWrite;
        RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true)
        {
            name = source.name + " (Reaper gnome)",
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = source.filterMode,
            wrapMode = source.wrapMode
        };
        try
        {
            GL.sRGBWrite = temporary.sRGB;
            Graphics.Blit(source, temporary);
            RenderTexture.active = temporary;
            texture.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            Color32[] pixels = texture.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                // Rec. 709 luminance weights, mapped from 0..1 onto 124..250. Black becomes 124
                // and white 250, and pure red (255,0,0) gives 0.2126, so 150.79 truncated to 150.
                // Alpha is forced to 255 so transparency comes only from the tint.
                float luminance = 0.2126f * pixel.r + 0.7152f * pixel.g + 0.0722f * pixel.b;
                luminance /= 255f;
                byte value = (byte)Mathf.Lerp(124f, 250f, luminance);
                pixels[i] = new Color32(value, value, value, 255);
            }
            texture.SetPixels32(pixels);
            // Uploads the pixels with mipmaps and marks the texture non-readable, releasing its
            // CPU copy.
            texture.Apply(true, true);
            return texture;
        }
        catch
        {
            // A partly built texture is destroyed before the exception is rethrown; the finally
            // block still restores the render state.
            UnityEngine.Object.Destroy(texture);
            throw;
        }
        finally
        {
            RenderTexture.active = previous;
            GL.sRGBWrite = previousSrgb;
            RenderTexture.ReleaseTemporary(temporary);
        }
    }

    private void OnDestroy()
    {
        // Only slots still holding this instance's replacement are restored, so materials set by
        // other code in the meantime are kept. The shadow mode is restored only if it is still
        // Off.
        foreach ((Renderer renderer, Material[] originals, Material[] replacements, ShadowCastingMode originalShadow) in parts)
        {
            if (renderer == null)
                continue;
            Material[] current = renderer.sharedMaterials;
            for (int i = 0; i < Mathf.Min(current.Length, replacements.Length); i++)
                if (current[i] == replacements[i])
                    current[i] = originals[i];
            renderer.sharedMaterials = current;
            if (renderer.shadowCastingMode == ShadowCastingMode.Off)
                renderer.shadowCastingMode = originalShadow;
        }
        if (candle != null)
            candle.enabled = candleEnabled;
        foreach (Material material in materials.Values)
            UnityEngine.Object.Destroy(material);
        // Only an instance that registered in Apply decrements the count, and the last one
        // destroys every shared pale texture.
        if (ownsPalette && --paletteUsers == 0)
        {
            foreach (Texture2D texture in paleTextures.Values)
                UnityEngine.Object.Destroy(texture);
            paleTextures.Clear();
        }
    }
}
}
