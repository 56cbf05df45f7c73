/*
 * Runs the visuals and sounds of one possession cast as a single MonoBehaviour. Create builds it
 * and all of its renderers, and LateUpdate advances it once per frame. Callers push stage changes
 * through OnPhase and OnSpellPhase, which store the stage and fire one-off bursts. LateUpdate then
 * dispatches on the stored phase to the Draw methods, and those read live values such as charge,
 * aim and ghost position from c every frame. During the cast the caster's sprite is replaced with
 * frames taken from the game's time-stop cast animation through Pose, and Unpose or OnDestroy put
 * the game's sprite back. End starts a fade that runs on unscaled time and destroys the object
 * once any closing cast or stand-up pose has finished.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with a lower order in the
    /// same frame. Its sprite swaps and offsets are therefore written after theirs.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal sealed class PossessionLook : MonoBehaviour
    {
        /// <summary>
        /// A Harmony accessor for the private "spriteRen" field of SlimeController. Setup uses it
        /// for the caster's body, and DrawHunt and DrawControl use it for the target's and victim's
        /// bodies.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, SpriteRenderer> slimeRenRef =
            AccessTools.FieldRefAccess<SlimeController, SpriteRenderer>("spriteRen");
        /// <summary>
        /// Setup looks up the shader property ids once and prefers _ShadowColor over _MainColor
        /// when it reads the body tint from the caster's material.
        /// </summary>
        private static readonly int ShadowId = Shader.PropertyToID("_ShadowColor");
        private static readonly int MainId = Shader.PropertyToID("_MainColor");

        /// <summary>
        /// Holds one color per spell stage from 1 to 5. Stage colors are read at index Clamp(stage
        /// - 1, 0, 4), while DrawSigil reads index i directly for pip i, so the length must stay
        /// equal to pips.Length.
        /// </summary>
        private static readonly Color[] PhaseColors =
        {
            new Color(0.95f, 0.35f, 1f, 1f),
            new Color(0.6f, 0.22f, 1f, 1f),
            new Color(0.35f, 0.12f, 0.9f, 1f),
            new Color(0.42f, 0.45f, 1f, 1f),
            new Color(0.9f, 0.85f, 1f, 1f),
        };

        /// <summary>
        /// A cache from animation name to frames, shared by every instance. CastAnim fills it once
        /// on its first call and never rebuilds it, so whatever the first scan found is what every
        /// later lookup sees.
        /// </summary>
        private static Dictionary<string, SpriteFrame[]> castFrames;
        /// <summary>
        /// Loaded on the first Hint call and kept for all later hint texts.
        /// </summary>
        private static Font font;

        /// <summary>
        /// Setup needs the slime from it, and the Draw methods read its charge, aim, ghost, target
        /// and timer values every frame.
        /// </summary>
        private PossessionManager.Cast c;
        /// <summary>
        /// The caster's material color, with its alpha forced to 1 in Setup. Ghost, trail, flash,
        /// tether and victim-eye colors are built from its RGB plus their own alpha.
        /// </summary>
        private Color body = Color.white;

        // Pose
        private SpriteRenderer slimeRen;
        /// <summary>
        /// This is the transform of slimeRen, the caster's sprite renderer read through
        /// slimeRenRef. It is moved only when canShape is true.
        /// </summary>
        private Transform spriteT;
        /// <summary>
        /// True only when the sprite sits on a transform other than c.Slime.transform. Lifting or
        /// shaking it then moves only the picture and not the slime's own transform.
        /// </summary>
        private bool canShape;
        /// <summary>
        /// The sprite's local position, captured once in Setup. Every pose offset is applied
        /// relative to it, and Unpose writes it back.
        /// </summary>
        private Vector3 basePos;
        /// <summary>
        /// The sprite the game had on the body before the first override. Pose aligns frames to its
        /// bottom edge, and Unpose restores it.
        /// </summary>
        private Sprite animSprite;
        /// <summary>
        /// The last frame Pose wrote. If the renderer now shows a different sprite, the game has
        /// changed it since.
        /// </summary>
        private Sprite lastOverride;

        // Visuals
        private int fx;
        /// <summary>
        /// Setup creates these charge-stage renderers fully transparent. crack and crackGlow stay
        /// null when the caster stands on no platform with a sprite, so every user checks for null
        /// first.
        /// </summary>
        private SpriteRenderer circleA, circleB, circleGlow, aura, auraCore, pillar, fieldRing, fieldTint, crack, crackGlow;
        /// <summary>
        /// Six orbiting runes, one for each PossessionArt.Glyph index from 0 to 5, the same range
        /// used by the random glyph debris and the shatter.
        /// </summary>
        private readonly SpriteRenderer[] runes = new SpriteRenderer[6];
        /// <summary>
        /// A parallel list: Bolt adds the line to bolts and its remaining life to boltLife
        /// together, and DrawCharge removes both at the same index, so the two lists must stay the
        /// same length.
        /// </summary>
        private readonly List<LineRenderer> bolts = new List<LineRenderer>();
        private readonly List<float> boltLife = new List<float>();
        /// <summary>
        /// The mask is parented to the platform rather than to this object. Destroying this object
        /// therefore does not remove it, which is why OnDestroy destroys it explicitly.
        /// </summary>
        private SpriteMask crackMask;
        /// <summary>
        /// The fields ending in Acc are spawn accumulators. Each frame they gain rate times dt, and
        /// one particle spawns per whole unit. For example, 14 per second at 60 fps adds about 0.23
        /// per frame, so one mote spawns roughly every fourth frame. The Timer fields count down
        /// and re-arm when they reach zero. chargeT is the time spent in live charge and drives the
        /// body animation.
        /// </summary>
        private float smokeAcc, wispAcc, moteAcc, boltTimer, rippleTimer, groundTimer, glyphTimer, chargeT;
        /// <summary>
        /// Looping sources from PossessionSounds: drone during charge and strain during control.
        /// They are destroyed on phase changes, in End and in OnDestroy.
        /// </summary>
        private AudioSource drone, strain;

        /// <summary>
        /// The sigil floats above the head and the five pips sit above it, one pip per charge mark
        /// in DrawSigil.
        /// </summary>
        private SpriteRenderer sigil, sigilGlow;
        private readonly SpriteRenderer[] pips = new SpriteRenderer[5];
        /// <summary>
        /// One aim line per fireball, created in DrawSpellHints only when first shown.
        /// </summary>
        private readonly LineRenderer[] aimLines = new LineRenderer[PossessionTuning.Fireballs];
        /// <summary>
        /// A closed 64-point outline of the attached platform, shown only at spell stage 2.
        /// </summary>
        private LineRenderer platformPreview;
        /// <summary>
        /// The last stage passed to OnSpellPhase, with 0 before any. It selects the sigil sprite
        /// and colors, marks finished pips, and decides which hints DrawSpellHints shows.
        /// </summary>
        private int spellPhase;
        /// <summary>
        /// Runs from 0 to 1 as the sigil pops in. OnSpellPhase resets it to 0, and DrawSigil raises
        /// it back to 1 over 0.3 seconds.
        /// </summary>
        private float sigilPop = 1f;
        /// <summary>
        /// Seconds since End was called with a cast kind, or -1 when no cast pose is pending. Fade
        /// plays cast frames while the value is below 0.45.
        /// </summary>
        private float castPose = -1f;

        /// <summary>
        /// ghost, ghostTail and ghostGlow are created by EnsureGhost. targetCopy and targetGlow
        /// highlight the current target during hunt.
        /// </summary>
        private SpriteRenderer ghost, ghostTail, ghostGlow, targetCopy, targetGlow;
        /// <summary>
        /// Control-phase overlays. victimEyes is parented to the victim's own sprite transform, so
        /// it must be destroyed through RestoreVictim.
        /// </summary>
        private SpriteRenderer victimEyes, victimEyeGlow, victimAura;
        /// <summary>
        /// The tether and the three strings are created on the first DrawControl frame and hidden
        /// by HideControl.
        /// </summary>
        private LineRenderer tether;
        private readonly LineRenderer[] strings = new LineRenderer[3];
        /// <summary>
        /// The hint and its drop shadow are two TextMesh objects that always receive the same text
        /// and size.
        /// </summary>
        private TextMesh hint, hintShadow;
        /// <summary>
        /// Built in the Collapse phase. PlaceGhost uses it whenever no animation frame is
        /// available.
        /// </summary>
        private Sprite ghostIdle;
        /// <summary>
        /// The caster sprite's world Y scale, captured at Collapse. Every ghost size is a multiple
        /// of it.
        /// </summary>
        private float ghostScale = 1f;
        /// <summary>
        /// Updated only when the ghost moves more than 0.001 horizontally, so a still ghost keeps
        /// facing its last direction.
        /// </summary>
        private bool ghostRight = true;
        /// <summary>
        /// ghostPos is the current drawn ghost position, shared by every ghost Draw method.
        /// ghostFrom is where the current flight started. lastGhost is the previous hunt position,
        /// used to get velocity.
        /// </summary>
        private Vector2 ghostPos, ghostFrom, lastGhost;
        /// <summary>
        /// Starts at -1, meaning no target. The select sound plays only when c.Target differs from
        /// this.
        /// </summary>
        private int lastTarget = -1;
        /// <summary>
        /// The victim's sprite transform and its original local position. DrawControl shakes the
        /// transform, and RestoreVictim puts the position back.
        /// </summary>
        private Transform victimSpriteT;
        private Vector3 victimBasePos;

        /// <summary>
        /// The stage last set by OnPhase. Setup starts it at Charge.
        /// </summary>
        private PossessionManager.Phase phase;
        /// <summary>
        /// t is scaled seconds since creation and drives every pulse and spin. phaseT restarts at 0
        /// on each OnPhase call.
        /// </summary>
        private float t;
        private float phaseT;
        /// <summary>
        /// -1 until End is called. After that it counts unscaled seconds into the fade.
        /// </summary>
        private float end = -1f;
        /// <summary>
        /// -1 unless End was called with Home. After that it counts seconds of the stand-up pose.
        /// </summary>
        private float standUp = -1f;

        /// <summary>
        /// The four Cast kinds play a cast pose and shatter the sigil. Home plays a stand-up pose.
        /// Cancelled unposes at once with a dark burst, and Died and Reset simply unpose.
        /// </summary>
        internal enum EndKind { Cancelled, Died, Home, Reset, CastFire, CastThorns, CastClones, CastOrb }

        /// <summary>
        /// Create increments this, and the first End call on an instance decrements it, clamped at
        /// 0.
        /// </summary>
        internal static int Live;

        // ---- Tanilar ----

        internal SpriteRenderer DebugGhost => ghost;
        /// <summary>
        /// Read-only views of internal renderers and state.
        /// </summary>
        internal SpriteRenderer DebugVictimEyes => victimEyes;
        internal SpriteRenderer DebugCircle => circleA;
        internal SpriteRenderer DebugTargetGlow => targetGlow;
        /// <summary>
        /// Returns "-" when there is no body renderer or it has no sprite.
        /// </summary>
        internal string DebugBodySprite => slimeRen != null && slimeRen.sprite != null ? slimeRen.sprite.name : "-";
        /// <summary>
        /// True only while the body still shows the frame Pose last wrote.
        /// </summary>
        internal bool DebugBodyPosed => lastOverride != null && slimeRen != null && slimeRen.sprite == lastOverride;
        internal int DebugSpellPhase => spellPhase;
        internal SpriteRenderer DebugSigil => sigil;

        /// <summary>
        /// Returns frame index of the named time-stop animation. It returns null when the animation
        /// is unknown or the index is out of range.
        /// </summary>
        internal static Sprite DebugFrame(string anim, int index)
        {
            SpriteFrame[] frames = CastAnim(anim);
            return frames != null && index >= 0 && index < frames.Length ? frames[index].sprite : null;
        }

        // ---- Kuruluş ----

        public static PossessionLook Create(PossessionManager.Cast cast)
        {
            // Renderers made by Make, Line, Holder and HintText are parented under this object, so
            // destroying it removes them. The crack mask is the exception.
            GameObject go = new GameObject("MitarelMod_Possession");
            PossessionLook look = go.AddComponent<PossessionLook>();
            // c must be assigned before Setup, which reads c.Slime right away.
            look.c = cast;
            look.Setup();
            // Counted here. End uncounts it.
            Live++;
            return look;
        }

        private void Setup()
        {
            // fx is the id of the "effect" sorting layer. Most visuals are drawn on it.
            fx = SortingLayer.NameToID("effect");
            // slimeRen stays null when there is no slime. Pose, Unpose and the debug views check
            // for that.
            slimeRen = c.Slime != null ? slimeRenRef(c.Slime) : null;
            spriteT = slimeRen != null ? slimeRen.transform : null;
            canShape = spriteT != null && c.Slime != null && spriteT != c.Slime.transform;
            if (canShape) basePos = spriteT.localPosition;

            // With no material, body stays white.
            Material mat = slimeRen != null ? slimeRen.sharedMaterial : null;
            if (mat != null)
            {
                // Takes _ShadowColor when the material has it, otherwise _MainColor, otherwise
                // white.
                body = mat.HasProperty(ShadowId) ? mat.GetColor(ShadowId) : (mat.HasProperty(MainId) ? mat.GetColor(MainId) : Color.white);
            }
            // Alpha is forced to 1 so that every color built from body supplies its own
            // transparency.
            body.a = 1f;

            // Every Make result starts fully clear, so nothing shows until the first DrawCharge
            // sets colors.
            aura = Make("Aura", IceArt.Glow, fx, 0);
            auraCore = Make("AuraCore", IceArt.Glow, fx, 1);
            pillar = Make("Pillar", IceArt.Glow, fx, 1);
            circleGlow = Make("CircleGlow", IceArt.Glow, fx, 2);
            // Each circle gets its own holder because PlaceFlat squashes the holder into a flat
            // ellipse and spins the child inside it. The ellipse keeps its tilt while the rune
            // ring turns.
            circleA = Make("CircleA", PossessionArt.RuneCircle, fx, 3, Holder("CircleHolderA"));
            circleB = Make("CircleB", PossessionArt.RuneCircle, fx, 3, Holder("CircleHolderB"));
            // Order -5 puts the field tint behind the other charge effects on the effect layer.
            fieldTint = Make("FieldTint", IceArt.Glow, fx, -5);
            fieldRing = Make("FieldRing", PossessionArt.SoftRing, fx, 5);
            for (int i = 0; i < runes.Length; i++)
            {
                runes[i] = Make("Rune" + i, PossessionArt.Glyph(i), fx, 12);
            }

            // The crack is set up at creation, against the platform the caster is standing on at
            // that moment.
            SetupCrack();

            sigilGlow = Make("SigilGlow", IceArt.Glow, fx, 24);
            sigil = Make("Sigil", PossessionArt.Sigil(0), fx, 25);
            for (int i = 0; i < pips.Length; i++)
            {
                pips[i] = Make("Pip" + i, IceArt.Glow, fx, 26);
            }

            // The drone starts right away, and phase starts at Charge, so the first LateUpdate
            // draws the charge visuals.
            drone = PossessionSounds.StartDrone();
            phase = PossessionManager.Phase.Charge;
        }

        /// <summary>
        /// Creates an empty transform under this object for PlaceFlat to position, tilt and squash.
        /// </summary>
        private Transform Holder(string name)
        {
            Transform h = new GameObject("MitarelMod_Poss" + name).transform;
            h.SetParent(transform, false);
            return h;
        }

        /// <summary>
        /// Every created object is prefixed "MitarelMod_", and SetupCrack relies on that prefix to
        /// skip its own renderers.
        /// </summary>
        private SpriteRenderer Make(string name, Sprite sprite, int layer, int order, Transform parent = null)
        {
            SpriteRenderer r = new GameObject("MitarelMod_Poss" + name).AddComponent<SpriteRenderer>();
            r.transform.SetParent(parent != null ? parent : transform, false);
            r.sprite = sprite;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = layer;
            r.sortingOrder = order;
            // Starting clear keeps a renderer invisible until its Draw method gives it a color.
            r.color = Color.clear;
            return r;
        }

        /// <summary>
        /// Positions are in world space, so the Draw methods pass world coordinates directly. The
        /// cap vertices round the line ends.
        /// </summary>
        private LineRenderer Line(string name, int layer, int order)
        {
            LineRenderer l = new GameObject("MitarelMod_Poss" + name).AddComponent<LineRenderer>();
            l.transform.SetParent(transform, false);
            l.sharedMaterial = IceArt.DefaultSpriteMaterial;
            // Every LineRenderer made here draws in world coordinates.
            l.useWorldSpace = true;
            l.sortingLayerID = layer;
            l.sortingOrder = order;
            l.numCapVertices = 3;
            return l;
        }

        /// Oyuncunun üstünde durduğu platformun çatlağı.
        private void SetupCrack()
        {
            // Without an attached platform, or a platform without a sprite, no crack is made and
            // crack stays null.
            StickyRoundedRectangle platform = c.Slime != null ? c.Slime.playerPhysics.getAttachedGround() : null;
            SpriteRenderer ground = platform != null ? platform.GetComponent<SpriteRenderer>() : null;
            if (ground == null || ground.sprite == null) return;

            // Finds the highest sorting order on the platform's own renderers in the ground's
            // layer, skipping this mod's objects by prefix. For example, with ground order 2 and a
            // child at 5, stack is 5, the glow is drawn at 7 and the crack at 8.
            int layer = ground.sortingLayerID;
            int stack = ground.sortingOrder;
            foreach (SpriteRenderer other in platform.GetComponentsInChildren<SpriteRenderer>())
            {
                if (other == null || other.sortingLayerID != layer || other.name.StartsWith("MitarelMod_")) continue;
                stack = Mathf.Max(stack, other.sortingOrder);
            }

            // The mask copies the ground sprite as a simple sprite. A platform drawn sliced or
            // tiled therefore gets an unmasked crack.
            bool masked = ground.drawMode == SpriteDrawMode.Simple;
            if (masked)
            {
                GameObject mk = new GameObject("MitarelMod_PossCrackMask");
                // The mask takes the platform's GameObject layer and is parented to the platform,
                // so it follows the platform.
                mk.layer = platform.gameObject.layer;
                mk.transform.SetParent(platform.transform, false);
                crackMask = mk.AddComponent<SpriteMask>();
                crackMask.sprite = ground.sprite;
                // The custom range restricts the mask to orders stack+1 through stack+3 on the
                // ground's layer. That covers crackGlow at stack+2 and crack at stack+3, and
                // leaves renderers outside that range untouched.
                crackMask.isCustomRangeActive = true;
                crackMask.frontSortingLayerID = layer;
                crackMask.backSortingLayerID = layer;
                crackMask.frontSortingOrder = stack + 3;
                crackMask.backSortingOrder = stack + 1;
                // Negative scale mirrors the mask to match a flipped ground sprite, so the outline
                // lines up.
                crackMask.transform.localScale = new Vector3(ground.flipX ? -1f : 1f, ground.flipY ? -1f : 1f, 1f);
            }

            crackGlow = Make("CrackGlow", IceArt.Glow, layer, stack + 2);
            crack = Make("Crack", PossessionArt.Crack, layer, stack + 3);
            if (masked)
            {
                // Both crack sprites are clipped to the platform's silhouette.
                crackGlow.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
                crack.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
            }
        }

        // ---- Zaman durdurma kareleri ----

        /// Zaman durdurmanın kareleri oyunun kendi içinde gömülü. İsmine göre dizili.
        private static SpriteFrame[] CastAnim(string name)
        {
            // Builds the cache once. The first call creates it, even when the scan that follows
            // fails.
            if (castFrames == null)
            {
                castFrames = new Dictionary<string, SpriteFrame[]>();
                try
                {
                    // Scans the ability icons for a CastSpell whose private spell object has a
                    // TimeStop component. It copies every named animation that has at least one
                    // frame, then stops at the first such caster.
                    foreach (NamedSprite icon in SteamManager.instance.abilityIcons.sprites)
                    {
                        CastSpell cast = icon.associatedGameObject != null ? icon.associatedGameObject.GetComponent<CastSpell>() : null;
                        if (cast == null) continue;
                        // spell and animData are private fields of CastSpell, so Harmony's
                        // Traverse reads them.
                        GameObject spell = Traverse.Create(cast).Field("spell").GetValue<GameObject>();
                        if (spell == null || spell.GetComponent<TimeStop>() == null) continue;
                        AnimationData data = Traverse.Create(cast).Field("animData").GetValue<AnimationData>();
                        if (data == null || data.animations == null) continue;
                        foreach (Animation a in data.animations)
                        {
                            // A later animation with the same name overwrites an earlier one.
                            if (a.animation != null && a.animation.Length > 0) castFrames[a.name] = a.animation;
                        }
                        // Reached only after a time-stop caster's animations are copied. Casters
                        // skipped by continue do not end the scan.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged at debug level. Whatever was cached before the
                    // exception is kept, and lookups for other names return null.
                    Plugin.Log.LogDebug("Zaman durdurma kareleri bulunamadi: " + ex.Message);
                }
            }
            // Returns null for a name the scan did not find.
            return castFrames.TryGetValue(name, out SpriteFrame[] animFrames) ? animFrames : null;
        }

        private static float FrameTime(SpriteFrame f)
        {
            // frameDuration is counted in 60ths of a second, taken as an absolute value, with a
            // minimum of one tick. For example, 4 gives 0.0667 seconds, and both 0 and -1 give
            // 1/60.
            return Mathf.Max(1, Mathf.Abs(f.frameDuration)) / 60f;
        }

        /// <summary>
        /// Returns the sum of the frame times, or 0 for null. A non-empty array is never 0 long,
        /// because each frame counts at least 1/60.
        /// </summary>
        private static float AnimLength(SpriteFrame[] frames)
        {
            float length = 0f;
            if (frames != null) foreach (SpriteFrame f in frames) length += FrameTime(f);
            return length;
        }

        /// <summary>
        /// Walks the frames, subtracting each duration, and returns the first frame at which the
        /// time drops below zero. For example, with three 4-tick frames and time 0.1, the remainder
        /// is 0.033 after the first frame and -0.033 after the second, so the second frame is
        /// returned. With reverse set, the walk starts from the last frame. Past the end it returns
        /// the final frame of the walk.
        /// </summary>
        private static Sprite FrameAt(string anim, float time, bool loop, bool reverse = false)
        {
            SpriteFrame[] frames = CastAnim(anim);
            if (frames == null || frames.Length == 0) return null;
            // Looping wraps the time into one animation length.
            if (loop) time = Mathf.Repeat(time, AnimLength(frames));
            for (int i = 0; i < frames.Length; i++)
            {
                SpriteFrame f = frames[reverse ? frames.Length - 1 - i : i];
                time -= FrameTime(f);
                if (time < 0f) return f.sprite;
            }
            // Returns the first frame when reversed and the last otherwise.
            return frames[reverse ? 0 : frames.Length - 1].sprite;
        }

        // ---- Gövdeyi kareli durumda göster ----

        private void Pose(Sprite frame, float lift)
        {
            // Silently does nothing when there is no body renderer or the frame is missing, so
            // absent animations leave the game's sprite on.
            if (slimeRen == null || frame == null) return;
            // Captures the game's sprite only if the renderer shows something other than our last
            // override, or nothing has been captured yet. Re-posing every frame therefore keeps
            // the original sprite instead of storing our own frame.
            if (slimeRen.sprite != lastOverride || animSprite == null) animSprite = slimeRen.sprite;
            slimeRen.sprite = frame;
            lastOverride = frame;
            if (canShape)
            {
                // Bounds merkezi tabanda değil: ayağının hizası ayak kareleri yüzünden oynuyor.
                float drop = animSprite != null ? (animSprite.bounds.min.y - frame.bounds.min.y) * spriteT.localScale.y : 0f;
                // The offset is recomputed from basePos on every call, which also cancels any
                // shake added earlier in the frame. For example, with the game sprite's bottom at
                // -0.5, the frame's bottom at -0.3 and scale 1, drop is -0.2, so the frame's
                // bottom lands at -0.5.
                spriteT.localPosition = basePos + new Vector3(0f, drop + lift, 0f);
            }
        }

        private void Unpose()
        {
            // Restores the game's sprite only while the renderer still shows our frame. A sprite
            // the game has set since then is left alone.
            if (slimeRen != null && lastOverride != null && slimeRen.sprite == lastOverride && animSprite != null)
                slimeRen.sprite = animSprite;
            lastOverride = null;
            // The position is reset even when the sprite was not restored.
            if (canShape && spriteT != null) spriteT.localPosition = basePos;
        }

        // ---- Evreye göre kurulum ----

        public void OnPhase(PossessionManager.Phase p)
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so
            // calls that arrive after destruction are ignored.
            if (this == null) return;
            phase = p;
            phaseT = 0f;
            switch (p)
            {
                case PossessionManager.Phase.Collapse:
                    // The ghost picture is the first loop frame tinted with body, or the current
                    // body sprite when that animation is missing.
                    ghostIdle = GhostSprites.Ghost(FrameAt("loop", 0f, true) ?? (slimeRen != null ? slimeRen.sprite : null), body);
                    // Captured here, so ghost size follows the caster's scale at the moment of
                    // collapse.
                    ghostScale = spriteT != null ? Mathf.Abs(spriteT.lossyScale.y) : 1f;
                    PossessionSounds.Collapse();
                    // The drone is destroyed after a 0.6 second delay.
                    if (drone != null) Destroy(drone.gameObject, 0.6f);
                    Burst(Feet(), 3.5f);
                    // Forces the fifth-stage sigil and burst at collapse.
                    OnSpellPhase(5);
                    break;
                case PossessionManager.Phase.Rise:
                    EnsureGhost();
                    // The ghost rises from the body center toward PossessionManager.GhostSpot in
                    // DrawRise.
                    ghostFrom = BodyCenter();
                    ghostPos = ghostFrom;
                    PossessionSounds.GhostOut();
                    break;
                case PossessionManager.Phase.Hunt:
                    // Clears the charge renderers and makes sure a ghost exists even when Rise was
                    // not seen.
                    HideCharge();
                    EnsureGhost();
                    // c.Ghost is converted to a Vector3 first and then to a Vector2 for drawing.
                    ghostPos = (Vector2)(Vector3)c.Ghost;
                    // Resetting lastGhost gives the first hunt frame zero velocity, so no trail
                    // spawns and the facing direction does not jump.
                    lastGhost = ghostPos;
                    // Time-stop effects are fired once, on entering hunt.
                    OnTimeStop();
                    break;
                case PossessionManager.Phase.JumpIn:
                    // The jump starts from wherever the hunt left the ghost.
                    ghostFrom = ghostPos;
                    PossessionSounds.JumpIn();
                    break;
                case PossessionManager.Phase.Control:
                    // Lifts the gray freeze screen set by OnTimeStop.
                    PossessionScreen.Unfreeze();
                    Flash(VictimPos(), 3f, Color.Lerp(body, Color.white, 0.5f));
                    IceVisuals.ShakeCamera(0.4f);
                    strain = PossessionSounds.StartStrain();
                    break;
                case PossessionManager.Phase.Return:
                    PossessionScreen.Unfreeze();
                    EnsureGhost();
                    // The flight home starts from the ghost's last control position.
                    ghostFrom = ghostPos;
                    Flash(ghostFrom, 2.5f, Color.Lerp(body, Color.white, 0.6f));
                    PossessionSounds.Return();
                    // Puts the victim's sprite back and removes the eye overlay before the ghost
                    // flies home.
                    RestoreVictim();
                    if (strain != null) Destroy(strain.gameObject);
                    break;
            }
        }

        public void OnSpellPhase(int p)
        {
            // Ignored once End has run, so late stage changes cannot restart the sigil during the
            // fade.
            if (this == null || end >= 0f) return;
            spellPhase = p;
            sigilPop = 0f;
            // A stage outside 1 to 5 is clamped to the nearest stage color.
            Color col = PhaseColors[Mathf.Clamp(p - 1, 0, 4)];
            if (sigil != null)
            {
                sigil.sprite = PhaseSigil(p);
                // The sigil is drawn 30% toward white, with the glow in the pure stage color.
                sigil.color = new Color(Mathf.Lerp(col.r, 1f, 0.3f), Mathf.Lerp(col.g, 1f, 0.3f), Mathf.Lerp(col.b, 1f, 0.3f), 1f);
                sigilGlow.color = new Color(col.r, col.g, col.b, 0.6f);
            }

            Vector2 center = BodyCenter();
            float bs = BodyScale();
            // Every size here is multiplied by bs, so bigger players get bigger bursts.
            Flash(center, 7f * bs, col);

            Vector2 up = BodyUp();
            Debris shock = Debris.Spawn(IceArt.Glow, (Vector3)(center + up * 3f * bs), 1f, new Color(col.r, col.g, col.b, 0.85f), fx, 30);
            // The -90 degree turn aligns the sprite's vertical axis with BodyUp. The scale divides
            // by the glow sprite's width to give 1.6 by 9 world units at bs 1.
            shock.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(up.y, up.x) * Mathf.Rad2Deg - 90f);
            shock.transform.localScale = new Vector3(1.6f * bs / IceArt.Glow.bounds.size.x, 9f * bs / IceArt.Glow.bounds.size.x, 1f);
            shock.GrowX = -3f; shock.MaxLife = 0.4f; shock.FadeStart = 0.2f;

            Debris core = Debris.Spawn(IceArt.Glow, (Vector3)center, 3.5f * bs / IceArt.Glow.bounds.size.x, new Color(1f, 1f, 1f, 0.9f), fx, 31);
            core.Growth = -2f; core.MaxLife = 0.2f;
            Debris ring = Debris.Spawn(PossessionArt.SoftRing, (Vector3)center, 1.5f * bs, col, fx, 29);
            ring.Growth = 7f; ring.MaxLife = 0.4f; ring.FadeStart = 0.3f;
            Debris dark = Debris.Spawn(PossessionArt.BlackRing, (Vector3)center, 1.2f * bs, new Color(0.1f, 0f, 0.16f, 0.85f), fx, 28);
            dark.Growth = 5f; dark.MaxLife = 0.35f; dark.FadeStart = 0.3f;

            // Fires 22 sparks at evenly spaced angles of about 16.4 degrees, alternating glow and
            // sparkle sprites, with every third one white.
            for (int i = 0; i < 22; i++)
            {
                float a = i * Mathf.PI * 2f / 22f;
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                Debris s = Debris.Spawn(i % 2 == 0 ? IceArt.Glow : IceArt.Sparkle, (Vector3)(center + dir * 0.4f * bs), UnityEngine.Random.Range(0.3f, 0.55f) * bs, i % 3 == 0 ? Color.white : col, fx, 30);
                s.Velocity = dir * UnityEngine.Random.Range(7f, 13f);
                s.Drag = 3f; s.Spin = UnityEngine.Random.Range(-500f, 500f); s.MaxLife = UnityEngine.Random.Range(0.4f, 0.7f); s.FadeStart = 0.4f;
            }

            // The bolt count grows with the stage: 3 at stage 1 and 7 at stage 5.
            for (int i = 0; i < 2 + p; i++)
            {
                Vector2 to = center + UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(2f, 3.5f) * bs;
                Bolt(center, to);
            }
            // A one-frame jolt on the body. The next Pose call rebuilds the position from basePos
            // and removes it.
            if (canShape) spriteT.localPosition += (Vector3)(UnityEngine.Random.insideUnitCircle * 0.08f);
            // Camera shake grows with the stage, from 0.23 at stage 1 to 0.55 at stage 5.
            IceVisuals.ShakeCamera(0.15f + 0.08f * p);
            PossessionSounds.PhaseUp(p);
        }

        /// <summary>
        /// The rings and flash mark the start of the hunt. The rings are drawn on
        /// PossessionScreen.Layer at orders 909 and 910, alongside the gray freeze.
        /// </summary>
        private void OnTimeStop()
        {
            PossessionSounds.TimeStop();
            PossessionScreen.FreezeGray();
            Vector2 at = ghostPos;
            Debris ring = Debris.Spawn(PossessionArt.BlackRing, (Vector3)at, 2f, new Color(0.12f, 0.02f, 0.2f, 0.95f), PossessionScreen.Layer, 909);
            ring.Growth = 14f; ring.MaxLife = 0.6f; ring.FadeStart = 0.4f;
            Debris soft = Debris.Spawn(PossessionArt.SoftRing, (Vector3)at, 1.5f, new Color(0.85f, 0.7f, 1f, 1f), PossessionScreen.Layer, 910);
            soft.Growth = 10f; soft.MaxLife = 0.5f; soft.FadeStart = 0.3f;
            Flash(at, 6f, new Color(0.9f, 0.85f, 1f, 1f));
            IceVisuals.ShakeCamera(0.8f);
        }

        public void End(EndKind kind)
        {
            // Runs once. A second call finds end at 0 or above and returns.
            if (this == null || end >= 0f) return;
            // Setting end to 0 switches LateUpdate to Fade from the next frame.
            end = 0f;
            // Clamped so Live cannot go negative.
            Live = Mathf.Max(0, Live - 1);
            // Shared screen state and the victim are restored before the kind-specific ending.
            PossessionScreen.Unfreeze();
            RestoreVictim();
            if (drone != null) Destroy(drone.gameObject);
            if (strain != null) Destroy(strain.gameObject);
            switch (kind)
            {
                case EndKind.Cancelled:
                    // Cancelled drops the pose at once, unlike the cast and Home kinds, which keep
                    // posing during the fade.
                    Unpose();
                    Vector2 center = BodyCenter();
                    for (int i = 0; i < 16; i++)
                    {
                        Debris s = Debris.Spawn(IceArt.Glow, (Vector3)center, UnityEngine.Random.Range(0.8f, 1.6f), new Color(0.2f, 0.05f, 0.3f, 0.6f), fx, 10);
                        s.Velocity = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(4f, 9f); s.Drag = 3f; s.Growth = 1f; s.MaxLife = 0.6f; s.FadeStart = 0.3f;
                    }
                    PossessionSounds.Cancel();
                    break;
                case EndKind.CastFire:
                case EndKind.CastThorns:
                case EndKind.CastClones:
                case EndKind.CastOrb:
                    // Fade plays the cast frames while castPose is below 0.45 seconds.
                    castPose = 0f;
                    // Thorns throw the sigil shards down along -BodyUp. The other cast kinds throw
                    // them along the aim.
                    SigilShatter(kind == EndKind.CastThorns);
                    break;
                case EndKind.Home:
                    // Fade plays the stand-up frames while standUp is below 0.35 seconds.
                    standUp = 0f;
                    Flash(BodyCenter(), 2.5f, Color.Lerp(body, Color.white, 0.6f));
                    break;
                default:
                    Unpose();
                    break;
            }
        }

        // ================================================================
        //  Her kare
        // ================================================================

        private void LateUpdate()
        {
            // t and phaseT use scaled time, so the drawing pauses when the time scale is 0.
            float dt = Time.deltaTime;
            t += dt;
            phaseT += dt;

            if (end >= 0f)
            {
                // The fade runs on unscaled time, so it completes even while the game's time scale
                // is 0.
                end += Time.unscaledDeltaTime;
                Fade(end);
                return;
            }
            // Without a live slime the visuals stop updating but the object stays, until End or
            // destruction.
            if (c.Slime == null || c.Slime.IsDestroyed) return;

            switch (phase)
            {
                case PossessionManager.Phase.Charge: DrawCharge(dt); break;
                case PossessionManager.Phase.Collapse:
                    // Charge visuals fade over the first 0.6 seconds of collapse. For example,
                    // phaseT 0.3 gives strength 0.5.
                    DrawCharge(dt, 1f - Mathf.Clamp01(phaseT / 0.6f));
                    DrawCollapse();
                    break;
                // Strength 0 keeps the charge effects hidden while the body lies posed.
                case PossessionManager.Phase.Rise: DrawCharge(dt, 0f); LieDown(); DrawRise(); break;
                case PossessionManager.Phase.Hunt: LieDown(); DrawHunt(dt); break;
                case PossessionManager.Phase.JumpIn: LieDown(); DrawJumpIn(); break;
                case PossessionManager.Phase.Control: LieDown(); DrawControl(dt); break;
                case PossessionManager.Phase.Return: LieDown(); DrawReturn(); break;
            }
            // The target highlight and hint are hidden in every phase except Hunt.
            if (phase != PossessionManager.Phase.Hunt) HideHuntUi();
        }

        /// <summary>
        /// Falls back to this object's position when there is no slime.
        /// </summary>
        private Vector2 BodyCenter() => c.Slime != null ? (Vector2)(Vector3)c.Slime.body.position : (Vector2)transform.position;
        private Vector2 BodyUp() => c.Slime != null ? (Vector2)c.Slime.transform.up : Vector2.up;
        /// <summary>
        /// The feet are placed 0.72 body-scale units below the body center along the body's up
        /// axis.
        /// </summary>
        private Vector2 Feet() => BodyCenter() - BodyUp() * 0.72f * BodyScale();

        private float BodyScale()
        {
            // The player's Scale is clamped to at least 0.3. The value is 1 when the player is not
            // found.
            Player p = PlayerHandler.Get()?.GetPlayer(c.PlayerId);
            return p != null ? Mathf.Max(0.3f, (float)p.Scale) : 1f;
        }

        private Vector2 VictimPos()
        {
            // Falls back to ghostPos when there is no victim or it is not found.
            Player p = c.Victim >= 0 ? PlayerHandler.Get()?.GetPlayer(c.Victim) : null;
            return p != null ? (Vector2)p.Position : ghostPos;
        }

        // ---- Şarj: çemberler, ben, kristaller ----

        private void DrawCharge(float dt, float strength = -1f)
        {
            // A strength of -1 means live charge: the body is posed, the sigil is drawn and hints
            // are shown. A value from 0 to 1 only scales the effects while they fade out.
            chargeT += dt;
            // k is charge progress from 0 to 1, and most sizes and rates below are linear in it.
            float k = Mathf.Clamp01((float)c.Charge / (float)PossessionTuning.ChargeTime);
            float intensity = strength < 0f ? 1f : strength;
            Vector2 center = BodyCenter();
            Vector2 up = BodyUp();
            float bs = BodyScale();
            Vector2 ground = Feet();
            // The angle of BodyUp minus 90 degrees, so flat effects lie along the ground under a
            // tilted body.
            float angle = Mathf.Atan2(up.y, up.x) * Mathf.Rad2Deg - 90f;
            float glowSize = IceArt.Glow.bounds.size.x;
            float circleSize = PossessionArt.RuneCircle.bounds.size.x;
            Color circleColor = new Color(0.62f, 0.3f, 1f, 1f);
            if (strength < 0f)
            {
            float idleFall = AnimLength(CastAnim("idleToFall"));
            float fallLoop = AnimLength(CastAnim("fallToLoop"));
            // Plays idleToFall once, then fallToLoop once, then loops "loop". For example, with
            // lengths 0.5 and 0.3, chargeT 0.6 shows fallToLoop at 0.1 and chargeT 1.0 shows loop
            // at 0.2.
            Sprite frame = chargeT < idleFall
                ? FrameAt("idleToFall", chargeT, false)
                : chargeT < idleFall + fallLoop
                    ? FrameAt("fallToLoop", chargeT - idleFall, false)
                    : FrameAt("loop", chargeT - idleFall - fallLoop, true);
            // Lift ramps in over 1.5 seconds after idleToFall ends, up to 0.3 + 0.25k body units,
            // plus a bob of 0.05.
            float lift = (Mathf.Clamp01((chargeT - idleFall) / 1.5f) * (0.3f + 0.25f * k) + 0.05f * Mathf.Sin(t * 3f)) * bs;
            // The clamp keeps the bob from pushing the body below its base during the first
            // frames.
            Pose(frame, Mathf.Max(0f, lift));
            // Above k 0.6 the body shakes, and the amplitude scales up to 0.03 at k = 1.
            if (canShape && k > 0.6f) spriteT.localPosition += (Vector3)(UnityEngine.Random.insideUnitCircle * 0.03f * (k - 0.6f) / 0.4f);

            // Büyü sigili başlar.
            DrawSigil(center, up, bs, dt);
            DrawSpellHints(center, bs);
            }
            else
            {
                // Fading multiplies the current sigil alpha by intensity every frame, so the fade
                // compounds.
                FadeSigil(intensity);
            }

            // r1 and r2 are the outer and inner circle radii. For example, at k 0.5 and bs 1 they
            // are 3.0 and 1.5.
            float r1 = (1.6f + 2.8f * k) * bs;
            float r2 = (0.8f + 1.4f * k) * bs;
            // The square root makes the circles appear quickly. For example, k 1/12 already gives
            // 0.5, and any k of 1/3 or more gives full alpha.
            float ramp = Mathf.Sqrt(Mathf.Clamp01(k * 3f)) * intensity;
            float spin = 25f + 60f * k;

            // The scale is the diameter divided by the sprite width, so the circle's width equals
            // 2 × r1. The inner circle spins 1.8 times faster in the other direction.
            PlaceFlat(circleA, ground, angle, r1 * 2f / circleSize, t * spin, new Color(circleColor.r, circleColor.g, circleColor.b, 0.9f * ramp));
            PlaceFlat(circleB, ground, angle, r2 * 2f / circleSize, -t * spin * 1.8f, new Color(0.9f, 0.75f, 1f, 0.95f * ramp));
            circleGlow.transform.position = ground;
            circleGlow.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            circleGlow.transform.localScale = new Vector3(r1 * 2.6f / glowSize, r1 * 0.8f / glowSize, 1f);
            circleGlow.color = new Color(0.45f, 0.15f, 0.8f, 0.55f * ramp);

            float glow = 0.85f + 0.15f * Mathf.Sin(t * 6f);

            aura.transform.position = center;
            aura.transform.localScale = Vector3.one * (6f + 12f * k) * bs * glow / glowSize;
            aura.color = new Color(0.3f, 0.06f, 0.5f, (0.45f + 0.4f * k) * intensity);
            auraCore.transform.position = center;
            auraCore.transform.localScale = Vector3.one * (4f + 5f * k) * bs / glowSize;
            auraCore.color = new Color(0.04f, 0f, 0.07f, (0.45f + 0.45f * k) * intensity);

            // Sütun ayakların yerden fışkırıyormuş gibi katılaşıyor.
            float grow = Mathf.Clamp01((k - 0.25f) / 0.75f);
            // grow stays 0 until k reaches 0.25, then reaches 1 at k = 1. The pillar rises and
            // lengthens with it.
            pillar.transform.position = center + up * (2f + 5f * grow) * bs;
            pillar.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            pillar.transform.localScale = new Vector3((1.6f + 1.2f * grow) * bs * (0.9f + 0.1f * Mathf.Sin(t * 13f)) / glowSize, (4f + 12f * grow) * bs / glowSize, 1f);
            pillar.color = new Color(0.45f, 0.18f, 0.85f, 0.5f * grow * intensity);

            // Platformun yüzeyindeki çatlak.
            if (crack != null)
            {
                // crackScale is a width in world units divided by the crack sprite's width. The
                // height is kept at 75% of the width.
                float crackScale = (1.2f + 4.5f * k) * bs / PossessionArt.Crack.bounds.size.x;
                crack.transform.position = ground;
                crack.transform.rotation = Quaternion.Euler(0f, 0f, angle);
                crack.transform.localScale = new Vector3(crackScale, crackScale * 0.75f, 1f);
                crack.color = new Color(0.18f, 0.02f, 0.3f, Mathf.Clamp01(k * 2.5f) * 0.9f * intensity);
                crackGlow.transform.position = ground;
                crackGlow.transform.localScale = new Vector3((2f + 6f * k) * bs / glowSize, (1.2f + 3f * k) * bs / glowSize, 1f);
                crackGlow.color = new Color(0.45f, 0.15f, 0.8f, (0.2f + 0.35f * k) * glow * intensity);
            }

            // Runlar bedenin etrafında.
            for (int i = 0; i < runes.Length; i++)
            {
                // Rune i starts to show when k passes i/7 and is fully visible 1/6 later. For
                // example, rune 3 starts at k 0.43 and is full at 0.60.
                float appear = Mathf.Clamp01((k - i / 7f) * 6f) * intensity;
                float a = t * (0.8f + 0.8f * k) + i * Mathf.PI * 2f / runes.Length;
                float dist = (1.8f + 0.6f * k) * bs;
                Vector2 pos = center + new Vector2(Mathf.Cos(a) * dist, Mathf.Sin(a) * dist * 0.55f + 0.25f * Mathf.Sin(t * 2f + i) + 0.3f * bs);
                runes[i].transform.position = pos;
                runes[i].transform.localScale = Vector3.one * 1.1f * bs * (0.8f + 0.2f * Mathf.Sin(t * 3f + i)) / PossessionArt.Glyph(i).bounds.size.x;
                runes[i].transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t + i) * 20f);
                // Runes in the upper half of the ellipse draw at order 12 and those in the lower
                // half at -2, relative to the other effect renderers.
                runes[i].sortingOrder = Mathf.Sin(a) > 0f ? 12 : -2;
                runes[i].color = new Color(0.85f, 0.6f, 1f, 0.9f * appear);
            }

            // The field ring and tint follow c.Center and c.FieldRadius and grow stronger as
            // c.FieldScale drops below 1.
            float fieldRadius = (float)c.FieldRadius;
            float shrink = 1f - (float)c.FieldScale;
            Vector2 fieldCenter = (Vector2)(Vector3)c.Center;
            float ringSize = PossessionArt.SoftRing.bounds.size.x;
            fieldRing.transform.position = fieldCenter;
            fieldRing.transform.localScale = Vector3.one * fieldRadius * 2f / (ringSize * 0.93f);
            // The ring is hidden when the radius is 0.1 or less.
            fieldRing.color = new Color(0.65f, 0.4f, 1f, fieldRadius > 0.1f ? (0.25f + 0.35f * shrink) * glow : 0f);
            fieldTint.transform.position = fieldCenter;
            fieldTint.transform.localScale = Vector3.one * fieldRadius * 2.6f / glowSize;
            fieldTint.color = new Color(0.3f, 0.1f, 0.5f, fieldRadius > 0.1f ? 0.18f * shrink : 0f);

            // Once intensity is near zero, no particles spawn and the timers and bolt ageing below
            // are skipped.
            if (intensity <= 0.01f) return;
            // Zerre ve duman bedenden yatay taşar.
            moteAcc += dt * (14f + 40f * k) * intensity;
            // Motes spawn at 14 + 40k per second, scaled by intensity, on the flat ground ellipse,
            // and drift up along the body.
            while (moteAcc >= 1f)
            {
                moteAcc--;
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector2 pos = ground + new Vector2(Mathf.Cos(a) * r1 * UnityEngine.Random.Range(0.3f, 1f), Mathf.Sin(a) * r1 * 0.3f);
                Debris m = Debris.Spawn(UnityEngine.Random.Range(0f, 1f) < 0.3f ? IceArt.Sparkle : IceArt.Glow, (Vector3)pos, UnityEngine.Random.Range(0.25f, 0.55f) * bs, UnityEngine.Random.Range(0f, 1f) < 0.5f ? new Color(0.85f, 0.65f, 1f, 0.95f) : new Color(1f, 1f, 1f, 0.9f), fx, 13);
                m.Velocity = up * UnityEngine.Random.Range(2f, 5f) * bs + UnityEngine.Random.insideUnitCircle * 0.5f;
                m.Spin = UnityEngine.Random.Range(-200f, 200f); m.MaxLife = UnityEngine.Random.Range(0.6f, 1.1f); m.FadeIn = 0.1f; m.FadeStart = 0.5f;
            }
            // Two glows, half a turn apart, spiral up from the feet. The cosine of their phase
            // switches them between order 14 and order 0.
            for (int i = 0; i < 2; i++)
            {
                float ph = t * 7f + i * Mathf.PI;
                float p = Mathf.Repeat(t * 1.6f + i * 0.5f, 1f);
                Vector2 pos = ground + up * p * 3f * bs + new Vector2(-up.y, up.x) * Mathf.Sin(ph) * (1.2f - 0.5f * p) * bs;
                Debris cr = Debris.Spawn(IceArt.Glow, (Vector3)pos, (0.45f + 0.3f * k) * bs, new Color(0.75f, 0.5f, 1f, 0.8f * intensity), fx, Mathf.Cos(ph) > 0f ? 14 : 0); // gövdenin önünden/arkasından
                cr.MaxLife = 0.35f; cr.Growth = -1.5f;
            }

            glyphTimer -= dt;
            // No glyphs spawn below k 0.15. The interval shortens from 0.6 seconds toward 0.18
            // seconds as k rises.
            if (glyphTimer <= 0f && k > 0.15f)
            {
                glyphTimer = Mathf.Lerp(0.6f, 0.18f, k);
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector2 pos = ground + new Vector2(Mathf.Cos(a) * r1 * 0.8f, Mathf.Sin(a) * r1 * 0.25f);
                Debris gl = Debris.Spawn(PossessionArt.Glyph(UnityEngine.Random.Range(0, 6)), (Vector3)pos, 0.7f * bs, new Color(0.9f, 0.7f, 1f, 0.9f), fx, 13);
                gl.Velocity = up * UnityEngine.Random.Range(2.5f, 4f) * bs; gl.PopIn = 0.15f; gl.MaxLife = 1f; gl.FadeStart = 0.5f;
            }

            groundTimer -= dt;
            // Rings spawn at the feet from k 0.1, every 1.1 seconds down to 0.45 seconds.
            if (groundTimer <= 0f && k > 0.1f)
            {
                groundTimer = Mathf.Lerp(1.1f, 0.45f, k);
                // Halka enine uzuyor ve zeminde çöküyor; o kadar.
                Debris bloom = Debris.Spawn(PossessionArt.SoftRing, (Vector3)ground, r1 * 0.6f, new Color(0.75f, 0.5f, 1f, 0.7f), fx, 4);
                // The ring is tilted to the ground and squashed to 30% height, so it reads as a
                // flat ring on the floor.
                bloom.transform.rotation = Quaternion.Euler(0f, 0f, angle);
                bloom.transform.localScale = new Vector3(bloom.transform.localScale.x, bloom.transform.localScale.y * 0.3f, 1f);
                bloom.GrowX = 2.5f; bloom.MaxLife = 0.8f; bloom.FadeStart = 0.3f;
            }

            smokeAcc += dt * (10f + 50f * k) * intensity;
            // Smoke spawns at 10 + 50k per second. Each puff moves inward plus sideways, so it
            // swirls into the body.
            while (smokeAcc >= 1f)
            {
                smokeAcc--;
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(2.5f, 5f) * bs;
                Vector2 pos = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * dist;
                Vector2 inward = (center - pos);
                Debris sm = Debris.Spawn(IceArt.Glow, (Vector3)pos, UnityEngine.Random.Range(1.6f, 3f) * bs,
                    UnityEngine.Random.Range(0f, 1f) < 0.6f ? new Color(0.08f, 0f, 0.12f, 0.7f) : new Color(0.5f, 0.18f, 0.85f, 0.6f), fx, 3);
                sm.Velocity = inward.normalized * UnityEngine.Random.Range(3f, 6f) + new Vector2(-inward.y, inward.x).normalized * UnityEngine.Random.Range(3f, 5f);
                sm.Growth = -0.6f; sm.MaxLife = UnityEngine.Random.Range(0.6f, 1f); sm.FadeIn = 0.15f; sm.FadeStart = 0.5f;
            }

            // Alanın kenarından çıkan mırıltılar bu bedene akıyor.
            wispAcc += dt * 18f * k * intensity;
            // Wisps need a field radius above 1. They start on the field edge and fly at the body.
            while (wispAcc >= 1f && fieldRadius > 1f)
            {
                wispAcc--;
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector2 pos = fieldCenter + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * fieldRadius;
                Debris w = Debris.Spawn(IceArt.Glow, (Vector3)pos, UnityEngine.Random.Range(0.8f, 1.4f), new Color(0.85f, 0.75f, 1f, 0.8f), fx, 6);
                // The lifetime is the distance divided by 15, the middle of the 12 to 18 speed
                // range, capped at 1.2 seconds. A wisp 9 units away lives 0.6 seconds.
                w.Velocity = (center - pos).normalized * UnityEngine.Random.Range(12f, 18f); w.MaxLife = Mathf.Min(1.2f, (center - pos).magnitude / 15f);
                w.FadeIn = 0.1f; w.Stretch = true;
            }

            boltTimer -= dt;
            // Bolts start above k 0.55. The interval shrinks from 0.5 seconds to 0.08 seconds at k
            // = 1.
            if (k > 0.55f && boltTimer <= 0f)
            {
                boltTimer = Mathf.Lerp(0.5f, 0.08f, (k - 0.55f) / 0.45f);
                Vector2 to = center + UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(1.6f, 3.4f) * bs;
                Bolt(center, to);
            }
            // Iterating backwards lets expired bolts be removed from both lists without skipping
            // entries.
            for (int i = bolts.Count - 1; i >= 0; i--)
            {
                boltLife[i] -= dt;
                if (boltLife[i] <= 0f) { Destroy(bolts[i].gameObject); bolts.RemoveAt(i); boltLife.RemoveAt(i); }
            }

            rippleTimer -= dt;
            // A ripple fires every 0.9 seconds once the field radius exceeds 2.
            if (fieldRadius > 2f && rippleTimer <= 0f)
            {
                rippleTimer = 0.9f;
                Debris rp = Debris.Spawn(PossessionArt.SoftRing, (Vector3)fieldCenter, fieldRadius * 2f / 0.93f, new Color(0.7f, 0.5f, 1f, 0.35f), fx, 4);
                rp.Growth = -0.9f; rp.MaxLife = 0.9f; rp.FadeIn = 0.2f; rp.FadeStart = 0.4f;
            }

            if (drone != null)
            {
                // Pitch rises from 0.7 to 1.25 with charge. Volume follows k and the fade
                // intensity.
                drone.pitch = 0.7f + 0.55f * k;
                PossessionSounds.SetVolume(drone, (0.15f + 0.5f * k) * intensity);
            }
            // The chance per frame is dt times the rate, giving about 0.3 + 1.5k whispers per
            // second.
            if (UnityEngine.Random.Range(0f, 1f) < dt * (0.3f + 1.5f * k))
                PossessionSounds.Whisper(0.25f + 0.5f * k);
            // Above k 0.8 the camera shakes, reaching 0.05 at k = 1.
            if (k > 0.8f) IceVisuals.ShakeCamera(0.05f * (k - 0.8f) * 5f);
        }

        private void DrawSigil(Vector2 center, Vector2 up, float bs, float dt)
        {
            // sigilPop reaches 1 in 0.3 seconds after each stage change.
            sigilPop = Mathf.Min(1f, sigilPop + dt / 0.3f);
            float glowSize = IceArt.Glow.bounds.size.x;
            // Başın biraz üstünde, işaret noktaları da onun üstünde.
            float iconH = 4.6f * bs;
            // The sigil hovers 4.6 body units above the center, and the pips sit 1.85 units above
            // it.
            Vector2 anchor = center + up * (iconH + 0.08f * Mathf.Sin(t * 2.5f));
            Vector2 near = anchor + up * (1.85f * bs);
            float charge = (float)c.Charge;
            // The charge marks for the five pips. Pip i fills between the previous mark, or 0 for
            // the first pip, and its own mark.
            float[] marks = { (float)PossessionTuning.Phase1, (float)PossessionTuning.Phase2, (float)PossessionTuning.Phase3, (float)PossessionTuning.Phase4, (float)PossessionTuning.ChargeTime };

            for (int i = 0; i < pips.Length; i++)
            {
                float start = i == 0 ? 0f : marks[i - 1];
                // For example, a charge halfway between Phase1 and Phase2 gives pip 1 a fill of
                // 0.5, an alpha of 0.475 and a size of 0.475 body units.
                float tt = Mathf.Clamp01((charge - start) / (marks[i] - start));
                Color col = PhaseColors[i];
                // A pip counts as done once its index is below spellPhase. Done pips are bright,
                // larger and pulsing.
                bool done = i < spellPhase;
                float a = done ? 0.95f : (tt > 0f ? 0.2f + 0.55f * tt : 0.15f);
                float scale = (done ? 0.7f : 0.35f + 0.25f * tt) * bs * (done ? 1f + 0.1f * Mathf.Sin(t * 6f + i) : 1f);
                // The pips are spaced 0.5 body units apart and centered on pip 2.
                Vector2 pos = near + new Vector2((i - 2f) * 0.5f * bs, 0f);
                pips[i].transform.position = pos;
                pips[i].transform.localScale = Vector3.one * scale / glowSize;
                pips[i].color = new Color(col.r, col.g, col.b, a);
            }

            // Before the first stage only the pips show.
            if (spellPhase <= 0) { sigil.color = Color.clear; sigilGlow.color = Color.clear; return; }
            Color sigilColor = PhaseColors[Mathf.Clamp(spellPhase - 1, 0, 4)];
            sigil.sprite = PhaseSigil(spellPhase);

            // Başta bir parıltı çıkıp yerine gelir.
            float pop = 1f + 0.9f * Mathf.Pow(1f - sigilPop, 2f);
            // The pop term starts at 1.9 and eases to 1 quadratically. For example, sigilPop 0.5
            // gives 1.225.
            float size = 2.8f * bs * pop * (1f + 0.05f * Mathf.Sin(t * 4f));
            Vector2 at = anchor;
            sigil.transform.position = at;
            sigil.transform.rotation = Quaternion.Euler(0f, 0f, t * 35f);
            sigil.transform.localScale = Vector3.one * size / PossessionArt.Sigil(0).bounds.size.x;
            // The alpha is full once sigilPop reaches 1/3, about 0.1 seconds after a stage change.
            sigil.color = new Color(Mathf.Lerp(sigilColor.r, 1f, 0.3f), Mathf.Lerp(sigilColor.g, 1f, 0.3f), Mathf.Lerp(sigilColor.b, 1f, 0.3f), Mathf.Clamp01(sigilPop * 3f));
            sigilGlow.transform.position = at;
            sigilGlow.transform.localScale = Vector3.one * size * 1.9f / glowSize;
            sigilGlow.color = new Color(sigilColor.r, sigilColor.g, sigilColor.b, (0.6f + 0.15f * Mathf.Sin(t * 6f)) * Mathf.Clamp01(sigilPop * 3f));

            // Sigilden aşağı akan küçük parçacıklar.
            if (UnityEngine.Random.Range(0f, 1f) < dt * 10f)
            {
                // About ten sparkles a second fall from the sigil, since the per-frame chance is
                // dt × 10.
                Debris s = Debris.Spawn(IceArt.Sparkle, (Vector3)(at + UnityEngine.Random.insideUnitCircle * 0.6f * bs), UnityEngine.Random.Range(0.15f, 0.3f) * bs, sigilColor, fx, 26);
                s.Velocity = Vector2.down * UnityEngine.Random.Range(0.5f, 1.5f); s.Spin = UnityEngine.Random.Range(-300f, 300f); s.MaxLife = 0.6f; s.FadeStart = 0.5f;
            }
        }

        /// <summary>
        /// Multiplies the current alphas rather than setting them, so repeated calls compound, and
        /// k 0 clears the sigil, glow and pips. It also hides the spell hints.
        /// </summary>
        private void FadeSigil(float k)
        {
            if (sigil == null) return;
            sigil.color = new Color(sigil.color.r, sigil.color.g, sigil.color.b, sigil.color.a * k);
            sigilGlow.color = new Color(sigilGlow.color.r, sigilGlow.color.g, sigilGlow.color.b, sigilGlow.color.a * k);
            // Does nothing when sigil is null. The pips are checked one by one.
            foreach (SpriteRenderer p in pips) if (p != null) p.color = new Color(p.color.r, p.color.g, p.color.b, p.color.a * k);
            HideSpellHints();
        }

        // ---- Büyüye dair rehber çizgileri ----
        // Ok ne yöne gidecek, tuzak hangi platforma sığacak.

        private void DrawSpellHints(Vector2 center, float bs)
        {
            // c.Aim is converted to a Vector2 for the aim lines.
            Vector2 aim = (Vector2)c.Aim;
            // Aim lines show at stages 0, 1 and 3 when the aim is not near zero.
            bool show = (spellPhase <= 1 || spellPhase == 3) && aim.sqrMagnitude > 0.01f;

            for (int i = 0; i < aimLines.Length; i++)
            {
                if (aimLines[i] == null)
                {
                    // Lines are created only on the first frame they are needed.
                    if (!show) continue;
                    aimLines[i] = Line("Aim" + i, fx, 23);
                    aimLines[i].positionCount = 2;
                }
                LineRenderer l = aimLines[i];
                // Stage 1 shows every aim line. Stages 0 and 3 show only the line at index 1.
                bool active = show && (spellPhase == 1 || i == 1);
                l.enabled = active;
                if (!active) continue;
                // The spread fans the lines symmetrically around the aim. For n lines the offsets
                // run from -(n-1)/2 to +(n-1)/2 steps of FireballSpread degrees, so n = 3 gives
                // -1, 0 and +1.
                float spread = (float)PossessionTuning.FireballSpread * (i - (aimLines.Length - 1) * 0.5f);
                Vector2 d = (Vector2)(Quaternion.Euler(0f, 0f, spread) * (Vector3)aim.normalized);
                // Each line starts 1.1 body units out, runs 4.5 units and fades to clear at its
                // end.
                Vector2 a = center + d * 1.1f * bs;
                l.SetPosition(0, a);
                l.SetPosition(1, a + d * 4.5f);
                l.widthMultiplier = 0.09f;
                float fade = 0.5f + 0.3f * Mathf.Sin(t * 8f);
                Color fc = PhaseColors[0];
                l.startColor = new Color(fc.r, fc.g, fc.b, 0.55f * fade);
                l.endColor = new Color(fc.r, fc.g, fc.b, 0f);
            }

            // The platform outline is shown only at stage 2 and only when the slime has an
            // attached ground.
            StickyRoundedRectangle platform = spellPhase == 2 && c.Slime != null ? c.Slime.playerPhysics.getAttachedGround() : null;
            if (platform == null)
            {
                if (platformPreview != null) platformPreview.enabled = false;
                return;
            }
            if (platformPreview == null)
            {
                platformPreview = Line("PlatformPreview", fx, 22);
                platformPreview.loop = true;
                platformPreview.positionCount = 64;
            }
            platformPreview.enabled = true;
            // PositionFromLocalPlayerPos is sampled at 64 evenly spaced parameters (i+0.5)/64 with
            // 0.05 as the second argument. The loop flag closes the shape.
            for (int i = 0; i < 64; i++)
            {
                platformPreview.SetPosition(i, (Vector3)(Vector2)platform.PositionFromLocalPlayerPos((Fix)((i + 0.5) / 64.0), (Fix)0.05));
            }
            Color col = PhaseColors[1];
            platformPreview.widthMultiplier = 0.08f + 0.04f * Mathf.Sin(t * 7f);
            platformPreview.startColor = platformPreview.endColor = new Color(col.r, col.g, col.b, 0.35f + 0.2f * Mathf.Sin(t * 7f));
        }

        private void HideSpellHints()
        {
            foreach (LineRenderer l in aimLines) if (l != null) l.enabled = false;
            if (platformPreview != null) platformPreview.enabled = false;
        }

        /// <summary>
        /// Maps stages 0 and 1 to Sigil(0), 2 to Sigil(1), 3 to BlackRing, 4 to Sigil(2) and 5 to
        /// Sigil(3).
        /// </summary>
        private static Sprite PhaseSigil(int stage)
        {
            if (stage == 3) return PossessionArt.BlackRing;
            return PossessionArt.Sigil(stage >= 4 ? stage - 2 : Mathf.Max(0, stage - 1));
        }

        /// Büyü bitince sigil parçalayarak kırılır.
        private void SigilShatter(bool down)
        {
            // Hints are hidden even when there is no sigil to shatter.
            HideSpellHints();
            if (sigil == null || spellPhase <= 0) return;
            Color col = PhaseColors[Mathf.Clamp(spellPhase - 1, 0, 4)];
            Vector2 at = sigil.transform.position;
            // With no usable aim the shards fly right.
            Vector2 aim = ((Vector2)c.Aim).sqrMagnitude > 0.01f ? ((Vector2)c.Aim).normalized : Vector2.right;
            Vector2 dir = down ? -BodyUp() : aim;
            Flash(at, 3f, col);
            for (int i = 0; i < 12; i++)
            {
                Debris p = Debris.Spawn(PossessionArt.Glyph(i % 6), (Vector3)(at + UnityEngine.Random.insideUnitCircle * 0.5f),
                    0.45f, new Color(col.r, col.g, col.b, 1f), fx, 27);
                // Each shard leaves within 50 degrees of the direction at 6 to 14 units per
                // second.
                p.Velocity = (Vector2)(Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-50f, 50f)) * (Vector3)dir) * UnityEngine.Random.Range(6f, 14f);
                p.Drag = 2f; p.Spin = UnityEngine.Random.Range(-500f, 500f); p.MaxLife = UnityEngine.Random.Range(0.4f, 0.7f); p.FadeStart = 0.4f;
            }
            sigil.color = Color.clear;
            sigilGlow.color = Color.clear;
        }

        /// <summary>
        /// The holder carries the position, ground tilt and a squash to 32% height. The renderer
        /// spins inside it, so the squashed ellipse keeps its tilt while the circle turns.
        /// </summary>
        private static void PlaceFlat(SpriteRenderer r, Vector2 at, float angle, float scale, float spin, Color color)
        {
            Transform holder = r.transform.parent;
            holder.position = at;
            holder.rotation = Quaternion.Euler(0f, 0f, angle);
            holder.localScale = new Vector3(scale, scale * 0.32f, 1f);
            r.transform.localRotation = Quaternion.Euler(0f, 0f, spin);
            r.color = color;
        }

        /// <summary>
        /// Draws a seven-point jagged line with fixed ends. The five inner points are pushed up to
        /// 0.35 units sideways. The line lives 0.08 seconds and is destroyed by DrawCharge.
        /// </summary>
        private void Bolt(Vector2 from, Vector2 to)
        {
            LineRenderer l = Line("Bolt", fx, 14);
            l.widthMultiplier = 0.16f;
            int segs = 7;
            l.positionCount = segs;
            Vector2 d = to - from;
            Vector2 perp = new Vector2(-d.y, d.x).normalized;
            for (int s = 0; s < segs; s++)
            {
                float tt = s / (float)(segs - 1);
                Vector2 p = from + d * tt + perp * (s == 0 || s == segs - 1 ? 0f : UnityEngine.Random.Range(-0.35f, 0.35f));
                l.SetPosition(s, p);
            }
            Color cc = new Color(0.85f, 0.6f, 1f, 1f);
            l.startColor = cc;
            l.endColor = new Color(cc.r, cc.g, cc.b, 0.2f);
            bolts.Add(l);
            boltLife.Add(0.08f);
        }

        /// <summary>
        /// A flash plus 18 sparks thrown upward under gravity 6.
        /// </summary>
        private void Burst(Vector2 at, float size)
        {
            Flash(at, size, new Color(0.8f, 0.6f, 1f, 1f));
            for (int i = 0; i < 18; i++)
            {
                Debris s = Debris.Spawn(UnityEngine.Random.Range(0f, 1f) < 0.5f ? IceArt.Sparkle : IceArt.Glow, (Vector3)at,
                    UnityEngine.Random.Range(0.3f, 0.7f), new Color(0.85f, 0.65f, 1f, 1f), fx, 15);
                s.Velocity = new Vector2(UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(4f, 11f));
                s.Gravity = 6f;
                s.Spin = UnityEngine.Random.Range(-400f, 400f);
                s.MaxLife = UnityEngine.Random.Range(0.5f, 0.9f);
                s.FadeStart = 0.4f;
            }
        }

        // ---- Cismin çökmesi: biraz geri yayılıyor, sonra çöküyor ----

        private void DrawCollapse()
        {
            // Önce gerilme, sonra düşüş.
            float pull = Mathf.Min(0.3f, AnimLength(CastAnim("easeOutSpellCast")));
            // For up to 0.3 seconds, easeOutSpellCast plays while the lift falls from 0.3 body
            // units to 0. If that animation is missing, pull is 0 and this step is skipped.
            if (phaseT < pull)
            {
                Pose(FrameAt("easeOutSpellCast", phaseT, false), 0.3f * BodyScale() * (1f - phaseT / pull));
                return;
            }
            // fallT is counted from the end of the pull.
            float fallT = phaseT - pull;
            // dur is 80% of the idleToFall length.
            float dur = AnimLength(CastAnim("idleToFall")) * 0.8f;
            // Playing at 1/0.8 speed in reverse makes the fall frames end exactly at dur.
            Pose(FrameAt("idleToFall", fallT / 0.8f, false, true), 0f);
            // True only on the frame where fallT crosses dur, so the dust burst fires once.
            if (fallT >= dur && fallT - Time.deltaTime < dur)
            {
                // Yere değer değmez tek seferlik sıçrama.
                Vector2 feet = Feet();
                // Six dust puffs spawn at the feet.
                for (int i = 0; i < 6; i++)
                {
                    Debris s = Debris.Spawn(IceArt.Glow, (Vector3)feet, UnityEngine.Random.Range(0.5f, 0.9f), new Color(0.75f, 0.7f, 0.8f, 0.5f), fx, 2);
                    s.Velocity = new Vector2(UnityEngine.Random.Range(-3f, 3f), UnityEngine.Random.Range(0.5f, 2f));
                    s.Drag = 3f; s.Growth = 1f; s.MaxLife = 0.5f; s.FadeStart = 0.3f;
                }
            }
        }

        /// <summary>
        /// Holds the first idleToFall frame, which is the frame the reversed collapse ends on.
        /// </summary>
        private void LieDown() => Pose(FrameAt("idleToFall", 0f, false), 0f);

        // ---- Hayalet ----

        private void EnsureGhost()
        {
            // Runs only once. If ghostIdle is still null, the ghost starts with no sprite until
            // PlaceGhost assigns a frame.
            if (ghost != null) return;
            ghostGlow = Make("GhostGlow", IceArt.Glow, fx, 18);
            ghostTail = Make("GhostTail", PossessionArt.GhostTail, fx, 19);
            ghost = Make("Ghost", ghostIdle, fx, 20);
        }

        /// <summary>
        /// The ghost parts stack as glow at order, tail at order + 1 and ghost at order + 2 on the
        /// given layer.
        /// </summary>
        private void SetGhostLayer(int layer, int order)
        {
            if (ghost == null) return;
            ghost.sortingLayerID = ghostGlow.sortingLayerID = ghostTail.sortingLayerID = layer;
            ghostGlow.sortingOrder = order;
            ghostTail.sortingOrder = order + 1;
            ghost.sortingOrder = order + 2;
        }

        /// <summary>
        /// Does nothing until EnsureGhost has run.
        /// </summary>
        private void PlaceGhost(Vector2 at, float alpha, float scale, string anim, bool faceRight)
        {
            if (ghost == null) return;
            // The animation is looped over total time t and re-tinted with body through
            // GhostSprites.Ghost. ghostIdle is used when the animation is missing.
            Sprite frame = FrameAt(anim, t, true);
            Sprite img = frame != null ? GhostSprites.Ghost(frame, body) : ghostIdle;
            if (img != null) ghost.sprite = img;
            // The bob moves the ghost and its tail by up to 0.08 units.
            float bob = Mathf.Sin(t * 3f) * 0.08f;
            ghost.transform.position = at + new Vector2(0f, bob);
            ghost.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 2.3f) * 4f);
            ghost.transform.localScale = new Vector3(scale, scale, 1f);
            ghost.flipX = !faceRight;
            // Only alpha is set on the ghost sprite. The tint goes to the tail and the glow.
            Color tint = Color.Lerp(body, Color.white, 0.25f);
            ghost.color = new Color(1f, 1f, 1f, alpha);
            Vector3 ts = PossessionArt.GhostTail.bounds.size;
            ghostTail.transform.position = at + new Vector2(0f, bob - 0.35f * scale);
            ghostTail.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 4f) * 8f);
            ghostTail.transform.localScale = new Vector3(1.2f * scale / ts.x, 1.3f * scale / ts.y, 1f);
            ghostTail.color = new Color(tint.r, tint.g, tint.b, alpha * 0.8f);
            float glowSize = IceArt.Glow.bounds.size.x;
            ghostGlow.transform.position = at;
            ghostGlow.transform.localScale = Vector3.one * 3.4f * scale / glowSize;
            ghostGlow.color = new Color(tint.r, tint.g, tint.b, alpha * 0.45f * (0.85f + 0.15f * Mathf.Sin(t * 5f)));
        }

        /// <summary>
        /// Runs over RiseTime, from the body center toward GhostSpot.
        /// </summary>
        private void DrawRise()
        {
            float p = Mathf.Clamp01(phaseT / (float)PossessionTuning.RiseTime);
            Vector2 target = (Vector2)(Vector3)PossessionManager.GhostSpot(c);
            // A cubic ease-out: p 0.5 already gives 0.875 of the way.
            float eased = 1f - Mathf.Pow(1f - p, 3f);
            ghostPos = Vector2.Lerp(ghostFrom, target, eased);
            // After 55% of the rise the ghost switches to the castSpell animation.
            bool casting = p > 0.55f;
            PlaceGhost(ghostPos, 0.8f * Mathf.Clamp01(p * 3f), ghostScale * (0.8f + 0.3f * eased), casting ? "castSpell" : "loop", true);
            if (UnityEngine.Random.Range(0f, 1f) < Time.deltaTime * 30f)
            {
                Debris w = Debris.Spawn(IceArt.Glow, (Vector3)(ghostPos + UnityEngine.Random.insideUnitCircle * 0.6f), UnityEngine.Random.Range(0.3f, 0.6f), new Color(body.r, body.g, body.b, 0.5f), fx, 8);
                w.Velocity = Vector2.down * UnityEngine.Random.Range(1f, 2f); w.MaxLife = 0.6f; w.FadeStart = 0.3f;
            }
            // Flashes only on the frame where phaseT crosses 55% of RiseTime.
            if (casting && phaseT - Time.deltaTime < (float)PossessionTuning.RiseTime * 0.55f)
            {
                Flash(ghostPos, 2f, Color.Lerp(body, Color.white, 0.6f));
            }
        }

        /// <summary>
        /// Runs each frame of the hunt. The ghost follows c.Ghost, the current target gets a copy
        /// and a glow, and the local caster sees a hint.
        /// </summary>
        private void DrawHunt(float dt)
        {
            // The ghost uses orders 914 to 916 on the screen layer, above the target glow at 911,
            // the copy at 912 and the trail at 913.
            SetGhostLayer(PossessionScreen.Layer, 914);
            ghostPos = (Vector2)(Vector3)c.Ghost;
            Vector2 v = ghostPos - lastGhost;
            if (Mathf.Abs(v.x) > 0.001f) ghostRight = v.x > 0f;
            lastGhost = ghostPos;
            // timeLeft runs from 1 down to 0 over HuntTime.
            float timeLeft = Mathf.Clamp01(1f - (float)c.T / (float)PossessionTuning.HuntTime);
            // In the last 30% of the time the ghost blinks, dim for half of each 1/12 second.
            float alpha = timeLeft < 0.3f && Mathf.Repeat(t * 6f * 2f, 1f) < 0.5f ? 0.45f : 0.9f;
            PlaceGhost(ghostPos, alpha, ghostScale * 1.05f, "loop", ghostRight);

            // A trail spawns only while the ghost is moving.
            if (v.sqrMagnitude > 0.0001f)
            {
                Debris w = Debris.Spawn(IceArt.Glow, (Vector3)(ghostPos - v.normalized * 0.4f), 0.9f * ghostScale, new Color(body.r, body.g, body.b, 0.45f), PossessionScreen.Layer, 913);
                w.MaxLife = 0.35f; w.Growth = -1.2f;
            }

            Player target = c.Target >= 0 ? PlayerHandler.Get()?.GetPlayer(c.Target) : null;
            // The select sound plays only when the target changes to a valid index.
            if (c.Target != lastTarget)
            {
                if (c.Target >= 0) PossessionSounds.Select();
                lastTarget = c.Target;
            }

            if (targetCopy == null)
            {
                // Sıra önemli: önce altlık.
                targetGlow = Make("TargetGlow", IceArt.Glow, PossessionScreen.Layer, 911);
                // The copy starts with no sprite. It is filled each frame from the target's body.
                targetCopy = Make("TargetCopy", null, PossessionScreen.Layer, 912);
            }
            if (target != null)
            {
                // Oyun gövdesini hareket ettiriyor: yansıma her kare kaynaktan yeniden kurulmalı.
                SlimeController slime = MiraVia.Shared.PlayerKill.SlimeOf(target);
                SpriteRenderer source = slime != null ? slimeRenRef(slime) : null;
                // An inactive or missing source body hides the copy but keeps the glow.
                if (source != null && source.gameObject.activeInHierarchy)
                {
                    targetCopy.sprite = source.sprite;
                    targetCopy.sharedMaterial = source.sharedMaterial;
                    targetCopy.flipX = source.flipX;
                    targetCopy.flipY = source.flipY;
                    targetCopy.transform.position = source.transform.position;
                    targetCopy.transform.rotation = source.transform.rotation;
                    targetCopy.transform.localScale = source.transform.lossyScale;
                    targetCopy.color = Color.white;
                }
                else targetCopy.color = Color.clear;
                float pulse = 0.75f + 0.25f * Mathf.Sin(t * 10f);
                targetGlow.transform.position = (Vector2)target.Position;
                // The glow is 4.5 times the target's scale wide, pulsing between 0.5 and 1.0 of
                // that.
                targetGlow.transform.localScale = Vector3.one * 4.5f * (float)target.Scale * pulse / IceArt.Glow.bounds.size.x;
                Color tc = Color.Lerp(body, Color.white, 0.5f);
                targetGlow.color = new Color(tc.r, tc.g, tc.b, 0.85f);
            }
            else
            {
                targetCopy.color = Color.clear;
                targetGlow.color = Color.clear;
            }

            // The hint is shown only to the local caster, worded for keyboard or controller. Other
            // players get null, which hides it.
            Player me = PlayerHandler.Get()?.GetPlayer(c.PlayerId);
            Hint(me != null && me.IsLocalPlayer
                ? (me.UsesKeyboardAndMouse ? "WASD:  fly        CLICK:  possess" : "Move:  fly        Ability button:  possess")
                : null);
        }

        // ---- Alt ipucu ----

        private void Hint(string text)
        {
            // A null text hides both the hint and its shadow.
            if (text == null) { if (hint != null) { hint.gameObject.SetActive(false); hintShadow.gameObject.SetActive(false); } return; }
            Camera cam = Camera.main;
            // Without a main camera the hint is left as it was.
            if (cam == null) return;
            if (hint == null)
            {
                if (font == null)
                {
                    // If the built-in font fails to load, no hint is created, and the next call
                    // tries again.
                    try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                    catch { return; }
                }
                // The shadow is created first at order 919, under the text at 920.
                hintShadow = HintText(919);
                hint = HintText(920);
            }
            hint.gameObject.SetActive(true);
            hintShadow.gameObject.SetActive(true);
            hint.text = hintShadow.text = text;
            // The text scales with the camera's view height, with 30 used for a perspective
            // camera. For example, orthographicSize 10 gives a height of 20, character size 0.096,
            // a position 7.6 below the camera center and a shadow offset of 0.06.
            float height = cam.orthographic ? cam.orthographicSize * 2f : 30f;
            hint.characterSize = hintShadow.characterSize = height * 0.0048f;
            Vector3 camPos = cam.transform.position;
            hint.transform.position = new Vector3(camPos.x, camPos.y - height * 0.38f, 0f);
            hintShadow.transform.position = hint.transform.position + new Vector3(height * 0.003f, -height * 0.003f, 0f);
            float a = 0.8f + 0.2f * Mathf.Sin(t * 3f);
            hint.color = new Color(0.92f, 0.85f, 1f, a);
            hintShadow.color = new Color(0.12f, 0f, 0.2f, a * 0.85f);
        }

        /// <summary>
        /// Creates one hint text, bold and centered, drawn on the screen layer at the given order.
        /// </summary>
        private TextMesh HintText(int order)
        {
            GameObject go = new GameObject("MitarelMod_PossHint");
            go.transform.SetParent(transform, false);
            TextMesh tm = go.AddComponent<TextMesh>();
            tm.font = font;
            tm.fontSize = 64;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontStyle = FontStyle.Bold;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            // The font's own material is needed for TextMesh glyphs to render.
            mr.sharedMaterial = font.material;
            mr.sortingLayerID = PossessionScreen.Layer;
            mr.sortingOrder = order;
            return tm;
        }

        /// <summary>
        /// Clears the target highlight and hides the hint.
        /// </summary>
        private void HideHuntUi()
        {
            if (targetCopy != null) targetCopy.color = Color.clear;
            if (targetGlow != null) targetGlow.color = Color.clear;
            Hint(null);
        }

        /// <summary>
        /// Runs over JumpInTime. Nested lerps with the same e trace a quadratic Bezier through a
        /// point 1.2 units above the midpoint.
        /// </summary>
        private void DrawJumpIn()
        {
            SetGhostLayer(PossessionScreen.Layer, 914);
            float p = Mathf.Clamp01(phaseT / (float)PossessionTuning.JumpInTime);
            Vector2 victim = VictimPos();
            // e = p² makes the jump accelerate into the victim while the ghost shrinks from 1.05
            // to 0.4 of its scale.
            float e = p * p;
            Vector2 mid = (ghostFrom + victim) * 0.5f + Vector2.up * 1.2f;
            ghostPos = Vector2.Lerp(Vector2.Lerp(ghostFrom, mid, e), Vector2.Lerp(mid, victim, e), e);
            PlaceGhost(ghostPos, 0.9f, ghostScale * Mathf.Lerp(1.05f, 0.4f, e), "loop", victim.x >= ghostFrom.x);
            Debris w = Debris.Spawn(IceArt.Glow, (Vector3)ghostPos, 0.9f * ghostScale, new Color(body.r, body.g, body.b, 0.55f), PossessionScreen.Layer, 913);
            w.MaxLife = 0.3f; w.Growth = -1.5f;
        }

        private void DrawControl(float dt)
        {
            // Draws nothing while the victim player is not found.
            Player victim = PlayerHandler.Get()?.GetPlayer(c.Victim);
            if (victim == null) return;
            SetGhostLayer(fx, 20);
            SlimeController slime = MiraVia.Shared.PlayerKill.SlimeOf(victim);
            SpriteRenderer ren = slime != null ? slimeRenRef(slime) : null;
            bool visible = ren != null && ren.gameObject.activeInHierarchy;
            // escape is the victim's escape progress from 0 to 1. It drives shake, string slack
            // and the ghost's height.
            float escape = Mathf.Clamp01((float)c.Escape / (float)PossessionTuning.EscapeHold);
            Vector2 vc = (Vector2)victim.Position;
            float vs = Mathf.Max(0.3f, (float)victim.Scale);
            Color tc = Color.Lerp(body, Color.white, 0.35f);

            // Gözler: hedefin gövdesinin üstüne bir katman.
            if (visible)
            {
                // The eyes are remade when the victim's renderer changes. RestoreVictim first
                // resets the old transform and removes the old overlay.
                if (victimEyes == null || victimEyes.transform.parent != ren.transform)
                {
                    RestoreVictim();
                    // Parented to the victim's sprite one order above it, so the eyes follow the
                    // body and draw over it.
                    victimEyes = Make("VictimEyes", null, ren.sortingLayerID, ren.sortingOrder + 1, ren.transform);
                    victimSpriteT = ren.transform;
                    victimBasePos = ren.transform.localPosition;
                }
                // The eye mask is rebuilt from the victim's current sprite every frame, so it
                // matches the animation.
                victimEyes.sprite = GhostSprites.EyeMask(ren.sprite);
                victimEyes.flipX = ren.flipX;
                victimEyes.flipY = ren.flipY;
                victimEyes.maskInteraction = ren.maskInteraction;
                Color eyeColor = Color.Lerp(body, Color.white, 0.1f);
                victimEyes.color = new Color(eyeColor.r, eyeColor.g, eyeColor.b, 1f);
                // Shakes only a sprite on a child transform, the same rule as canShape. The
                // amplitude rises from 0.015 to 0.075 with escape.
                if (victimSpriteT != null && slime != null && victimSpriteT != slime.transform)
                    victimSpriteT.localPosition = victimBasePos + (Vector3)UnityEngine.Random.insideUnitCircle * (0.015f + 0.06f * escape);
            }
            else if (victimEyes != null) victimEyes.color = Color.clear;

            // The eye glow is hidden whenever the victim's sprite is not visible.
            float glowSize = IceArt.Glow.bounds.size.x;
            if (victimEyeGlow == null) victimEyeGlow = Make("VictimEyeGlow", IceArt.Glow, fx, 22);
            victimEyeGlow.transform.position = vc + Vector2.up * 0.25f * vs;
            victimEyeGlow.transform.localScale = Vector3.one * 1.8f * vs / glowSize;
            victimEyeGlow.color = new Color(tc.r, tc.g, tc.b, visible ? 0.45f + 0.15f * Mathf.Sin(t * 9f) : 0f);
            if (victimAura == null) victimAura = Make("VictimAura", IceArt.Glow, fx, -1);
            victimAura.transform.position = vc;
            victimAura.transform.localScale = Vector3.one * 3.4f * vs / glowSize;
            victimAura.color = new Color(tc.r, tc.g, tc.b, 0.45f + 0.15f * Mathf.Sin(t * 4f));
            // Motes rise from the victim at about 14 per second.
            if (UnityEngine.Random.Range(0f, 1f) < dt * 14f)
            {
                Debris m = Debris.Spawn(IceArt.Glow, (Vector3)(vc + UnityEngine.Random.insideUnitCircle * 0.7f * vs), UnityEngine.Random.Range(0.25f, 0.45f), new Color(tc.r, tc.g, tc.b, 0.8f), fx, 21);
                m.Velocity = Vector2.up * UnityEngine.Random.Range(1f, 2.5f); m.MaxLife = 0.7f; m.FadeStart = 0.4f;
            }

            // Hayalet başın üstünde asılıyor, salınıyor
            Vector2 ghostAt = vc + Vector2.up * (2.4f + 1.6f * escape) * vs + new Vector2(Mathf.Sin(t * 1.7f) * 0.2f, 0f);
            // The ghost hangs 2.4 to 4 body units above the victim, rising as escape grows, and
            // sways sideways.
            ghostPos = ghostAt;
            PlaceGhost(ghostAt, 0.7f + 0.25f * escape, ghostScale * vs * 0.85f, "castSpell", vc.x >= ghostAt.x);

            // Üç ip, hayaletten hedefe
            for (int i = 0; i < strings.Length; i++)
            {
                // Eight points per string, created on first use.
                if (strings[i] == null) { strings[i] = Line("String" + i, fx, 19); strings[i].positionCount = 8; }
                // seed is -1, 0 and +1 for the left, middle and right strings. The middle string
                // attaches lower on the ghost and higher on the victim.
                float seed = i - 1;
                Vector2 a = ghostAt + new Vector2(0.55f * seed, seed == 0f ? -0.2f : 0.2f) * vs;
                Vector2 b = vc + new Vector2(0.5f * seed, seed == 0f ? 0.65f : 0.2f) * vs;
                LineRenderer l = strings[i];
                l.enabled = true;
                for (int s = 0; s < 8; s++)
                {
                    float e = s / 7f;
                    // The sag shrinks from 0.25 to 0.05 as escape nears 1, pulling the strings
                    // taut.
                    float bow = Mathf.Sin(e * Mathf.PI) * (0.25f - 0.2f * escape) * Mathf.Sin(t * 3f + i);
                    l.SetPosition(s, Vector2.Lerp(a, b, e) + Vector2.right * bow);
                }
                l.widthMultiplier = 0.075f * (1f - 0.4f * escape) * vs;
                float alpha = 0.75f + 0.2f * escape;
                // Kaçmaya giriştikçe titriyor
                if (escape > 0.6f && UnityEngine.Random.Range(0f, 1f) < 0.25f) alpha *= 0.3f;
                // Above escape 0.6, strings flicker to 30% alpha on about a quarter of frames.
                l.startColor = new Color(tc.r, tc.g, tc.b, alpha);
                l.endColor = new Color(1f, 1f, 1f, alpha * 0.8f);
            }

            // Hayalet -> gövdem arası yumuşak bağ
            if (tether == null) { tether = Line("Tether", fx, 4); tether.positionCount = 24; }
            // A 24-point line from the caster's body to the ghost, arched 1.2 units up and
            // rippling.
            tether.enabled = true;
            Vector2 from = BodyCenter();
            Vector2 to = ghostAt;
            Vector2 chord = to - from;
            Vector2 across = new Vector2(-chord.y, chord.x).normalized;
            for (int s = 0; s < 24; s++)
            {
                float tt = s / 23f;
                float sway = Mathf.Sin(tt * 9f - t * 6f) * 0.3f * Mathf.Sin(tt * Mathf.PI);
                tether.SetPosition(s, from + chord * tt + across * sway + Vector2.up * Mathf.Sin(tt * Mathf.PI) * 1.2f);
            }
            // The tether thins from 0.09 to 0.04 units as c.ControlLeft runs out.
            float ck = Mathf.Clamp01((float)c.ControlLeft / (float)PossessionTuning.ControlTime);
            tether.widthMultiplier = 0.04f + 0.05f * ck;
            tether.startColor = new Color(tc.r, tc.g, tc.b, 0.08f);
            tether.endColor = new Color(tc.r, tc.g, tc.b, 0.28f);

            // The caster's screen gets veins, and the victim's screen gets the haunted tint.
            // Neither is applied on other screens.
            Player me = PlayerHandler.Get().GetPlayer(c.PlayerId);
            if (me != null && me.IsLocalPlayer) PossessionScreen.Veins(0.75f + 0.25f * escape);
            else if (victim.IsLocalPlayer) PossessionScreen.Haunted(0.8f - 0.3f * escape, body);
            // The strain sound grows louder as the escape progress rises.
            if (strain != null) PossessionSounds.SetVolume(strain, escape * 0.5f);
            if (UnityEngine.Random.Range(0f, 1f) < dt * 0.6f) PossessionSounds.Whisper(0.2f);
        }

        /// <summary>
        /// Runs over ReturnTime. Smoothstep q moves the ghost along a Bezier arc 3 units above the
        /// midpoint back to the body. Its alpha falls to 40% and its scale from 0.9 to 0.6.
        /// </summary>
        private void DrawReturn()
        {
            HideControl();
            SetGhostLayer(fx, 20);
            float p = Mathf.Clamp01(phaseT / (float)PossessionTuning.ReturnTime);
            Vector2 bodyCenter = BodyCenter();
            Vector2 mid = (ghostFrom + bodyCenter) * 0.5f + Vector2.up * 3f;
            float q = p * p * (3f - 2f * p);
            ghostPos = Vector2.Lerp(Vector2.Lerp(ghostFrom, mid, q), Vector2.Lerp(mid, bodyCenter, q), q);
            PlaceGhost(ghostPos, 0.8f * (1f - p * 0.5f), ghostScale * Mathf.Lerp(0.9f, 0.6f, p), "loop", bodyCenter.x >= ghostFrom.x);
        }

        /// <summary>
        /// Clears every charge renderer, then fades the sigil, pips and hints to zero.
        /// </summary>
        private void HideCharge()
        {
            foreach (SpriteRenderer r in new[] { circleA, circleB, circleGlow, aura, auraCore, pillar, fieldRing, fieldTint, crack, crackGlow })
                if (r != null) r.color = Color.clear;
            foreach (SpriteRenderer r in runes) if (r != null) r.color = Color.clear;
            FadeSigil(0f);
        }

        /// <summary>
        /// Hides the strings and tether and clears the victim glows. The eye overlay is left to
        /// RestoreVictim.
        /// </summary>
        private void HideControl()
        {
            if (tether != null) tether.enabled = false;
            foreach (LineRenderer l in strings) if (l != null) l.enabled = false;
            if (victimAura != null) victimAura.color = Color.clear;
            if (victimEyeGlow != null) victimEyeGlow.color = Color.clear;
        }

        // ---- Dönüş ----

        private void Fade(float e)
        {
            // k goes from 1 to 0 over 0.35 seconds of unscaled time. Since it multiplies alphas
            // that were already faded, the fade compounds and finishes earlier than a linear one.
            float k = 1f - Mathf.Clamp01(e / 0.35f);
            foreach (SpriteRenderer r in new[] { circleA, circleB, circleGlow, aura, auraCore, pillar, fieldRing, fieldTint, crack, crackGlow, ghost, ghostTail, ghostGlow })
                if (r != null) r.color = new Color(r.color.r, r.color.g, r.color.b, r.color.a * k);
            foreach (SpriteRenderer r in runes) if (r != null) r.color = new Color(r.color.r, r.color.g, r.color.b, r.color.a * k);
            FadeSigil(k);
            HideControl();
            HideHuntUi();

            // castPose and standUp advance on scaled time, unlike the fade.
            if (castPose >= 0f)
            {
                castPose += Time.deltaTime;
                // castSpell plays until 0.3 seconds, then easeOutSpellCast, both looped at
                // castPose time.
                if (c.Slime != null && !c.Slime.IsDestroyed && castPose < 0.45f)
                    Pose(FrameAt(castPose < 0.3f ? "castSpell" : "easeOutSpellCast", castPose, true), 0f);
            }
            // Ev: ayağa kalkıyor, oyunun kendi kalkışına bırakıyoruz.
            if (standUp >= 0f)
            {
                standUp += Time.deltaTime;
                // Plays idleToFall forward for 0.35 seconds, the reverse of the collapse, before
                // the game's own sprite takes over.
                if (c.Slime != null && !c.Slime.IsDestroyed && standUp < 0.35f) Pose(FrameAt("idleToFall", standUp, false), 0f);
            }
            // The object is destroyed only after 0.4 seconds of fade and once no cast or stand-up
            // pose is still playing.
            if (e >= 0.4f)
            {
                bool standingUp = standUp >= 0f && standUp < 0.35f;
                bool casting = castPose >= 0f && castPose < 0.45f;
                if (!standingUp && !casting)
                {
                    // The game's sprite is restored before destruction.
                    Unpose();
                    Destroy(gameObject);
                }
            }
        }

        /// <summary>
        /// Returns the victim's sprite to its original position and removes the eye overlay. A
        /// second call finds both cleared and does nothing.
        /// </summary>
        private void RestoreVictim()
        {
            if (victimSpriteT != null) victimSpriteT.localPosition = victimBasePos;
            victimSpriteT = null;
            if (victimEyes != null) Destroy(victimEyes.gameObject);
            victimEyes = null;
        }

        /// <summary>
        /// A quick expanding glow on the effect layer, drawn at 90% alpha.
        /// </summary>
        private void Flash(Vector2 at, float size, Color col)
        {
            Debris r = Debris.Spawn(IceArt.Glow, (Vector3)at, size, new Color(col.r, col.g, col.b, 0.9f), fx, 30);
            r.Growth = 1.5f; r.MaxLife = 0.3f;
        }

        /// <summary>
        /// Repeats the cleanup so the body sprite, the victim, the platform mask and the audio are
        /// restored however this object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Unpose();
            RestoreVictim();
            if (crackMask != null) Destroy(crackMask.gameObject);
            if (drone != null) Destroy(drone.gameObject);
            if (strain != null) Destroy(strain.gameObject);
        }
    }
}
