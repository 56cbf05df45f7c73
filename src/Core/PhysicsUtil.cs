/*
 * Reads and edits physics bodies stored in the game's DetPhysics store, keyed by the physics
 * parent's instance ID. Every entry point first checks IsAlive and rejects composite colliders.
 * IsAlive requires a live Unity object that has been initialised and registered in the store for
 * its shape. Edits locate the body through the per-shape store (circles, boxes or rounded
 * rectangles) and its ColliderIndex, then change it in place. Shapes outside those three are
 * ignored.
 */
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>
    /// Oyunun DetPhysics deposundaki body'leri dogrudan okuyup duzenler.
    /// </summary>
    internal static class PhysicsUtil
    {
        public static readonly Fix PinnedInverseMass = Fix.FromRaw(65536L);
        public static readonly Fix PinnedInverseMassLimit = Fix.FromRaw(131072L);

        /// <summary>
        /// The ref parameter lets an editor write straight into the stored array element, not into
        /// a local copy.
        /// </summary>
        public delegate void BodyEditor(ref PhysicsBody body);

        /// <summary>
        /// col'un kendi asil deposundaki body'sini yerinde guncelle.
        /// </summary>
        public static void EditBody(IPhysicsCollider col, BodyEditor edit)
        {
            // Composite colliders and unregistered colliders are left unchanged.
            if (!IsAlive(col) || col.IsComposite())
                return;

            DetPhysics detPhysics = DetPhysics.Get();
            int instanceId = col.GetPhysicsParent().instanceId;
            // Any shape other than these three falls through without editing.
            switch (col.shape)
            {
                case Shape.Circle:
                    edit(ref detPhysics.circles.physicsBodies[detPhysics.circles.ColliderIndex(instanceId)]);
                    break;
                case Shape.Box:
                    edit(ref detPhysics.boxes.physicsBodies[detPhysics.boxes.ColliderIndex(instanceId)]);
                    break;
                case Shape.RoundedRectangle:
                    edit(ref detPhysics.roundedRects.physicsBodies[detPhysics.roundedRects.ColliderIndex(instanceId)]);
                    break;
            }
        }

        /// <summary>col'un body'sini okur. Bulunmuyorsa varsayilan deger doner.</summary>
        public static PhysicsBody ReadBody(IPhysicsCollider col)
        {
            // Returns default for dead or composite colliders, so callers get a zeroed body.
            if (!IsAlive(col) || col.IsComposite())
                return default;
            return col.GetBody();
        }

        /// <summary>Hizi ve kuvveti sifirlar, cekimi kapatir.</summary>
        public static void Pin(IPhysicsCollider col)
        {
            EditBody(col, (ref PhysicsBody body) =>
            {
                body.velocity = Vec2.zero;
                body.angularVelocity = Fix.Zero;
                body.force = Vec2.zero;
                body.gravityScale = Fix.Zero;
            });
        }

        /// <summary>col'un gravityScale carpanini (normali 1) doner.</summary>
        public static Fix GetGravityScale(IPhysicsCollider col)
        {
            // Falls back to Fix.One, the normal scale, so callers that multiply by it get a
            // neutral value.
            if (!IsAlive(col) || col.IsComposite())
                return Fix.One;
            return col.GetBody().gravityScale;
        }

        /// <summary>col'un gravityScale carpanini verilen degere ayarlar.</summary>
        public static void SetGravityScale(IPhysicsCollider col, Fix value)
        {
            EditBody(col, (ref PhysicsBody body) => body.gravityScale = value);
        }

        /// <summary>
        /// Casting to UnityEngine.Object uses Unity's null check, which also catches destroyed
        /// objects. The store lookup runs last, after the cheaper checks.
        /// </summary>
        public static bool IsAlive(IPhysicsCollider col)
            => col != null && !col.IsDestroyed
               && (col as Object) != null && col.initHasBeenCalled
               && IsRegistered(col);

        private static bool IsRegistered(IPhysicsCollider col)
        {
            DetPhysics det = DetPhysics.Get();
            // Without a DetPhysics instance no collider counts as registered.
            if (det == null)
                return false;
            int instanceId = col.GetPhysicsParent().instanceId;
            switch (col.shape)
            {
                case Shape.Circle:            return det.circles.ContainsParent(instanceId);
                case Shape.Box:               return det.boxes.ContainsParent(instanceId);
                case Shape.RoundedRectangle:  return det.roundedRects.ContainsParent(instanceId);
                default:                      return false;
            }
        }

        /// <summary>col'un DetPhysics body'sindeki birikmis force vektorunu sifirlar.</summary>
        public static void ClearForce(IPhysicsCollider col)
        {
            // Does the same as EditBody with a force reset, written out directly per shape.
            if (!IsAlive(col) || col.IsComposite())
                return;

            DetPhysics detPhysics = DetPhysics.Get();
            int instanceId = col.GetPhysicsParent().instanceId;
            switch (col.shape)
            {
                case Shape.Circle:
                    detPhysics.circles.physicsBodies[detPhysics.circles.ColliderIndex(instanceId)].force = Vec2.zero;
                    break;
                case Shape.Box:
                    detPhysics.boxes.physicsBodies[detPhysics.boxes.ColliderIndex(instanceId)].force = Vec2.zero;
                    break;
                case Shape.RoundedRectangle:
                    detPhysics.roundedRects.physicsBodies[detPhysics.roundedRects.ColliderIndex(instanceId)].force = Vec2.zero;
                    break;
            }
        }
    }
}
