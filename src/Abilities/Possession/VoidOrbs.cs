/*
 * Keeps a static list of void orbs, each owned by a player id, and drives them from Tick. Each
 * tick's time step is scaled by PossessionManager.TimeScaleAt at the orb's position. On each tick
 * an orb moves unless it has stopped against a wall. It also pulls players of other sides and
 * loose items or projectiles toward itself, harder the closer they are. Once its age reaches
 * OrbLife it is removed and detonated, killing enemies in range through
 * PlayerCollision.killPlayer. Cast creates orbs along with their VoidOrbLook visuals, and ResetAll
 * destroys those visuals and empties the list. Side checks go through ShadowClones, so players of
 * the owner's side are neither pulled nor blasted.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.SelfStab;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    /// <summary>
    /// The void orb. It flies at a constant speed along its cast direction,
    /// stopping short of the first wall it meets, pulls nearby players and
    /// items toward itself, and explodes at the end of its life, killing every
    /// living player of another side within the blast radius.
    /// </summary>
    internal static class VoidOrbs
    {
        /// <summary>
        /// Mutable per-orb state. Position and Age change in Tick, and Stopped goes true at most
        /// once.
        /// </summary>
        internal sealed class Orb
        {
            public int Owner;              // player id
            public Vec2 Position;
            public Vec2 Direction;         // unit
            public Fix Age;
            /// <summary>
            /// Nothing clears this flag, so a stopped orb stays put and keeps pulling until its
            /// life runs out.
            /// </summary>
            public bool Stopped;
            public VoidOrbLook Look;
        }

        internal static int DebugCasts;
        internal static int DebugBlasts;
        internal static int DebugPulls;
        internal static int DebugItemPulls;

        /// <summary>
        /// Read-only view of the live list. It reflects removals as Tick runs.
        /// </summary>
        internal static IReadOnlyList<Orb> All { get { return orbs; } }
        private static readonly List<Orb> orbs = new List<Orb>();

        public static void Cast(int owner, Vec2 position, Vec2 direction)
        {
            Orb orb = new Orb
            {
                Owner = owner,
                Position = position,
                Direction = Vec2.NormalizedSafe(direction),
            };
            orbs.Add(orb);
            orb.Look = VoidOrbLook.Create(orb);
            DebugCasts++;
        }

        public static void Tick(Fix dt)
        {
            if (orbs.Count == 0) return;
            // While time is stopped, orbs neither age, move, pull nor blast.
            if (GameTime.IsTimeStopped()) return;
            DetPhysics ph = DetPhysics.Get();
            if (ph == null) return;

            // Iterates backwards, so RemoveAt on an expired orb leaves the indexes still to visit
            // unchanged.
            for (int i = orbs.Count - 1; i >= 0; i--)
            {
                Orb o = orbs[i];
                // Time runs at the scale found at the orb's position.
                Fix step = dt * PossessionManager.TimeScaleAt(o.Position, -1);
                // Age grows by the scaled step, so at a scale of 0.5 an orb takes twice as many
                // ticks to reach OrbLife.
                o.Age += step;

                if (!o.Stopped)
                {
                    Fix dist = PossessionTuning.OrbSpeed * step;
                    // The ray reaches 0.65 past this step's travel and hits only the wall layer,
                    // so it catches a wall within 0.65 of where the orb would land.
                    RaycastInformation hit = ph.RaycastToClosest(o.Position, o.Direction, dist + (Fix)0.65, (LayerMask)(1 << LayerMask.NameToLayer("wall")));
                    if (hit)
                    {
                        // The orb stops 0.65 short of the hit. A hit at nearDist 2.0 moves it
                        // 1.35; a hit at 0.4 clamps to zero, so the orb stays where it is rather
                        // than backing up.
                        o.Position = o.Position + o.Direction * Fix.Max(Fix.Zero, hit.nearDist - (Fix)0.65);
                        o.Stopped = true;
                    }
                    else
                    {
                        o.Position = o.Position + o.Direction * dist;
                    }
                }

                // Players: every living one outside the owner's side that the
                // freeze ray has not frozen.
                foreach (Player target in ShadowClones.Combatants())
                {
                    if (target == null || !target.IsAlive) continue;
                    if (ShadowClones.SameSide(target.Id, o.Owner)) continue;
                    if (FreezeBridge.IsPlayerFrozen(target.Id)) continue;
                    Vec2 delta = o.Position - target.Position;
                    Fix distance = Vec2.Magnitude(delta);
                    // Targets at or beyond the pull radius are ignored. Those under 0.15 are also
                    // skipped, which keeps the division below away from a near-zero distance.
                    if (distance >= PossessionTuning.OrbPullRadius || distance < (Fix)0.15) continue;

                    // The unit vector toward the orb, times the distance-based strength, times the
                    // scaled step.
                    Vec2 pull = (delta / distance) * PullStrength(distance) * step;
                    SlimeController sc = PlayerKill.SlimeOf(target);
                    if (sc == null) continue;
                    if (sc.gameObject.activeInHierarchy)
                    {
                        // Ungrounding first lets the pull lift a player who is standing.
                        if (sc.playerPhysics.IsGrounded()) sc.playerPhysics.UnGround(true, false);
                        // The accumulated external velocity is capped at magnitude 22.
                        sc.body.externalVelocity = Limit(sc.body.externalVelocity + pull, (Fix)22);
                    }
                    else
                    {
                        // Inactive slime: pull the body of its active
                        // player collision instead.
                        PlayerCollision pc = sc.GetActivePlayerCollision();
                        BoplBody body = pc != null ? pc.GetComponent<BoplBody>() : null;
                        // Only an initialized body is pulled, with its velocity capped at 30.
                        if (body != null && body.HasBeenInitialized) body.velocity = Limit(body.velocity + pull, (Fix)30);
                    }
                    DebugPulls++;
                }

                // Items and projectiles.
                PhysicsBodyList<Circle> circles = ph.circles;
                // Every circle and box body in the physics world is offered to PullItem, which
                // does the filtering.
                for (int c = 0; c < circles.Length; c++)
                    PullItem(o, circles.physicsParents[c].fixTrans, step);
                PhysicsBodyList<Box> boxes = ph.boxes;
                for (int b = 0; b < boxes.Length; b++)
                    PullItem(o, boxes.physicsParents[b].fixTrans, step);

                if (o.Age >= PossessionTuning.OrbLife)
                {
                    // The orb leaves the list before it blasts, so anything Blast triggers no
                    // longer sees it.
                    orbs.RemoveAt(i);
                    Blast(o);
                    // If the list shrank during Blast, i is pulled back to the count so the next
                    // index stays in range.
                    if (i > orbs.Count) i = orbs.Count;
                }
            }
        }

        /// <summary>
        /// The factor is 1.0 at distance 0, 0.675 at half the radius, and approaches 0.35 at the
        /// edge.
        /// </summary>
        private static Fix PullStrength(Fix distance)
        {
            // Heavier close in.
            return PossessionTuning.OrbPull * ((Fix)0.35 + ((Fix.One - (distance / PossessionTuning.OrbPullRadius)) * (Fix)0.65));
        }

        /// <summary>
        /// Scales v down to magnitude max while keeping its direction. A vector already within max
        /// comes back unchanged.
        /// </summary>
        private static Vec2 Limit(Vec2 v, Fix max)
        {
            Fix mag = Vec2.Magnitude(v);
            return mag > max ? v * (max / mag) : v;
        }

        private static void PullItem(Orb o, FixTransform ft, Fix dt)
        {
            if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy) return;
            int layer = ft.gameObject.layer;
            // Only bodies on the item and Projectile layers are pulled.
            if (layer != LayerMask.NameToLayer("item") && layer != LayerMask.NameToLayer("Projectile")) return;
            if (FreezeBridge.IsFrozen(ft.gameObject)) return;
            BoplBody body = ft.GetComponent<BoplBody>();
            if (body == null || !body.HasBeenInitialized) return;
            if (body.magnetGunHolder != null) return;          // in someone's hand

            Vec2 delta = o.Position - body.position;
            Fix dist = Vec2.Magnitude(delta);
            if (dist < (Fix)0.15 || dist >= PossessionTuning.OrbPullRadius) return;

            // Items feel 1.8 times the pull a player would get at the same distance, capped at 45.
            body.velocity = Limit(body.velocity + ((delta / dist) * PullStrength(dist) * dt * (Fix)1.8), (Fix)45);
            DebugItemPulls++;
        }

        private static void Blast(Orb o)
        {
            DebugBlasts++;
            if (o.Look != null) o.Look.Explode();

            // Every living player of another side within the radius.
            List<Player> combatants = new List<Player>(ShadowClones.Combatants());
            for (int i = 0; i < combatants.Count; i++)
            {
                Player target = combatants[i];
                if (target == null || !target.IsAlive) continue;
                if (ShadowClones.SameSide(target.Id, o.Owner)) continue;
                // The reach grows with the target's scale. The squared comparison below avoids a
                // square root.
                Fix radius = PossessionTuning.OrbBlastRadius + (PossessionTuning.BodyRadius * target.Scale);
                if (Vec2.SqrMagnitude(target.Position - o.Position) > radius * radius) continue;
                SlimeController sc = PlayerKill.SlimeOf(target);
                PlayerCollision pc = sc != null ? sc.GetActivePlayerCollision() : null;
                if (pc == null || pc.IsDestroyed) continue;
                // The owner is passed as killer, so the killPlayer patch remaps a clone owner to
                // its root id.
                pc.killPlayer(o.Owner, true, false, default(CauseOfDeath));
            }
        }

        public static void ResetAll()
        {
            for (int i = 0; i < orbs.Count; i++)
            {
                // Only the visuals are destroyed here. The debug counters are left as they are.
                if (orbs[i].Look != null) UnityEngine.Object.Destroy(orbs[i].Look.gameObject);
            }
            orbs.Clear();
        }
    }
}
