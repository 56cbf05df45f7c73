// Stand-in for the Unity engine: AudioClip and AudioSource; what plays is recorded in AudioSource.Played (only what the plugin and game stand-in use).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class AudioClip : Object
{
    float[] data;
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency == 0 ? 0 : (float)samples / frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
    public bool SetData(float[] values, int offsetSamples)
    {
        Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
        return true;
    }
    public bool GetData(float[] values, int offsetSamples)
    {
        Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    // Stand-in-only record of every sound started (clip name, volume, pitch); the host prints and clears it.
    public static readonly List<(string clip, float volume, float pitch)> Played = new();

    public AudioClip clip;
    public float volume = 1f, pitch = 1f, spatialBlend;
    public bool loop, playOnAwake = true;
    float startTime = float.NegativeInfinity, playLength;
    bool playing;

    public bool isPlaying => playing && gameObject != null && gameObject.activeInHierarchy
        && (loop || (Time.unscaledTime - startTime) * Mathf.Abs(pitch == 0 ? 1 : pitch) < playLength);
    /// <summary>
    /// Elapsed unscaled time since Play, not scaled by pitch and not wrapped at the clip's end when
    /// looping, unlike Unity, where time is the playback position within the clip.
    /// </summary>
    public float time => playing ? Time.unscaledTime - startTime : 0f;

    public void Play()
    {
        if (clip == null) return;
        Played.Add((clip.name, volume, pitch));
        playing = true; startTime = Time.unscaledTime; playLength = clip.length;
    }
    public void Stop() { playing = false; }
}
