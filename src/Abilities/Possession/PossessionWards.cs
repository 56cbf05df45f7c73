/*
 * Keeps invisible, pinned markers built from the boulder prefab, two per possessing player, one on
 * each side of the cast's centre on the platform the slime stands on. Create replaces that owner's
 * earlier pair and stores each marker's foot in platform-local coordinates. From those
 * coordinates, Position recomputes foot, normal, size and hitbox on every call, scaled by the
 * square root of the platform's current area over its area at creation. Tick ages, repositions and
 * removes wards, and the DetPhysics.Simulate prefix repeats the placement through Pin.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    /// <summary>
    /// Solid markers on both sides of the possessed body along its platform.
    /// They follow the platform and are pinned again on every physics step.
    /// </summary>
    internal static class PossessionWards
    {
        /// <summary>
        /// Local is the foot in platform-local coordinates, BaseArea is the platform's Area when
        /// the ward was made, and Age drives the height growth over the first 0.4 seconds.
        /// </summary>
        internal sealed class Ward
        {
            public int Owner;
            public StickyRoundedRectangle Ground;
            public Boulder Body;
            public Fix Local;
            public Fix BaseArea;
            public Fix Age;
            public Fix HalfWidth;
            public Fix Height;
            public Vec2 Foot;
            public Vec2 Normal;
            public ShadowWardLook Look;
        }

        /// <summary>
        /// One static list shared by all owners; entries leave it only through Tick, End and
        /// ResetAll.
        /// </summary>
        private static readonly List<Ward> wards = new List<Ward>();
        internal static IReadOnlyList<Ward> All => wards;

        public static void Create(PossessionManager.Cast cast)
        {
            // Clearing this owner's old wards first means a repeated cast never leaves a stale
            // pair, even when the early return below creates no new ones.
            End(cast.PlayerId);
            var ground = cast.Slime.playerPhysics.getAttachedGround();
            var prefab = GamePrefabs.Boulder;
            if (ground == null || ground.IsDestroyed || ground.rr == null || prefab == null)
            {
                return;
            }

            // MulByNegI turns the surface normal a quarter turn into a direction along the
            // surface. Side 0 goes one way and side 1 the other, and GetClosestPoint snaps each
            // offset point back onto the platform.
            var outward = Vec2.MulByNegI(ground.currentNormal(cast.Center));
            for (var side = 0; side < 2; side++)
            {
                var offset = outward * PossessionTuning.WardOffset * (side == 0 ? -Fix.One : Fix.One);
                var near = ground.GetClosestPoint(cast.Center + offset);
                var marker = FixTransform.InstantiateFixed(prefab, near);
                marker.gameObject.name = "MitarelMod_ShadowWard";
                marker.gameObject.AddComponent<ShadowWardMark>();
                var renderer = marker.GetComponent<SpriteRenderer>();
                renderer.sprite = IceArt.Pixel;
                // The marker is only a collider with its renderer off; what the player sees comes
                // from ShadowWardLook.
                renderer.enabled = false;
                marker.hitbox.ManualInit();
                marker.hitbox.inverseMass = PhysicsUtil.PinnedInverseMass;
                marker.hitbox.inverseMomentOfInertia = PhysicsUtil.PinnedInverseMass;

                var ward = new Ward
                {
                    Owner = cast.PlayerId,
                    Ground = ground,
                    Body = marker,
                    Local = ground.LocalPlayerPosFromPos(near, Fix.Zero),
                    BaseArea = Area(ground),
                };
                wards.Add(ward);
                // Position runs before ShadowWardLook.Create, so Foot, Normal, HalfWidth and
                // Height are already set when the look is built.
                Position(ward);
                ward.Look = ShadowWardLook.Create(ward);
            }

            PossessionSounds.Wards();
        }

        /// <summary>The platform's rim area, used to scale the wards with it.</summary>
        private static Fix Area(StickyRoundedRectangle platform)
        {
            var ex = platform.rr.CalcExtents();
            // Multiplies the full extents, radius included, and floors the result at 0.01 so the
            // division in Position never divides by zero. For example, extents (2, 0.5) with
            // radius 0.5 give 2.5 × 1 = 2.5.
            return Fix.Max((Fix)0.01, (ex.x + platform.rr.radius) * (ex.y + platform.rr.radius));
        }

        private static void Position(Ward ward)
        {
            // If the platform's area has quadrupled since creation, scale is sqrt(4) = 2, which
            // doubles width and height. At Age 0.2 grow is 0.5; the 0.08 floor gives a fresh ward
            // a non-zero height.
            var scale = Fix.Sqrt(Area(ward.Ground) / ward.BaseArea);
            var grow = Fix.Clamp01(ward.Age / (Fix)0.4);
            ward.HalfWidth = PossessionTuning.WardHalfWidth * scale;
            ward.Height = Fix.Max((Fix)0.08, PossessionTuning.WardHeight * scale * grow);

            // Follows the platform and scales with it.
            ward.Foot = ward.Ground.PositionFromLocalPlayerPos(ward.Local, Fix.Zero);
            ward.Normal = ward.Ground.currentNormal(ward.Foot);
            // The centre sits half the height plus a small scaled gap along the normal, so the
            // marker's base rests just above the surface.
            ward.Body.body.position = ward.Foot + ward.Normal * (ward.Height * (Fix)0.5 + (Fix)0.03 * scale);
            ward.Body.body.up = ward.Normal;
            SetShape(ward.Body.hitbox, ward.HalfWidth, ward.Height * (Fix)0.5, (Fix)0.14 * scale);
            PhysicsUtil.Pin(ward.Body.hitbox);
            ward.Body.Hold();
        }

        private static void SetShape(DPhysicsRoundedRect rr, Fix halfWidth, Fix halfHeight, Fix corner)
        {
            // Caps the corner at 90% of the smaller half size so both extents stay positive. For
            // example, halves 0.1 and 0.04 with corner 0.14 give corner 0.036 and extents (0.064,
            // 0.004).
            corner = Fix.Min(corner, Fix.Min(halfWidth, halfHeight) * (Fix)0.9);
            rr.radius = corner;
            rr.SetExtents(new Vec2(halfWidth - corner, halfHeight - corner));
        }

        public static void Tick(Fix dt)
        {
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (var i = wards.Count - 1; i >= 0; i--)
            {
                var w = wards[i];
                if (w.Ground == null || w.Ground.IsDestroyed || !w.Ground.gameObject.activeInHierarchy
                    || w.Body == null || w.Body.IsDestroyed || PossessionManager.FindCast(w.Owner) == null)
                {
                    Remove(w);
                    wards.RemoveAt(i);
                    continue;
                }

                // While time is stopped, Age is frozen and growth pauses, but the ward is still
                // repositioned.
                if (!GameTime.IsTimeStopped())
                {
                    w.Age += dt;
                }
                Position(w);
            }
        }

        /// <summary>
        /// Repeated before each physics step so nothing can move the wards.
        /// </summary>
        public static void Pin()
        {
            foreach (var w in wards)
            {
                // Pin only skips broken wards; removing them is left to Tick.
                if (w.Body != null && !w.Body.IsDestroyed && w.Ground != null && !w.Ground.IsDestroyed)
                {
                    Position(w);
                }
            }
        }

        /// <summary>Whether the physics object is one of our ward markers.</summary>
        public static bool IsWard(PhysicsParent p)
        {
            // Recognised by the ShadowWardMark component that Create adds to each marker.
            return p.fixTrans != null && !p.fixTrans.IsDestroyed
                && p.fixTrans.GetComponent<ShadowWardMark>() != null;
        }

        private static void Remove(Ward w)
        {
            if (w.Look != null)
            {
                // The look is a plain Unity object, while the marker body goes through
                // Updater.DestroyFix.
                Object.Destroy(w.Look.gameObject);
            }
            if (w.Body != null && !w.Body.IsDestroyed)
            {
                Updater.DestroyFix(w.Body.gameObject);
            }
        }

        public static void End(int owner)
        {
            for (var i = wards.Count - 1; i >= 0; i--)
            {
                if (wards[i].Owner == owner)
                {
                    Remove(wards[i]);
                    wards.RemoveAt(i);
                }
            }
        }

        public static void ResetAll()
        {
            foreach (var w in wards)
            {
                Remove(w);
            }
            // Cleared after the loop, because removing entries inside foreach would throw.
            wards.Clear();
        }
    }

    /// <summary>Tags our markers so they can be recognised as wards.</summary>
    internal sealed class ShadowWardMark : MonoBehaviour
    {
    }

    /// <summary>Re-pins the wards before every physics simulation step.</summary>
    [HarmonyLib.HarmonyPatch(typeof(DetPhysics), "Simulate")]
    internal static class Patch_ShadowWards_Pin
    {
        private static void Prefix()
        {
            PossessionWards.Pin();
        }
    }

    /// <summary>
    /// Touching a ward never kills a player.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PlayerCollision), "KillPlayerOnCollision")]
    internal static class Patch_ShadowWards_NoCrush
    {
        private static bool Prefix(CollisionInformation collision, ref bool __result)
        {
            if (!PossessionWards.IsWard(collision.colliderPP))
            {
                return true;
            }
            // Returning false skips the original method, so the caller sees false; collisions with
            // anything else run the original unchanged.
            __result = false;
            return false;
        }
    }
}
