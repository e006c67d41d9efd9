// Stand-in for the Unity engine's audio and WWW (nothing sounds): clips hold their samples, sources remember what they played; only the members this project calls.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14 }

    public sealed class AudioClip : Object
    {
        // Interleaved: samples × channels values.
        private float[] data = new float[0];

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public AudioDataLoadState loadState { get; private set; }

        // lengthSamples counts per channel, as in the engine; the clip starts silent.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Make(name, new float[lengthSamples * channels], channels, frequency, AudioDataLoadState.Loaded);

        internal static AudioClip Make(string name, float[] data, int channels, int frequency, AudioDataLoadState state) =>
            new AudioClip
            {
                name = name,
                data = data,
                channels = channels,
                frequency = frequency,
                samples = channels > 0 ? data.Length / channels : 0,
                loadState = state,
            };

        // Data past the end of the clip wraps round to its start, as in the engine.
        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null || data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length; i++) data[(start + i) % data.Length] = values[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool playing;

        // Every clip PlayOneShot was given, in order.
        public readonly List<AudioClip> played = new List<AudioClip>();

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Playing from Play (with a clip) on; clip lengths are not timed here.
        public bool isPlaying => playing && clip != null;

        // A disabled source, or one on an inactive object, does not play, as in the engine.
        public void Play()
        {
            if (isActiveAndEnabled) playing = true;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null && isActiveAndEnabled) played.Add(clip);
        }
    }

    // Only file:// addresses, read at once.
    public class WWW : IDisposable
    {
        private readonly string path;

        public WWW(string url)
        {
            bytes = new byte[0];
            if (url == null || !url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                error = "Only file:// addresses are read here: " + url;
                return;
            }
            // "file:///C:/x" keeps its drive path; otherwise the extra leading slashes come down to one.
            string rest = url.Substring("file://".Length).TrimStart('/');
            path = rest.Length >= 2 && rest[1] == ':' && char.IsLetter(rest[0]) ? rest : "/" + rest;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e) { error = "Couldn't open file " + path + ": " + e.Message; }
        }

        public byte[] bytes { get; private set; }
        public string error { get; }

        // Ogg Vorbis is decoded at once; anything else, or data that does not decode, gives a clip that Failed.
        public AudioClip GetAudioClip(bool threeD, bool stream, AudioType audioType)
        {
            string name = path != null ? Path.GetFileNameWithoutExtension(path) : "";
            if (error == null && audioType == AudioType.OGGVORBIS)
            {
                try
                {
                    using (var reader = new NVorbis.VorbisReader(new MemoryStream(bytes), true))
                    {
                        var all = new List<float>();
                        var buffer = new float[4096 * reader.Channels];
                        int n;
                        while ((n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                            for (int i = 0; i < n; i++) all.Add(buffer[i]);
                        return AudioClip.Make(name, all.ToArray(), reader.Channels, reader.SampleRate, AudioDataLoadState.Loaded);
                    }
                }
                catch (Exception) { }
            }
            return AudioClip.Make(name, new float[0], 0, 0, AudioDataLoadState.Failed);
        }

        // Lets go of the file's data; the clip made from it keeps its own samples.
        public void Dispose() => bytes = null;
    }
}
