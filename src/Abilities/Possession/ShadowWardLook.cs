/*
 * Draws a ward as a layered dark panel that follows its physics body. Create builds glow, edge,
 * body, facet and three rune renderers as children, with sorting orders 5 to 10 stacking them back
 * to front. LateUpdate then repositions, rotates and resizes them every frame to the ward's
 * current dimensions.
 */
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    internal sealed class ShadowWardLook : MonoBehaviour
    {
        public static ShadowWardLook Create(PossessionWards.Ward ward)
        {
            var look = new GameObject("MitarelMod_ShadowWardLook").AddComponent<ShadowWardLook>();
            look.ward = ward;
            look.glow = DarkMagicEffects.Sprite(look.transform, IceArt.Glow, 5, DarkMagicEffects.Violet);
            look.edge = DarkMagicEffects.Sprite(look.transform, IceArt.Pixel, 7, DarkMagicEffects.Violet);
            look.body = DarkMagicEffects.Sprite(look.transform, IceArt.Pixel, 8, DarkMagicEffects.Ink);
            look.facet = DarkMagicEffects.Sprite(look.transform, IceArt.Pixel, 9, new Color(.15f, .055f, .25f));
            for (int i = 0; i < 3; i++)
                look.runes[i] = DarkMagicEffects.Sprite(look.transform,
                    PossessionArt.Glyph(i + 2), 10, DarkMagicEffects.Light);
            return look;
        }

        private PossessionWards.Ward ward;
        private SpriteRenderer edge, body, facet, glow;
        private readonly SpriteRenderer[] runes = new SpriteRenderer[3];

        private void LateUpdate()
        {
            // The frame is skipped once the body is missing or destroyed; the look itself is left
            // in place.
            if (ward.Body == null || ward.Body.IsDestroyed) return;
            float width = (float)ward.HalfWidth * 2; // render beyond the hitbox
            float height = (float)ward.Height;
            transform.position = (Vector2)ward.Body.body.position;
            // Subtracting 90 degrees turns the local up axis toward the ward normal, so height
            // runs along the normal.
            transform.rotation = Quaternion.Euler(0, 0,
                Mathf.Atan2((float)ward.Normal.y, (float)ward.Normal.x) * Mathf.Rad2Deg - 90f);

            DarkMagicEffects.Size(edge, width, height);
            // The body is inset 0.05 per side horizontally and 0.06 vertically so the violet edge
            // shows as a border; the 0.04 floor keeps thin wards from getting a zero or negative
            // size.
            DarkMagicEffects.Size(body, Mathf.Max(.04f, width - .10f), Mathf.Max(.04f, height - .12f));
            DarkMagicEffects.Size(facet, width * .15f, height * .95f);
            facet.transform.localPosition = new Vector3(-width * .30f, 0, 0);

            DarkMagicEffects.Size(glow, width * 3f, height * 1.3f);
            glow.color = new Color(.40f, .10f, .80f, .30f);
            for (int i = 0; i < 3; i++)
            {
                // The three runes sit at -0.24, 0 and +0.24 of the height along the local up axis.
                runes[i].transform.localPosition = new Vector3(0, (i - 1) * height * .24f, 0);
                DarkMagicEffects.Size(runes[i], width * .4f, width * .4f);
                // Rune alpha swings between 0.3 and 0.8, with each rune one radian out of phase
                // with the next.
                runes[i].color = new Color(.8f, .4f, 1f,
                    .55f + .25f * Mathf.Sin(Time.time * 3f - i));
            }
        }
    }
}
