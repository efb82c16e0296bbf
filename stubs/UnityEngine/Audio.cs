// Stand-in for Unity's audio (UnityEngine.AudioClip, AudioSource, UnityEngine.Audio mixers): plays by simulated Time.time, no sound device.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer; }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        [SerializeField] float[] data = new float[0];
        [SerializeField] int channelCount = 1, rate = 44100;
        public int samples => data.Length / channelCount;
        public float length => (float)samples / rate;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels], channelCount = channels, rate = frequency };

        /// <summary>A plain tone of the given length: a sine whose loudness swells three times a second, as speech does.</summary>
        public static AudioClip CreateTone(string name, float seconds, float hz = 220f)
        {
            AudioClip c = Create(name, Mathf.Max(1, (int)(seconds * 8000)), 1, 8000, false);
            for (int i = 0; i < c.data.Length; i++)
            {
                float t = i / 8000f;
                c.data[i] = 0.5f * Mathf.Abs(Mathf.Sin(Mathf.PI * 3f * t)) * Mathf.Sin(2f * Mathf.PI * hz * t);
            }
            return c;
        }

        internal float At(float seconds, int channel)
        {
            int i = (int)(seconds * rate);
            return i >= 0 && i < samples ? data[i * channelCount + Mathf.Min(channel, channelCount - 1)] : 0f;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>Raised by Play and PlayOneShot as each sound starts (for the host's log).</summary>
        public static event Action<AudioSource, AudioClip> SoundStarted;

        public AudioClip clip;
        /// <summary>
        /// Of these, only volume affects GetOutputData; spatialBlend, the distances and
        /// dopplerLevel change nothing here, while Unity uses them to attenuate and shift a 3D
        /// sound relative to its listener.
        /// </summary>
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop, mute, playOnAwake = true, bypassListenerEffects, bypassReverbZones;
        public AudioRolloffMode rolloffMode;
        /// <summary>
        /// The group is only held: output never passes through a mixer, unlike Unity's routing.
        /// </summary>
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        [SerializeField] float m_Pitch = 1f;

        sealed class Voice { public AudioClip clip; public float start, offset, volume; }
        Voice main;
        readonly List<Voice> shots = new List<Voice>();
        float pausedAt = -1f, startOffset;

        float Now => pausedAt >= 0f ? pausedAt : Time.time;
        float Pos(Voice v) => v.offset + (Now - v.start) * m_Pitch;
        bool Alive(Voice v) => v.clip && (v == main && loop || Pos(v) < v.clip.length);
        IEnumerable<Voice> Voices() { if (main != null && !Alive(main)) main = null; shots.RemoveAll(v => !Alive(v)); return shots.Prepend(main).Where(v => v != null); }

        public float pitch
        {
            get => m_Pitch;
            set { foreach (Voice v in Voices()) { v.offset = Pos(v); v.start = Now; } m_Pitch = value; }
        }
        public bool isPlaying => pausedAt < 0f && Voices().Any();

        public float time
        {
            get => main != null && Alive(main) ? Pos(main) % main.clip.length : startOffset;
            set { if (main != null && Alive(main)) { main.offset = value; main.start = Now; } else startOffset = value; }
        }

        bool CanPlay(AudioClip c)
        {
            if (!c) return false;
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }

        public void Play()
        {
            if (!CanPlay(clip)) return;
            UnPause();
            main = new Voice { clip = clip, start = Time.time, offset = startOffset, volume = 1f };
            startOffset = 0f;
            SoundStarted?.Invoke(this, clip);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!CanPlay(clip)) return;
            shots.Add(new Voice { clip = clip, start = Now, volume = volumeScale });
            SoundStarted?.Invoke(this, clip);
        }

        public void Stop() { main = null; shots.Clear(); pausedAt = -1f; startOffset = 0f; }
        public void Pause() { if (pausedAt < 0f) pausedAt = Time.time; }
        public void UnPause()
        {
            if (pausedAt < 0f) return;
            foreach (Voice v in Voices()) v.start += Time.time - pausedAt;
            pausedAt = -1f;
        }

        /// <summary>The last samples.Length output samples (at 48 kHz) of everything now playing; silence when idle or muted.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples, 0, samples.Length);
            if (mute || !isPlaying) return;
            foreach (Voice v in Voices())
            {
                float end = Pos(v), len = v.clip.length;
                for (int j = 0; j < samples.Length; j++)
                {
                    float t = end - (samples.Length - 1 - j) * m_Pitch / 48000f;
                    if (v == main && loop) t = (t % len + len) % len;
                    samples[j] += v.clip.At(t, channel) * volume * v.volume;
                }
            }
        }

        void OnEnable() { if (playOnAwake && clip) Play(); }
        void OnDisable() => Stop();
    }
}
