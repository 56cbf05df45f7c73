/*
 * Short-lived sprite particle that moves and fades itself each frame. Spawn builds a GameObject
 * with a SpriteRenderer and records its starting color and scale; the caller then sets the public
 * tuning fields before the first Update runs. Each Update advances the age and, once any hang time
 * has passed, applies gravity, drag and velocity. It then rebuilds scale (pulse, pop-in, growth,
 * stretch) and alpha from the age relative to MaxLife. When SplashY is set and the sprite falls
 * through it, OnLand may claim the impact, or else an IceVisuals splash is spawned; the object
 * destroys itself on a splash or at MaxLife.
 */
using System;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    internal sealed class Debris : MonoBehaviour
    {
        public static Debris Spawn(Sprite sprite, Vector3 position, float scale,
                                   Color color, int sortingLayerId, int sortingOrder)
        {
            GameObject go = new GameObject("MitarelMod_Debris");
            // Z is forced to 0 whatever z the caller passes.
            go.transform.position = new Vector3(position.x, position.y, 0f);
            go.transform.localScale = new Vector3(scale, scale, 1f);

            Debris debris = go.AddComponent<Debris>();
            debris.ren = go.AddComponent<SpriteRenderer>();
            debris.ren.sprite = sprite;
            debris.ren.color = color;
            debris.ren.sortingLayerID = sortingLayerId;
            debris.ren.sortingOrder = sortingOrder;
            // The base color is kept so alpha can be recomputed from it every frame instead of
            // compounding on the renderer's color.
            debris.baseColor = color;
            debris.baseScale = go.transform.localScale;
            return debris;
        }

        public Vector2 Velocity;
        public float Gravity;
        public float Spin;
        public float Growth;
        public float GrowX;        // extra horizontal growth (ice spreads wider)
        public float Drag;
        public float FadeStart;
        public float FadeIn = 0f;  // fade in over this many seconds
        public float PopIn = 0f;   // snap in with a little overshoot over this many seconds
        public float HangTime = 0f; // seconds motionless/weightless before falling
        public float MaxLife = 0.5f;
        public bool Pulse = false; // life as a throb (absorb effect)
        public bool Stretch = false; // elongates along its velocity while flying
        public float SplashY = float.NaN; // NaN = never splashes on its own
        public Func<Vector3, bool> OnLand; // claim the impact instead of splashing

        private float life = 0f;
        private SpriteRenderer ren;
        private Color baseColor;
        private Vector3 baseScale;

        private void Update()
        {
            float dt = Time.deltaTime;
            life += dt;

            // Until HangTime has elapsed the debris neither falls nor moves, although spin,
            // scaling and fading still run.
            if (life >= HangTime)
            {
                Velocity.y -= Gravity * dt;
                if (Drag > 0f)
                    Velocity *= Mathf.Max(0f, 1f - Drag * dt);
                transform.position += (Vector3)(Velocity * dt);
            }
            if (Spin != 0f)
                transform.Rotate(0f, 0f, Spin * dt);

            float progress = Mathf.Clamp01(life / MaxLife);
            if (Pulse)
            {
                // Pulse overrides pop-in and growth: scale is 0 at birth, full base size at half
                // of MaxLife and back to 0 at MaxLife.
                transform.localScale = baseScale * Mathf.Sin(Mathf.PI * progress);
            }
            else
            {
                if (PopIn > 0f && life < PopIn)
                    transform.localScale = baseScale * EaseOutBack(Mathf.Clamp01(life / PopIn));
                else
                {
                    // On the first frame after pop-in ends, scale snaps back to base so
                    // EaseOutBack's overshoot does not leak into growth.
                    if (PopIn > 0f && life - dt < PopIn)
                        transform.localScale = baseScale; // settle exactly on the base size
                    if (Growth != 0f)
                        transform.localScale *= 1f + Growth * dt;
                    if (GrowX != 0f)
                    {
                        Vector3 s = transform.localScale;
                        s.x *= 1f + GrowX * dt;
                        transform.localScale = s;
                    }
                }
            }

            // Fast debris stretches along its flight.
            if (Stretch && life >= HangTime)
            {
                float speed = Velocity.magnitude;
                if (speed > 0.3f)
                {
                    // Stretch is capped at 1.6; at speed 10 it is 0.5, giving 1.5 times base width
                    // and 0.89 times base height. This replaces any growth scale, and the rotation
                    // overwrites spin.
                    float stretch = Mathf.Min(speed * 0.05f, 1.6f);
                    float pop = PopIn > 0f && life < PopIn ? EaseOutBack(Mathf.Clamp01(life / PopIn)) : 1f;
                    transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(Velocity.y, Velocity.x) * Mathf.Rad2Deg);
                    transform.localScale = new Vector3(baseScale.x * (1f + stretch) * pop, baseScale.y * (1f - stretch * 0.22f) * pop, 1f);
                }
            }

            // Alpha stays 1 until progress passes FadeStart, then falls linearly to 0 at MaxLife;
            // with FadeStart 0.15 and progress 0.575 it is 1 - 0.425/0.85 = 0.5. The Max guards
            // FadeStart of 1.
            float alpha = progress <= FadeStart
                ? 1f : 1f - (progress - FadeStart) / Mathf.Max(0.0001f, 1f - FadeStart);
            if (FadeIn > 0f)
                alpha *= Mathf.Clamp01(life / FadeIn);
            Color c = baseColor;
            c.a *= Mathf.Clamp01(alpha);
            ren.color = c;

            // Requires downward motion, so debris launched upward from below SplashY is not caught
            // at once.
            if (!float.IsNaN(SplashY) && transform.position.y <= SplashY && Velocity.y < 0f)
            {
                if (OnLand != null)
                {
                    if (OnLand(new Vector3(transform.position.x, SplashY, 0f)))
                    {
                        UnityEngine.Object.Destroy(gameObject);
                        return;
                    }
                    // Clearing SplashY stops the landing check from repeating on every later
                    // frame.
                    SplashY = float.NaN; // no pool here - just fall on as normal debris
                }
                else
                {
                    IceVisuals.Splash(new Vector3(transform.position.x, SplashY, 0f),
                                      ren.sortingLayerID, ren.sortingOrder);
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }
            }

            if (life >= MaxLife)
                UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Overshoot curve: 0 at t = 0, rising past 1 before settling at exactly 1 at t = 1.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            const float c1 = 1.70158f;
            const float c3 = c1 + 1f;
            float a = t - 1f;
            return 1f + c3 * a * a * a + c1 * a * a;
        }
    }
}
