/*
 * Adds heat, glitch and meltdown effects to a platform on a child object, without touching the
 * platform itself. Setup copies the platform's sorting to build five overlay renderers: a glow
 * behind it, two copies of its sprite, a capsule fill, and a second glitch copy. Each LateUpdate
 * runs exactly one mode, in this priority: warp flash, glitch, melt, heat. Heat and melt levels
 * come from SpaceTrash, and particles are spawned through Debris. SmallBoom, Blast and WarpIn are
 * one-shot bursts that other code triggers.
 */
namespace MiraVia.Shared;

using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Abilities.FreezeRay;

/// <summary>
/// Visual + audio treatment for space-trashed platforms.
/// The platform itself stays untouched: all effects live on a child GameObject
/// holding non-interactive renderers.
/// </summary>
internal sealed class SpaceTrashLook : MonoBehaviour
{
    /// <summary>
    /// Platform that owns this look; if it becomes null or destroyed, LateUpdate destroys this
    /// object.
    /// </summary>
    private StickyRoundedRectangle platform;
    /// <summary>
    /// The platform's own renderer, used as the sorting, sprite and bounds reference; when null, no
    /// overlays exist and LateUpdate tears down on the next frame.
    /// </summary>
    private SpriteRenderer ren;

    // stage 1 (heat): hot recolor + internal fill + heat glow
    private SpriteRenderer hot, fill, cyan, red, glow;
    private float t;
    private float smokeTimer;
    private float sparkTimer;
    private float errorTimer;
    /// <summary>
    /// Mode flags checked in LateUpdate after warp: glitching wins over melting, and melting wins
    /// over the heat display; removing only defers destruction.
    /// </summary>
    private bool glitching, removing, melting;
    private int errorBeeps;

    /// <summary>
    /// Reuses any existing look, even an inactive one, and clears its removing flag so a pending
    /// teardown is cancelled instead of stacking a second overlay set.
    /// </summary>
    public static SpaceTrashLook Attach(StickyRoundedRectangle p)
    {
        var existing = p.GetComponentInChildren<SpaceTrashLook>(true);
        if (existing != null)
        {
            existing.removing = false;
            return existing;
        }

        var go = new GameObject("MitarelMod_SpaceTrashLook");
        go.transform.SetParent(p.transform, false);
        var look = go.AddComponent<SpaceTrashLook>();
        look.platform = p;
        look.Setup();
        return look;
    }

    /// <summary>
    /// Sorting orders put the glow at order-1 behind the platform, the hot copy at +2, the fill at
    /// +3 and both glitch copies at +4 above everything.
    /// </summary>
    private void Setup()
    {
        ren = platform.GetComponent<SpriteRenderer>();
        if (ren == null)
            return;
        var layer = ren.sortingLayerID;
        var order = ren.sortingOrder;
        glow = Make("Glow", IceArt.Glow, layer, order - 1);
        hot = Make("Hot", ren.sprite, layer, order + 2);
        fill = Make("HotFill", Capsule, layer, order + 3);
        // Unlike the other overlays, the fill does not copy the platform's flip.
        fill.flipX = fill.flipY = false;
        cyan = Make("GlitchA", ren.sprite, layer, order + 4);
        red = Make("GlitchB", ren.sprite, layer, order + 4);
        glow.color = hot.color = fill.color = cyan.color = red.color = Color.clear;
    }

