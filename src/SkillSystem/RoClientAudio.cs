/*
 * Turns a sound path into an AudioClip and plays clips as one-shot 3D sources. It prefers the
 * client archives and falls back to a wav embedded in the assembly. Get caches every outcome per
 * path, so each path is read and decoded once, and Wav decodes the PCM data from either source.
 * Play borrows mixer and distance settings from a game prefab's AudioSource when it can.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>
    /// Skill sounds: the player's Ragnarok client when the file is there, our own otherwise.
    /// Only PCM wav is read. Played through a throwaway AudioSource set up like the game's own
    /// ice-hit sound, so it goes through the game's mixer.
    /// </summary>
    public static class RoClientAudio
    {
        private static readonly Dictionary<string, AudioClip> Clips =
            new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Ragnarok first, our own file otherwise.</summary>
        public static AudioClip Get(string path)
        {
            // The cache ignores case and also holds null results, so a sound missing everywhere is
            // not looked up again.
            if (Clips.TryGetValue(path, out var clip)) return clip;
            clip = null;
            var name = RoClient.FileName(path);
            try
            {
                var bytes = RoClient.Read(path);
                if (bytes != null) clip = Wav(name, bytes);
            }
            catch (Exception e) { Plugin.Log.LogWarning("RO sound " + path + ": " + e.Message); }
            // Log lines appear only when a client folder is configured.
            if (RoClient.Configured)
                Plugin.Log.LogInfo(clip ? $"RO sound loaded: {path} ({clip.length:0.00} s)"
                                        : "RO sound not found: " + path + ", using ours");

            if (!clip) clip = Own(name);
            Clips[path] = clip;
            return clip;
        }

        private static AudioClip Own(string name)
        {
            // The embedded fallback is found by file name alone, as Sounds/<name>.wav.
            using (var stream = typeof(RoClientAudio).Assembly
                .GetManifestResourceStream("Sounds/" + name + ".wav"))
            {
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                return Wav(name, bytes);
            }
        }

        /// <summary>Plays the clip once at a world position.</summary>
        public static void Play(AudioClip clip, Vector3 pos, float volume = 1f)
        {
            if (!clip) return;
            var go = new GameObject("RO_Sound " + clip.name) { transform = { position = pos } };
            var source = go.AddComponent<AudioSource>();
            var template = Template();
            if (template)
            {
                // The game's mixer group, so the volume sliders apply.
                source.outputAudioMixerGroup = template.outputAudioMixerGroup;
                source.rolloffMode = template.rolloffMode;
                source.minDistance = template.minDistance;
                source.maxDistance = template.maxDistance;
            }
            source.spatialBlend = 1f;
            source.clip = clip;
            source.volume = volume;
            source.Play();
            // The object outlives the clip by 0.2 s before it is destroyed.
            UnityEngine.Object.Destroy(go, clip.length + 0.2f);
        }

        private static AudioSource _template;
        private static AudioSource Template()
        {
            // A failed lookup is not cached, so it is retried on the next play, for example once
            // ZNetScene exists.
            if (_template) return _template;
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("sfx_ice_hit") : null;
            return _template = prefab ? prefab.GetComponentInChildren<AudioSource>(true) : null;
        }

        /// <summary>A PCM wav into a clip (other encodings return null; callers skip the sound).</summary>
        private static AudioClip Wav(string name, byte[] wav)
        {
            if (Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
                return null;
            // These defaults stand in when a data chunk comes before any fmt chunk.
            var channels = 1;
            var rate = 22050;
            var bpp = 16;
            var at = 12;
            while (at + 8 <= wav.Length)
            {
                var kind = Encoding.ASCII.GetString(wav, at, 4);
                var size = BitConverter.ToInt32(wav, at + 4);
                var body = at + 8;
                if (kind == "fmt ")
                {
                    // Format code 1 is PCM; any other code gives null.
                    if (BitConverter.ToInt16(wav, body) != 1) return null;
                    channels = BitConverter.ToInt16(wav, body + 2);
                    rate = BitConverter.ToInt32(wav, body + 4);
                    bpp = BitConverter.ToInt16(wav, body + 14);
                }
                else if (kind == "data")
                {
                    size = Math.Min(size, wav.Length - body);
                    // samples holds interleaved values for all channels, and the clip length is
                    // their count divided by channels. For example, 1,000 data bytes of 16-bit
                    // stereo give 500 values and a 250-sample clip.
                    var frames = size / (bpp / 8);
                    var samples = new float[frames];
                    // Any depth other than 16 is read as unsigned 8-bit, centred on 128.
                    for (var i = 0; i < frames; i++)
                        samples[i] = bpp == 16
                            ? BitConverter.ToInt16(wav, body + i * 2) / 32768f
                            : (wav[body + i] - 128) / 128f;
                    var clip = AudioClip.Create("RO_" + name, frames / channels, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                // A chunk of odd size is followed by one pad byte, which size & 1 skips.
                at = body + size + (size & 1);
            }
            return null;
        }
    }
}
