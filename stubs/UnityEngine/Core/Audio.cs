// Stand-in for Unity's UnityEngine audio (AudioSource, AudioClip, AudioListener, Audio.AudioMixerGroup): keeps values, plays nothing.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] m_data;

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_data = new float[Math.Max(0, lengthSamples * channels)]
            };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, m_data, start, Math.Max(0, Math.Min(data.Length, m_data.Length - start)));
            return true;
        }

    }

    public sealed class AudioSource : Behaviour
    {
        private float m_startedAt = -1f;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public bool bypassReverbZones { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        public bool isPlaying => m_startedAt >= 0f && clip != null && isActiveAndEnabled && (loop || Time.time - m_startedAt < clip.length);

        public float time
        {
            get => m_startedAt < 0f || clip == null ? 0f : (Time.time - m_startedAt) % Math.Max(clip.length, 1E-6f);
            set => m_startedAt = Time.time - value;
        }

        private void Awake()
        {
            if (playOnAwake && clip != null) Play();
        }

        public void Play() => m_startedAt = Time.time;
        public void Stop() => m_startedAt = -1f;
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
