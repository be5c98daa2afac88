using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SynoRio.Roles;

// Centralized role-ability audio. Keying on a stable RoleCue (rather than a
// sound-list index) keeps each ability's sound decoupled from resource ordering.
//
// Sound is spatialized (3D): it plays from the player's in-world root (or its
// vision transform) so it is quiet at range and loudest near them, rather than
// as flat global 2D audio. A RoleAudioPlayback component on the owner keeps one
// child emitter per pitch, routed through the game's sound mixer group.
internal static class RoleAudio {
    private const float CueVolume = 0.45f;
    private const float HealLoopVolume = 0.25f;
    private const float ShieldLoopVolume = 0.25f;
    private static AudioClip shieldHoldClip;

    private static readonly (RoleCue cue, string file)[] AudioFiles = {
        (RoleCue.RunnerDodge, "runner-dodge"),
        (RoleCue.TankItemLock, "tank-item-lock"),
        (RoleCue.TankShield, "tank-shield"),
        (RoleCue.GamblerCoin, "gambler-coin"),
        (RoleCue.GamblerOops, "gambler-oops"),
        (RoleCue.GamblerDice, "gambler-dice"),
        (RoleCue.CargoStore, "strongman-cargo"),
        (RoleCue.AthleteRush, "athlete-rush"),
        (RoleCue.MageHealLoop, "mage-heal-loop"),
        (RoleCue.Restore, "mage-stamina"),
        (RoleCue.MageFlight, "mage-flight"),
        (RoleCue.ReaperSoul, "reaper-soul"),
        (RoleCue.ReaperRevive, "reaper-revive"),
        (RoleCue.ScoutSensor, "scout-sensor"),
        (RoleCue.ScoutPredator, "scout-predator"),
        (RoleCue.EngineerRepair, "engineer-repair"),
        (RoleCue.EngineerChargeDone, "engineer-charge-done"),
        (RoleCue.Upgrade, "role-upgrade"),
        (RoleCue.RunnerTransferSpeed, "runner-transfer-speed"),
        (RoleCue.RunnerTransferStamina, "runner-transfer-stamina"),
        (RoleCue.AthleteSecondWind, "athlete-second-wind"),
        (RoleCue.AthleteWallJump, "athlete-wall-jump"),
        (RoleCue.StrongmanInspiration, "strongman-inspiration"),
        (RoleCue.MagnetCompress, "magnet-compress"),
        (RoleCue.MagnetImpact, "magnet-impact"),
        (RoleCue.MagnetShot, "magnet-shot"),
        (RoleCue.MagnetLevitation, "magnet-levitation-loop")
    };
    private static readonly Dictionary<RoleCue, AudioClip> Clips = new();

    internal static IEnumerator Load()
    {
        // A cue whose callback never runs stays absent from Clips, and its playback calls return
        // without sound.
        foreach (var (cue, file) in AudioFiles)
            yield return EmbeddedAudio.Load($"SyvoLor.Assets.Abilities.{file}.ogg", file,
                clip => { clip.name = $"SyvoLor — {file}"; Clips[cue] = clip; }, AudioType.OGGVORBIS);
        yield return EmbeddedAudio.Load("SyvoLor.Assets.Abilities.reaper-death-heal.wav", "reaper-death-heal",
            clip => Clips[RoleCue.ReaperDeathHeal] = clip, AudioType.WAV);
        // This clip stays out of Clips, so it can only be reached through CreateTankShieldLoop.
        yield return EmbeddedAudio.Load("SyvoLor.Assets.Abilities.tank-shield-hold.ogg", "tank-shield-hold",
            clip => { clip.name = "SyvoLor — tank-shield-hold"; shieldHoldClip = clip; }, AudioType.OGGVORBIS);
    }

    // Plays once on the given player. Cargo store and retrieve share one clip,
    // played at a lower and a higher pitch; the reaper death-heal cue plays
    // from the player's death head while it is active.
    internal static void PlayAt(PlayerAvatar player, RoleCue cue)
    {
        // Only the clip lookup is remapped. The pitch switch below still sees the original cue,
        // which is what sets store and retrieve apart.
        RoleCue clipCue = cue == RoleCue.CargoRetrieve ? RoleCue.CargoStore : cue;
        if (player == null || !Clips.TryGetValue(clipCue, out var clip) || clip == null) return;
        if (cue == RoleCue.ReaperDeathHeal)
        {
            var dead = player.playerDeathHead;
            // The cue is dropped unless the death head is triggered and active; the living body is
            // never used as a fallback.
            if (dead != null && dead.triggered && dead.gameObject.activeInHierarchy)
                Play(dead.gameObject, dead.transform, Vector3.zero, clip, 1f);
            return;
        }
        if (!player.gameObject.activeInHierarchy) return;
        float pitch = cue switch
        {
            RoleCue.CargoStore => 0.88f,
            RoleCue.CargoRetrieve => 1.12f,
            _ => 1f
        };
        var ear = player.PlayerVisionTarget != null ? player.PlayerVisionTarget.VisionTransform : null;
        // Without a vision transform, the sound comes from half a unit above the root instead.
        Play(player.gameObject, ear != null ? ear : player.transform, ear == null ? Vector3.up * 0.5f : Vector3.zero, clip, pitch);
    }

