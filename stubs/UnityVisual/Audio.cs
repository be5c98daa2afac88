// Stand-in for the Unity engine: audio sources that keep their settings and log what they play, clips that keep their format.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class AudioSource
    {
        // Stand-in-only: one Play or PlayOneShot call, as it was made.
        public struct Played
        {
            public AudioSource source;
            public AudioClip clip;
            public float volume;
            public float pitch;
            public Vector3 position;
            public bool oneShot;
        }

        private static readonly List<Played> playLog = new List<Played>();
        private static int playLogSession;

        // Stand-in-only: every Play and PlayOneShot since the last HostLoop.Reset, oldest first (the host may clear it).
        public static List<Played> PlayLog
        {
            get
            {
                int session = HostSession.Id;
                if (playLogSession != session)
                {
                    playLog.Clear();
                    playLogSession = session;
                }
                return playLog;
            }
        }

        private bool m_Playing;
        private float m_StartedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Seconds of the clip played so far, following unscaled time and the pitch.
        private float Elapsed => (Time.unscaledTime - m_StartedAt) * Mathf.Abs(pitch);

        // A clip that does not loop stops once its length has played.
        public bool isPlaying =>
            m_Playing && clip != null && (loop || Elapsed < clip.length);

        // The playback position in sample frames.
        public int timeSamples
        {
            get
            {
                if (!isPlaying) return 0;
                long frame = (long)(Elapsed * clip.frequency);
                return (int)(clip.samples > 0 ? frame % clip.samples : 0);
            }
        }

        public void Play()
        {
            m_Playing = true;
            m_StartedAt = Time.unscaledTime;
            Log(clip, volume, false);
        }

        public void Stop() => m_Playing = false;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            Log(clip, volume * volumeScale, true);
        }

        private void Log(AudioClip played, float loudness, bool oneShot) =>
            PlayLog.Add(new Played { source = this, clip = played, volume = loudness, pitch = pitch, position = transform.position, oneShot = oneShot });
    }

    public sealed partial class AudioClip
    {
        // Interleaved samples, or null when they were not decoded (they read as silence).
        private float[] m_Data;

        private AudioClip() { }

        internal AudioClip(string name, int samples, int channels, int frequency, float[] data)
        {
            this.name = name;
            this.samples = samples;
            this.channels = channels;
            this.frequency = frequency;
            m_Data = data;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip(name, lengthSamples, channels, frequency, new float[lengthSamples * channels]);

        // Sample frames (one per channel group).
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || channels <= 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                int index = start + i;
                data[i] = m_Data != null && index < m_Data.Length ? m_Data[index] : 0f;
            }
            return true;
        }
    }

    public sealed partial class AudioListener
    {
        public static bool pause { get; set; }
    }
}
