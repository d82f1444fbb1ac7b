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
    public enum AudioType { OGGVORBIS = 14 }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>A clip from an Ogg Vorbis file's bytes: the length is the last page's granule
        /// position (its sample count) over the identification header's rate. Other data gives an empty clip.</summary>
        internal static AudioClip FromOgg(string name, byte[] data)
        {
            var clip = new AudioClip { name = name };
            int id = IndexOf(data, "\u0001vorbis");
            if (id < 0 || id + 16 > data.Length) return clip;
            int frequency = BitConverter.ToInt32(data, id + 12);
            for (int i = data.Length - 27; i >= 0; i--)
                if (data[i] == 'O' && data[i + 1] == 'g' && data[i + 2] == 'g' && data[i + 3] == 'S')
                {
                    long granule = BitConverter.ToInt64(data, i + 6);
                    if (granule > 0 && granule <= int.MaxValue && frequency > 0) { clip.length = (float)granule / frequency; break; }
                }
            return clip;
        }
        static int IndexOf(byte[] data, string pattern)
        {
            for (int i = 0; i + pattern.Length <= data.Length; i++)
            {
                int k = 0;
                while (k < pattern.Length && data[i + k] == pattern[k]) k++;
                if (k == pattern.Length) return i;
            }
            return -1;
        }
    }

    /// <summary>Records each clip it plays in <see cref="played"/>.</summary>
    public class AudioSource : Behaviour
    {
        public float spatialBlend;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool bypassReverbZones;
        public float reverbZoneMix = 1f;

        /// <summary>Stand-in state: every clip played, in order, with its volume scale.</summary>
        [NonSerialized] public List<(AudioClip clip, float volumeScale)> played = new();

        public AudioClip lastPlayed => played.Count > 0 ? played[played.Count - 1].clip : null;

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
    public sealed class DownloadHandlerAudioClip
    {
        public AudioClip audioClip { get; internal set; }
        public static AudioClip GetContent(UnityWebRequest www) => www.downloadHandler.audioClip;
    }

    /// <summary>Reads file:// uris from disk at SendWebRequest; any other scheme fails as unreachable.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        public readonly string url;
        public readonly DownloadHandlerAudioClip downloadHandler;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url, DownloadHandlerAudioClip downloadHandler)
        {
            this.url = url; this.downloadHandler = downloadHandler;
        }

        /// <summary>Done at once: the coroutine that yields it goes on at the next frame.</summary>
        public AsyncOperation SendWebRequest()
        {
            var path = url != null && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? LocalPath(url) : null;
            if (path == null || !File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                downloadHandler.audioClip = AudioClip.FromOgg(Path.GetFileNameWithoutExtension(path), File.ReadAllBytes(path));
                result = Result.Success;
            }
            return new AsyncOperation();
        }

        /// <summary>file:///C:/x, file:////home/x and file:///home/x all give the local path.</summary>
        static string LocalPath(string uri)
        {
            var p = Uri.UnescapeDataString(uri.Substring(uri.IndexOf(':') + 1)).Replace('\\', '/');
            p = "/" + p.TrimStart('/');
            if (p.Length >= 3 && p[2] == ':' && char.IsLetter(p[1])) p = p.Substring(1);
            return p;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, new DownloadHandlerAudioClip());
    }
}
