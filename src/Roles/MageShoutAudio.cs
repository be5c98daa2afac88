/*
 * Loads one embedded voice clip, precomputes a 50-per-second loudness envelope from its samples,
 * and plays the clip as one positioned voice per request on the speaking player. MageShoutAudio
 * owns the clip and envelope and creates a MageShoutPlayback on the player when needed. The
 * playback tracks its voices, cleans up finished ones in LateUpdate, and reports the loudest
 * current envelope value plus a short release window for mouth movement.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SynoRio.Roles
{
    // Embedded Mage voice line plus a lip-sync loudness envelope computed once when the clip loads.
    internal static class MageShoutAudio
    {
        const int EnvelopeRate = 50;
        internal static AudioClip Clip { get; private set; }
        internal static bool Available => Clip != null;
        static float[] envelope = System.Array.Empty<float>();

        internal static IEnumerator Load() => EmbeddedAudio.Load(
            "SyvoLor.Assets.YouShallNotPass.ogg", "you-shall-not-pass", RegisterClip, AudioType.OGGVORBIS);

        static void RegisterClip(AudioClip clip)
        {
            clip.name = "SyvoLor — You Shall Not Pass!";
            float[] samples = new float[clip.samples * clip.channels];
            // If GetData fails, the envelope stays empty and Loudness returns 0 throughout, but
            // the clip is still registered.
            if (clip.GetData(samples, 0))
            {
                // Each slot spans 1/50 s of interleaved samples, so 48000 Hz stereo gives 1920
                // samples per slot. The stored value is the mean absolute sample times 3, clamped
                // to 1.
                int window = Mathf.Max(1, clip.frequency * clip.channels / EnvelopeRate);
                envelope = new float[(samples.Length + window - 1) / window];
                for (int slot = 0; slot < envelope.Length; slot++)
                {
                    int first = slot * window, last = Mathf.Min(first + window, samples.Length);
                    float peak = 0f;
                    for (int i = first; i < last; i++) peak += Mathf.Abs(samples[i]);
                    envelope[slot] = Mathf.Clamp01(peak / (last - first) * 3f);
                }
            }
            Clip = clip;
            SynoRioPlugin.Logger.LogInfo($"Mage voice line ready: {clip.length:0.000} s, {clip.frequency} Hz, {clip.channels} channel(s).");
        }

        internal static float Loudness(int timeSamples)
        {
            // timeSamples counts per channel, so the channel count drops out: at 48000 Hz,
            // position 24000 maps to slot 25, half a second in. The long product avoids int
            // overflow, and positions past the envelope read as silent.
            int slot = (int)((long)timeSamples * EnvelopeRate / Clip.frequency);
            return slot < envelope.Length ? envelope[slot] : 0f;
        }

        internal static void Play(PlayerAvatar player, int request)
        {
            AudioClip clip = Clip;
            if (clip == null || player == null) return;
            MageShoutPlayback playback = player.GetComponent<MageShoutPlayback>()
                ?? player.gameObject.AddComponent<MageShoutPlayback>();
            playback.Play(player, request, clip);
        }

        internal static void Stop(PlayerAvatar player, int request)
        {
            if (player != null)
                player.GetComponent<MageShoutPlayback>()?.Stop(request);
        }

        internal static void StopAll(PlayerAvatar player)
        {
            if (player != null)
                player.GetComponent<MageShoutPlayback>()?.StopAll();
        }
    }

    // One spatial voice source per cast request, attached to the caster's vision transform.
    internal sealed class MageShoutPlayback : MonoBehaviour
    {
        readonly List<Voice> voices = new();
        float jawReleaseUntil;

        internal void Play(PlayerAvatar caster, int request, AudioClip clip)
        {
            // A request id that is already playing is ignored, so repeated calls for the same cast
            // do not stack voices.
            if (voices.Exists(v => v.Request == request)) return;
            GameObject holder = new("You Shall Not Pass! Voice");
            Transform mouth = caster.PlayerVisionTarget != null ? caster.PlayerVisionTarget.VisionTransform : null;
            holder.transform.SetParent(mouth != null ? mouth : caster.transform, false);
            // Without a vision transform, the voice sits half a unit above the player's root.
            if (mouth == null) holder.transform.localPosition = Vector3.up * 0.5f;
            AudioSource speaker = RoleAudio.AddSpatialSource(holder);
            speaker.loop = false;
            speaker.clip = clip;
            if (caster.voiceChat != null && caster.voiceChat.mixerTTSSound != null)
                speaker.outputAudioMixerGroup = caster.voiceChat.mixerTTSSound;
            speaker.Play();
            voices.Add(new Voice
            {
                Request = request,
                EndsAt = Time.unscaledTime + clip.length,
                Source = speaker
            });
        }

        void LateUpdate()
        {
            for (int i = voices.Count - 1; i >= 0; i--)
            {
                Voice voice = voices[i];
                // An entry is removed once its source is destroyed, or once the source has
                // stopped, audio is not globally paused and the clip length has elapsed in
                // unscaled time.
                if (voice.Source == null || (!voice.Source.isPlaying && !AudioListener.pause && Time.unscaledTime >= voice.EndsAt))
                    RemoveAt(i);
            }
        }

        internal bool TryGetLoudness(out float loudness)
        {
            loudness = 0f;
            foreach (Voice voice in voices)
            {
                if (voice.Source == null || !voice.Source.isPlaying)
                    continue;
                loudness = Mathf.Max(loudness, MageShoutAudio.Loudness(voice.Source.timeSamples));
            }
            // Returns true while any voice is listed and for 0.1 s after the last one is removed,
            // which lets the jaw settle.
            return voices.Count > 0 || Time.unscaledTime < jawReleaseUntil;
        }

        internal void Stop(int request)
        {
            // The loop runs backwards so that removing an entry does not skip the next one.
            for (int i = voices.Count - 1; i >= 0; i--)
                if (voices[i].Request == request) RemoveAt(i);
        }

        internal void StopAll()
        {
            for (int i = voices.Count - 1; i >= 0; i--)
                RemoveAt(i);
        }

        void RemoveAt(int index)
        {
            if (voices[index].Source != null)
            {
                voices[index].Source.Stop();
                Destroy(voices[index].Source.gameObject);
            }
            voices.RemoveAt(index);
            if (voices.Count == 0) jawReleaseUntil = Time.unscaledTime + 0.1f;
        }

        void OnDestroy() => StopAll();

        sealed class Voice { internal int Request; internal float EndsAt; internal AudioSource Source; }
    }
}
