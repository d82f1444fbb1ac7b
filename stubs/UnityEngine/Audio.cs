// Plain stand-in for UnityEngine's audio types and UnityEngine.Networking's web requests, written
// from this project's calls. Nothing is heard: an AudioSource records what it was asked to play.
// Web requests read local files (file:// uris) only; an .ogg file's length is read from its
// Vorbis headers, the audio itself is not decoded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        /// <summary>A clip from an Ogg Vorbis file's bytes: rate and channels from the identification
        /// header, sample count from the last page's granule position. Other data gives an empty clip.</summary>
        internal static AudioClip FromOgg(string name, byte[] data)
        {
            var clip = new AudioClip { name = name };
            int id = IndexOf(data, "\u0001vorbis", 0);
            if (id < 0 || id + 16 > data.Length) return clip;
            clip.channels = data[id + 11];
            clip.frequency = BitConverter.ToInt32(data, id + 12);
            for (int i = data.Length - 27; i >= 0; i--)
                if (data[i] == 'O' && data[i + 1] == 'g' && data[i + 2] == 'g' && data[i + 3] == 'S')
                {
                    long granule = BitConverter.ToInt64(data, i + 6);
                    if (granule > 0 && granule <= int.MaxValue) { clip.samples = (int)granule; break; }
                }
            return clip;
        }
        static int IndexOf(byte[] data, string pattern, int from)
        {
            for (int i = from; i + pattern.Length <= data.Length; i++)
            {
                int k = 0;
                while (k < pattern.Length && data[i + k] == pattern[k]) k++;
                if (k == pattern.Length) return i;
            }
            return -1;
        }
    }

    /// <summary>Records each clip it plays (Play and PlayOneShot) in <see cref="played"/>.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public float spatialBlend;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool bypassReverbZones;
        public float reverbZoneMix = 1f;

        /// <summary>Stand-in state: every clip played, in order, with its volume scale.</summary>
        [NonSerialized] public List<(AudioClip clip, float volumeScale)> played = new();
        [NonSerialized] float m_playStart = float.NaN;

        public AudioClip lastPlayed => played.Count > 0 ? played[played.Count - 1].clip : null;
        public bool isPlaying => clip != null && !float.IsNaN(m_playStart) && (loop || Time.time - m_playStart < clip.length);

        public void Play()
        {
            if (clip == null) return;
            played.Add((clip, 1f));
            m_playStart = Time.time;
        }
        public void Stop() => m_playStart = float.NaN;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) throw new NullReferenceException("PlayOneShot was called with a null AudioClip.");
            played.Add((clip, volumeScale));
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer;
    }

    /// <summary>Holds its groups (stand-in state, filled by a host); FindMatchingGroups matches their names by the path's last part.</summary>
    public class AudioMixer : Object
    {
        public List<AudioMixerGroup> groups = new();

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var last = (subPath ?? "").Split('/').Last();
            return groups.Where(g => g != null && g.name.IndexOf(last, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        internal virtual void Receive(byte[] bytes, string url) => data = bytes;
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType m_type;
        public AudioClip audioClip { get; private set; }
        public DownloadHandlerAudioClip(string url, AudioType audioType) => m_type = audioType;

        internal override void Receive(byte[] bytes, string url)
        {
            base.Receive(bytes, url);
            audioClip = AudioClip.FromOgg(Path.GetFileNameWithoutExtension(UnityWebRequest.LocalPath(url)), bytes);
        }
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www?.downloadHandler is not DownloadHandlerAudioClip h) throw new InvalidOperationException("The request has no DownloadHandlerAudioClip.");
            return h.audioClip;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    /// <summary>Reads file:// uris from disk at SendWebRequest; any other scheme fails as unreachable.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url;
        public string method;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, object uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (!isDone) Perform();
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.Complete();
            return op;
        }

        void Perform()
        {
            isDone = true;
            if (url == null || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
                return;
            }
            var path = LocalPath(url);
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host (file not found: " + path + ")";
                return;
            }
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e) { result = Result.ConnectionError; error = e.Message; return; }
            downloadHandler?.Receive(bytes, url);
            result = Result.Success;
        }

        /// <summary>file:///C:/x, file:////home/x and file:///home/x all give the local path.</summary>
        internal static string LocalPath(string uri)
        {
            var p = Uri.UnescapeDataString(uri.Substring(uri.IndexOf(':') + 1)).Replace('\\', '/');
            p = "/" + p.TrimStart('/');
            if (p.Length >= 3 && p[2] == ':' && char.IsLetter(p[1])) p = p.Substring(1);
            return p;
        }

        public void Dispose() { downloadHandler?.Dispose(); downloadHandler = null; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new(uri, "GET", new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
