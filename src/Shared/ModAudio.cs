/*
 * Plays short sound effects through a pool of ten 2D AudioSources on a persistent object created
 * on first use. Each sound's volume is scaled by the game's sfx and master volumes, and its pitch
 * gets a small random change. Clips come either from 16-bit PCM WAV files in the plugin's sounds
 * folder, mixed down to mono, or from generated sample arrays normalised to 90% of full scale.
 * Errors become null clips or dropped playback with a log line.
 */
using HarmonyLib;
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace MiraVia.Shared
{
    internal static class ModAudio
    {
        /// <summary>
        /// Rate of generated clips, and the WAV fallback when no fmt chunk comes before the data.
        /// </summary>
        public const int SampleRate = 44100;

        /// <summary>
        /// Built lazily by Ready and shared by every caller. next cycles through the sources, so an
        /// eleventh overlapping sound takes over the source of the first.
        /// </summary>
        private static AudioSource[] pool;
        private static int next;
        private static readonly AccessTools.FieldRef<AudioManager, float> masterRef =
            AccessTools.FieldRefAccess<AudioManager, float>("currentMasterVolume");
        private static readonly System.Random jitter = new System.Random();

        public static void Play(AudioClip clip, float volume = 1F, float pitch = 1f)
        {
            if (clip == null) return;
            try
            {
                if (!Ready()) return;
                var source = pool[next++ % pool.Length];
                source.clip = clip;
                // Random factor in [0.97, 1.03). For example, pitch 1 with NextDouble 0.9 gives 1
                // + 0.4 * 0.06 = 1.024.
                source.pitch = pitch * (1f + ((float)jitter.NextDouble() - 0.5f) * 0.06f);
                // Clamped after scaling. Volume 1.5 with a game volume of 0.8 gives 1.2, which
                // plays at 1.
                source.volume = Mathf.Clamp01(volume * GameVolume());
                source.Play();
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Ses calinamadi: " + e.Message);
            }
        }

        public static float GameVolume()
        {
            var am = AudioManager.Get();
            // Used while no AudioManager exists.
            if (am == null) return 0.5f;
            float master = 1f;
            // If the private master field can't be read, master stays 1 and only sfxVolume
            // applies.
            try { master = masterRef(am); }
            catch { }
            return am.sfxVolume * master;
        }

        private static bool Ready()
        {
            // Rebuilds the pool when its first source has been destroyed, which Unity reports as
            // null.
            if (pool != null && pool[0] != null) return true;
            var holder = new GameObject("MitarelMod_ModAudio");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            pool = new AudioSource[10];
            for (int i = 0; i < pool.Length; i++)
            {
                var s = holder.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 0f;
                pool[i] = s;
            }
            return true;
        }

        public static AudioClip LoadWavIfExists(string fileName)
        {
            try
            {
                string path = Path.Combine(Plugin.PluginDir, "sounds", fileName);
                // Returns null without LoadWav's missing-file warning. When the file exists,
                // LoadWav builds the path again and reads it.
                return File.Exists(path) ? LoadWav(fileName) : null;
            }
            catch { return null; }
        }

        public static AudioClip LoadWav(string fileName)
        {
            try
            {
                string path = Path.Combine(Plugin.PluginDir, "sounds", fileName);
                if (!File.Exists(path)) { Plugin.Log.LogWarning("Ses dosyasi yok (yedek ses calinacak): " + path); return null; }

                byte[] bytes = File.ReadAllBytes(path);
                // Needs at least 44 bytes, with RIFF at offset 0 and WAVE at offset 8.
                if (bytes.Length < 44 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                    return null;

                // Defaults used when the data chunk comes before any fmt chunk.
                int channels = 1, rate = SampleRate, bits = 16;
                int pos = 12;
                // Walks RIFF chunks from offset 12. Each chunk has a 4-byte id and a 4-byte
                // little-endian size, followed by its body.
                while (pos + 8 <= bytes.Length)
                {
                    string id = Encoding.ASCII.GetString(bytes, pos, 4);
                    int size = BitConverter.ToInt32(bytes, pos + 4);
                    int chunk = pos + 8;
                    if (id == "fmt ")
                    {
                        // Within the fmt body, the channel count is at offset 2, the sample rate
                        // at 4 and the bits per sample at 14.
                        channels = BitConverter.ToInt16(bytes, chunk + 2);
                        rate = BitConverter.ToInt32(bytes, chunk + 4);
                        bits = BitConverter.ToInt16(bytes, chunk + 14);
                    }
                    else if (id == "data")
                    {
                        if (bits != 16) return null;
                        // The size is capped to the bytes actually present. For example, 1000
                        // bytes of stereo data gives 1000 / (2 * 2) = 250 frames.
                        int frames = Mathf.Min(size, bytes.Length - chunk) / (2 * channels);
                        float[] data = new float[frames];
                        for (int i = 0; i < frames; i++)
                        {
                            float s = 0f;
                            for (int c = 0; c < channels; c++)
                                s += BitConverter.ToInt16(bytes, chunk + (i * channels + c) * 2) / 32768f;
                            // Each sample is scaled from the 16-bit range to about -1..1, and the
                            // channels are averaged into one mono value.
                            data[i] = s / channels;
                        }
                        var clip = AudioClip.Create("Mitarel_" + fileName, frames, 1, rate, false);
                        clip.SetData(data, 0);
                        // HideAndDontSave keeps Resources.UnloadUnusedAssets from unloading the
                        // clip.
                        clip.hideFlags = HideFlags.HideAndDontSave;
                        return clip;
                    }
                    // Chunks are padded to an even length. A size of 7 moves pos forward by 8 + 7
                    // + 1 = 16.
                    pos = chunk + size + (size & 1);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ses dosyasi okunamadi: " + fileName + " (" + e.Message + ")");
            }
            return null;
        }

        public static AudioClip FromSamples(string name, float[] data)
        {
            // Starting at 0.0001 keeps an all-silent array from dividing by zero.
            float peak = 0.0001f;
            for (int i = 0; i < data.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            // Rescales the caller's array in place so the loudest sample becomes 0.9. For example,
            // with a peak of 0.5 a sample of 0.25 becomes 0.45.
            for (int i = 0; i < data.Length; i++) data[i] = data[i] / peak * 0.9f;

            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }
    }
}