    /// <summary>
    /// Copies the platform's flip so sprite copies line up with the original pixels.
    /// </summary>
    private SpriteRenderer Make(string name, Sprite sprite, int layer, int order)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var r = go.AddComponent<SpriteRenderer>();
        r.sprite = sprite;
        r.sharedMaterial = IceArt.DefaultSpriteMaterial;
        r.sortingLayerID = layer;
        r.sortingOrder = order;
        r.flipX = ren != null && ren.flipX;
        r.flipY = ren != null && ren.flipY;
        return r;
    }

    private static Sprite square;

    /// <summary>
    /// Lazily builds one cached 4x4 white sprite at 4 pixels per unit, giving a 1x1 world-unit
    /// square; DontUnloadUnusedAsset keeps it alive across unused-asset cleanup.
    /// </summary>
    private static Sprite Square
    {
        get
        {
            if (square != null)
                return square;
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var px = new Color[16];
            for (var i = 0; i < 16; i++)
                px[i] = Color.white;
            tex.SetPixels(px);
            tex.Apply();
            tex.filterMode = FilterMode.Point;
            square = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4);
            square.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return square;
        }
    }

    /// <summary>
    /// Cached 256x64 fill sprite built on first use.
    /// </summary>
    private static Sprite capsule;

    // Horizontal "glowing tube" fill: bright core with soft fade to the ends/rims.
    private static Sprite Capsule
    {
        get
        {
            if (capsule != null)
                return capsule;
            const int w = 256, h = 64;
            var px = new Color[w * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    // Clamping x to [32, 224] measures distance to a horizontal segment, so the
                    // ends are rounded; d is normalised by the 32-pixel radius. For the bottom
                    // row, dy=-31.5 and d≈0.98, so alpha≈0.1*0.75≈0.07; at the centre, alpha is
                    // about 1.
                    var cx = Mathf.Clamp(x + 0.5f, h * 0.5f, w - h * 0.5f);
                    var dx = x + 0.5f - cx;
                    var dy = y + 0.5f - h * 0.5f;
                    var d = Mathf.Sqrt(dx * dx + dy * dy) / (h * 0.5f);
                    px[y * w + x] = new Color(1f, 1f, 1f, Mathf.Clamp01((1f - d) * 6f) * Mathf.Lerp(1f, 0.75f, d));
                }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels(px);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            // Pixels per unit equals the width, so the sprite is 1 unit wide and 0.25 units tall;
            // FitFill divides by that 0.25.
            capsule = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), w);
            capsule.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return capsule;
        }
    }

    /// <summary>
    /// Full width and height are the extents plus the radius on each side. With extents (3, 0.5),
    /// radius 0.5 and scale 1: w=7, h=2, giving a local scale of (6.79, 7.2). The 0.97 and 0.9
    /// factors keep the fill inside the outline.
    /// </summary>
    private void FitFill()
    {
        if (platform == null || platform.rr == null)
            return;
        var e = platform.rr.CalcExtents();
        var rad = (float)platform.rr.radius;
        var w = ((float)e.x + rad) * 2f;
        var h = ((float)e.y + rad) * 2f;
        var ls = transform.lossyScale;
        // The 0.001 floor avoids dividing by zero when an ancestor is scaled to zero.
        var sx = Mathf.Max(0.001f, Mathf.Abs(ls.x));
        var sy = Mathf.Max(0.001f, Mathf.Abs(ls.y));
        fill.transform.localScale = new Vector3(w * 0.97f / sx, h * 0.9f / 0.25f / sy, 1f);
        // Treats rr.position as a world point and converts it into this object's local space.
        fill.transform.localPosition = transform.InverseTransformPoint((Vector2)platform.rr.position);
    }

    /// <summary>
    /// Negative means no warp flash; WarpIn sets it to 0 and LateUpdate advances it by elapsed
    /// time.
    /// </summary>
    private float warp = -1f;

    /// <summary>
    /// The Unity null check makes calls on a destroyed component harmless; actual destruction waits
    /// until heat reaches zero or a warp flash ends.
    /// </summary>
    public void Remove()
    {
        if (this != null)
            removing = true;
    }

    /// <summary>
    /// Melting replaces glitching, since glitch mode would otherwise take priority.
    /// </summary>
    public void StartMeltdown()
    {
        melting = true;
        glitching = false;
    }

    /// <summary>
    /// Resets the beep counter so up to three error sounds play again, 0.2 s apart, with the first
    /// one immediately.
    /// </summary>
    public void StartGlitch()
    {
        glitching = true;
        errorBeeps = 0;
        errorTimer = 0f;
    }

    /// <summary>
    /// Plays the sound only if the AudioManager has an entry with exactly this name; otherwise it
    /// stays silent.
    /// </summary>
    private static void GameSound(string name, float pitchVariation = 0.1f)
    {
        var am = AudioManager.Get();
        if (am == null)
            return;
        foreach (var s in am.sounds)
            if (s.name == name)
            {
                am.Play(name, 0f, pitchVariation);
                return;
            }
    }

    /// <summary>
    /// Picks a point along the platform's right axis within 85% of its larger half-extent, plus a
    /// jitter of up to 0.4 units. It falls back to 1x1 bounds when there is no renderer.
    /// </summary>
    private Vector3 RandomPointOn()
    {
        var b = ren != null ? ren.bounds : new Bounds(transform.position, Vector3.one);
        var right = platform.transform.right;
        var half = Mathf.Max(b.extents.x, b.extents.y) * 0.85f;
        return platform.transform.position
               + right * VisualRandom.Range(-half, half)
               + (Vector3)(VisualRandom.InsideUnitCircle() * 0.4f);
    }

    /// <summary>
    /// World size of the platform's longer side, or 4 without a renderer; it scales the glow and
    /// explosions.
    /// </summary>
    private float Size => ren != null ? Mathf.Max(ren.bounds.size.x, ren.bounds.size.y) : 4f;

    /// <summary>
    /// Runs in LateUpdate; each mode branch returns early, so only one visual mode applies per
    /// frame.
    /// </summary>
    private void LateUpdate()
    {
        if (platform == null || platform.IsDestroyed || ren == null)
        {
            Destroy(gameObject);
            return;
        }

        var dt = Time.deltaTime;
        t += dt;
        var fx = SortingLayer.NameToID("explosion");

        if (warp >= 0f)
        {
            warp += dt;
            const float backFlash = 0.6f;
            // Fades linearly from 1 to 0 over 0.6 s; at warp 0.3, leftover is 0.5 and the cyan
            // alpha is 0.4.
            var leftover = 1f - Mathf.Clamp01(warp / backFlash);
            cyan.color = new Color(0.4f, 1f, 1f, 0.8f * leftover);
            cyan.transform.localPosition = Vector3.zero;
            red.color = hot.color = fill.color = Color.clear;
            glow.color = new Color(0.4f, 1f, 1f, 0.5f * leftover);
            SetGlowSize(1.3f);
            if (warp >= backFlash)
            {
                warp = -1f;
                // WarpIn sets removing, so unless Attach ran again in the meantime, the look is
                // destroyed here; otherwise it resumes the normal modes next frame.
                if (removing || SpaceTrash.Find(platform) == null)
                    Destroy(gameObject);
            }

            return;
        }

        if (glitching)
        {
            const float mag = 0.25f;
            // On for 70% of each 1/23 s cycle, giving a fast stutter.
            var on = Mathf.Repeat(t * 23f, 1f) < 0.7f;
            cyan.transform.localPosition = new Vector3(VisualRandom.Range(-mag, mag), VisualRandom.Range(-mag * 0.5f, mag * 0.5f), 0f);
            red.transform.localPosition = new Vector3(VisualRandom.Range(-mag, mag), VisualRandom.Range(-mag * 0.5f, mag * 0.5f), 0f);
            fill.color = Color.clear;
            cyan.color = new Color(0f, 1f, 1f, on ? 0.55f : 0.1f);
            red.color = new Color(1f, 0f, 0.4f, on ? 0.55f : 0.15f);
            hot.color = VisualRandom.Range(0f, 1f) < 0.15f ? new Color(1f, 1f, 1f, 0.7f) : new Color(1f, 0.1f, 0.1f, 0.25f);
            glow.color = new Color(1f, 0.1f, 0.2f, 0.35f + 0.25f * Mathf.Sin(t * 40f));
            SetGlowSize(1.2f);
            // Per-frame spawn chance of dt*40: about 0.67 at 60 fps, and certain below 40 fps.
            if (VisualRandom.Range(0f, 1f) < dt * 40f)
            {
                var c = VisualRandom.Range(0f, 1f) < 0.5f ? new Color(0f, 1f, 1f, 0.9f) : new Color(1f, 0f, 0.45f, 0.9f);
                var s = Debris.Spawn(Square, RandomPointOn(), VisualRandom.Range(0.15f, 0.5f), c, fx, 20);
                s.GrowX = VisualRandom.Range(1f, 4f);
                s.MaxLife = VisualRandom.Range(0.05f, 0.15f);
            }

            errorTimer -= dt;
            if (errorTimer <= 0f && errorBeeps < 3)
            {
                errorTimer = 0.2f;
                errorBeeps++;
                GameSound("smallError", 0.05f);
            }

            Sparks(dt * 30f, fx);
            return;
        }

        if (melting)
        {
            Melt(dt, fx);
            return;
        }

        // Below 0.6, heat ramps the colour from dark red to orange; above 0.6 it ramps to pale
        // yellow at 1. At heat 0.5, alpha is about 0.66*1.05*flicker.
        var heat = SpaceTrash.HeatOf(platform);
        // In heat mode, removal waits until cooling finishes so the glow fades out instead of
        // vanishing.
        if (removing && heat <= 0f)
        {
            Destroy(gameObject);
            return;
        }

        // Stays between 0.7 and 1.0; the nested sine makes the flicker irregular.
        float flicker = 0.85f + 0.15f * Mathf.Sin(t * 30f + Mathf.Sin(t * 7f) * 3f);

        Color hotColor;
        if (heat < 0.6f)
            hotColor = Color.Lerp(new Color(0.75f, 0.05f, 0.02f), new Color(1f, 0.18f, 0.05f), heat / 0.6f);
        else
            hotColor = Color.Lerp(new Color(1f, 0.18f, 0.05f), new Color(1f, 0.75f, 0.35f), (heat - 0.6f) / 0.4f);
        hotColor.a = Mathf.Clamp01(Mathf.Pow(heat, 0.6f) * 1.05f * flicker);
        hot.color = hotColor;
        hot.transform.localPosition = Vector3.zero;

        FitFill();
        var fillColor = hotColor;
        fillColor.a = Mathf.Clamp01(Mathf.Pow(heat, 0.9f) * 0.62f * flicker);
        fill.color = fillColor;
        cyan.color = red.color = Color.clear;

        glow.color = new Color(1f, 0.2f, 0.05f, Mathf.Clamp01(0.9f * heat * flicker));
        SetGlowSize(1.3f + 0.5f * heat);

        smokeTimer -= dt;
        // Smoke starts only above 0.08 heat; its interval shrinks from 0.25 s when cool to 0.05 s
        // at full heat.
        if (smokeTimer <= 0f && heat > 0.08f)
        {
            smokeTimer = Mathf.Lerp(0.25f, 0.05f, heat);
            var s = Debris.Spawn(IceArt.Glow, RandomPointOn(), VisualRandom.Range(0.8f, 1.4f) * (0.7f + heat * 0.6f), new Color(0.16f, 0.15f, 0.15f, 0.35f + 0.25f * heat), fx, 2);
            s.Velocity = Vector2.up * VisualRandom.Range(1.5f, 3f) + VisualRandom.InsideUnitCircle() * 0.6f;
            s.Drag = 0.8f;
            s.Growth = 1.3f;
            s.MaxLife = VisualRandom.Range(0.9f, 1.5f);
            s.FadeIn = 0.1f;
            s.FadeStart = 0.3f;
        }

        // Spark probability scales with heat, so a cool platform emits none.
        Sparks(dt * 25f * heat, fx);
    }

    /// <summary>
    /// Green counterpart of the heat mode. Melt is clamped to at least 0, the strobe speeds up as
    /// melt rises, and each tick spawns a smoke puff plus a falling droplet every 0.09 to 0.03 s.
    /// </summary>
    private void Melt(float dt, int fx)
    {
        var melt = Mathf.Max(0f, SpaceTrash.MeltOf(platform));
        var strobe = 0.8f + 0.2f * Mathf.Sin(t * (30f + 40f * melt));

        var hotColor = Color.Lerp(new Color(0.2f, 0.75f, 0.1f), new Color(0.85f, 1f, 0.6f), melt);
        hotColor.a = Mathf.Clamp01((0.45f + 0.6f * melt) * strobe);
        hot.color = hotColor;
        hot.transform.localPosition = Vector3.zero;

        FitFill();
        var fillColor = hotColor;
        fillColor.a = Mathf.Clamp01((0.3f + 0.45f * melt) * strobe);
        fill.color = fillColor;
        cyan.color = red.color = Color.clear;

        glow.color = new Color(0.35f, 1f, 0.15f, Mathf.Clamp01((0.5f + 0.5f * melt) * strobe));
        SetGlowSize(1.4f + 0.9f * melt);

        smokeTimer -= dt;
        if (smokeTimer <= 0f)
        {
            smokeTimer = Mathf.Lerp(0.09f, 0.03f, melt);
            var s = Debris.Spawn(IceArt.Glow, RandomPointOn(), VisualRandom.Range(0.8f, 1.5f), new Color(0.3f, 0.85f, 0.15f, 0.35f), fx, 2);
            s.Velocity = Vector2.up * VisualRandom.Range(1.5f, 3.5f) + VisualRandom.InsideUnitCircle() * 0.6f;
            s.Growth = 1.3f;
            s.MaxLife = VisualRandom.Range(0.8f, 1.3f);
            s.FadeIn = 0.1f;
            s.FadeStart = 0.3f;
            var d = Debris.Spawn(IceArt.Glow, RandomPointOn(), VisualRandom.Range(0.15f, 0.35f), new Color(0.8f, 1f, 0.5f, 1f), fx, 22);
            d.Velocity = new Vector2(VisualRandom.Range(-2f, 2f), VisualRandom.Range(2f, 6f));
            d.Gravity = 4f;
            d.MaxLife = VisualRandom.Range(0.3f, 0.6f);
        }
    }

    /// <summary>
    /// Scales the glow so its world width is Size*k and its height is 60% of that. With Size 4, k
    /// 1.3, a glow sprite 2 units wide and scale 1, the local scale is 2.6.
    /// </summary>
    private void SetGlowSize(float k)
    {
        var s = Size * k / Mathf.Max(0.001f, IceArt.Glow.bounds.size.x) / Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
        glow.transform.localScale = new Vector3(s, s * 0.6f, 1f);
    }

    /// <summary>
    /// Spawns at most one spark per call; a chance of 1 or more always spawns.
    /// </summary>
    private void Sparks(float chance, int layer)
    {
        if (VisualRandom.Range(0f, 1f) >= chance)
            return;
        var s = Debris.Spawn(IceArt.Glow, RandomPointOn(), VisualRandom.Range(0.12f, 0.22f), new Color(1f, 0.8f, 0.3f, 1f), layer, 22);
        s.Velocity = new Vector2(VisualRandom.Range(-5f, 5f), VisualRandom.Range(3f, 9f));
        s.Gravity = 20f;
        s.MaxLife = VisualRandom.Range(0.3f, 0.6f);
        s.Stretch = true;
    }

    /// <summary>
    /// Smaller burst: one quick puff, 18 sparks, an explosion sound and a light camera shake.
    /// </summary>
    public void SmallBoom()
    {
        if (this == null || platform == null)
            return;
        var fx = SortingLayer.NameToID("explosion");
        var pos = platform.transform.position;
        var puff = Debris.Spawn(IceArt.Glow, pos, Size * 0.7f, new Color(1f, 0.85f, 0.6f, 0.9f), fx, 25);
        puff.Growth = 2f;
        puff.MaxLife = 0.25f;
        for (var i = 0; i < 18; i++)
            Sparks(1f, fx);
        GameSound("explosion", 0.1f);
        IceVisuals.ShakeCamera(0.45f);
    }

    /// <summary>
    /// Ends glitch and melt, and picks a green palette if melting was active, otherwise orange.
    /// Sort orders 21 to 26 layer smoke, shards, fire and flash back to front. It clears all
    /// overlays but does not destroy this object, so the next LateUpdate shows the heat mode.
    /// </summary>
    public void Blast()
    {
        if (this == null || platform == null)
            return;
        glitching = false;
        var wasMelt = melting;
        melting = false;
        var fx = SortingLayer.NameToID("explosion");
        var pos = platform.transform.position;
        var right = platform.transform.right;
        var size = Size;
        var hotA = wasMelt ? new Color(0.25f, 0.9f, 0.1f, 0.95f) : new Color(1f, 0.35f, 0.05f, 0.95f);
        var hotB = wasMelt ? new Color(0.85f, 1f, 0.5f, 0.95f) : new Color(1f, 0.85f, 0.3f, 0.95f);

        // Core flash.
        var flash = Debris.Spawn(IceArt.Glow, pos, size * 1.3f, new Color(1f, 0.95f, 0.8f, 1f), fx, 26);
        flash.Growth = 2.5f;
        flash.MaxLife = 0.3f;

        // Fire clouds.
        for (var i = 0; i < 9; i++)
        {
            var at = pos + right * VisualRandom.Range(-size * 0.45f, size * 0.45f) + (Vector3)(VisualRandom.InsideUnitCircle() * 0.8f);
            var f = Debris.Spawn(IceArt.Glow, at, VisualRandom.Range(1.5f, 3f), Color.Lerp(hotA, hotB, VisualRandom.Range(0f, 1f)), fx, 24);
            f.Velocity = VisualRandom.InsideUnitCircle() * 3f + Vector2.up * 1.5f;
            f.Growth = 1.6f;
            f.MaxLife = VisualRandom.Range(0.35f, 0.6f);
            f.FadeStart = 0.3f;
        }

        // Shards.
        for (var i = 0; i < 22; i++)
        {
            var at = pos + right * VisualRandom.Range(-size * 0.45f, size * 0.45f);
            var c = Color.Lerp(new Color(0.33f, 0.38f, 0.45f), new Color(0.6f, 0.62f, 0.66f), VisualRandom.Range(0f, 1f));
            var s = Debris.Spawn(IceArt.RandomChunk(), at, VisualRandom.Range(0.3f, 0.75f), c, fx, 23);
            // Shards fly in a random direction at 8 to 20 units per second, with an upward bias of
            // 4.
            s.Velocity = VisualRandom.InsideUnitCircle().normalized * VisualRandom.Range(8f, 20f) + Vector2.up * 4f;
            s.Gravity = 22f;
            s.Spin = VisualRandom.Range(-900f, 900f);
            s.MaxLife = VisualRandom.Range(0.8f, 1.4f);
            s.FadeStart = 0.7f;
        }

        // Sparks.
        for (var i = 0; i < 30; i++)
            Sparks(1f, fx);

        // Smoke.
        for (var i = 0; i < 10; i++)
        {
            var at = pos + right * VisualRandom.Range(-size * 0.4f, size * 0.4f);
            var s = Debris.Spawn(IceArt.Glow, at, VisualRandom.Range(2f, 3.5f), new Color(0.15f, 0.14f, 0.14f, 0.6f), fx, 21);
            s.Velocity = VisualRandom.InsideUnitCircle() * 2f + Vector2.up * 2f;
            s.Drag = 1f;
            s.Growth = 1.2f;
            s.MaxLife = VisualRandom.Range(1.2f, 1.8f);
            s.FadeIn = 0.15f;
            s.FadeStart = 0.3f;
        }

        GameSound("explosion", 0.1f);
        GameSound("debris", 0.1f);
        IceVisuals.ShakeCamera(0.9f);
        hot.color = fill.color = cyan.color = red.color = glow.color = Color.clear;
    }

    /// <summary>
    /// Starts the 0.6 s cyan flash and marks the look for removal when the flash ends; it also
    /// spawns ten twinkles and plays a teleport sound.
    /// </summary>
    public void WarpIn()
    {
        if (this == null)
            return;
        warp = 0f;
        removing = true;
        for (var i = 0; i < 10; i++)
            IceVisuals.Twinkle(RandomPointOn(), 1f, SortingLayer.NameToID("explosion"), 20);
        GameSound("teleport2", 0.1f);
    }
}
