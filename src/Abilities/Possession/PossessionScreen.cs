/*
 * Draws a camera-following overlay of sprites and text on the PostProcessing sorting layer,
 * created lazily as one shared component. Static calls only set target values, and LateUpdate
 * eases the visible alphas toward those targets using unscaled time. The vein and ghost targets
 * are cleared after each LateUpdate, so callers must repeat those requests every frame to keep
 * them visible. FreezeGray starts a coroutine that captures the finished frame, turns it into a
 * half-resolution gray sprite and pins it where the camera was. Notify builds the center text on
 * first use and animates it for the given duration.
 */
using System.Collections;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    /// <summary>
    /// Ele gecirme ekrani: dunya yakalanan bir kareyle griye donup donar, ustune
    /// damar/hayalet sisi/goz/el overlay'leri ve ortada buyuk bir yazi cizilir.
    /// Hepsi kameraya gore konumlanan SpriteRenderer'lar, PostProcessing katmaninda.
    /// </summary>
    internal sealed class PossessionScreen : MonoBehaviour
    {
        /// <summary>
        /// Created by Get and cleared in OnDestroy only when it still points at the destroyed
        /// component.
        /// </summary>
        private static PossessionScreen instance;

        private SpriteRenderer gray, veins, ghostEdge, eyeL, eyeR, eyeGlow;
        /// <summary>
        /// Hands 0 and 1 reach up from the bottom edge, and hands 2 and 3 reach in from the sides;
        /// even indexes sit on the left, odd ones on the right.
        /// </summary>
        private readonly SpriteRenderer[] hands = new SpriteRenderer[4];
        private Texture2D grayTex;
        private Sprite graySprite;
        /// <summary>
        /// Each pair is a shown value and the target that LateUpdate moves it toward.
        /// </summary>
        private float grayAlpha, grayTarget;
        /// <summary>
        /// The target is zeroed in LateUpdate right after it is used, so it acts as a request for
        /// the current frame only.
        /// </summary>
        private float veinAlpha, veinTarget;
        private float ghostAlpha, ghostTarget;
        private Color ghostColor = Color.white;
        private float t;
        /// <summary>
        /// Set before the coroutine yields, so repeated FreezeGray calls in the same frame do not
        /// start a second capture.
        /// </summary>
        private bool capturing;

        // Ortadaki yazi: buyuyerek ve titreyerek gelir, sure bitince soner.
        private TextMesh note, noteShadow;
        private SpriteRenderer notePlate;
        /// <summary>
        /// Counts down in LateUpdate; with noteTotal it gives the time since the note appeared.
        /// </summary>
        private float noteLeft;
        private float noteTotal;
        private static Font font;

        // PostProcessing katmanindaki siralama degerleri.
        public const int GrayOrder = 900;
        public const int OverGray = 910;

        /// <summary>
        /// True only after a capture has produced a sprite and the gray layer has faded in past
        /// half.
        /// </summary>
        internal static bool DebugGrayShown => instance != null && instance.gray != null &&
                                               instance.gray.sprite != null && instance.grayAlpha > 0.5f;
        internal static float DebugVeins => instance != null ? instance.veinAlpha : 0f;
        internal static float DebugGhostEdge => instance != null ? instance.ghostAlpha : 0f;
        internal static string DebugNote => instance != null && instance.note != null && instance.noteLeft > 0f
            ? instance.note.text : null;

        public static int Layer => SortingLayer.NameToID("PostProcessing");

        /// <summary>
        /// Builds every renderer except the note text, which Notify adds later; the gray renderer
        /// has no sprite until a capture finishes.
        /// </summary>
        private static PossessionScreen Get()
        {
            if (instance != null) return instance;
            var host = new GameObject("MitarelMod_PossessionScreen");
            instance = host.AddComponent<PossessionScreen>();
            instance.gray = instance.Make("Gray", null, GrayOrder);
            instance.veins = instance.Make("Veins", PossessionArt.VeinVignette, 930);
            instance.ghostEdge = instance.Make("GhostEdge", PossessionArt.GhostVignette, 930);
            instance.eyeGlow = instance.Make("EyeGlow", IceArt.Glow, 931);
            instance.eyeL = instance.Make("EyeL", IceArt.Glow, 932);
            instance.eyeR = instance.Make("EyeR", IceArt.Glow, 932);
            for (int i = 0; i < instance.hands.Length; i++)
                instance.hands[i] = instance.Make("Hand" + i, PossessionArt.Hand, 931);
            return instance;
        }

        /// <summary>
        /// Each part is a child of the host and starts fully transparent, so nothing shows until
        /// LateUpdate gives it an alpha.
        /// </summary>
        private SpriteRenderer Make(string name, Sprite sprite, int order)
        {
            var sr = new GameObject(name).AddComponent<SpriteRenderer>();
            sr.transform.SetParent(transform, false);
            sr.sprite = sprite;
            sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            sr.sortingLayerID = Layer;
            sr.sortingOrder = order;
            sr.color = Color.clear;
            return sr;
        }

        /// <summary>Dunya o ana kadar ne cizdiyse donduruluyor: griye donus.</summary>
        public static void FreezeGray()
        {
            var s = Get();
            s.grayTarget = 1f;
            // While a capture is pending only the target is set; a later capture replaces the
            // previous gray texture.
            if (!s.capturing) s.StartCoroutine(s.Capture());
        }

        /// <summary>Griye donus yeniden alinmaz, eskiyor.</summary>
        public static void Unfreeze()
        {
            // Does not create the overlay; LateUpdate then fades the gray out over 0.4 seconds,
            // while fading in takes 0.25 seconds.
            if (instance != null) instance.grayTarget = 0f;
        }

        /// <summary>Ekranin kenarlarinda mor damarlar, hafifce nabiz. Her kare tetiklenir.</summary>
        public static void Veins(float amount)
        {
            var s = Get();
            // Keeping the larger value means the strongest request in a frame wins; for example
            // Veins(0.3) then Veins(1.4) gives a target of 1.
            s.veinTarget = Mathf.Max(s.veinTarget, Mathf.Clamp01(amount));
        }

        /// <summary>Kenarlardan hayalet sisi, ustte gozler ve kenarlardan uzanan eller. Her kare tetiklenir.</summary>
        public static void Haunted(float amount, Color ghost)
        {
            var s = Get();
            s.ghostTarget = Mathf.Max(s.ghostTarget, Mathf.Clamp01(amount));
            // The strength keeps the maximum, but the color comes from the last call in the frame.
            s.ghostColor = ghost;
        }

        /// <summary>Ekranin ortasina buyuk yazi (buyuyerek ve titreyerek gelir, sure bitince soner).</summary>
        public static void Notify(string text, float seconds)
        {
            var s = Get();
            if (s.note == null)
            {
                if (font == null)
                {
                    // If the built-in font cannot be loaded the call returns, the note stays null
                    // and the next Notify tries again.
                    try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                    catch { return; }
                }
                s.notePlate = s.Make("NotePlate", IceArt.Glow, 947);
                s.noteShadow = s.Text("NoteShadow", 948);
                s.note = s.Text("Note", 949);
            }
            s.note.text = s.noteShadow.text = text;
            // The note lasts at least half a second, so Notify("x", 0.2f) still runs for 0.5
            // seconds.
            s.noteLeft = s.noteTotal = Mathf.Max(0.5f, seconds);
        }

        /// <summary>
        /// Needs the static font to be loaded already, because it uses the font's material for the
        /// renderer.
        /// </summary>
        private TextMesh Text(string name, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var tm = go.AddComponent<TextMesh>();
            tm.font = font;
            tm.fontSize = 72;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontStyle = FontStyle.Bold;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = font.material;
            mr.sortingLayerID = Layer;
            mr.sortingOrder = order;
            tm.color = Color.clear;
            return tm;
        }

        /// <summary>
        /// Kare sonunda ekran goruntusu alinir, yari cozunurlukte griye cevrilir
        /// (lum^1.15 * 0.62) ve kenarlara dogru hafif bir vinyetle koyulastirilir.
        /// </summary>
        private IEnumerator Capture()
        {
            capturing = true;
            // Waiting for the end of the frame means the screenshot holds the fully rendered
            // frame.
            yield return new WaitForEndOfFrame();
            Texture2D tex = null;
            try
            {
                var cam = Camera.main;
                tex = ScreenCapture.CaptureScreenshotAsTexture();
                // Without a main camera or a screenshot no sprite is set, and LateUpdate keeps the
                // gray layer at zero.
                if (tex != null && cam != null)
                {
                    // Integer halving; with an odd width or height the last column or row is
                    // dropped.
                    int w = tex.width / 2, h = tex.height / 2;
                    var px = tex.GetPixels32();
                    var outPx = new Color32[w * h];
                    int tw = tex.width;
                    for (int y = 0; y < h; y++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            int sx = x * 2, sy = y * 2;
                            int sum = 0;
                            for (int k = 0; k < 4; k++)
                            {
                                // k from 0 to 3 picks the four pixels of the 2x2 block: (0,0),
                                // (1,0), (0,1) and (1,1).
                                var c = px[sy * tw + sx + (k & 1) + (k >> 1) * tw];
                                sum += c.r * 77 + c.g * 150 + c.b * 29;
                            }
                            // The channel weights add up to 256, so four white pixels give 4 * 255
                            // * 256 = 261120 and the ratio falls in 0..1; the power darkens
                            // midtones and 0.62 caps the brightness.
                            float bright = Mathf.Pow(sum / 261120f, 1.15f) * 0.62f;
                            float u = (float)x / w * 2f - 1f, v = (float)y / h * 2f - 1f;
                            // u and v run from -1 to about 1, and the vignette stays at 1 until
                            // u*u+v*v reaches 0.3; in a corner the sum is 2, the clamp gives 1,
                            // and the factor drops to 0.55.
                            float vig = 1f - 0.45f * Mathf.Clamp01((u * u + v * v - 0.3f) / 1.4f);
                            // A white block at the center gives 0.62 * 1 * 255 = 158.1, stored as
                            // 158.
                            byte g = (byte)(Mathf.Clamp(bright * vig, 0f, 1f) * 255f);
                            // The blue channel is raised by 6 and capped at 255, giving the gray a
                            // faint cool tint.
                            outPx[y * w + x] = new Color32(g, g, (byte)Mathf.Min(255, g + 6), 255);
                        }
                    }
                    // The previous capture's texture and sprite are freed before new ones replace
                    // them.
                    if (grayTex != null) Object.Destroy(grayTex);
                    if (graySprite != null) Object.Destroy(graySprite);
                    grayTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    grayTex.SetPixels32(outPx);
                    grayTex.Apply();
                    grayTex.wrapMode = TextureWrapMode.Clamp;
                    // Using h as pixels per unit makes the sprite one unit tall, so a scale of
                    // viewH makes it fill the view height and about the view width.
                    graySprite = Sprite.Create(grayTex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), h);
                    gray.sprite = graySprite;
                    // Gri kare, yakalama anindaki kamera konumuna sabitlenir: parent'tan
                    // ayrilip kameranin o anki yerine ve gorus yuksekligine gore olceklenir.
                    float viewH = cam.orthographic ? cam.orthographicSize * 2 : 30f;
                    var camPos = cam.transform.position;
                    // Detaching keeps the gray frame at the world position where it was captured
                    // while the host keeps following the camera; it stays detached from then on.
                    gray.transform.SetParent(null, true);
                    gray.transform.position = new Vector3(camPos.x, camPos.y, 0f);
                    gray.transform.localScale = new Vector3(viewH, viewH, 1f);
                }
            }
            catch (System.Exception e)
            {
                // The error is only logged and the coroutine ends normally, leaving the gray layer
                // without a sprite.
                Plugin.Log.LogDebug("Ekran goruntusu alinamadi: " + e.Message);
            }
            finally
            {
                // Runs on every path, so the screenshot is freed and later FreezeGray calls can
                // capture again.
                if (tex != null) Object.Destroy(tex);
                capturing = false;
            }
        }

        /// <summary>
        /// Unscaled time keeps the effects animating even when the game's time scale is zero.
        /// </summary>
        private void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            float dt = Time.unscaledDeltaTime;
            t += dt;

            // The host follows the camera in x and y, so every child's local position is measured
            // from the center of the view.
            transform.position = new Vector3(cam.transform.position.x, cam.transform.position.y, 0f);
            float viewH = cam.orthographic ? cam.orthographicSize * 2 : 30f;
            float viewW = viewH * cam.aspect;

            // With no captured sprite the target is forced to zero, so an earlier failed capture
            // never shows an empty quad.
            grayAlpha = Mathf.MoveTowards(grayAlpha, gray.sprite != null ? grayTarget : 0f, dt / (grayTarget > 0f ? 0.25f : 0.4f));
            gray.color = new Color(1f, 1f, 1f, grayAlpha);

            veinAlpha = Mathf.MoveTowards(veinAlpha, veinTarget, dt * 2f);
            veinTarget = 0f;
            // Scaled to 102% of the view so the vignette edges stay off screen.
            veins.transform.localScale = new Vector3(viewW * 1.02f / PossessionArt.VeinVignette.bounds.size.x,
                viewH * 1.02f / PossessionArt.VeinVignette.bounds.size.y, 1f);
            // Multiplies the vein alpha by a value between 0.8 and 1.0 that cycles about every 1.6
            // seconds.
            float pulse = 0.9f + 0.1f * Mathf.Sin(t * 4f);
            veins.color = new Color(1f, 1f, 1f, veinAlpha * pulse);

            if (note != null)
            {
                noteLeft = Mathf.Max(0f, noteLeft - dt);
                float elapsed = noteTotal - noteLeft;
                // Fades in over the first 0.15 seconds and out over the last 0.5; for a 2-second
                // note, at 1 second elapsed the fade is 1 * 1 = 1.
                float fade = noteLeft <= 0f ? 0f :
                    Mathf.Clamp01(elapsed / 0.15f) * Mathf.Clamp01(noteLeft / 0.5f);
                // The cubic ease-out slides the text down from the top edge by 12% of the view
                // height over 0.3 seconds.
                float appear = 1f - Mathf.Pow(1f - Mathf.Clamp01(elapsed / 0.3f), 3f);
                // The text starts 1.25 times larger and shrinks to normal size by 0.25 seconds.
                float bounce = 1f + 0.25f * Mathf.Max(0f, 1f - elapsed / 0.25f);
                float yPos = viewH * 0.5f - viewH * 0.12f * appear;

                note.characterSize = noteShadow.characterSize = viewH * 0.0058f * bounce;
                note.transform.localPosition = new Vector3(0f, yPos, 0f);
                notePlate.transform.localPosition = new Vector3(0f, yPos, 0f);
                notePlate.transform.localScale = new Vector3(viewW * 1.05f / IceArt.Glow.bounds.size.x,
                    viewH * 0.16f / IceArt.Glow.bounds.size.y, 1f);
                notePlate.color = new Color(0.1f, 0f, 0.16f, fade * 0.75f);

                // The wobble swings up to 3 degrees and dies out linearly by 0.8 seconds.
                note.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(elapsed * 18f) * 3f *
                    Mathf.Max(0f, 1f - elapsed / 0.8f));
                // The shadow sits 0.3% of the view height to the right of the text and below it,
                // and copies its rotation.
                noteShadow.transform.localPosition = new Vector3(viewH * 0.003f, yPos - viewH * 0.003f, 0f);
                noteShadow.transform.localRotation = note.transform.localRotation;
                note.color = new Color(1f, 0.92f, 0.95f, fade);
                noteShadow.color = new Color(0.25f, 0f, 0.35f, fade * 0.9f);
            }

            // The ghost layer eases more slowly than the veins, at 1.5 per second.
            ghostAlpha = Mathf.MoveTowards(ghostAlpha, ghostTarget, dt * 1.5f);
            ghostTarget = 0f;
            var gs = PossessionArt.GhostVignette.bounds.size;
            ghostEdge.transform.localScale = new Vector3(viewW * 1.04f / gs.x,
                viewH * 1.04f / gs.y * (1f + 0.02f * Mathf.Sin(t * 2f)), 1f);
            ghostEdge.color = new Color(1f, 1f, 1f, ghostAlpha);

            // Gozler: iki parlak goz, aralarinda daha genis hafif bir isilti, hayalet rengi.
            // Her 3.7 saniyede bir kisaca kirpiliyor.
            float gw = IceArt.Glow.bounds.size.x;
            float eyeY = viewH * 0.3f + Mathf.Sin(t * 0.8f) * viewH * 0.02f;
            // During the first 0.15 seconds of each 3.7-second cycle the eyes squash to a tenth of
            // their height.
            float blink = Mathf.Repeat(t, 3.7f) < 0.15f ? 0.1f : 1f;
            var tint = Color.Lerp(ghostColor, Color.white, 0.5f);
            eyeL.transform.localPosition = new Vector3(-viewW * 0.12f, eyeY, 0f);
            eyeR.transform.localPosition = new Vector3( viewW * 0.12f, eyeY, 0f);
            var eyeW = viewH * 0.16f;
            var eyeH = viewH * 0.22f;
            foreach (var eye in new[] { eyeL, eyeR })
            {
                eye.transform.localScale = new Vector3(eyeW / gw, eyeH * blink / gw, 1f);
                eye.color = new Color(tint.r, tint.g, tint.b, ghostAlpha * 0.55f);
            }
            eyeGlow.transform.localPosition = new Vector3(0f, eyeY, 0f);
            eyeGlow.transform.localScale = new Vector3(viewW * 0.6f / gw, viewH * 0.45f / gw, 1f);
            eyeGlow.color = new Color(ghostColor.r * 0.5f, ghostColor.g * 0.3f, ghostColor.b * 0.6f, ghostAlpha * 0.25f);

            // Eller: ekran kenarlarindan uzanan soluk mor eller. Boyut gorus
            // yuksekligine gore, yakinlasmada da ayni buyuklukte kaliyorlar.
            var handScale = viewH * 0.3f / PossessionArt.Hand.bounds.size.x;
            // A phase offset of 1.7 radians per hand keeps the four hands from moving together;
            // each side hand's height also shifts with its index, so hand 2 sits at -0.05 and hand
            // 3 at 0 of the view height.
            for (int h = 0; h < hands.Length; h++)
            {
                float reach = 0.5f + 0.5f * Mathf.Sin(t * 1.3f + h * 1.7f); // 0..1, akici
                float side = h % 2 == 0 ? -1f : 1f;
                bool fromBottom = h < 2;
                var hd = hands[h];
                hd.transform.localPosition = fromBottom
                    ? new Vector3(side * viewW * 0.3f, -viewH * 0.5f + viewH * 0.06f * reach, 0f) // alt kenardan yukari
                    : new Vector3(side * (viewW * 0.5f - viewW * 0.05f * reach), -viewH * 0.15f + h * viewH * 0.05f, 0f); // sol/sag kenardan iceri
                hd.transform.localRotation = Quaternion.Euler(0f, 0f, fromBottom ? side * -12f : side * 80f);
                hd.transform.localScale = new Vector3(handScale, handScale, 1f);
                hd.color = new Color(0.8f, 0.7f, 1f, ghostAlpha * 0.35f * (0.6f + 0.4f * reach)); // geri cekilince daha soluk, uzaninca daha belirgin
            }
        }

        /// <summary>Griye donusu ve yaziyi hemen sifirlar.</summary>
        public static void ResetAll()
        {
            // Veins and ghost are left alone because they fade out once callers stop requesting
            // them; the captured sprite is kept for the next freeze.
            if (instance == null) return;
            instance.grayTarget = 0f;
            instance.grayAlpha = 0f;
            instance.gray.color = Color.clear;
            // With no time left, the next LateUpdate computes a fade of zero and hides the note.
            instance.noteLeft = 0f;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
            if (grayTex != null) Object.Destroy(grayTex);
            if (graySprite != null) Object.Destroy(graySprite);
            // The gray object is destroyed here only when it has been detached, because while it
            // is still a child it is removed together with the host.
            if (gray != null && gray.transform.parent == null) Object.Destroy(gray.gameObject);
        }
    }
}
