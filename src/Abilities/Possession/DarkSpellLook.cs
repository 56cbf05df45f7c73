/*
 * Draws the dark-magic spell effects: one-shot bursts for casts, explosions, fizzles, thorn fields
 * and impales, plus persistent visuals for live fireballs, burns and thorn fields. The static
 * entry points spawn short-lived Debris particles and sounds through a lazily created singleton
 * host, which also supplies the "effect" sorting layer. Each LateUpdate, the host reads
 * DarkSpells.Fireballs, Burns and Thorns and keeps one visual per spell Id in its dictionaries. It
 * uses mark-and-sweep: clear Seen, update or create visuals for the spells still listed, then fade
 * out or destroy the ones no longer listed. ResetAll and OnDestroy tear this state down, and the
 * next LateUpdate or Get call rebuilds it.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.Possession;

/// <summary>
/// Execution order 1000 places this LateUpdate after those of scripts with a lower order, so the
/// spell positions it reads are already final for the frame.
/// </summary>
[DefaultExecutionOrder(1000)]
internal sealed class DarkSpellLook : MonoBehaviour
{
    /// <summary>
    /// Tuning in seconds or world units. EmissionInterval paces fireball trail puffs, BurnFadeTime
    /// and FadeTime set how much remaining time maps to a fade, SpikeSpacing sets thorn density
    /// along a platform's circumference, and GrowTime is how long one spike takes to pop up.
    /// </summary>
    private const float EmissionInterval = 0.025f;
    private const float BurnFadeTime = 0.6f;
    private const float FadeTime = 0.5f;
    private const float SpikeSpacing = 0.5f;
    private const float GrowTime = 0.18f;

    /// <summary>
    /// Singleton host, created on demand by Get and cleared in OnDestroy.
    /// </summary>
    private static DarkSpellLook instance;
    /// <summary>
    /// Sorting layer ID for "effect", looked up once in Get and shared by every renderer and
    /// particle made here.
    /// </summary>
    private int fx;

    /// <summary>
    /// Visuals keyed by the spell's Id, so a visual persists across frames for as long as the same
    /// Id keeps appearing in the DarkSpells lists.
    /// </summary>
    private readonly Dictionary<int, FireVis> fires = new();
    private readonly Dictionary<int, BurnVis> burns = new();
    private readonly Dictionary<int, ThornVis> thorns = new();
    /// <summary>
    /// Scratch list of Ids to remove, reused by all three draw passes because a dictionary cannot
    /// be changed while it is being enumerated.
    /// </summary>
    private readonly List<int> drop = new();
    /// <summary>
    /// Seconds accumulated from Time.deltaTime; every sine and Perlin animation below reads this
    /// shared clock.
    /// </summary>
    private float t;

    /// <summary>
    /// Palette shared by all effects; copies with a different alpha are built with new Color(c.r,
    /// c.g, c.b, a).
    /// </summary>
    private static readonly Color Magenta = new(0.95f, 0.35f, 1f);
    private static readonly Color DarkPurple = new(0.22f, 0.02f, 0.36f);
    private static readonly Color Ink = new(0.03f, 0f, 0.05f);
    private static readonly Color Violet = new(0.55f, 0.15f, 0.9f);

    /// <summary>
    /// Counts for debugging; these report 0 while no host exists, rather than creating one.
    /// </summary>
    internal static int DebugFireVisuals => instance == null ? 0 : instance.fires.Count;
    internal static int DebugBurnVisuals => instance == null ? 0 : instance.burns.Count;

    internal static int DebugThornSpikes
    {
        get
        {
            // Total spikes over all live thorn visuals, which is the sum of ThornCount results at
            // creation time.
            var total = 0;
            if (instance != null)
                foreach (var v in instance.thorns.Values)
                    total += v.Spikes.Length;
            return total;
        }
    }

    // --- kurulum ---

    private static DarkSpellLook Get()
    {
        // Lazily creates the host GameObject on first use. Persistent drawing in LateUpdate only
        // starts once some entry point has called Get or read Fx.
        if (instance != null) return instance;
        var go = new GameObject("ZalreDor_DarkMagic");
        instance = go.AddComponent<DarkSpellLook>();
        instance.fx = SortingLayer.NameToID("effect");
        return instance;
    }

    /// <summary>
    /// Reading Fx goes through Get, so any effect that asks for the layer also makes sure the host
    /// exists.
    /// </summary>
    private static int Fx => Get().fx; //burada efektlerin nerde çıkacağını tanımlıyoruz
    /// <summary>
    /// Converts a wanted world size into a scale factor relative to the Glow sprite's width, so
    /// GlowScale(2) makes the glow 2 units wide.
    /// </summary>
    private static float GlowScale(float worldSize) => worldSize / IceArt.Glow.bounds.size.x; //bu static metod ile objelerin çıkacağı sizeları rahatlıkla boyutlandırabiliyoruz

    /// <summary>
    /// Creates a child sprite on the given parent and layer. It starts fully transparent, so a new
    /// part stays invisible until a draw pass gives it a color.
    /// </summary>
    private SpriteRenderer Make(Transform parent, Sprite sprite, int order) //sprite renderer üretimi 
    {
        var sr = new GameObject("ZalreDor_DarkPart").AddComponent<SpriteRenderer>();
        sr.transform.SetParent(parent, false);
        sr.sprite = sprite;
        sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
        sr.sortingLayerID = fx;
        sr.sortingOrder = order;
        sr.color = Color.clear;
        return sr;
    }

    /// <summary>
    /// Angle of a direction in degrees, counterclockwise from +x. For example, (0,1) gives 90 and
    /// (-1,0) gives 180.
    /// </summary>
    private static float Ang(Vector2 d) => Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;

    // --- kast ---
    public static void OnFireballsCast(int owner, Vector2 origin, Vector2 dir, int count)
    {
        var layer = Fx;
        // A count of 0 or 1 plays the lighter single-cast burst; anything larger plays the heavier
        // multi-shot burst with a camera shake.
        if (count <= 1) //ilk kast 
        {
            Flash(origin, 2.8f, Magenta);

            var rune = Debris.Spawn(PossessionArt.RuneCircle, origin, 1.2f, Violet, layer, 32);
            rune.Growth = 4f;
            rune.Spin = 180f;
            rune.MaxLife = 0.25f;

            // Six dark puffs are fired within ±40° of the cast direction at 4–9 units/s, with drag
            // slowing them.
            for (var i = 0; i < 6; i++)
            {
                var d = Debris.Spawn(IceArt.Glow, origin,
                    GlowScale(Random.Range(0.4f, 0.8f)),
                    new Color(DarkPurple.r, DarkPurple.g, DarkPurple.b, 0.8f), layer, 30);
                d.Velocity = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-40f, 40f)) * dir) * Random.Range(4f, 9f);
                d.Drag = 4f;
                d.Growth = -1.5f;
                d.MaxLife = 0.3f;
            }

            // A cast from a shadow clone plays the cast sound at 0.45 volume instead of 0.8.
            PossessionSounds.FireCast(ShadowClones.IsClone(owner) ? 0.45f : 0.8f);
        }
        else //spam vaka-nın kast efekleri
        {
            Flash(origin, 3.2f, Magenta);

            var ring = Debris.Spawn(PossessionArt.BlackRing, origin, 0.8f,
                new Color(0.1f, 0f, 0.15f, 0.9f), layer, 31);
            ring.Growth = 6f;
            ring.MaxLife = 0.3f;
            ring.FadeStart = 0.3f;

            for (var i = 0; i < 16; i++)
            {
                // Sixteen puffs within ±35° of dir. The index modulo 3 cycles the colors Ink,
                // DarkPurple, Magenta, so each color gets five or six puffs.
                var dd = Quaternion.Euler(0f, 0f, Random.Range(-35f, 35f)) * dir;
                var pal = i % 3 == 0 ? Ink : i % 3 == 1 ? DarkPurple : Magenta;
                var d = Debris.Spawn(IceArt.Glow, origin, GlowScale(Random.Range(0.5f, 1.1f)), new Color(pal.r, pal.g, pal.b, 0.85f), layer, 30);
                d.Velocity = (Vector2)dd * Random.Range(5f, 14f);
                d.Drag = 4f;
                d.Growth = -1.5f;
                d.MaxLife = Random.Range(0.25f, 0.45f);
            }

            // Eight spinning sparkles in a wider ±60° cone and at higher speed than the puffs.
            for (var i = 0; i < 8; i++)
            {
                var d = Debris.Spawn(IceArt.Sparkle, origin, Random.Range(0.25f, 0.45f), Magenta, layer,
                    sortingOrder: 32);
                d.Velocity = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-60f, 60f)) * dir)
                             * Random.Range(6f, 12f);
                d.Drag = 3f;
                d.Spin = Random.Range(-500f, 500f);
                d.MaxLife = 0.45f;
                d.FadeStart = 0.4f;
            }

            PossessionSounds.FireCast(0.9f);
            IceVisuals.ShakeCamera(0.15f);
        }
    }

    // --- patlama ---

    public static void Boom(Vector2 at, Vector2 normal, bool onPlayer)
    {
        var layer = Fx;
        // Guards against a zero or tiny normal before normalizing. For example, (0, 0.05) has a
        // squared length of 0.0025, which is below 0.01, so up is used instead.
        if (normal.sqrMagnitude < 0.01f) normal = Vector2.up;
        normal.Normalize();

        // A hit on a player gets a bigger flash (4.5 against 3.5), a louder sound and a stronger
        // camera shake.
        Flash(at, onPlayer ? 4.5f : 3.5f, Magenta);

        // A dark scorch disc 2.2 units wide, drawn at order 33 so it sits over the ring and flame
        // debris.
        var scorch = Debris.Spawn(IceArt.Glow, at, GlowScale(2.2f), new Color(0.02f, 0f, 0.04f, 0.95f), layer, 33);
        scorch.Growth = 2f;
        scorch.MaxLife = 0.25f;
        scorch.FadeStart = 0.2f;

        var ring = Debris.Spawn(PossessionArt.BlackRing, at, 1.2f,
            new Color(0.12f, 0f, 0.18f, 0.9f), layer, 31);
        ring.Growth = 5.5f;
        ring.MaxLife = 0.35f;
        ring.FadeStart = 0.3f;

        var flash = Debris.Spawn(PossessionArt.SoftRing, at, 1f, Magenta, layer, 32);
        flash.Growth = 6f;
        flash.MaxLife = 0.3f;
        flash.FadeStart = 0.2f;

        // Flames spread within ±80° of the surface normal. Each is rotated by Ang(-dir) so the
        // sprite's +x axis points back toward the impact point.
        for (var i = 0; i < 16; i++)
        {
            var dir = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-80f, 80f)) * normal);
            var pal = i % 3 == 0 ? Ink : i % 3 == 1 ? DarkPurple : Magenta;
            var d = Debris.Spawn(PossessionArt.Flame, at, Random.Range(1.2f, 2.2f), new Color(pal.r, pal.g, pal.b, 0.9f), layer, 30);
            d.transform.rotation = Quaternion.Euler(0f, 0f, Ang(-dir));
            d.Velocity = dir * Random.Range(5f, 12f);
            d.Drag = 4f;
            d.Growth = -1.8f;
            d.MaxLife = Random.Range(0.3f, 0.55f);
            d.FadeStart = 0.4f;
        }

        // Sparkles spread over the full half-plane (±90°) with gravity, so they arc back down.
        // Every second sparkle is pale pink instead of Magenta.
        for (var i = 0; i < 12; i++)
        {
            var dir = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-90f, 90f)) * normal);
            var col = i % 2 == 0 ? Magenta : new Color(1f, 0.85f, 1f);
            var d = Debris.Spawn(IceArt.Sparkle, at, Random.Range(0.25f, 0.5f), col, layer, sortingOrder: 34);
            d.Velocity = dir * Random.Range(6f, 15f);
            d.Gravity = 12f;
            d.Spin = Random.Range(-600f, 600f);
            d.MaxLife = Random.Range(0.4f, 0.8f);
            d.FadeStart = 0.5f;
        }

        // Slow smoke drawn behind the other debris at order 29. It starts up to 0.5 units off the
        // impact point and drifts along the normal with some random jitter.
        for (var i = 0; i < 7; i++)
        {
            var d = Debris.Spawn(IceArt.Glow, at + Random.insideUnitCircle * 0.5f,
                GlowScale(Random.Range(1.2f, 2f)),
                new Color(0.06f, 0f, 0.1f, 0.6f), layer, sortingOrder: 29);
            d.Velocity = normal * Random.Range(1f, 3f) + Random.insideUnitCircle;
            d.Growth = 0.8f;
            d.MaxLife = Random.Range(0.6f, 1f);
            d.FadeIn = 0.05f;
            d.FadeStart = 0.3f;
        }

        PossessionSounds.FireBoom(onPlayer ? 1f : 0.8f);
        IceVisuals.ShakeCamera(onPlayer ? 0.35f : 0.2f);
    }

    // --- sönme ---

    public static void Fizzle(Vector2 at)
    {
        var layer = Fx;
        // Pale puffs spread ±0.4 units horizontally and rise at 2–4 units/s. Together with the
        // quiet sound, this fizzle reads much softer than Boom.
        for (var i = 0; i < 10; i++)
        {
            var d = Debris.Spawn(IceArt.Glow, at + new Vector2(Random.Range(-0.4f, 0.4f), 0f),
                GlowScale(Random.Range(0.8f, 1.5f)),
                new Color(0.85f, 0.82f, 0.95f, 0.55f), layer, 30);
            d.Velocity = new Vector2(Random.Range(-1f, 1f), Random.Range(2f, 4f));
            d.Growth = 0.8f;
            d.MaxLife = Random.Range(0.6f, 1f);
            d.FadeStart = 0.3f;
        }

        for (var i = 0; i < 8; i++)
        {
            var d = Debris.Spawn(IceArt.Sparkle, at, 0.3f, Magenta, layer, 31);
            d.Velocity = new Vector2(Random.Range(-5f, 5f), Random.Range(3f, 7f));
            d.Gravity = 10f;
            d.MaxLife = 0.5f;
            d.FadeStart = 0.4f;
        }

        PossessionSounds.FireBoom(0.35f);
    }

    public static void Fade(Vector2 at) //sessizce kaybolması. no noise
    {
        var layer = Fx;
        for (var i = 0; i < 6; i++)
        {
            // Six dark puffs scatter in random directions at up to 3 units/s. No sound plays and
            // no flash is spawned.
            var d = Debris.Spawn(IceArt.Glow, at, GlowScale(Random.Range(0.6f, 1f)),
                new Color(DarkPurple.r, DarkPurple.g, DarkPurple.b, 0.7f), layer, 30);
            d.Velocity = Random.insideUnitCircle * 3f;
            d.Growth = 0.5f;
            d.MaxLife = 0.4f;
            d.FadeStart = 0.2f;
        }
    }

    // --- yanık ---

    public static void OnBurn(DarkSpells.Burn b) => Get();

    // --- kara diken alanı ---

    public static void OnThorns(DarkSpells.ThornField f, bool refreshed)
    {
        var look = Get();
        var layer = look.fx;
        var c = (Vector2)f.From;
        // Uses the platform's surface normal at the field origin when a platform exists, and falls
        // back to world up otherwise.
        var n = f.Platform != null
            ? (Vector2)f.Platform.currentNormal(f.From)
            : Vector2.up;
        // The burst is centred 0.7 units behind the surface, so the effect appears to erupt out of
        // the platform.
        var origin = c - n * 0.7f;

        Flash(origin, 4f, Violet);

        // The rune circle is scaled to 3 world units wide from the sprite bounds. It is then
        // turned so its up axis matches n and flattened to 32% height, which gives an ellipse
        // lying flat along the surface.
        var burst = Debris.Spawn(PossessionArt.RuneCircle, origin, 3f / PossessionArt.RuneCircle.bounds.size.x,
            new Color(0.75f, 0.35f, 1f), layer, 31);
        burst.transform.rotation = Quaternion.Euler(0f, 0f, Ang(n) - 90f);
        burst.transform.localScale = new Vector3(
            burst.transform.localScale.x,
            burst.transform.localScale.y * 0.32f,
            1f);
        burst.Growth = 2.5f;
        burst.MaxLife = 0.55f;
        burst.FadeStart = 0.3f;

        // The shock ring keeps the same orientation as the burst and is stretched 2 by 0.6. Only
        // its X growth is set, so it spreads along the surface.
        var shock = Debris.Spawn(PossessionArt.SoftRing, origin, 2f, new Color(0.45f, 0.1f, 0.75f, 0.9f), layer, 30);
        shock.transform.rotation = burst.transform.rotation;
        shock.transform.localScale = new Vector3(2f, 0.6f, 1f);
        shock.GrowX = 5f;
        shock.MaxLife = 0.5f;
        shock.FadeStart = 0.2f;

        for (var i = 0; i < 14; i++)
        {
            var dir = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-70f, 70f)) * n);
            var d = Debris.Spawn(IceArt.Sparkle, origin, Random.Range(0.3f, 0.5f), Magenta, layer,
                sortingOrder: 33);
            d.Velocity = dir * Random.Range(5f, 11f);
            d.Gravity = 10f;
            d.Spin = Random.Range(-500f, 500f);
            d.MaxLife = 0.6f;
            d.FadeStart = 0.4f;
        }

        // On a refresh, an existing visual that had begun its disappearing fade is marked live
        // again by resetting Gone to -1.
        if (refreshed && look.thorns.TryGetValue(f.Id, out var v))
            v.Gone = -1f; //yeniden kurma oldu. eskikalan ölmeden kurmak için

        PossessionSounds.Thorns();
        IceVisuals.ShakeCamera(0.3f);
    }

    public static void Impale(Vector2 at, Vector2 normal)
    {
        var layer = Fx;
        Flash(at, 3f, Violet);

        for (var i = 0; i < 14; i++)
        {
            // Shards spray within ±100° of the normal, so some go slightly behind the surface.
            // Each is rotated so the thorn sprite's up axis points along its flight direction.
            var dir = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-100f, 100f)) * normal);
            var d = Debris.Spawn(PossessionArt.Thorn, at, Random.Range(0.25f, 0.45f),
                Color.white, layer, sortingOrder: 33);
            d.transform.rotation = Quaternion.Euler(0f, 0f, Ang(dir) - 90f);
            d.Velocity = dir * Random.Range(6f, 13f);
            d.Gravity = 18f;
            d.Spin = Random.Range(-700f, 700f);
            d.MaxLife = Random.Range(0.5f, 0.8f);
            d.FadeStart = 0.6f;
        }

        var ring = Debris.Spawn(PossessionArt.BlackRing, at, 1f, new Color(0.15f, 0f, 0.22f, 0.9f), layer, 31);
        ring.Growth = 5f;
        ring.MaxLife = 0.3f;
        ring.FadeStart = 0.25f;

        PossessionSounds.Impale();
        IceVisuals.ShakeCamera(0.3f);
    }

    private static void Flash(Vector2 at, float size, Color c)
    {
        // The flash sits at order 35, above every other one-shot particle in this class, and its
        // alpha is forced to 0.9 whatever the alpha of the color passed in.
        var d = Debris.Spawn(IceArt.Glow, at, GlowScale(size), new Color(c.r, c.g, c.b, 0.9f), Fx, sortingOrder: 35);
        d.Growth = 1.5f;
        d.MaxLife = 0.25f;
    }

    public static void ResetAll()
    {
        // Does nothing when no host exists. Otherwise it destroys every visual root and empties
        // all three maps. Spells still in the DarkSpells lists get fresh visuals on the next
        // LateUpdate.
        if (instance == null) return;
        foreach (var v in instance.fires.Values)
            if (v.Root != null) Destroy(v.Root);
        foreach (var v in instance.burns.Values)
            if (v.Root != null) Destroy(v.Root);
        foreach (var v in instance.thorns.Values)
            if (v.Root != null) Destroy(v.Root);
        instance.fires.Clear();
        instance.burns.Clear();
        instance.thorns.Clear();
    }

    // --- ateş topunun görünüm kısmı ---
    //Atış oyunu fiziği ve çarpışma algılamaları ile oynuyor, direk bizden bunu çizmesini bekliyor.
    private void LateUpdate()
    {
        // The shared clock t advances once per frame before the three passes, so they all animate
        // from the same time value.
        var dt = Time.deltaTime;
        t += dt;

        DrawFireballs(dt);
        DrawBurns(dt);
        DrawThorns(dt);
    }

    private void DrawFireballs(float dt)
    {
        // Mark phase: clears Seen on every visual. The loop sets it again for each fireball still
        // listed, and whatever stays unseen is removed at the end.
        foreach (var v in fires.Values) v.Seen = false;

        foreach (var b in DarkSpells.Fireballs)
        {
            if (!fires.TryGetValue(b.Id, out var v))
            {
                // First sight of this Id builds six stacked layers, ordered 40 to 44 from the back
                // glow to the spinning rune ring. Inner and Rim share order 42.
                v = new FireVis { Root = new GameObject("ZalreDor_DarkFireball") };
                v.Root.transform.SetParent(transform, false);
                v.Glow = Make(v.Root.transform, IceArt.Glow, 40);
                v.Outer = Make(v.Root.transform, PossessionArt.Flame, 41);
                v.Inner = Make(v.Root.transform, PossessionArt.Flame, 42);
                v.Core = Make(v.Root.transform, IceArt.Glow, 43);
                v.Rim = Make(v.Root.transform, DarkMagicEffects.Disk, 42);
                v.Ring = Make(v.Root.transform, PossessionArt.RuneCircle, 44);
                fires[b.Id] = v;
            }

            v.Seen = true;
            var p = (Vector2)b.Pos;
            // The heading comes from the last frame's movement. A step shorter than 0.001 units
            // (squared length 1e-6) falls back to the stored direction, so a stalled fireball
            // keeps its facing.
            var moved = (Vector2)(b.Pos - b.LastPos);
            var dir = moved.sqrMagnitude > 1e-6f ? moved.normalized : (Vector2)b.Dir;

            v.Root.transform.position = p;
            v.Root.transform.rotation = Quaternion.Euler(0f, 0f, Ang(dir));

            // pulse runs roughly from 0.85 to 1.15 and breathe from 0.8 to 1.0. Adding the Id to
            // the noise input and the phase keeps several fireballs from flickering in step.
            var pulse = 0.85f + 0.3f * Mathf.PerlinNoise(t * 14f, b.Id * 3.7f);
            var breathe = 0.9f + 0.1f * Mathf.Sin(t * 25f + b.Id);

            v.Glow.transform.localScale = Vector3.one * GlowScale(3.8f * breathe);
            v.Glow.color = new Color(Violet.r, Violet.g, Violet.b, 0.6f);

            //dış alev
            v.Outer.transform.localScale = new Vector3(4f * pulse, 3.9f, 1f);
            v.Outer.color = new Color(Magenta.r, Magenta.g, Magenta.b, 0.95f);
            //iç alev
            v.Inner.transform.localScale = new Vector3(3.1f * (1.1f - 0.2f * pulse), 2.9f, 1f);
            v.Inner.color = DarkPurple;
            //çekirdek
            v.Core.transform.localScale = Vector3.one * GlowScale(1.25f * breathe);
            v.Core.color = Ink;
            v.Core.sprite = DarkMagicEffects.Disk;
            DarkMagicEffects.Size(v.Core, 0.75f * breathe, 0.75f * breathe);

            //halka
            DarkMagicEffects.Size(v.Rim, 0.94f * breathe, 0.94f * breathe);
            v.Rim.color = new Color(1f, 0.68f, 1f);
            DarkMagicEffects.Size(v.Ring, 1.6f, 1.6f);
            // The rune ring turns 230° per second, and each Id starts at a different offset.
            v.Ring.transform.localRotation = Quaternion.Euler(0f, 0f, t * 230f + b.Id * 20f);
            v.Ring.color = new Color(0.8f, 0.4f, 1f, 0.65f);

            v.Emission += dt;
            // Trail emission runs at most once per 0.025 s. At 60 fps (dt ≈ 0.0167) that is every
            // second frame, because the remainder is thrown away on reset. While time is stopped
            // the timer keeps growing, so a puff comes out as soon as time resumes. The continue
            // also skips the sparkle below.
            if (v.Emission < EmissionInterval || GameTime.IsTimeStopped()) continue;
            v.Emission = 0f;

            for (var i = 0; i < 2; i++)
            {
                // Two puffs per emission. The first is a bright Magenta or DarkPurple puff that
                // shrinks fast, and the second is a darker puff that grows and lives twice as
                // long.
                var pal = i == 0
                    ? (Random.Range(0f, 1f) < 0.5f ? Magenta : DarkPurple)
                    : new Color(0.05f, 0f, 0.08f);
                var d = Debris.Spawn(IceArt.Glow,
                    p - dir * Random.Range(0.2f, 0.6f) + Random.insideUnitCircle * 0.15f,
                    GlowScale(Random.Range(0.6f, 1.1f)),
                    new Color(pal.r, pal.g, pal.b, i == 0 ? 0.8f : 0.55f), fx, sortingOrder: 38);
                d.Velocity = -dir * Random.Range(1f, 3f) + Vector2.up * Random.Range(0.5f, 1.5f);
                d.Growth = i == 0 ? -2.2f : 0.6f;
                d.MaxLife = i == 0 ? 0.25f : 0.5f;
                d.FadeStart = 0.2f;
            }

            // küllü olsun istedim
            if (Random.Range(0f, 1f) < 0.35f)
            {
                var sp = Debris.Spawn(IceArt.Sparkle, p,
                    Random.Range(0.2f, 0.35f), Magenta, fx, sortingOrder: 44);
                sp.Velocity = -dir * Random.Range(2f, 5f) + Random.insideUnitCircle * 2f;
                sp.Spin = Random.Range(-500f, 500f);
                sp.MaxLife = 0.35f;
                sp.FadeStart = 0.5f;
            }
        }

        // Sweep phase: Ids are collected first and removed afterwards, so the dictionary is not
        // changed while it is being enumerated. Unseen fireballs vanish at once, with no fade.
        drop.Clear();
        foreach (var kv in fires)
            if (!kv.Value.Seen) drop.Add(kv.Key);
        foreach (var id in drop)
        {
            Destroy(fires[id].Root);
            fires.Remove(id);
        }
    }

    // --- yanık ---

    private void DrawBurns(float dt)
    {
        foreach (var v in burns.Values) v.Seen = false;

        foreach (var b in DarkSpells.Burns)
        {
            if (!burns.TryGetValue(b.Id, out var v))
            {
                // Seed is a per-burn random offset fed into the sine and noise calls, so burns
                // flicker independently.
                v = new BurnVis
                {
                    Root = new GameObject("ZalreDor_DarkBurn"),
                    Seed = Random.Range(0f, 100f)
                };
                v.Root.transform.SetParent(transform, false);
                v.Scorch = Make(v.Root.transform, IceArt.Glow, 2);
                v.Glow = Make(v.Root.transform, IceArt.Glow, 3);
                // Seven flame pairs are laid across the burn width, with the outer flame at order
                // 6 and the inner at order 7.
                v.Outer = new SpriteRenderer[7];
                v.Inner = new SpriteRenderer[7];
                for (var i = 0; i < 7; i++)
                {
                    v.Outer[i] = Make(v.Root.transform, PossessionArt.Flame, 6);
                    v.Inner[i] = Make(v.Root.transform, PossessionArt.Flame, 7);
                }
                burns[b.Id] = v;
                // The crackle sound plays once when a burn first appears, and then randomly from
                // DrawBurn.
                PossessionSounds.Crackle();
            }

            v.Seen = true;
            // Remaining time is mapped onto 0..1 against BurnFadeTime, so a burn with 0.3 s left
            // draws at half strength; anything longer than BurnFadeTime is clamped to full.
            v.Life = Mathf.Clamp01((float)b.Remaining / BurnFadeTime);
            v.Root.transform.position = (Vector2)b.Pos;
            // The burn is rotated so its local up axis follows the burn's surface normal.
            v.Root.transform.rotation = Quaternion.Euler(0f, 0f, Ang((Vector2)b.Normal) - 90f);
        }

        drop.Clear();
        foreach (var kv in burns)
        {
            var v = kv.Value;
            if (!v.Seen)
            {
                // Gone starts at -1 to mean "not fading". The first unseen frame starts the count
                // at 0.
                if (v.Gone < 0f) v.Gone = 0f;
                v.Gone += dt;
                // A burn that is no longer listed fades out over 0.3 s, and never gets brighter
                // than it already was. For example, 0.15 s after it disappears, Life is at most
                // 0.5, and at 0.3 s it is dropped.
                v.Life = Mathf.Min(v.Life, 1f - v.Gone / 0.3f);
                if (v.Life <= 0f)
                {
                    drop.Add(kv.Key);
                    continue;
                }
            }

            DrawBurn(v, dt);
        }

        foreach (var id in drop)
        {
            Destroy(burns[id].Root);
            burns.Remove(id);
        }
    }

    private void DrawBurn(BurnVis v, float dt)
    {
        // The burn radius comes from the shared tuning value and sets the width of the scorch, the
        // glow and the spread of the flames.
        var r = (float)PossessionTuning.BurnRadius;
        var life = Mathf.Clamp01(v.Life);
        var root = v.Root.transform;

        //Pool sprite
        v.Scorch.transform.localPosition = new Vector3(0f, -0.05f, 0f);
        // The scorch is a wide, flat ellipse, 2.6 radii wide and 0.9 units tall, placed just below
        // the anchor.
        v.Scorch.transform.localScale = new Vector3(GlowScale(r * 2.6f), GlowScale(0.9f), 1f);
        v.Scorch.color = new Color(0.1f, 0f, 0.15f, 0.6f * life);
        //glow
        v.Glow.transform.localPosition = new Vector3(0f, 0.7f, 0f);
        v.Glow.transform.localScale =
            Vector3.one * GlowScale(r * 2.6f * (0.9f + 0.1f * Mathf.Sin(t * 9f + v.Seed)));
        v.Glow.color = new Color(Violet.r, Violet.g, Violet.b, 0.35f * life);

        //alevler
        for (var i = 0; i < v.Outer.Length; i++)
        {
            // k spreads the flames evenly from -1 to 1. With 7 flames, i=0 gives -1, i=3 gives 0
            // and i=6 gives 1.
            var k = i / (float)(v.Outer.Length - 1) * 2f - 1f;
            var off = k * r * 0.85f + Mathf.Sin(t * 3f + i * 1.7f + v.Seed) * 0.08f;
            var h = Mathf.PerlinNoise(t * 7f + i * 3.1f, v.Seed);
            // Height noise gives scale 0.9–1.8. The outermost flames are cut by 45% so the fire
            // peaks in the middle, and everything shrinks with life.
            var scale = (0.9f + 0.9f * h) * (1f - 0.45f * Mathf.Abs(k)) * life;
            var twist = Mathf.Sin(t * 5f + i * 2.3f + v.Seed) * 8f;

            var o = v.Outer[i];
            o.transform.localPosition = new Vector3(off, 0.25f, 0f);
            // A base of -90° points the flame sprite along the burn's up axis, and the twist adds
            // a sway of ±8°.
            o.transform.localRotation = Quaternion.Euler(0f, 0f, -90f + twist);
            o.transform.localScale = new Vector3(2.6f * scale, 2.4f, 1f);
            o.color = new Color(Magenta.r, Magenta.g, Magenta.b, 0.9f * life);

            var ic = v.Inner[i];
            ic.transform.localPosition = new Vector3(off, 0.2f, 0f);
            ic.transform.localRotation = o.transform.localRotation;
            ic.transform.localScale = new Vector3(1.9f * scale, 1.7f, 1f);
            ic.color = new Color(DarkPurple.r, DarkPurple.g, DarkPurple.b, 0.95f * life);
        }

        // Near the end of the fade, ash, smoke and sound stop spawning while the sprites keep
        // fading.
        if (life <= 0.05f) return;

        var up = (Vector2)root.up;
        var side = (Vector2)root.right;

        //alttan yukarı çıkan külü oluşturuyoruz
        if (Random.Range(0f, 1f) < dt * 14f)
        {
            var a = Debris.Spawn(IceArt.Sparkle,
                (Vector2)root.position + side * Random.Range(-r, r) + up * 0.3f,
                Random.Range(0.18f, 0.3f), Magenta, fx, sortingOrder: 8);
            a.Velocity = up * Random.Range(2f, 4.5f) + side * Random.Range(-0.8f, 0.8f);
            a.Spin = Random.Range(-400f, 400f);
            a.MaxLife = Random.Range(0.5f, 0.9f);
            a.FadeStart = 0.5f;
        }

        if (Random.Range(0f, 1f) < dt * 8f)
        {
            // Dark smoke rises from 1.2 units above the base at about 8 per second, drawn behind
            // the flames at order 5.
            var s = Debris.Spawn(IceArt.Glow,
                (Vector2)root.position + side * Random.Range(-r * 0.7f, r * 0.7f) + up * 1.2f,
                GlowScale(Random.Range(1f, 1.6f)),
                new Color(0.06f, 0f, 0.1f, 0.5f), fx, sortingOrder: 5);
            s.Velocity = up * Random.Range(1.2f, 2.2f);
            s.Growth = 0.7f;
            s.MaxLife = Random.Range(0.7f, 1.1f);
            s.FadeIn = 0.15f;
            s.FadeStart = 0.3f;
        }

        if (Random.Range(0f, 1f) < dt * 1.2f) PossessionSounds.Crackle();
    }

    // --- kara diken alanı ---

    private void DrawThorns(float dt)
    {
        // Mark phase for thorn fields. Fields whose platform is missing or destroyed are skipped
        // before Seen is set, so the sweep below treats them as gone.
        foreach (var v in thorns.Values) v.Seen = false;

        foreach (var f in DarkSpells.Thorns)
        {
            if (f.Platform == null || f.Platform.IsDestroyed) continue;

            if (!thorns.TryGetValue(f.Id, out var v))
            {
                v = CreateThorns(f);
                thorns[f.Id] = v;
            }

            // The visual is rebuilt when the spike count the platform now needs differs from the
            // built count by more than 3. For example, 60 built against 64 needed rebuilds, but 63
            // needed does not. Age is taken from the field so grown spikes do not pop in again.
            if (Mathf.Abs(ThornCount(f) - v.Spikes.Length) > 3)
            {
                Destroy(v.Root);
                v = CreateThorns(f);
                v.Age = (float)f.Age;
                thorns[f.Id] = v;
            }

            v.Seen = true;
            v.Field = f;
            // A field seen again while fading out is restored to live.
            if (v.Gone >= 0f) v.Gone = -1f;

            // Alan kaydığında dikenler, bağlı olduğu basamakla birlikte gider.
            var fade = (float)f.Remaining < FadeTime
                ? Mathf.Clamp01((float)f.Remaining / FadeTime)
                : 1f;
            // Geometry is recomputed every frame before drawing, because the platform can move or
            // rotate.
            UpdateThornGeometry(v);
            DrawThornField(v, dt, fade);
        }

        drop.Clear();
        foreach (var kv in thorns)
        {
            var v = kv.Value;
            if (!v.Seen)
            {
                // A field that is no longer listed fades over 0.35 s. It is dropped sooner if its
                // platform has been destroyed.
                if (v.Gone < 0f) v.Gone = 0f;
                v.Gone += dt;

                if (v.Gone >= 0.35f || v.Field.Platform == null || v.Field.Platform.IsDestroyed)
                {
                    drop.Add(kv.Key);
                    continue;
                }

                // Yok olurken görünüm olarak da dağılsın. A field that ran out has already faded,
                // so the fade goes on from its last strength.
                DrawThornField(v, dt, Mathf.Min(Mathf.Clamp01((float)v.Field.Remaining / FadeTime),
                    1f - v.Gone / 0.35f));
            }
        }

        foreach (var id in drop)
        {
            Destroy(thorns[id].Root);
            thorns.Remove(id);
        }
    }

    private ThornVis CreateThorns(DarkSpells.ThornField f)
    {
        var count = ThornCount(f);
        var v = new ThornVis
        {
            Field = f,
            Root = new GameObject("ZalreDor_DarkThorns"),
            Spikes = new SpriteRenderer[count],
            Branches = new SpriteRenderer[count],
            Tips = new SpriteRenderer[count],
            T = new float[count],
            Height = new float[count],
            Delay = new float[count],
            Pos = new Vector2[count],
            Normal = new Vector2[count]
        };
        v.Root.transform.SetParent(transform, false);

        // The generator is seeded from the field Id, so a rebuild of the same field gives the same
        // spike heights, from 0.65 to 1.1.
        var r = new System.Random(f.Id * 7919);
        for (var i = 0; i < count; i++)
        {
            // Spikes sit at the midpoints of equal segments of the parameter range. With 12
            // spikes, T runs 0.042, 0.125, … 0.958, so none lands on the seam where the loop
            // joins.
            v.T[i] = (i + 0.5f) / count;
            v.Height[i] = 0.65f + 0.45f * (float)r.NextDouble();

            // Draw order: halo 4, outline 8, spike 9, branch 10, tip glow 11.
            v.Spikes[i] = Make(v.Root.transform, PossessionArt.Thorn, 9);
            v.Branches[i] = Make(v.Root.transform, PossessionArt.Thorn, 10);
            v.Tips[i] = Make(v.Root.transform, IceArt.Glow, 11);
        }

        v.Halo = NewLine(v.Root.transform, 4, count);
        v.Line = NewLine(v.Root.transform, 8, count);

        // Positions must be filled in before the delays below can be measured from them.
        UpdateThornGeometry(v);

        var start = (Vector2)f.From;
        // Each spike waits in proportion to its distance from the cast point, at 24 units per
        // second, with a cap of 0.38 s. For example, a spike 6 units away starts at 0.25 s and is
        // fully grown at 0.43 s, which gives a spreading ripple.
        for (var i = 0; i < count; i++)
            v.Delay[i] = Mathf.Min(0.38f, Vector2.Distance(v.Pos[i], start) / 24f);

        return v;
    }

    private static int ThornCount(DarkSpells.ThornField f)
    {
        // One spike per 0.5 units of circumference, clamped to 12–160. For example, a
        // circumference of 30 gives 60 spikes, while 3 would give 6 and is raised to 12.
        var n = Mathf.RoundToInt((float)f.Platform.Circumference() / SpikeSpacing);
        return Mathf.Clamp(n, 12, 160);
    }

    private LineRenderer NewLine(Transform parent, int order, int count)
    {
        var lr = new GameObject("ZalreDor_DarkThornLine").AddComponent<LineRenderer>();
        lr.transform.SetParent(parent, false);
        lr.sharedMaterial = IceArt.DefaultSpriteMaterial;
        // Positions are given in world coordinates, and loop is on, so the last point joins back
        // to the first and closes the outline.
        lr.useWorldSpace = true;
        lr.loop = true;
        lr.positionCount = count;
        lr.sortingLayerID = fx;
        lr.sortingOrder = order;
        lr.numCornerVertices = 2;
        return lr;
    }

    private static void UpdateThornGeometry(ThornVis v)
    {
        var platform = v.Field.Platform;
        // Leaves the previous positions in place when the platform is gone. The fading draw can
        // still use them until the sweep drops the visual.
        if (platform == null || platform.IsDestroyed) return;

        for (var i = 0; i < v.T.Length; i++)
        {
            // Samples the platform at each spike's T parameter, then reads the surface normal
            // there. A near-zero normal falls back to up.
            var p = platform.PositionFromLocalPlayerPos((Fix)v.T[i], (Fix)0.02);
            v.Pos[i] = (Vector2)p;
            var n = (Vector2)platform.currentNormal(p);
            v.Normal[i] = n.sqrMagnitude > 0.01f ? n.normalized : Vector2.up;
        }
    }

    private void DrawThornField(ThornVis v, float dt, float fade)
    {
        // Age drives both spike growth and the outline charge. It keeps advancing while a field
        // fades out.
        v.Age += dt;

        var n = v.Spikes.Length;
        var breathe = 0.75f + 0.25f * Mathf.Sin(t * 5f);

        for (var i = 0; i < n; i++)
        {
            // grow goes from 0 to 1 over the 0.18 s after the spike's delay. EaseOutBack lets it
            // overshoot before settling.
            var grow = Mathf.Clamp01((v.Age - v.Delay[i]) / GrowTime);
            var pop = grow < 1f ? EaseOutBack(grow) : 1f;
            // Final length is height × pop × fade, with a ±7% wobble whose phase differs per
            // spike.
            var len = v.Height[i] * pop * fade * (1f + 0.07f * Mathf.Sin(t * 7f + i * 0.9f));

            //ana diken
            var spike = v.Spikes[i];
            // The spike base is set 0.04 units into the surface, and the sprite is rotated so its
            // up axis follows the normal.
            spike.transform.position = v.Pos[i] - v.Normal[i] * 0.04f;
            spike.transform.rotation = Quaternion.Euler(0f, 0f, Ang(v.Normal[i]) - 90f);
            spike.transform.localScale = new Vector3(len, len, 1f);
            // Spikes still waiting on their delay have a length near 0, and alpha 0 hides them.
            spike.color = new Color(1f, 1f, 1f, len > 0.01f ? 1f : 0f);

            //dal
            var branch = v.Branches[i];
            branch.transform.position = v.Pos[i] + v.Normal[i] * len * 0.25f;
            // Side branches sit a quarter of the way up and alternate ±38° from spike to spike.
            branch.transform.rotation =
                Quaternion.Euler(0f, 0f, Ang(v.Normal[i]) - 90f + (i % 2 == 0 ? 38f : -38f));
            branch.transform.localScale = Vector3.one * len * 0.6f;
            branch.color = spike.color;

            //tepe
            var tip = v.Tips[i];
            tip.transform.position = v.Pos[i] + v.Normal[i] * len * 0.9f;
            tip.transform.localScale = Vector3.one * GlowScale(0.6f * len);
            // The tip glow also scales its alpha by grow, so it brightens as the spike pops up.
            tip.color = new Color(0.8f, 0.3f, 1f, 0.55f * fade * grow);

            // The outline and the halo both trace the spike bases, just under the surface.
            var basePos = v.Pos[i] - v.Normal[i] * 0.02f;
            v.Line.SetPosition(i, basePos);
            v.Halo.SetPosition(i, basePos);
        }

        // The outline glow builds up over the first 0.6 s of the field's age and is scaled by the
        // fade factor.
        var charge = Mathf.Clamp01(v.Age / 0.6f) * fade;
        v.Line.widthMultiplier = 0.13f;
        v.Line.startColor = v.Line.endColor =
            new Color(0.75f, 0.3f, 1f, 0.85f * breathe * charge);
        v.Halo.widthMultiplier = 0.55f;
        v.Halo.startColor = v.Halo.endColor =
            new Color(0.4f, 0.05f, 0.7f, 0.22f * breathe * charge);

        // Spawning and sound stop once the field is nearly faded, while the outline and spikes
        // keep fading.
        if (fade <= 0.05f) return;

        // Diken tabanından yükselen duman
        v.PulseTimer += dt;
        // A pulse sound every 1.8 s. While time is stopped the timer keeps running, so the sound
        // plays as soon as time resumes.
        if (v.PulseTimer >= 1.8f && !GameTime.IsTimeStopped())
        {
            v.PulseTimer = 0f;
            PossessionSounds.ThornPulse();
        }

        // The smoke rate grows with spike count. For example, 60 spikes give about 6 + 4.8 = 10.8
        // puffs per second, each from one random spike base.
        if (Random.Range(0f, 1f) < dt * (6f + n * 0.08f))
        {
            var i = Random.Range(0, n);
            var d = Debris.Spawn(IceArt.Glow,
                v.Pos[i] + v.Normal[i] * 0.2f,
                GlowScale(Random.Range(0.7f, 1.2f)),
                new Color(0.12f, 0.01f, 0.2f, 0.5f), fx, sortingOrder: 5);
            d.Velocity = v.Normal[i] * Random.Range(0.6f, 1.4f) + Vector2.up * 0.5f;
            d.Growth = 0.6f;
            d.MaxLife = Random.Range(0.7f, 1.1f);
            d.FadeIn = 0.15f;
            d.FadeStart = 0.3f;
        }

        // Sparkles are spawned at the unscaled spike height, which is the tip of a fully grown
        // spike.
        if (Random.Range(0f, 1f) < dt * (3f + n * 0.04f))
        {
            var i = Random.Range(0, n);
            var s = Debris.Spawn(IceArt.Sparkle,
                v.Pos[i] + v.Normal[i] * v.Height[i],
                Random.Range(0.18f, 0.3f), Magenta, fx, sortingOrder: 10);
            s.Velocity = v.Normal[i] * Random.Range(0.5f, 1.5f);
            s.Spin = Random.Range(-400f, 400f);
            s.MaxLife = 0.4f;
            s.FadeStart = 0.4f;
        }
    }

    /// <summary>
    /// A cubic that starts at 0 for x=0 and ends at 1 for x=1. Along the way it overshoots to about
    /// 1.15 near x≈0.54. For example, x=0.8 gives 1 − 0.0256 + 0.088 ≈ 1.06.
    /// </summary>
    private static float EaseOutBack(float x)
    {
        return 1f + 3.2f * Mathf.Pow(x - 1f, 3f) + 2.2f * Mathf.Pow(x - 1f, 2f);
    }

    private void OnDestroy()
    {
        // Clears the singleton only if this is the registered host, so the next Get builds a new
        // one.
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Layered sprites for one fireball under a shared root. Emission accumulates time for trail
    /// pacing, and Seen is the mark flag for the sweep.
    /// </summary>
    private sealed class FireVis
    {
        public GameObject Root;
        public SpriteRenderer Glow;
        public SpriteRenderer Outer;
        public SpriteRenderer Inner;
        public SpriteRenderer Core;
        public SpriteRenderer Ring;
        public SpriteRenderer Rim;
        public float Emission;
        public bool Seen;
    }

    /// <summary>
    /// Life is the 0–1 draw strength. Gone is -1 while the burn is listed, and otherwise counts the
    /// seconds since it disappeared.
    /// </summary>
    private sealed class BurnVis
    {
        public GameObject Root;
        public SpriteRenderer Scorch;
        public SpriteRenderer Glow;
        public SpriteRenderer[] Outer;
        public SpriteRenderer[] Inner;
        public float Seed;
        public bool Seen;
        public float Life = 1f;
        public float Gone = -1f;
    }

    /// <summary>
    /// The per-spike arrays are parallel and all have the length ThornCount gave at creation time.
    /// Gone uses -1 to mean "live", as in BurnVis.
    /// </summary>
    private sealed class ThornVis
    {
        public DarkSpells.ThornField Field;
        public GameObject Root;
        public SpriteRenderer[] Spikes;
        public SpriteRenderer[] Branches;
        public SpriteRenderer[] Tips;
        public float[] T;
        public float[] Height;
        public float[] Delay;
        public Vector2[] Pos;
        public Vector2[] Normal;
        public LineRenderer Line;
        public LineRenderer Halo;
        public float Age;
        public float PulseTimer;
        public bool Seen;
        public float Gone = -1f;
    }
}