    private static void Play(GameObject owner, Transform anchor, Vector3 offset, AudioClip clip, float pitch)
    {
        var playback = owner.GetComponent<RoleAudioPlayback>() ?? owner.AddComponent<RoleAudioPlayback>();
        playback.Play(anchor, offset, clip, pitch, CueVolume);
    }

    internal static void StopAt(PlayerAvatar player)
    {
        if (player != null) player.GetComponent<RoleAudioPlayback>()?.Stop();
    }

    // Spatial one-shot at a world position. The temporary object is destroyed
    // once the clip has finished at the given pitch.
    internal static void PlayAtPoint(RoleCue cue, Vector3 position, float pitch = 1f)
    {
        if (!Clips.TryGetValue(cue, out var clip) || clip == null) return;
        var go = new GameObject("SyvoLor Ability Audio");
        go.transform.position = position;
        var source = AddSpatialSource(go);
        source.pitch = pitch;
        source.PlayOneShot(clip, CueVolume);
        // A higher pitch plays the clip faster, so the lifetime is the clip length divided by
        // pitch, plus 0.1 s of margin. For example, a 2 s clip at pitch 0.5 lives 4.1 s, and at
        // pitch 2 it lives 1.1 s. The 0.05 floor keeps a zero or negative pitch from producing an
        // infinite or negative delay.
        Object.Destroy(go, clip.length / Mathf.Max(0.05f, pitch) + 0.1f);
    }

    // Looping source for the Mage healing cloud.
    internal static AudioSource CreateMageHealLoop(GameObject cloud)
    {
        // Returns null when the clip is missing, so callers must handle a null source.
        if (!Clips.TryGetValue(RoleCue.MageHealLoop, out var clip) || clip == null) return null;
        var source = AddSpatialSource(cloud);
        source.clip = clip;
        source.loop = true;
        source.volume = HealLoopVolume;
        return source;
    }

    internal static AudioSource CreateTankShieldLoop(GameObject shield)
    {
        if (shieldHoldClip == null) return null;
        var source = AddSpatialSource(shield);
        source.clip = shieldHoldClip;
        source.loop = true;
        source.volume = ShieldLoopVolume;
        source.minDistance = 1.5f;
        source.maxDistance = 10f;
        return source;
    }

    internal static AudioSource CreateMagnetFlightLoop(GameObject emitter)
    {
        if (!Clips.TryGetValue(RoleCue.MagnetLevitation, out var clip) || clip == null) return null;
        var source = AddSpatialSource(emitter);
        source.clip = clip;
        source.loop = true;
        source.volume = 0.17f;
        source.minDistance = 1.2f;
        source.maxDistance = 13f;
        return source;
    }

    internal static AudioSource AddSpatialSource(GameObject target)
    {
        var source = target.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f; // fully 3D
        source.minDistance = 2f;
        source.maxDistance = 30f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        // Turning off Doppler keeps the set pitch exact while players move.
        source.dopplerLevel = 0f;
        if (AudioManager.instance != null)
            source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        return source;
    }
}

// Keeps one child emitter per pitch on its owner, so repeated cues reuse their
// source and all of them can be stopped together.
internal sealed class RoleAudioPlayback : MonoBehaviour
{
    private readonly Dictionary<float, AudioSource> sources = new();

    internal void Play(Transform anchor, Vector3 offset, AudioClip clip, float pitch, float volume)
    {
        // A null entry means the emitter was destroyed, for example along with its anchor, so a
        // new one is built. Keys come from the fixed pitch constants, so exact float matching
        // finds them again.
        if (!sources.TryGetValue(pitch, out var source) || source == null)
        {
            var emitter = new GameObject("SyvoLor Ability Audio");
            // Passing false keeps the offset local to the anchor, so the emitter follows the
            // anchor as it moves.
            emitter.transform.SetParent(anchor, false);
            emitter.transform.localPosition = offset;
            source = RoleAudio.AddSpatialSource(emitter);
            source.pitch = pitch;
            sources[pitch] = source;
        }
        // The mixer group is set again on every play because AudioManager may not have existed
        // when the emitter was created.
        if (AudioManager.instance != null) source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        source.PlayOneShot(clip, volume);
    }

    internal void Stop()
    {
        foreach (var source in sources.Values)
            if (source != null) source.Stop();
    }

    /// <summary>
    /// Disabling the owner cuts any cue still playing on its emitters.
    /// </summary>
    private void OnDisable() => Stop();
}
