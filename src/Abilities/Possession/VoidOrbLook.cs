/*
 * Renders a void orb along with its sound. Create builds halo, rim, core, rune circle, horizon
 * ring and twelve streak renderers as children, and starts an audio source through
 * PossessionSounds. LateUpdate follows the orb's position and drives size, rotation, color, pitch
 * and volume from its age, so the orb grows and brightens as it awakens between ages 3 and 4.
 * Explode spawns a burst and shockwave rings, plays the blast, shakes the camera and destroys the
 * look, after which OnDestroy removes the sound's object.
 */
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    internal sealed class VoidOrbLook : MonoBehaviour
    {
        public static VoidOrbLook Create(VoidOrbs.Orb orb)
        {
            var look = new GameObject("MitarelMod_VoidOrb").AddComponent<VoidOrbLook>();
            look.orb = orb;
            look.halo = DarkMagicEffects.Sprite(look.transform, IceArt.Glow, 35, DarkMagicEffects.Violet);
            look.rim = DarkMagicEffects.Sprite(look.transform, DarkMagicEffects.Disk, 38, DarkMagicEffects.Light);
            look.core = DarkMagicEffects.Sprite(look.transform, DarkMagicEffects.Disk, 39, DarkMagicEffects.Ink);
            look.rune = DarkMagicEffects.Sprite(look.transform, PossessionArt.RuneCircle, 40, DarkMagicEffects.Violet);
            look.horizon = DarkMagicEffects.Sprite(look.transform, PossessionArt.SoftRing, 41, DarkMagicEffects.Light);
            for (int i = 0; i < look.streaks.Length; i++)
                look.streaks[i] = DarkMagicEffects.Sprite(look.transform, PossessionArt.Flame, 36, DarkMagicEffects.Violet);
            look.hum = PossessionSounds.StartOrb();
            return look;
        }

        private readonly SpriteRenderer[] streaks = new SpriteRenderer[12];
        private VoidOrbs.Orb orb;
        private SpriteRenderer halo, core, rim, rune, horizon;
        private AudioSource hum;

        private void LateUpdate()
        {
            if (orb == null) return;
            transform.position = (Vector2)orb.Position;

            float age = (float)orb.Age;
            // Awake is 0 until age 3 and ramps linearly to 1 at age 4; at age 3.5 it is 0.5.
            float awake = Mathf.Clamp01((age - 3f) / 1f);
            // Size wobbles by 0.1 around 1.65 and gains 0.55 once fully awake, so from age 4 it
            // centers on 2.2.
            float size = 1.65f + .10f * Mathf.Sin(age * 8f) + awake * .55f;
            DarkMagicEffects.Size(core, size, size);
            // The rim is 0.12 larger than the core and drawn just beneath it (order 38 vs 39), so
            // it shows as a thin light outline.
            DarkMagicEffects.Size(rim, size + .12f, size + .12f);
            DarkMagicEffects.Size(halo, size * 3f, size * 3f);
            halo.color = new Color(.45f, .12f, .90f, .45f + awake * .20f);

            DarkMagicEffects.Size(rune, size * 1.7f, size * 1.7f);
            rune.transform.localRotation = Quaternion.Euler(0, 0, -age * 100f);
            DarkMagicEffects.Size(horizon, size * 2f, size * .55f);
            horizon.transform.localRotation = Quaternion.Euler(0, 0,
                25f + Mathf.Sin(age * 1.5f) * 18f);

            for (int i = 0; i < streaks.Length; i++)
            {
                // Each streak has a phase p from 0 to 1, offset by i/12 to spread them evenly; a
                // full cycle takes about 1.54 seconds of age.
                float p = Mathf.Repeat(age * .65f + (float)i / streaks.Length, 1f);
                // A 137.5-degree step between streaks spreads their angles, while drift with age
                // and a twist that grows with p make them spiral.
                float angle = i * 137.5f * Mathf.Deg2Rad + age * 1.8f + p * 3f;
                // Distance shrinks from 6 at p = 0 to 0.9 at p = 1, so the streaks flow inward
                // toward the core.
                float distance = Mathf.Lerp(6f, .9f, p);
                var streak = streaks[i];
                streak.transform.localPosition = new Vector3(
                    Mathf.Cos(angle), Mathf.Sin(angle), 0f) * distance;
                streak.transform.localRotation = Quaternion.Euler(0, 0,
                    angle * Mathf.Rad2Deg + 140f);
                DarkMagicEffects.Size(streak, .8f + p * .8f, .09f + p * .10f);
                // Alpha is zero at both ends of the path, so wrapping from p = 1 back to 0 causes
                // no visible jump.
                streak.color = new Color(.65f, .30f, 1f, Mathf.Sin(p * Mathf.PI) * .65f);
            }

            if (hum != null)
            {
                hum.pitch = .8f + awake * .6f;
                PossessionSounds.SetVolume(hum, .4f + awake * .2f);
            }
        }

        public void Explode()
        {
            Vector2 point = (Vector2)orb.Position;
            DarkSpellLook.Boom(point, Vector2.up, true);
            // A black core followed by an expanding light shockwave.
            for (int i = 0; i < 3; i++)
            {
                // Ring 0 is a black ring at scale 1.5, and rings 1 and 2 are soft light rings at
                // 2.5 and 3.5 with higher orders, so the light draws over the black. They grow at
                // 10, 14 and 18 per second, compounded per frame, and start fading after 15% of
                // their 0.55-second life.
                var ring = FreezeRay.Debris.Spawn(i == 0 ? PossessionArt.BlackRing : PossessionArt.SoftRing,
                    point, 1.5f + i, i == 0 ? DarkMagicEffects.Ink : DarkMagicEffects.Light,
                    SortingLayer.NameToID("effect"), 45 + i);
                ring.Growth = 10f + i * 4f;
                ring.MaxLife = .55f;
                ring.FadeStart = .15f;
            }
            PossessionSounds.OrbBlast();
            IceVisuals.ShakeCamera(.55f);
            // Destroying the GameObject runs OnDestroy, which removes the sound's object.
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (hum != null) Destroy(hum.gameObject);
        }
    }
}
