/*
 * Draws and animates shadow clones through one lazily created component that keeps a set of sprite
 * renderers for each clone it is drawing. The static entry points for cast, death, dissolve,
 * return and rejoin spawn short-lived Debris bursts and sounds, and some of them remove a clone's
 * visuals through Detach. Each LateUpdate walks ShadowClones.All, builds renderers for clones it
 * has not seen, and moves and recolours them in Draw. It then sweeps out entries whose clone is
 * dead, or whose slime is gone while the clone is not returning. The eye overlay is attached to
 * the slime's own sprite renderer, which is read through a Harmony field reference.
 */
using System.Collections.Generic;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    /// <summary>
    /// Execution order 1000 makes Unity run this LateUpdate after components with lower order
    /// values, so clone and slime positions are read after those components have set them this
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal sealed class ShadowCloneLook : MonoBehaviour
    {
        /// <summary>
        /// Reads SlimeController's private spriteRen field through Harmony, so the string must
        /// match that field's name.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, SpriteRenderer> slimeRenRef =
            AccessTools.FieldRefAccess<SlimeController, SpriteRenderer>("spriteRen");

        private static readonly Color Eye = new Color(1f, 0.35f, 0.95f, 1f);
        private static readonly Color Violet = new Color(0.5f, 0.15f, 0.85f, 1f);
        private static readonly Color Smoke = new Color(0.06f, 0f, 0.1f, 1f);

        /// <summary>
        /// This is the one live component. Get sets it and OnDestroy clears it.
        /// </summary>
        private static ShadowCloneLook instance;
        /// <summary>
        /// Holds the renderers for each clone currently drawn. Detach is the only path that removes
        /// an entry and destroys its renderers.
        /// </summary>
        private readonly Dictionary<ShadowClones.Clone, Vis> vis = new Dictionary<ShadowClones.Clone, Vis>();
        /// <summary>
        /// This scratch list is reused each frame. Removing from vis while enumerating it would
        /// throw, so LateUpdate collects the keys here first.
        /// </summary>
        private readonly List<ShadowClones.Clone> drop = new List<ShadowClones.Clone>();
        /// <summary>
        /// Holds the sorting layer ID of "effect", which Get looks up once when it creates the
        /// component.
        /// </summary>
        private int fx;
        /// <summary>
        /// Accumulated time that drives the pulse, the low-life blink, the crown spin and the
        /// eye-glow flicker.
        /// </summary>
        private float t;

        internal static int DebugVisuals => instance != null ? instance.vis.Count : 0;
        internal static bool DebugEyes(ShadowClones.Clone c)
        {
            // Returns false while a clone blinks, because the dimmed alpha of 0.45 does not exceed
            // 0.5. It also returns false when the eyes are hidden (alpha 0) or were never made.
            return instance != null && instance.vis.TryGetValue(c, out Vis v) && v.Eyes != null &&
                   v.Eyes.sprite != null && v.Eyes.color.a > 0.5f;
        }

        private static ShadowCloneLook Get()
        {
            // Every static entry point except Forget goes through here, so the component exists
            // before LateUpdate needs to draw anything.
            if (instance != null) return instance;
            GameObject go = new GameObject("MitarelMod_ShadowClones");
            instance = go.AddComponent<ShadowCloneLook>();
            instance.fx = SortingLayer.NameToID("effect");
            return instance;
        }

        /// <summary>
        /// Converts a wanted world width into a scale for the Glow sprite. If Glow is 2 units wide,
        /// GlowScale(4) gives 2.
        /// </summary>
        private static float GlowScale(float worldSize)
        {
            return worldSize / IceArt.Glow.bounds.size.x;
        }

        private SpriteRenderer Make(Transform parent, Sprite sprite, int layer, int order)
        {
            // New parts start as Color.clear, so nothing shows until Draw gives them a colour.
            SpriteRenderer r = new GameObject("MitarelMod_ShadowPart").AddComponent<SpriteRenderer>();
            // Passing false keeps the local transform at zero, so eyes parented to the slime
            // renderer sit exactly on its sprite.
            r.transform.SetParent(parent, false);
            r.sprite = sprite;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = layer;
            r.sortingOrder = order;
            r.color = Color.clear;
            return r;
        }

        public static void OnCast(int owner, Vector2 at, List<ShadowClones.Clone> made)
        {
            int fx = Get().fx;
            // The burst is 5 when clones were made and 2.5 when none were. With no clones, only
            // the vanish sound follows.
            Burst(at, made.Count > 0 ? 5f : 2.5f);
            if (made.Count == 0)
            {
                PossessionSounds.CloneVanish(0.6f);
                return;
            }

            Debris ring = Debris.Spawn(PossessionArt.BlackRing, at, 1.4f, new Color(0.08f, 0f, 0.13f, 0.95f), fx, 31);
            ring.Growth = 6f;
            ring.MaxLife = 0.4f;
            ring.FadeStart = 0.3f;

            Debris halo = Debris.Spawn(PossessionArt.SoftRing, at, 1.2f, new Color(0.9f, 0.4f, 1f, 1f), fx, 32);
            halo.Growth = 7f;
            halo.MaxLife = 0.35f;
            halo.FadeStart = 0.2f;

            foreach (ShadowClones.Clone c in made)
            {
                Vector2 clonePos = (Vector2)c.Player.Position;
                for (int k = 0; k < 10; k++)
                {
                    // Over k = 0..9, f runs from 0 to 1, so the first wisp sits at the cast point
                    // and the last at the clone. Later wisps live longer: at k = 9, MaxLife is
                    // 0.8.
                    float f = k / 9f;
                    Debris wisp = Debris.Spawn(IceArt.Glow, Vector2.Lerp(at, clonePos, f),
                        GlowScale(Random.Range(1.2f, 1.9f)), new Color(Smoke.r, Smoke.g, Smoke.b, 0.75f), fx, 29);
                    // Wisps drift from the cast point toward the clone, with an extra upward push.
                    wisp.Velocity = (clonePos - at).normalized * Random.Range(2f, 5f) + Vector2.up * Random.Range(0.5f, 1.5f);
                    wisp.Growth = 0.5f;
                    wisp.MaxLife = 0.5f + 0.3f * f;
                    wisp.FadeStart = 0.3f;
                }

                Burst(clonePos, 3.5f);
            }

            PossessionSounds.CloneSpawn();
            IceVisuals.ShakeCamera(0.35f);
        }

        public static void OnDeath(ShadowClones.Clone c)
        {
            ShadowCloneLook look = Get();
            if (c?.Player == null) return;
            Vector2 at = (Vector2)c.Player.Position;
            // A clone with no entry, because it was never drawn or was already detached, gets no
            // death effects.
            if (!look.vis.ContainsKey(c)) return;

            Burst(at, 3f);
            for (int i = 0; i < 12; i++)
            {
                Debris thorn = Debris.Spawn(PossessionArt.Thorn, at, Random.Range(0.3f, 0.5f), Color.white,
                    look.fx, 33);
                Vector2 dir = Random.insideUnitCircle.normalized;
                // Atan2 measures from +x and the sprite points along +y, so 90° is subtracted. For
                // dir (0,1) the rotation is 0.
                thorn.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
                thorn.Velocity = dir * Random.Range(5f, 11f);
                thorn.Gravity = 14f;
                thorn.Spin = Random.Range(-600f, 600f);
                thorn.MaxLife = 0.6f;
                thorn.FadeStart = 0.5f;
            }

            PossessionSounds.CloneVanish(0.8f);
            look.Detach(c);
        }

        /// <summary>
        /// Plays whether or not the clone had visuals, unlike OnDeath.
        /// </summary>
        public static void OnDissolve(ShadowClones.Clone c)
        {
            ShadowCloneLook look = Get();
            if (c?.Player == null) return;
            Vector2 at = (Vector2)c.Player.Position;
            for (int i = 0; i < 16; i++)
            {
                // The step is 2π/16. For example, i = 4 gives π/2, which puts that wisp straight
                // above the clone.
                float a = i * Mathf.PI * 2f / 16f;
                Vector2 p = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 2.2f;
                Debris wisp = Debris.Spawn(IceArt.Glow, p, GlowScale(Random.Range(0.8f, 1.3f)),
                    new Color(Smoke.r, Smoke.g, Smoke.b, 0.75f), look.fx, 30);
                // Velocity is four times the offset, so a wisp 2.2 units out moves at 8.8 units/s
                // and reaches the centre in 0.25 s, inside its 0.3 s life, while negative Growth
                // shrinks it.
                wisp.Velocity = (at - p) * 4f;
                wisp.Growth = -1.2f;
                wisp.MaxLife = 0.3f;
                wisp.FadeIn = 0.05f;
            }

            Burst(at, 2.5f);
            PossessionSounds.CloneVanish(0.7f);
            look.Detach(c);
        }

        public static void Forget(ShadowClones.Clone c)
        {
            // Removes visuals with no effects, and does nothing if the component was never
            // created.
            if (instance != null) instance.Detach(c);
        }

        public static void OnReturn(ShadowClones.Clone c)
        {
            // Creating the component here lets LateUpdate draw the returning spirit. This method
            // itself only plays a sound.
            Get();
            PossessionSounds.CloneReturn();
        }

        public static void OnRejoin(ShadowClones.Clone c, Vector2 at)
        {
            Burst(at, 4f);
            Debris flash = Debris.Spawn(PossessionArt.RuneCircle, at, 2f, Eye, Get().fx, 35);
            flash.Growth = 5f;
            flash.MaxLife = 0.5f;
            flash.FadeStart = 0.2f;
            PossessionSounds.Recharged();
            // Visuals are removed after the flash is spawned, so the clone stops being drawn from
            // this point.
            Forget(c);
        }

        private static void Burst(Vector2 at, float size)
        {
            // One violet bloom, fourteen smoke puffs slowed by drag and eight sparks. Sorting
            // orders 31 to 35 keep them above the ambient wisps at order 2.
            int fx = Get().fx;
            Debris bloom = Debris.Spawn(IceArt.Glow, at, GlowScale(size), new Color(Violet.r, Violet.g, Violet.b, 0.9f), fx, 34);
            bloom.Growth = 1.5f;
            bloom.MaxLife = 0.25f;
            for (int i = 0; i < 14; i++)
            {
                Debris puff = Debris.Spawn(IceArt.Glow, at + Random.insideUnitCircle * 0.4f,
                    GlowScale(Random.Range(1f, 1.8f)), new Color(Smoke.r, Smoke.g, Smoke.b, 0.8f), fx, 31);
                puff.Velocity = Random.insideUnitCircle.normalized * Random.Range(3f, 7f);
                puff.Drag = 3f;
                puff.Growth = 0.6f;
                puff.MaxLife = Random.Range(0.5f, 0.8f);
                puff.FadeStart = 0.3f;
            }

            for (int i = 0; i < 8; i++)
            {
                Debris spark = Debris.Spawn(IceArt.Sparkle, at, Random.Range(0.25f, 0.45f), Eye, fx, 35);
                spark.Velocity = Random.insideUnitCircle.normalized * Random.Range(5f, 10f);
                spark.Drag = 2f;
                spark.Spin = Random.Range(-500f, 500f);
                spark.MaxLife = 0.5f;
                spark.FadeStart = 0.4f;
            }
        }

        private void Detach(ShadowClones.Clone c)
        {
            // Also destroys Eyes, which is parented under the slime's renderer and would otherwise
            // stay on the slime.
            if (c == null || !vis.TryGetValue(c, out Vis v)) return;
            if (v.Aura != null) Destroy(v.Aura.gameObject);
            if (v.Core != null) Destroy(v.Core.gameObject);
            if (v.Eyes != null) Destroy(v.Eyes.gameObject);
            if (v.EyeGlow != null) Destroy(v.EyeGlow.gameObject);
            if (v.Spirit != null) Destroy(v.Spirit.gameObject);
            if (v.Crown != null) Destroy(v.Crown.gameObject);
            vis.Remove(c);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;

            foreach (ShadowClones.Clone c in ShadowClones.All)
            {
                if (c.Dead || c.Player == null) continue;
                // A returning clone is still drawn without a slime. Any other clone needs a live
                // slime.
                if (!c.Returning && (c.Slime == null || c.Slime.IsDestroyed)) continue;
                // Only Aura, Core and Crown are made up front. Spirit and the eye parts are
                // created on demand in Draw.
                if (!vis.TryGetValue(c, out Vis v))
                {
                    v = new Vis {Clone = c, Last = (Vector2)c.Player.Position};
                    v.Aura = Make(transform, IceArt.Glow, fx, 3);
                    v.Core = Make(transform, IceArt.Glow, fx, 4);
                    v.Crown = Make(transform, PossessionArt.RuneCircle, fx, 6);
                    vis[c] = v;
                }

                Draw(v, dt);
            }

            // Keys are dropped when the clone is dead, or when its slime is gone while it is not
            // returning.
            drop.Clear();
            foreach (KeyValuePair<ShadowClones.Clone, Vis> kv in vis)
                if (kv.Key.Dead || (!kv.Key.Returning && (kv.Key.Slime == null || kv.Key.Slime.IsDestroyed)))
                    drop.Add(kv.Key);
            foreach (ShadowClones.Clone c in drop) Detach(c);
        }

        private void Draw(Vis v, float dt)
        {
            ShadowClones.Clone c = v.Clone;
            v.Age += dt;
            Vector2 pos = (Vector2)c.Player.Position;

            // Hides the clone's ability-ready indicators on every frame it is drawn.
            if (c.Indicators != null)
                foreach (AbilityReadyIndicator ind in c.Indicators)
                    if (ind != null && ind.gameObject.activeSelf)
                        ind.gameObject.SetActive(false);

            // The 0.3 floor keeps visuals visible on very small players.
            float scale = Mathf.Max(0.3f, (float)c.Player.Scale);

            if (c.Returning)
            {
                if (v.Spirit == null) v.Spirit = Make(transform, PossessionArt.Flame, fx, 30);
                v.Spirit.transform.position = pos;
                // Faces the direction moved since last frame. It relies on Last still holding the
                // previous position, which is updated further down.
                v.Spirit.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2((pos - v.Last).y, (pos - v.Last).x) * Mathf.Rad2Deg);
                // Shrink goes from 1 at progress 0 to 0.3 at progress 1, so progress 0.5 gives
                // 0.65. It also scales the aura, core and crown below.
                float shrink = 1f - 0.7f * Mathf.Clamp01((float)c.ReturnProgress);
                v.Spirit.transform.localScale = new Vector3(5f, 3f, 1f) * shrink;
                v.Spirit.color = Eye;
                scale *= shrink;
            }

            // Below 2 life, Repeat(t*10, 1) cycles every 0.1 s and dims to 0.45 for the first half
            // of each cycle, which gives five blinks per second.
            float fade = (float)c.Life < 2f && Mathf.Repeat(t * 10f, 1f) < 0.5f ? 0.45f : 1f;
            // The pulse stays between 0.85 and 1. Seeding the noise with Id keeps clones from
            // pulsing in step.
            float pulse = 0.85f + 0.15f * Mathf.PerlinNoise(t * 6f, c.Id);
            v.Aura.transform.position = pos;
            v.Aura.transform.localScale = Vector3.one * GlowScale(4.2f * scale * pulse);
            v.Aura.color = new Color(Violet.r, Violet.g, Violet.b, 0.4f * fade);

            v.Core.transform.position = pos;
            v.Core.transform.localScale = Vector3.one * GlowScale(2.6f * scale);
            v.Core.color = new Color(Smoke.r, Smoke.g, Smoke.b, 0.55f * fade);

            v.Crown.transform.position = pos + Vector2.up * 1.4f * scale;
            // The clone with Index 0 spins counterclockwise at 60°/s, and all others spin
            // clockwise.
            v.Crown.transform.rotation = Quaternion.Euler(0, 0, t * (c.Index == 0 ? 60f : -60f));
            // Dividing by the sprite's width makes the crown a flat ellipse 1.6 by 0.4 world units
            // times scale.
            v.Crown.transform.localScale = new Vector3(1.6f, 0.4f, 1f) * scale / PossessionArt.RuneCircle.bounds.size.x;
            v.Crown.color = new Color(Eye.r, Eye.g, Eye.b, 0.7f * fade);

            SpriteRenderer slimeRen = c.Slime != null && !c.Slime.IsDestroyed ? slimeRenRef(c.Slime) : null;
            if (slimeRen != null && slimeRen.gameObject.activeInHierarchy)
            {
                // The eyes are rebuilt when the slime's renderer changes, one sorting order above
                // it. The glow is created once and then reused.
                if (v.Eyes == null || v.EyesParent != slimeRen.transform)
                {
                    if (v.Eyes != null) Destroy(v.Eyes.gameObject);
                    v.Eyes = Make(slimeRen.transform, null, slimeRen.sortingLayerID, slimeRen.sortingOrder + 1);
                    v.EyesParent = slimeRen.transform;
                    v.EyeGlow = v.EyeGlow ?? Make(transform, IceArt.Glow, slimeRen.sortingLayerID, slimeRen.sortingOrder + 2);
                }

                // The mask is taken from the slime's current sprite every frame, so the eyes
                // follow its animation and flips.
                v.Eyes.sprite = GhostSprites.EyeMask(slimeRen.sprite);
                v.Eyes.flipX = slimeRen.flipX;
                v.Eyes.flipY = slimeRen.flipY;
                v.Eyes.maskInteraction = slimeRen.maskInteraction;
                v.Eyes.color = new Color(Eye.r, Eye.g, Eye.b, fade);

                v.EyeGlow.transform.position = pos + Vector2.up * 0.3f * scale;
                v.EyeGlow.transform.localScale = Vector3.one * GlowScale(1.6f * scale);
                v.EyeGlow.color = new Color(Eye.r, Eye.g, Eye.b, 0.3f * fade * (0.8f + 0.2f * Mathf.Sin(t * 9f + c.Id)));
            }
            else
            {
                // The eyes are hidden rather than destroyed, so they reappear when the slime
                // renderer becomes active again.
                if (v.Eyes != null) v.Eyes.color = Color.clear;
                if (v.EyeGlow != null) v.EyeGlow.color = Color.clear;
            }

            Vector2 move = pos - v.Last;
            v.Last = pos;

            // A chance of dt*14 per frame gives about 14 wisps per second at any frame rate, as
            // long as dt*14 stays below 1.
            if (Random.Range(0f, 1f) < dt * 14f)
            {
                Debris wisp = Debris.Spawn(IceArt.Glow, pos + Random.insideUnitCircle * 0.6f * scale,
                    GlowScale(Random.Range(0.7f, 1.2f) * scale), new Color(Smoke.r, Smoke.g, Smoke.b, 0.6f * fade), fx, 2);
                wisp.Velocity = Vector2.up * Random.Range(1f, 2.2f) + Random.insideUnitCircle * 0.4f;
                wisp.Growth = 0.6f;
                wisp.MaxLife = Random.Range(0.5f, 0.8f);
                wisp.FadeIn = 0.1f;
                wisp.FadeStart = 0.3f;
            }

            // 0.0004 is 0.02 units squared. A moving clone leaves about 30 shrinking streaks per
            // second behind it.
            if (move.sqrMagnitude > 0.0004f && Random.Range(0f, 1f) < dt * 30f)
            {
                Debris streak = Debris.Spawn(IceArt.Glow, pos - move.normalized * 0.4f,
                    GlowScale(Random.Range(0.9f, 1.4f) * scale), new Color(0.25f, 0.05f, 0.4f, 0.45f * fade), fx, 2);
                streak.Growth = -1f;
                streak.MaxLife = 0.35f;
            }

            // Spawns about four rising sparks per second.
            if (Random.Range(0f, 1f) < dt * 4f)
            {
                Debris spark = Debris.Spawn(IceArt.Sparkle, pos + Random.insideUnitCircle * 0.7f * scale,
                    Random.Range(0.15f, 0.28f), Eye, fx, 5);
                spark.Velocity = Vector2.up * Random.Range(0.5f, 1.5f);
                spark.Spin = Random.Range(-300f, 300f);
                spark.MaxLife = 0.5f;
                spark.FadeStart = 0.4f;
            }
        }

        private void OnDestroy()
        {
            // Clears the static only if it points at this component, so the next Get recreates it.
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Holds one clone's renderers. Last is the clone's position on the previous drawn frame.
        /// </summary>
        private sealed class Vis
        {
            public ShadowClones.Clone Clone;
            public SpriteRenderer Aura, Core, Eyes, EyeGlow, Spirit, Crown;
            /// <summary>
            /// Records which slime transform the eyes hang under, so Draw can see when it changes.
            /// </summary>
            public Transform EyesParent;
            public Vector2 Last;
            public float Age;
        }
    }
}
