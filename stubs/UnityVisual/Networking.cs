// Stand-in for the Unity engine: web requests for local files, decoding WAV and Ogg Vorbis headers into audio clips.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest
    {
        /// <summary>
        /// A request whose download handler is not a DownloadHandlerAudioClip gives null from
        /// GetContent in this stub, unlike Unity, which throws.
        /// </summary>
        private readonly string m_Uri;
        internal DownloadHandler m_DownloadHandler;

        internal UnityWebRequest(string uri, DownloadHandler downloadHandler)
        {
            m_Uri = uri;
            m_DownloadHandler = downloadHandler;
        }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        // Only local files are reached; the request is finished when this returns.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            byte[] data = null;
            string path = null;
            try
            {
                var uri = new Uri(m_Uri);
                if (!uri.IsFile) throw new IOException("Only file:// addresses can be reached.");
                path = uri.LocalPath;
                data = File.ReadAllBytes(path);
            }
            catch (Exception e) when (e is IOException || e is UriFormatException || e is UnauthorizedAccessException)
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host: " + e.Message);
            }
            if (data != null)
            {
                string problem = m_DownloadHandler?.Receive(data, Path.GetFileNameWithoutExtension(path));
                if (problem != null) Fail(Result.DataProcessingError, problem);
                else result = Result.Success;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        private void Fail(Result failure, string message)
        {
            result = failure;
            error = message;
        }
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip(audioType));
    }

    public partial class DownloadHandler
    {
        // Takes the downloaded bytes; returns what went wrong, or null.
        internal virtual string Receive(byte[] data, string name) => null;
    }

    public sealed partial class DownloadHandlerAudioClip
    {
        private readonly AudioType m_Type;
        private AudioClip m_Clip;

        internal DownloadHandlerAudioClip(AudioType audioType) => m_Type = audioType;

        public static AudioClip GetContent(UnityWebRequest www) =>
            (www.m_DownloadHandler as DownloadHandlerAudioClip)?.m_Clip;

        internal override string Receive(byte[] data, string name)
        {
            try
            {
                switch (m_Type)
                {
                    case AudioType.WAV: m_Clip = ReadWav(data, name); return null;
                    case AudioType.OGGVORBIS: m_Clip = ReadOggVorbis(data, name); return null;
                    default: return "Unsupported audio type " + m_Type + ".";
                }
            }
            catch (InvalidDataException e)
            {
                return "Cannot decode audio: " + e.Message;
            }
        }

        // RIFF/WAVE: the "fmt " chunk gives the format, the "data" chunk the samples (8- or 16-bit PCM, or 32-bit float).
        private static AudioClip ReadWav(byte[] data, string name)
        {
            if (data.Length < 12 || Tag(data, 0) != "RIFF" || Tag(data, 8) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file.");
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int offset = 12; offset + 8 <= data.Length;)
            {
                string id = Tag(data, offset);
                int size = BitConverter.ToInt32(data, offset + 4);
                int body = offset + 8;
                if (size < 0 || body + size > data.Length) throw new InvalidDataException("chunk '" + id + "' runs past the end.");
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(data, body);
                    channels = BitConverter.ToUInt16(data, body + 2);
                    rate = BitConverter.ToInt32(data, body + 4);
                    bits = BitConverter.ToUInt16(data, body + 14);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0 || bits <= 0) throw new InvalidDataException("no format before the data.");
                    int bytesPerSample = bits / 8;
                    int count = size / bytesPerSample;
                    float[] samples = null;
                    if (format == 1 && bits == 16)
                    {
                        samples = new float[count];
                        for (int i = 0; i < count; i++) samples[i] = BitConverter.ToInt16(data, body + i * 2) / 32768f;
                    }
                    else if (format == 1 && bits == 8)
                    {
                        samples = new float[count];
                        for (int i = 0; i < count; i++) samples[i] = (data[body + i] - 128) / 128f;
                    }
                    else if (format == 3 && bits == 32)
                    {
                        samples = new float[count];
                        Buffer.BlockCopy(data, body, samples, 0, count * 4);
                    }
                    return new AudioClip(name, count / channels, channels, rate, samples);
                }
                offset = body + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk.");
        }

        // Ogg pages ("OggS"); the first packet is the Vorbis identification header with channels and rate,
        // and the last page's granule position is the length in sample frames. Audio packets are not decoded.
        private static AudioClip ReadOggVorbis(byte[] data, string name)
        {
            int channels = 0, rate = 0;
            long frames = -1;
            int offset = 0;
            while (offset < data.Length)
            {
                if (offset + 27 > data.Length || Tag(data, offset) != "OggS") throw new InvalidDataException("not an Ogg stream.");
                long granule = BitConverter.ToInt64(data, offset + 6);
                int segments = data[offset + 26];
                if (offset + 27 + segments > data.Length) throw new InvalidDataException("page header runs past the end.");
                int bodyLength = 0;
                for (int i = 0; i < segments; i++) bodyLength += data[offset + 27 + i];
                int body = offset + 27 + segments;
                if (body + bodyLength > data.Length) throw new InvalidDataException("page runs past the end.");
                if (offset == 0)
                {
                    if (bodyLength < 16 || data[body] != 1 || Encoding.ASCII.GetString(data, body + 1, 6) != "vorbis")
                        throw new InvalidDataException("no Vorbis identification header.");
                    channels = data[body + 11];
                    rate = BitConverter.ToInt32(data, body + 12);
                }
                if (granule >= 0) frames = granule;
                offset = body + bodyLength;
            }
            if (channels <= 0 || rate <= 0) throw new InvalidDataException("bad Vorbis identification header.");
            return new AudioClip(name, (int)Math.Max(0, frames), channels, rate, null);
        }

        private static string Tag(byte[] data, int offset) =>
            offset + 4 <= data.Length ? Encoding.ASCII.GetString(data, offset, 4) : "";
    }
}
