/*
 * Checks the plugin's sounds and their effects in matches, its WAV reader, its clip building and
 * pooled playback, and its icon loading. Played clips are read from the AudioSource and
 * AudioManager play records, which are cleared before each check. Test WAV files are written by
 * Wav into the plugin's sounds folder and removed again by WithSounds. PossessionSounds only
 * re-reads that folder after ReloadSounds resets its private loaded flag.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using MiraVia;
using MiraVia.Abilities.Possession;
using MiraVia.Core;
using MiraVia.Shared;
using UnityEngine;
using Xunit;

namespace DarkMagic.Tests;

public class SoundTests
{
    private static readonly Color Red = new Color(1f, 0f, 0f, 1f);
    private static string SoundsDir => Path.Combine(Plugin.PluginDir, "sounds");

    /// <summary>
    /// Collects every object with this exact name that FindObjectsOfType returns for Transform.
    /// </summary>
    private static GameObject[] Named(string name) =>
        UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == name).ToArray();

    private static void ClearPlayed()
    {
        AudioSource.Played.Clear();
        AudioManager.Played.Clear();
    }

    // A RIFF/WAVE file: a "fmt " chunk (channels, rate, bits), optional extra chunks, then "data"
    // whose size field says dataSize (the samples written may be fewer).
    private static byte[] Wav(short channels, short bits, short[] samples, int? dataSize = null, byte[] extraChunk = null)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        // The RIFF size is left 0. The decoding tests still expect these files to load, so the
        // reader does not rely on it.
        w.Write("RIFF"u8.ToArray()); w.Write(0); w.Write("WAVE"u8.ToArray());
        // A 16-byte fmt chunk with format 1 (PCM), the channel count and a 22050 rate.
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(22050);
        // Byte rate and block align follow from channels and bits: mono 16-bit gives 44100 and 2.
        // With bits 8 the samples are still written as shorts; only the header changes.
        w.Write(22050 * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        if (extraChunk != null)
        {
            w.Write("LIST"u8.ToArray()); w.Write(extraChunk.Length); w.Write(extraChunk);
            // A chunk of odd length is followed by one pad byte, as RIFF requires.
            if (extraChunk.Length % 2 == 1) w.Write((byte)0);
        }
        // Without an extra chunk the header is 44 bytes, so the data size field sits at bytes 40
        // to 43. Cutting to 40 bytes drops it, and cutting to 30 ends inside the fmt chunk.
        w.Write("data"u8.ToArray()); w.Write(dataSize ?? samples.Length * 2);
        foreach (short s in samples) w.Write(s);
        return m.ToArray();
    }

    // Writes the files into the plugin's sounds folder, runs the body, then removes them.
    private static void WithSounds(Action body, params (string name, byte[] bytes)[] files)
    {
        // Only a folder created here is deleted afterwards; an existing one is kept.
        bool made = !Directory.Exists(SoundsDir);
        Directory.CreateDirectory(SoundsDir);
        try
        {
            foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(SoundsDir, name), bytes);
            body();
        }
        finally
        {
            foreach (var (name, _) in files) File.Delete(Path.Combine(SoundsDir, name));
            if (made) Directory.Delete(SoundsDir);
        }
    }

    // PossessionSounds builds its clips once; this makes the next call build them again.
    private static void ReloadSounds()
    {
        // Resetting the private static flag makes Warmup build the clips again from the files
        // present now.
        Traverse.Create(typeof(PossessionSounds)).Field("loaded").SetValue(false);
        PossessionSounds.Warmup();
    }

    [Fact]
    public void ShortCastPlaysItsSoundsAtGameVolumeAndItsLooksComeAndGo()
    {
        // The log length before the match limits the Exception check to this test's output.
        int logStart = TestGame.Log.Length;
        TestGame.NewMatch(new MatchPlayer(1, 1, "Dark Magic"), new MatchPlayer(2, 2, "Dash"));
        ClearPlayed();
        Match.Press(1, 0);
        Match.Run(0.5f);
        Assert.Contains("startAura", AudioManager.Played);
        Assert.Contains(AudioSource.Played, p => p.clip == "Possession_Drone");
        Assert.NotEmpty(Named("MitarelMod_Possession"));

        Match.Release(1, 0);
        Match.Run(0.1f);
        var cast = Assert.Single(AudioSource.Played, p => p.clip == "DarkMagic_FireCast");
        // 0.64 is expected. With master volume 1 the game volume is 0.8, as the pool test shows,
        // and this clip plays at 0.8 of it.
        Assert.Equal(0.8f * 0.8f, cast.volume, 3);
        Assert.NotEmpty(Named("ZalreDor_DarkFireball"));

        Match.Run(3f);
        Assert.Contains(AudioSource.Played, p => p.clip == "DarkMagic_FireBoom");
        Assert.Empty(Named("ZalreDor_DarkFireball"));
        Assert.Empty(Named("MitarelMod_Possession"));
        Assert.Empty(Named("MitarelMod_Debris"));

        Match.NextLevel();
        var left = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject.name)
            .Where(n => n.StartsWith("MitarelMod_") || n.StartsWith("ZalreDor_")).Distinct();
        // After the next level only the audio pool holder may remain of the plugin's objects.
        Assert.Equal(new[] { "MitarelMod_ModAudio" }, left);
        Assert.DoesNotContain("Exception", TestGame.Log.Substring(logStart));
    }

    [Fact]
    public void CloneLooksWearTheirBodiesEyesAndVanishWithTheirOwner()
    {
        TestGame.NewMatch(new MatchPlayer(1, 1, "Dark Magic", "Dash"), new MatchPlayer(2, 2, "Dash"));
        ClearPlayed();
        Match.Press(1, 0);
        Match.Run(13f);
        Match.Release(1, 0);
        Match.Run(0.5f);
        Assert.Contains(AudioSource.Played, p => p.clip == "DarkMagic_Clones");
        // Each clone's body carries an eye mask cut from its own sprite.
        var eyes = Named("MitarelMod_ShadowPart").Where(g => g.transform.parent.name != "MitarelMod_ShadowClones").ToArray();
        Assert.Equal(2, eyes.Length);
        Assert.All(eyes, e => Assert.NotNull(e.GetComponent<SpriteRenderer>().sprite));

        Match.Kill(1, 2);
        Match.Run(1f);
        Assert.Equal(2, AudioSource.Played.Count(p => p.clip == "DarkMagic_CloneVanish"));
        Assert.Empty(Named("MitarelMod_ShadowPart"));
    }

    [Fact]
    public void A16BitWavNamedAsAskedReplacesItsClipAndABadOneFallsBack()
    {
        // 400 samples rising in steps of 50, a valid 16-bit mono file body.
        short[] tone = Enumerable.Range(0, 400).Select(i => (short)(i * 50)).ToArray();
        string Cast()
        {
            ClearPlayed();
            PossessionSounds.FireCast();
            return AudioSource.Played.Single().clip;
        }
        try
        {
            WithSounds(() =>
            {
                ReloadSounds();
                TestGame.NewMatch(new MatchPlayer(1, 1, "Dark Magic"), new MatchPlayer(2, 2, "Dash"));
                ClearPlayed();
                Match.Press(1, 0);
                Match.Run(0.3f);
                Match.Release(1, 0);
                Match.Run(0.1f);
                // A file found in the folder plays as a clip named with the "Mitarel_" prefix plus
                // its file name, in place of the built-in one.
                Assert.Contains(AudioSource.Played, p => p.clip == "Mitarel_kara_ates_atis.wav");
                Assert.DoesNotContain(AudioSource.Played, p => p.clip == "DarkMagic_FireCast");
            }, ("kara_ates_atis.wav", Wav(1, 16, tone)));

            // Three bad files: one with an 8-bit header, one cut to 30 bytes inside its fmt chunk,
            // and one block of repeated bytes that is not RIFF. Each must fall back to the
            // built-in clip.
            foreach (byte[] bad in new[] { Wav(1, 8, tone), Wav(1, 16, tone)[..30], Enumerable.Repeat((byte)7, 900).ToArray() })
                WithSounds(() =>
                {
                    ReloadSounds();
                    Assert.Equal("DarkMagic_FireCast", Cast());
                }, ("kara_ates_atis.wav", bad));
        }
        finally
        {
            // Reloading with the folder emptied restores the built-in clips for later tests; the
            // last check confirms it.
            ReloadSounds();
        }
        Assert.Equal("DarkMagic_FireCast", Cast());
    }

    [Fact]
    public void WavReaderDecodes16BitPcmAndRejectsTheRest()
    {
        short[] stereo = { 16384, -16384, 8192, 8192, -32768, 0 };
        WithSounds(() =>
        {
            float[] Data(string file)
            {
                AudioClip c = ModAudio.LoadWav(file);
                // Every loaded clip comes out mono at 22050, whatever the file's channel count.
                Assert.Equal(1, c.channels);
                Assert.Equal(22050, c.frequency);
                var d = new float[c.samples];
                c.GetData(d, 0);
                return d;
            }
            // Samples are divided by 32768: 16384 gives 0.5 and -8192 gives -0.25. For stereo,
            // (8192 + 8192) / 2 gives 0.25 and (-32768 + 0) / 2 gives -0.5.
            Assert.Equal(new[] { 0.5f, -0.25f, 0f }, Data("mono.wav"));
            // Stereo frames are averaged into one channel.
            Assert.Equal(new[] { 0f, 0.25f, -0.5f }, Data("stereo.wav"));
            // An odd-sized chunk before the data is skipped with its pad byte.
            Assert.Equal(new[] { 0.5f, -0.25f, 0f }, Data("padded.wav"));
            // Data cut short of its declared size gives the frames that are there.
            Assert.Equal(new[] { 0.5f, -0.25f }, Data("truncated.wav"));

            Assert.Null(ModAudio.LoadWav("eight.wav"));
            Assert.Null(ModAudio.LoadWav("short.wav"));
            Assert.Null(ModAudio.LoadWav("notriff.wav"));
            // A missing file gives null from both loaders.
            Assert.Null(ModAudio.LoadWav("absent.wav"));
            Assert.Null(ModAudio.LoadWavIfExists("absent.wav"));
            Assert.NotNull(ModAudio.LoadWavIfExists("mono.wav"));
        },
        ("mono.wav", Wav(1, 16, new short[] { 16384, -8192, 0 })),
        ("stereo.wav", Wav(2, 16, stereo)),
        ("padded.wav", Wav(1, 16, new short[] { 16384, -8192, 0 }, extraChunk: new byte[] { 1, 2, 3 })),
        ("truncated.wav", Wav(1, 16, new short[] { 16384, -8192 }, dataSize: 2000)),
        ("eight.wav", Wav(1, 8, new short[] { 16384, -8192, 0 })),
        ("short.wav", Wav(1, 16, new short[] { 1 })[..40]),
        ("notriff.wav", "RIFX"u8.ToArray().Concat(Wav(1, 16, new short[] { 1, 2, 3 })[4..]).ToArray()));
    }

    [Fact]
    public void FromSamplesNormalisesThePeakTo09AndLeavesSilenceSilent()
    {
        float[] data = { 0.5f, -0.25f, 0.1f };
        AudioClip clip = ModAudio.FromSamples("x", data);
        var got = new float[3];
        clip.GetData(got, 0);
        // The peak 0.5 is scaled to 0.9, a factor of 1.8, so -0.25 becomes -0.45 and 0.1 becomes
        // 0.18.
        Assert.Equal(new[] { 0.9f, -0.45f, 0.18f }, got, new ToleranceComparer());
        Assert.Equal((3, 1, ModAudio.SampleRate), (clip.samples, clip.channels, clip.frequency));

        ModAudio.FromSamples("silent", new float[4]).GetData(got, 0);
        // All-zero input must stay zero rather than be divided by a zero peak.
        Assert.All(got, v => Assert.Equal(0f, v));
    }

    [Fact]
    public void PoolReusesTenSourcesRoundRobinAtTheGameVolume()
    {
        TestGame.NewMatch(new MatchPlayer(1, 1, "Dark Magic"), new MatchPlayer(2, 2, "Dash"));
        var clips = Enumerable.Range(0, 11).Select(i => ModAudio.FromSamples("c" + i, new[] { 1f })).ToArray();
        ClearPlayed();
        foreach (AudioClip c in clips) ModAudio.Play(c, 0.5f, 2f);
        AudioSource[] pool = Named("MitarelMod_ModAudio").Single().GetComponents<AudioSource>();
        Assert.Equal(10, pool.Length);
        // The eleventh sound took the source of the first.
        Assert.Equal(clips.Skip(1).Select(c => c.name).OrderBy(n => n), pool.Select(s => s.clip.name).OrderBy(n => n));
        Assert.All(AudioSource.Played, p => Assert.Equal(0.5f * 0.8f, p.volume, 4));
        // Pitch may vary by up to 3% either side of the requested 2.
        Assert.All(AudioSource.Played, p => Assert.InRange(p.pitch, 2f * 0.97f, 2f * 1.03f));

        // A destroyed holder is rebuilt on the next sound.
        UnityEngine.Object.DestroyImmediate(pool[0].gameObject);
        ModAudio.Play(clips[0]);
        Assert.Single(Named("MitarelMod_ModAudio"));

        AudioManager am = AudioManager.Get();
        var master = Traverse.Create(am).Field("currentMasterVolume");
        try
        {
            master.SetValue(0.5f);
            // Master volume 0.5 gives 0.4: the game volume is 0.8 times the master volume.
            Assert.Equal(0.4f, ModAudio.GameVolume(), 4);
            AudioManager.instance = null;
            // With no AudioManager instance, GameVolume returns 0.5.
            Assert.Equal(0.5f, ModAudio.GameVolume());
        }
        finally
        {
            // The instance and master volume are put back so other tests hear the normal volume.
            AudioManager.instance = am;
            master.SetValue(1f);
        }
    }

    [Fact]
    public void IconIsThePngOrAPlaceholderSizedFromTheTemplate()
    {
        Sprite template = Sprite.Create(new Texture2D(100, 80), new Rect(0, 0, 100, 80), new Vector2(0.25f, 0.5f), 50f);

        Sprite png = IconLoader.LoadOrPlaceholder("DarkMagic.png", Red, template);
        Assert.Equal((64f, 64f), (png.rect.width, png.rect.height));
        // Same world width as the template: 100 px at 50 ppu = 64 px at 32 ppu.
        Assert.Equal(32f, png.pixelsPerUnit, 3);

        Sprite placeholder = IconLoader.LoadOrPlaceholder("absent.png", Red, template);
        Assert.Equal((100f, 80f, 50f), (placeholder.rect.width, placeholder.rect.height, placeholder.pixelsPerUnit));
        // Sprite.pivot is in pixels: the template's (0.25, 0.5) times (100, 80) gives (25, 40).
        Assert.Equal(new Vector2(25f, 40f), placeholder.pivot);
        Assert.All(placeholder.texture.GetPixels32(), p => Assert.Equal((Color32)Red, p));

        Sprite bare = IconLoader.LoadOrPlaceholder(null, Red, null);
        // With neither a file nor a template the placeholder is 128 by 128 at 100 pixels per unit.
        Assert.Equal((128f, 128f, 100f), (bare.rect.width, bare.rect.height, bare.pixelsPerUnit));
    }

    private sealed class ToleranceComparer : System.Collections.Generic.IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-4f;
        /// <summary>
        /// One hash for every value sends all comparisons to Equals, which allows a difference
        /// below 1e-4.
        /// </summary>
        public int GetHashCode(float v) => 0;
    }
}
