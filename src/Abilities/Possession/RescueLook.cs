/*
 * Shows a timed bubble and glow over a player. Show counts the call, posts a message and plays a
 * sound. It then either restarts the player's existing RescueLook or builds a new one with two
 * child renderers, and in both cases Arrive spawns a debris burst and shakes the camera.
 * LateUpdate counts the time down, follows the player's position and scale, and destroys the
 * object once the player is missing or dead, or 0.3 seconds after the time runs out.
 */
using UnityEngine;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Core;

namespace MiraVia.Abilities.Possession
{
    /// <summary>
    /// A self-expiring bubble around a player who was saved from being killed
    /// by their possessor.
    /// </summary>
    internal sealed class RescueLook : MonoBehaviour
    {
        private int playerId;
        /// <summary>
        /// left counts down from total and goes negative during the final 0.3 second fade; t only
        /// drives pulse, tilt and flicker.
        /// </summary>
        private float left, total, t;
        private SpriteRenderer bubble, glow;

        public const string Message = "You can't kill the person you are possessing, dumbass!";
        internal static int Shown;

        public static void Show(int playerId, float seconds)
        {
            // Counted before the player lookup, so calls that find no player still increase Shown.
            Shown++;
            PossessionScreen.Notify(Message, 3.5f);
            PossessionSounds.Rescue();

            var player = PlayerHandler.Get()?.GetPlayer(playerId);
            if (player == null)
            {
                return;
            }

            // Reusing an existing look keeps one bubble per player.
            foreach (var existing in Object.FindObjectsOfType<RescueLook>())
            {
                if (existing.playerId == playerId)
                {
                    // Resetting both values makes popIn start again from zero.
                    existing.left = existing.total = seconds;
                    existing.Arrive((Vector2)player.Position, (float)player.Scale);
                    return;
                }
            }

            var go = new GameObject("MitarelMod_PossRescue");
            var l = go.AddComponent<RescueLook>();
            l.playerId = playerId;
            l.left = l.total = seconds;
            var layer = SortingLayer.NameToID("effect");
            // The glow draws behind the bubble, at order 24 against 25. Both start as Color.clear
            // until LateUpdate sets their colours.
            l.glow = l.Make(IceArt.Glow, layer, 24);
            l.bubble = l.Make(PossessionArt.Bubble, layer, 25);
            l.Arrive((Vector2)player.Position, (float)player.Scale);
        }

        private SpriteRenderer Make(Sprite sprite, int layer, int order)
        {
            var sr = new GameObject("MitarelMod_PossRescuePart").AddComponent<SpriteRenderer>();
            sr.transform.SetParent(transform, false);
            sr.sprite = sprite;
            sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            sr.sortingLayerID = layer;
            sr.sortingOrder = order;
            sr.color = Color.clear;
            return sr;
        }

        private void Arrive(Vector2 at, float size)
        {
            var layer = SortingLayer.NameToID("effect");
            var wide = Debris.Spawn(IceArt.Glow, at, 6f * size,
                new Color(0.9f, 0.95f, 1f, 1f), layer, 30);
            wide.Growth = 2f;
            wide.MaxLife = 0.35f;
            var ring = Debris.Spawn(PossessionArt.SoftRing, at, 1.5f * size,
                new Color(0.75f, 0.9f, 1f, 1f), layer, 29);
            ring.Growth = 8f;
            ring.MaxLife = 0.45f;
            ring.FadeStart = 0.2f;
            // Twenty sparks fly out in random directions at 4 to 10 units per second, slowed by
            // drag.
            for (var i = 0; i < 20; i++)
            {
                var spark = Debris.Spawn(IceArt.Sparkle, at, Random.Range(0.3f, 0.6f) * size,
                    new Color(0.85f, 0.95f, 1f, 1f), layer, 28);
                spark.Velocity = Random.insideUnitCircle.normalized * Random.Range(4f, 10f);
                spark.Drag = 4f;
                spark.Spin = Random.Range(-400f, 400f);
                spark.MaxLife = Random.Range(0.5f, 0.9f);
                spark.FadeStart = 0.4f;
            }
            IceVisuals.ShakeCamera(0.3f);
        }

        private void LateUpdate()
        {
            t += Time.deltaTime;
            left -= Time.deltaTime;
            var player = PlayerHandler.Get()?.GetPlayer(playerId);
            if (player == null || !player.IsAlive || left <= -0.3f)
            {
                Object.Destroy(gameObject);
                return;
            }

            var center = (Vector2)player.Position;
            var size = Mathf.Max(0.3f, (float)player.Scale);
            // Pops in, holds with a gentle pulse, then flickers and fades out.
            var popIn = Mathf.Clamp01((total - left) / 0.2f);
            var width = 3.2f * size * (0.6f + 0.4f * popIn) * (1f + 0.04f * Mathf.Sin(t * 6f));
            // After expiry, left -0.15 gives alpha 0.5, and alpha reaches 0 at -0.3, where the
            // object is destroyed.
            var alpha = left > 0f ? 1f : 1f + left / 0.3f;
            // In the last 0.7 seconds, Repeat(t*8, 1) has a 0.125 second period, so alpha is cut
            // to 35% for 40% of each period.
            if (left < 0.7f && left > 0f && Mathf.Repeat(t * 8f, 1f) < 0.4f)
            {
                alpha *= 0.35f;
            }

            bubble.transform.position = center;
            bubble.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 1.5f) * 6f);
            // Dividing by the sprite's width makes the bubble's world width come out at width.
            bubble.transform.localScale = Vector3.one * width / PossessionArt.Bubble.bounds.size.x;
            bubble.color = new Color(0.8f, 0.92f, 1f, 0.85f * alpha);
            glow.transform.position = center;
            // The glow spans 1.4 times the bubble's world width.
            glow.transform.localScale = Vector3.one * width * 1.4f / IceArt.Glow.bounds.size.x;
            glow.color = new Color(0.55f, 0.75f, 1f, 0.3f * alpha);
        }
    }
}
