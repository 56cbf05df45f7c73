/*
 * Runs computer-controlled shadow copies of a player. Cast builds new Player objects and slime
 * bodies beside the caster, and each one carries copies of the caster's abilities. Every
 * simulation step, PreTick advances each clone through a spawn delay, its lifetime, and Brain.
 * Brain picks a target, plans ability presses, approaches and dodges. Navigate then layers
 * platform routing and dead-end back-outs on top, and the result is forced into the Player's input
 * profile. When its life ends, a clone's body is torn down and its marker arcs back to the owner,
 * refilling the owner's cooldowns. Owner death or round end dissolves clones instead. The static
 * clone list, id map and route table are shared state, and RemoveAll clears them and resets the id
 * counter.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    /// <summary>
    /// Gerçek karakterler; oyuncunun yetenekleriyle ve kendi animasyonlarıyla savaşırlar.
    /// </summary>
    internal static class ShadowClones
    {
        /// <summary>
        /// Counters bumped at the matching events throughout the class; no method in this class
        /// reads them back.
        /// </summary>
        internal static int DebugReturns, DebugRecharges, DebugRoutes, DebugUnstuck, DebugLowCeilings, DebugDeadEnds;
        internal static int DebugSpawned, DebugAbilityUses, DebugJumps, DebugDodges, DebugRecoveries, DebugDissolved;
        internal static int DebugRemoved, DebugBlockedAllyKills, DebugNoRoom, DebugSightJumps;
        /// <summary>
        /// Navigation memory keyed by clone Id. Navigate creates an entry lazily on first use;
        /// SurfaceInput and DebugState only read it, and only RemoveAll clears it.
        /// </summary>
        private static readonly Dictionary<int, Route> routes = new Dictionary<int, Route>();

        /// <summary>
        /// Scratch storage reused by every FindRoute call. The four arrays are parallel to this
        /// list by index, and MaxRoutePlatforms caps how many platforms one search can consider.
        /// </summary>
        private static readonly List<StickyRoundedRectangle> platforms = new List<StickyRoundedRectangle>(MaxRoutePlatforms);
        private static readonly Fix[] routeCosts = new Fix[MaxRoutePlatforms];
        private static readonly int[] routeFirst = new int[MaxRoutePlatforms];
        private static readonly bool[] routeDone = new bool[MaxRoutePlatforms];
        private static readonly Vec2[] routePoints = new Vec2[MaxRoutePlatforms];
        private const int MaxRoutePlatforms = 48;
        /// <summary>
        /// Reads ReviveEffect's private player field so DestroyBody can find the revive effects
        /// that belong to a clone's id.
        /// </summary>
        private static readonly AccessTools.FieldRef<ReviveEffect, Player> revivalPlayerRef = AccessTools.FieldRefAccess<ReviveEffect, Player>("player");
        private static readonly List<Clone> clones = new List<Clone>();
        private static readonly Dictionary<int, Clone> clonesById = new Dictionary<int, Clone>();
        /// <summary>
        /// Clone ids start at 100 and only grow until RemoveAll resets them. Each id doubles as the
        /// clone Player's Id and its slime's playerNumber.
        /// </summary>
        private static int nextCloneId = 100;
        /// <summary>
        /// Per-slot cooldown timers of a slime. Ready treats a slot as usable once its timer is at
        /// least the ability's cooldown. Writing GetCooldown() therefore makes a slot ready at
        /// once, and a smaller value delays it.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, Fix[]> timersRef = AccessTools.FieldRefAccess<SlimeController, Fix[]>("abilityCooldownTimers");
        /// <summary>
        /// Private flag read by RoundInProgress.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameSessionHandler, bool> inProgressRef = AccessTools.FieldRefAccess<GameSessionHandler, bool>("gameInProgress");
        /// <summary>
        /// Shader property ids used by Spawn to tint the copied material. Spawn applies them only
        /// when the material has _ShadowColor.
        /// </summary>
        private static readonly int ShadowId = Shader.PropertyToID("_ShadowColor");
        private static readonly int MainId = Shader.PropertyToID("_MainColor");
        /// <summary>
        /// A value of -1 means not yet initialised, and InitLayers fills these once. wallMask is
        /// the layer bitmask used by every raycast in Hit and Clear.
        /// </summary>
        private static int wallMask = -1, itemLayer = -1, projectileLayer = -1;

        /// <summary>
        /// Per-clone navigation memory. Refresh counts down to the next FindRoute. Still
        /// accumulates time spent without progress, measured from Anchor. BackOut is the retreat
        /// time left, and OpenTime the continuous open-sky time during a retreat. DeadTime,
        /// DeadGround, DeadDir and DeadPoint remember a dead end. TryDir is the direction Anchor
        /// was taken for, Travel the unit direction of the last progress, and Landing the next
        /// platform chosen.
        /// </summary>
        private sealed class Route
        {
            public Fix Refresh, Still, BackOut, OpenTime, DeadTime;
            public int Retreat, DeadDir = 0, TryDir;
            public Vec2 Anchor, Travel, RetreatVec, DeadPoint;
            public StickyRoundedRectangle Landing, DeadGround;
        }

        /// <summary>
        /// Full state of one shadow clone, shared by the spawn, brain, navigation and teardown
        /// code.
        /// </summary>
        internal sealed class Clone
        {
            /// <summary>
            /// Id is the clone's own player id and Owner is the caster's id. Index is the clone's
            /// order within one cast; it staggers the sight-jump cooldown in Approach.
            /// </summary>
            public int Id, Owner, Index;
            public Player Player;
            public SlimeController Slime;
            /// <summary>
            /// Life is the seconds left before the clone returns. SpawnIn is the delay before its
            /// body is spawned.
            /// </summary>
            public Fix Life, SpawnIn;
            /// <summary>
            /// State of the per-clone linear congruential generator advanced by Next.
            /// </summary>
            public uint Rng;
            /// <summary>
            /// Dead is terminal. Returning covers the flight back to the owner, Spawned is set once
            /// Slime.Spawn has run, and BodyRetired makes DestroyBody run only once.
            /// </summary>
            public bool Dead, Spawned, Returning, BodyRetired;
            /// <summary>
            /// ReturnProgress runs from zero up past one over PossessionTuning.CloneReturnTime
            /// seconds. ReturnFrom is where the flight started and ReturnPosition is the current
            /// point on the arc.
            /// </summary>
            public Fix ReturnProgress;
            public Vec2 ReturnFrom, ReturnPosition;
            public Fix DeadAge;
            public AbilityReadyIndicator[] Indicators;
            /// <summary>
            /// Step is the phase inside a Macho plan. Strafe is -1, 0 or 1 and is chosen at random
            /// in Approach.
            /// </summary>
            public int Step, Strafe;
            /// <summary>
            /// Kind of the ability held in Slot while a plan runs.
            /// </summary>
            public Kind Plan;
            /// <summary>
            /// Countdown and accumulator timers in seconds. Most are decremented by the step dt;
            /// Hold, Gap and StrafeTime use GameTime.FixedTimeStep.
            /// </summary>
            public Fix Think, DodgeCool, Gap, Hold, JumpHold, JumpCool, StrafeTime, StuckTime, SightBlocked, SightJumpCooldown;
            /// <summary>
            /// LastPos gives Brain its own velocity estimate. TargetPrev and TargetVel track a
            /// smoothed target velocity used for leading shots.
            /// </summary>
            public Vec2 LastPos, TargetPrev, TargetVel;
            public int LastMove;
            /// <summary>
            /// WantDir is the wished direction fed to SurfaceInput. Goal is the point SurfaceInput
            /// uses to break ties when the wish runs across the surface.
            /// </summary>
            public Vec2 WantDir, Goal;
            /// <summary>
            /// Parallel by index to the slime's abilities list, so Kinds[i] describes the ability
            /// in button slot i.
            /// </summary>
            public Kind[] Kinds = new Kind[0];
            /// <summary>
            /// Every ability object this clone has held, including pickups, so DestroyBody can
            /// remove them all.
            /// </summary>
            public readonly List<AbilityMonoBehaviour> OwnedAbilities = new List<AbilityMonoBehaviour>();
            /// <summary>
            /// The three ability buttons for the current frame. Brain clears them each frame and
            /// the planning code sets them.
            /// </summary>
            public readonly bool[] Buttons = new bool[3];
            /// <summary>
            /// A value of -1 means no target.
            /// </summary>
            public int Target = -1;
            /// <summary>
            /// A value of -1 means no ability plan is running.
            /// </summary>
            public int Slot = -1;
            public Vec2 Aim = Vec2.right;
            /// <summary>
            /// Status label shown by DebugState. Approach keeps it when it starts with the ability
            /// prefix written by PlanAbility.
            /// </summary>
            public string Doing = "-";
        }

        /// <summary>
        /// Describes how the brain drives an ability. KindOf assigns it, and Score, HoldFor and
        /// AimFor switch on it. Never marks abilities the clone must not use.
        /// </summary>
        internal enum Kind
        {
            Never,
            Shot,
            Charge,
            LongCharge,
            Throw,
            Beam,
            Dash,
            Rock,
            Roll,
            Drill,
            Slam,
            Macho,
            Spell,
            Melee,
            Tap,
            Teleport,
            SelfStab
        }

        /// <summary>
        /// Runs after Brain's own movement and may override move and jump. Every 0.35 s it asks
        /// FindRoute for the next platform and steers to its standing point, jumping when CanJump
        /// allows. It measures progress against an anchor position. After more than 0.6 s stuck, or
        /// when facing a gap too low to fit, it starts a timed back-out in the opposite direction
        /// and remembers that spot as a dead end.
        /// </summary>
        private static void Navigate(Clone c, DetPhysics det, Vec2 pos, Vec2 target,
                                     StickyRoundedRectangle ground, bool grounded, Vec2 velocity, bool sight, Fix dt, ref int move, ref bool jump)
        {
            // A new Route starts with zeroed timers, so Refresh drops below zero on this first
            // call and a route search runs at once.
            if (!routes.TryGetValue(c.Id, out var route)) routes[c.Id] = route = new Route { Anchor = pos };
            route.DeadTime -= dt;
            route.Refresh -= dt;
            // With a 1/60 s step, Refresh counts down from 0.35, so a new search runs about every
            // 21 frames.
            if (route.Refresh <= Fix.Zero) { route.Refresh = (Fix)0.35; route.Landing = FindRoute(c, det, pos, target, ground); }

            Fix radius = PossessionTuning.BodyRadius * c.Player.Scale;
            // floorNow means the surface normal's upward part exceeds 0.5, so walls and ceilings
            // do not count as floor.
            Vec2 normal = grounded && ground != null ? ground.currentNormal(pos) : Vec2.up;
            bool floorNow = normal.y > (Fix)0.5;
            // atDeadEnd holds when the clone walks the same way on the same ground as a remembered
            // dead end. It also requires something within 2.8 above a point radius plus 0.6 ahead,
            // which is the low spot that caused the earlier back-out.
            bool atDeadEnd = grounded && move != 0 && floorNow && route.DeadTime > Fix.Zero && ground == route.DeadGround && move == route.DeadDir &&
                            Hit(det, pos + new Vec2((Fix)move * (radius + (Fix)0.6), Fix.Zero), Vec2.up * (Fix)2.8);
            bool edgeAction = false;
            var next = route.Landing;
            // The landing is used only while it is alive, active and different from the ground
            // already underfoot.
            if (next != null && !next.IsDestroyed && next.gameObject.activeInHierarchy && next != ground)
            {
                // Standing point on the next platform at the clone's current x, raised along the
                // surface normal by Top.
                Vec2 to = Top(next, pos.x, c.Player.Scale);
                int dir = to.x >= pos.x ? 1 : -1;
                if (!grounded)
                {
                    Fix horizontal = to.x - pos.x;
                    // When the clone is in the air within 0.6 horizontally of the landing, it
                    // pushes against horizontal speed above 3 to stop overshooting. For example,
                    // horizontal 0.3 with velocity.x 5 gives move -1. Otherwise it steers toward
                    // the landing.
                    move = Fix.Abs(horizontal) < (Fix)0.6
                        ? Fix.Abs(velocity.x) > (Fix)3 ? velocity.x > Fix.Zero ? -1 : 1 : 0 : dir;
                    c.Goal = to;
                }
                else if (!sight || Vec2.SqrMagnitude(target - pos) > (Fix)144 || !GroundAhead(det, pos, move))
                { move = dir; c.Goal = to; if (CanJump(c, det, pos, to) && (Fix.Abs(to.x - pos.x) < (Fix)8 || !GroundAhead(det, pos, move) || atDeadEnd)) { jump = true; edgeAction = true; } }
            }

            // Without a route jump to escape, the clone stops rather than walk into the remembered
            // dead end again.
            if (atDeadEnd && !edgeAction) { move = 0; c.Doing = "cikmazdan uzak duruyor"; }

            c.WantDir = new Vec2(move, Fix.Zero);
            // Progress is tracked only while walking on the ground and not already backing out.
            if (grounded && move != 0 && route.BackOut <= Fix.Zero)
            {
                // wallAhead probes from just off the surface to 1.4 ahead at a height of 0.25.
                // above looks 2.8 straight up. A wall triggers a jump only when there is headroom.
                bool wallAhead = !Clear(det, pos + normal * (Fix)0.25, pos + new Vec2((Fix)move * (Fix)1.4, (Fix)0.25));
                bool above = !Clear(det, pos, pos + Vec2.up * (Fix)2.8);
                if (wallAhead && !above) jump = true;
                // A change of direction restarts the stillness measurement from the current
                // position.
                if (move != route.TryDir) { route.TryDir = move; route.Anchor = pos; route.Still = Fix.Zero; }
                // Moving more than 0.6 from the anchor (0.36 is 0.6 squared) counts as progress.
                // Travel records that direction, the anchor moves up, and Still resets.
                if (Vec2.SqrMagnitude(pos - route.Anchor) > (Fix)0.36) { route.Travel = Vec2.NormalizedSafe(pos - route.Anchor); route.Anchor = pos; route.Still = Fix.Zero; }
                else route.Still += dt;
                // Each of these adds another dt, so Still can grow by up to three dt per frame. In
                // the worst case the 0.6 s threshold is then reached in 0.2 s. One case is a
                // blocked wall with no headroom; the other is the ground's closest point lying
                // nearer than 0.7 body radii.
                if (wallAhead && above) route.Still += dt;
                Fix edgeReach = radius * (Fix)0.7;
                if (ground != null && Vec2.SqrMagnitude(ground.GetClosestPoint(pos) - pos) < edgeReach * edgeReach)
                    route.Still += dt;
                if (route.Still > (Fix)0.6) StartBackOut(route, pos, move, ground);
                // Any ceiling within 2.8 cancels a jump that would hit it.
                if (above) jump = false;
            }
            else if (move == 0)
            {
                route.Anchor = pos; route.Still = Fix.Zero; route.TryDir = 0;
            }

            if (grounded && ground != null)
            {
                // Something along the normal within half a radius plus 1.3 means there is no room
                // to jump off this surface.
                if (Hit(det, pos + normal * (radius * (Fix)0.5), normal * (radius * (Fix)0.5 + (Fix)1.3))) jump = false;
                if (move != 0 && floorNow && route.BackOut <= Fix.Zero)
                {
                    Vec2 aheadTop = pos + new Vec2((Fix)move * (radius + (Fix)0.55), Fix.Zero);
                    // A gap is too low when the path ahead at body height is open but there is
                    // something within radius plus 0.45 above the point ahead. The clone backs out
                    // rather than wedge itself in.
                    if (!Hit(det, pos, aheadTop - pos) && Hit(det, aheadTop, normal * (radius + (Fix)0.45)))
                    {
                        DebugLowCeilings++;
                        StartBackOut(route, pos, move, ground);
                    }
                }
            }

            // During a back-out this block overrides move, WantDir and jump on every frame.
            if (route.BackOut > Fix.Zero)
            {
                route.BackOut -= dt;
                bool openAbove = !Hit(det, pos, Vec2.up * (Fix)3.2);
                // OpenTime counts only continuous time with 3.2 clear above while on floor, and
                // any interruption resets it.
                route.OpenTime = openAbove && floorNow ? route.OpenTime + dt : Fix.Zero;
                // The clone retreats only when airborne, clinging to a non-floor surface, or when
                // floor exists ahead in the retreat direction. Otherwise it stands still instead
                // of walking off a ledge.
                bool safeRetreat = !grounded || !floorNow || GroundAhead(det, pos, route.Retreat);
                move = safeRetreat ? route.Retreat : 0;
                c.WantDir = safeRetreat ? route.RetreatVec : Vec2.zero;
                jump = false;
                c.Doing = "dar yerden geri cikiyor";
                if (Vec2.SqrMagnitude(pos - route.Anchor) > (Fix)0.25) { route.Anchor = pos; route.Still = Fix.Zero; }
                else route.Still += dt;
                // When the clone has been stuck on a wall or ceiling for over 0.5 s and has room
                // along the normal, it jumps to detach and restarts the stillness count.
                if (grounded && !floorNow && route.Still > (Fix)0.5 && !Hit(det, pos + normal * (radius * (Fix)0.5), normal * (radius * (Fix)0.5 + (Fix)1.3))) { jump = true; route.Still = Fix.Zero; c.Doing = "duvardan kopuyor"; }
                // The back-out ends after 0.3 s of open sky, when retreating is unsafe, or when
                // its 2.5 s run out. DeadTime is kept at no less than 8 so the dead end stays
                // avoided. Refresh set to zero forces a fresh route search on the next call.
                if (route.OpenTime > (Fix)0.3 || !safeRetreat || route.BackOut <= Fix.Zero)
                {
                    route.DeadTime = Fix.Max(route.DeadTime, 8); route.BackOut = Fix.Zero; route.Refresh = Fix.Zero; route.Anchor = pos;
                    jump = grounded && openAbove; // sağlam bir yer buldu: zıpla ve yeniden rota uydur
                }
            }
        }

        /// <summary>
        /// Starts a 2.5 s retreat opposite to move and records the ground, direction and point as a
        /// dead end for 10 s. The retreat vector blends the reverse of the last progress direction
        /// with half a unit opposite the move. For example, Travel (1,0) with move 1 gives
        /// (-1.5,0), which normalizes to (-1,0). If the blend cancels to zero, it falls back to the
        /// pure opposite direction.
        /// </summary>
        private static void StartBackOut(Route route, Vec2 pos, int move, StickyRoundedRectangle ground)
        {
            route.BackOut = (Fix)2.5; route.OpenTime = Fix.Zero; route.Retreat = -move;
            route.Still = Fix.Zero;
            route.Refresh = Fix.Zero;
            route.RetreatVec = Vec2.NormalizedSafe(-route.Travel + new Vec2((Fix)(-move) * (Fix)0.5, Fix.Zero));
            if (route.RetreatVec == Vec2.zero) route.RetreatVec = new Vec2(-move, Fix.Zero);
            route.DeadGround = ground; route.DeadDir = move; route.DeadPoint = pos; route.DeadTime = 10;
            DebugUnstuck++; DebugDeadEnds++;
        }

        /// <summary>
        /// Turns the horizontal wish into a stick direction along the surface the slime clings to.
        /// In the air, or without a body, it returns plain left or right. On a surface it projects
        /// WantDir onto the surface's forward direction and pushes one way or the other.
        /// </summary>
        private static Vec2 SurfaceInput(Clone c, SlimeController s, StickyRoundedRectangle ground, bool grounded, Vec2 pos, int move)
        {
            if (!grounded || ground == null || s == null || s.IsDestroyed) return new Vec2((Fix)move, Fix.Zero);
            Vec2 wanted = c.WantDir;
            if (wanted == Vec2.zero) return Vec2.zero;
            Vec2 dir = ground.forwardsDirection(s.body);
            // back can be true only when a route exists. The route lookup may fail for a clone
            // that has never had a target, which leaves route null.
            bool back = routes.TryGetValue(c.Id, out var route) && route.BackOut > Fix.Zero;
            Fix side = Vec2.Dot(wanted, dir);
            // A wish nearly across the surface (projection below 0.3), such as a horizontal wish
            // on a vertical wall, picks its side from the goal. While backing out, it picks the
            // side away from the dead point instead.
            if (Fix.Abs(side) < (Fix)0.3)
            {
                side = back ? Vec2.Dot(pos - route.DeadPoint, dir) : Vec2.Dot(c.Goal - pos, dir);
                // If the dead point lies almost directly across, the side is chosen away from the
                // goal instead.
                if (back && Fix.Abs(side) < (Fix)0.05) side = -Vec2.Dot(c.Goal - pos, dir);
            }
            if (side == Fix.Zero) return Vec2.zero;
            Vec2 push = side > Fix.Zero ? dir : -dir;
            // Outside a back-out, a tie-broken push toward a remembered dead end within 4 units
            // (16 is 4 squared) is reversed. This is so a clone clinging to a surface does not
            // creep back into it.
            if (!back && route != null && route.DeadTime > Fix.Zero && Vec2.SqrMagnitude(route.DeadPoint - pos) < (Fix)16 &&
                Vec2.Dot(push, route.DeadPoint - pos) > Fix.Zero && Fix.Abs(Vec2.Dot(wanted, dir)) < (Fix)0.3)
                push = -push;
            return push;
        }

        /// <summary>
        /// Builds a one-line status string for logging. The ability field shows the name of the
        /// last active ability object found.
        /// </summary>
        internal static string DebugState(Clone c)
        {
            var s = c.Slime;
            bool alive = s != null && !s.IsDestroyed && s.gameObject.activeInHierarchy;
            bool grounded = alive && s.playerPhysics.IsGrounded();
            var ground = grounded ? s.playerPhysics.getAttachedGround() : null;
            routes.TryGetValue(c.Id, out var route);
            string ability = "-";
            if (s != null && !s.IsDestroyed && s.abilities != null)
                foreach (var ab in s.abilities) if (ab != null && !ab.IsDestroyed && ab.gameObject.activeInHierarchy)
                    ability = ab.gameObject.name;
            return $"canli {c.Player.IsAlive} ({c.Player.CauseOfDeath}) donmus {SelfStab.FreezeBridge.IsPlayerFrozen(c.Id)} form {ability} plan {c.Slot}/{c.Plan} donus {c.Returning} govde {alive} yerde {grounded} zemin {(ground != null ? ground.GetInstanceID().ToString() : "-")} hareket {c.LastMove} durgun {(route != null ? (float)route.Still : 0f):0.00} geri {(route != null ? (float)route.BackOut : 0f):0.00} hedef {c.Target}";
        }

        /// <summary>
        /// Finds the platform point closest to a probe 100 units above the platform's centre at the
        /// given x, which lands on its upper side. It then lifts that point 0.85 times scale along
        /// the surface normal, giving a point where a body can stand.
        /// </summary>
        private static Vec2 Top(StickyRoundedRectangle p, Fix x, Fix scale)
        {
            Vec2 point = p.GetClosestPoint(new Vec2(x, p.rr.position.y + 100));
            return point + p.currentNormal(point) * ((Fix)0.85 * scale);
        }

        /// <summary>
        /// Searches over platforms in the style of Dijkstra's algorithm and returns the first
        /// platform to jump to, or null. Platforms reachable by CanJump from the clone are seeded
        /// with their straight distance. Each settled platform is scored as 0.35 times its path
        /// cost plus the distance from its standing point under the target to the target, and the
        /// lowest score becomes the goal. Each hop between platforms costs its length plus one. For
        /// example, a direct hop of 5 whose top lies 2 from the target scores 1.75 + 2 = 3.75.
        /// </summary>
        private static StickyRoundedRectangle FindRoute(Clone c, DetPhysics det, Vec2 pos, Vec2 target, StickyRoundedRectangle current)
        {
            platforms.Clear();

            var all = det.roundedRects;
            // At most MaxRoutePlatforms (48) usable platforms are gathered, in the order the
            // physics world lists them.
            for (int i = 0; i < all.Length && platforms.Count < MaxRoutePlatforms; i++)
            {
                var adapter = all.physicsParents[i].fixTrans;
                if (adapter == null || adapter.IsDestroyed || !adapter.gameObject.activeInHierarchy) continue;
                var p = adapter.GetComponent<StickyRoundedRectangle>();
                if (p == null || p.rr == null || DarkSpells.IsThorny(p, c.Id)) continue; // dikeni kasıtlı atlatma
                Vec2 top = Top(p, pos.x, c.Player.Scale);
                // Off space levels, a platform whose standing point is less than one unit above
                // the water is skipped.
                if (Constants.leveltype != LevelType.space && top.y < SceneBounds.WaterHeight + Fix.One) continue;
                platforms.Add(p);
            }

            int n = platforms.Count;
            // Aliases to the static scratch arrays. Only the first n entries are reset and used.
            var cost = routeCosts;
            var first = routeFirst;
            var done = routeDone;
            var targetTops = routePoints;

            for (int i = 0; i < n; i++)
            {
                targetTops[i] = Top(platforms[i], target.x, c.Player.Scale);
                cost[i] = Fix.MaxValue;
                first[i] = -1;
                done[i] = false;

                Vec2 from = Top(platforms[i], pos.x, c.Player.Scale);
                // The current ground is never a first hop, and a directly reachable platform is
                // its own first hop.
                if (platforms[i] != current && CanJump(c, det, pos, from)) { cost[i] = Vec2.Distance(pos, from); first[i] = i; }
            }

            int goal = -1;
            Fix goalScore = Fix.MaxValue;
            for (int iter = 0; iter < n; iter++)
            {
                int u = -1;
                for (int i = 0; i < n; i++)
                    if (!done[i] && cost[i] < Fix.MaxValue && (u < 0 || cost[i] < cost[u])) u = i;
                if (u < 0) break;
                done[u] = true;

                Fix score = cost[u] * (Fix)0.35 + Vec2.Distance(targetTops[u], target);
                if (score < goalScore) { goalScore = score; goal = u; }

                for (int v = 0; v < n; v++)
                {
                    if (done[v] || platforms[v] == current) continue;
                    // The hop takes off from u below v's target-side standing point and lands on v
                    // straight above or below that take-off x.
                    Vec2 from = Top(platforms[u], targetTops[v].x, c.Player.Scale);
                    Vec2 to = Top(platforms[v], from.x, c.Player.Scale);
                    if (!CanJump(c, det, from, to)) continue;

                    Fix step = cost[u] + Vec2.Distance(from, to) + Fix.One;
                    // first[v] inherits u's first hop, so the returned platform is the first step
                    // of the cheapest path to the goal.
                    if (step < cost[v]) { cost[v] = step; first[v] = first[u]; }
                }
            }

            if (goal < 0 || first[goal] < 0) return null;
            DebugRoutes++;
            return platforms[first[goal]];
        }

        /// <summary>
        /// Approximates a jump from one point to another. The move is rejected beyond 11 across or
        /// 5.5 up (16 and 9 on space levels), or more than 18 down. The code then samples 8
        /// straight segments of a path with an extra arch of 16·t·(1−t), which peaks at 4 at
        /// mid-flight, and requires each segment to be clear of walls. For example, from (0,0) to
        /// (8,2), the midpoint sample is (4,5).
        /// </summary>
        private static bool CanJump(Clone c, DetPhysics det, Vec2 from, Vec2 to)
        {
            Vec2 d = to - from;
            Fix dx = Constants.leveltype == LevelType.space ? (Fix)16 : (Fix)11;
            Fix dy = Constants.leveltype == LevelType.space ? (Fix)9 : (Fix)5.5;
            if (Fix.Abs(d.x) > dx || d.y > dy || d.y < -(Fix)18) return false;

            Vec2 prev = from;
            for (int i = 1; i <= 8; i++)
            {
                Fix t = (Fix)i / (Fix)8;
                Vec2 now = from + d * t + Vec2.up * ((Fix)16 * t * (Fix.One - t));
                if (!Clear(det, prev, now)) return false;
                prev = now;
            }
            return true;
        }

        /// <summary>
        /// Tears down everything tied to the clone's id, once, guarded by BodyRetired. It mutes the
        /// Player and clears its revive state. It then destroys revive effects, particles and
        /// position indicators carrying this id, every slime whose playerNumber matches along with
        /// their abilities and ready indicators, and the clone's own indicators. The Player object
        /// itself stays, so a returning clone can still be moved.
        /// </summary>
        private static void DestroyBody(Clone c)
        {
            if (c.BodyRetired) return;
            c.BodyRetired = true;
            var pl = c.Player;
            if (pl != null)
            {
                pl.ignoreAllInputs = true;
                // Zeroes lives and clears the extra life, respawn positions and revive instance,
                // which removes every revive source the Player holds.
                pl.playersAndClonesStillAlive = 0;
                pl.stillAliveThisRound = false;
                pl.ExtraLife = ReviveStatus.Empty;
                foreach (var pos in pl.RespawnPositions) if (pos != null && !pos.IsDestroyed) pos.End();
                pl.RespawnPositions.Clear();
                pl.ReviveInstance = null;
            }
            // Scene-wide searches that include inactive objects, matched by the clone's id.
            var reviveFx = UnityEngine.Object.FindObjectsOfType<ReviveEffect>(true);
            for (int i = 0; i < reviveFx.Length; i++)
                if (!reviveFx[i].IsDestroyed &&
                    revivalPlayerRef.Invoke(reviveFx[i])?.Id == c.Id)
                    Updater.DestroyFix(reviveFx[i].gameObject);
            var parts = UnityEngine.Object.FindObjectsOfType<ReviveParticle>(true);
            for (int i = 0; i < parts.Length; i++) if (!parts[i].IsDestroyed && parts[i].GetPlayerId() == c.Id) Updater.DestroyFix(parts[i].gameObject);
            var indicators = UnityEngine.Object.FindObjectsOfType<RevivePositionIndicator>(true);
            for (int i = 0; i < indicators.Length; i++) if (!indicators[i].IsDestroyed && indicators[i].GetPlayerId() == c.Id) indicators[i].End();
            var bodies = UnityEngine.Object.FindObjectsOfType<SlimeController>(true);
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] == null || bodies[i].playerNumber != c.Id) continue;
                // The body is disabled at once, separately from its destroy call.
                bodies[i].enabled = false;
                if (bodies[i].abilities != null)
                    foreach (var a in bodies[i].abilities)
                        if (a != null && !a.IsDestroyed) Updater.DestroyFix(a.gameObject);
                if (bodies[i].AbilityReadyIndicators != null)
                    foreach (var r in bodies[i].AbilityReadyIndicators)
                        if (r != null) UnityEngine.Object.Destroy(r.gameObject);
                if (!bodies[i].IsDestroyed) Updater.DestroyFix(bodies[i].gameObject);
            }
            foreach (var a in c.OwnedAbilities) if (a != null && !a.IsDestroyed) Updater.DestroyFix(a.gameObject);
            c.OwnedAbilities.Clear();
            pl?.CurrentAbilities.Clear();

            if (c.Indicators != null)
                foreach (var ind in c.Indicators)
                    if (ind != null) UnityEngine.Object.Destroy(ind.gameObject);
        }

        /// <summary>
        /// Starts the flight home from the current position. Input is cut and the body destroyed
        /// before the visual effect starts, so only the Player marker travels.
        /// </summary>
        private static void BeginReturn(Clone c)
        {
            c.Returning = true; c.ReturnFrom = c.ReturnPosition = c.Player.Position;
            c.Player.ignoreAllInputs = true;
            c.Player.playersAndClonesStillAlive = 0;
            DestroyBody(c);
            ShadowCloneLook.OnReturn(c);
        }

        private static void TickReturn(Clone c, Player owner, Fix dt)
        {
            // Progress grows by dt divided by the return time. The target is the owner's current
            // position, so the arc follows an owner who keeps moving.
            c.ReturnProgress += dt / PossessionTuning.CloneReturnTime;
            Fix p = Fix.Clamp01(c.ReturnProgress);
            // Linear travel plus an arch of 6·p·(1−p), which is 1.5 units high at p = 0.5 and zero
            // at both ends.
            c.ReturnPosition = c.ReturnFrom + (owner.Position - c.ReturnFrom) * p + Vec2.up * ((Fix)6 * p * (Fix.One - p));
            c.Player.Position = c.ReturnPosition;
            if (p < Fix.One) return;

            // On arrival the clone becomes Dead, and PreTick's dead branch keeps it inert from
            // then on.
            c.Returning = false; c.Dead = true; DebugReturns++;
            Recharge(owner);
            ShadowCloneLook.OnRejoin(c, (Vector2)owner.Position);
        }

        /// <summary>
        /// Sets each of the owner's timers to its ability's cooldown, which Ready treats as ready.
        /// The loop is bounded by both the timer array and the ability list.
        /// </summary>
        private static void Recharge(Player owner)
        {
            var s = MiraVia.Shared.PlayerKill.SlimeOf(owner);
            if (s == null || s.IsDestroyed) return;
            var timers = timersRef.Invoke(s);
            if (timers == null) return;
            for (int i = 0; i < timers.Length && i < s.abilities.Count; i++)
                if (s.abilities[i] != null) timers[i] = s.abilities[i].GetCooldown();
            DebugRecharges++;
        }

        // ---------------- Dışarıdan ----------------

        internal static IReadOnlyList<Clone> All => clones;
        /// <summary>
        /// True while any clone is listed, including dead ones that are not yet removed.
        /// </summary>
        public static bool Any => clones.Count > 0;

        /// <summary>
        /// Returns null for any id that is not a registered clone.
        /// </summary>
        public static Clone Find(int id)
        {
            if (!clonesById.TryGetValue(id, out var c)) return null;
            return c;
        }

        public static bool IsClone(int id)
        {
            return Find(id) != null;
        }

        /// <summary>
        /// Maps a clone id to its owner's id and leaves every other id unchanged. Only one level of
        /// ownership is followed.
        /// </summary>
        public static int Root(int id)
        {
            var c = Find(id);
            return c != null ? c.Owner : id;
        }

        /// <summary>
        /// Two ids are allies when they are equal, share a root, or their roots' players are on the
        /// same team. For example, clone 101 of player 1 and player 1 both have root 1.
        /// </summary>
        public static bool SameSide(int a, int b)
        {
            if (a == b || Root(a) == Root(b)) return true;
            var ph = PlayerHandler.Get();
            var pa = ph?.GetPlayer(Root(a));
            var pb = ph?.GetPlayer(Root(b));
            return pa != null && pb != null && pa.Team == pb.Team;
        }

        /// <summary>
        /// Lazy sequence: every real player first, then each clone that is neither returning nor
        /// dead. Callers that loop twice walk it twice.
        /// </summary>
        internal static IEnumerable<Player> Combatants()
        {
            foreach (var p in PlayerHandler.Get().PlayerList()) yield return p;
            for (int i = 0; i < clones.Count; i++)
                if (!clones[i].Returning && !clones[i].Dead) yield return clones[i].Player;
        }

        private static GameSessionHandler Session()
        {
            // Reads GameSessionHandler's private static selfRef through reflection on each call.
            return Traverse.Create(typeof(GameSessionHandler)).Field("selfRef").GetValue<GameSessionHandler>();
        }

        // ---------------- Doğum ----------------

        public static int Cast(int owner, Vec2 at)
        {
            // Returns how many clones were made, or 0 when the session, player or body is missing.
            var handler = PlayerHandler.Get();
            var gsh = Session();
            var player = handler?.GetPlayer(owner);
            var body = player != null ? MiraVia.Shared.PlayerKill.SlimeOf(player) : null;
            if (gsh == null || player == null || body == null) return 0;
            // A caster gets one set at a time. Returning clones are not yet Dead, so they also
            // block a new cast.
            foreach (var c in clones) if (c.Owner == owner && !c.Dead) return 0;

            // SafeSpawn's raycasts need wallMask.
            InitLayers();
            Vec2 side = Vec2.right, up = Vec2.up;
            var ground = body.playerPhysics != null ? body.playerPhysics.getAttachedGround() : null;
            // On ground, side runs along the surface, perpendicular to its normal, so clones
            // spread along a wall or slope rather than strictly left and right.
            if (ground != null) { up = ground.currentNormal(at); side = -Vec2.MulByNegI(up); }

            var made = new List<Clone>();
            for (int i = 0; i < PossessionTuning.Clones; i++)
            {
                int id = FreeId();
                // FreeId only counts upward, so this branch is never taken.
                if (id < 0) { DebugNoRoom++; break; } // tüm dilimler dolu
                // The first clone prefers the negative side and later ones the positive side.
                // SafeSpawn tries the other side only on its second pass.
                Fix s = i == 0 ? -Fix.One : Fix.One;
                Vec2 pos = SafeSpawn(GetDet(), at, side, up, s, player.Scale, made);
                var c = Spawn(gsh, player, id, pos, i);
                // Passing made into SafeSpawn keeps later clones off the spots already taken.
                if (c != null) made.Add(c);
            }
            ShadowCloneLook.OnCast(owner, (Vector2)at, made);
            return made.Count;
        }

        private static DetPhysics GetDet()
        {
            return DetPhysics.Get();
        }

        /// <summary>
        /// Tries six distances along side from a point 0.3 above the cast spot, in the listed
        /// order: preferred direction first, then the opposite. A spot is rejected if it lies
        /// within about 1.1 of a clone just placed (1.2 is a squared distance), if the straight
        /// line from the centre hits a wall, or if a wall lies in the column above it. Without a
        /// physics world, or when every spot fails, it returns the centre.
        /// </summary>
        private static Vec2 SafeSpawn(DetPhysics det, Vec2 at, Vec2 side, Vec2 up, Fix s, Fix scale, List<Clone> made)
        {
            Fix[] offsets = { (Fix)1.9, (Fix)2.8, (Fix)3.7, (Fix)1.2, (Fix)4.6, (Fix)5.6 };
            Vec2 center = at + up * (Fix)0.3;
            for (int pass = 0; pass < 2; pass++)
            {
                Fix sign = pass == 0 ? s : -s;
                foreach (var off in offsets)
                {
                    Vec2 p = center + side * sign * off;
                    bool taken = false;
                    foreach (var m in made) if (Vec2.SqrMagnitude(m.Player.Position - p) < (Fix)1.2) taken = true;
                    if (taken || det == null) continue;
                    Fix r = PossessionTuning.BodyRadius * scale;
                    // The second ray is cast from r plus 2.4 above the spot down to the spot
                    // itself, so a ceiling just over the body also rejects it.
                    if (!Hit(det, center, p - center) && !Hit(det, p + up * (r + (Fix)2.4), -up * (r + (Fix)2.4)))
                        return p;
                }
            }
            return center;
        }

        /// <summary>
        /// Casts against walls and terrain only. A delta of 0.01 or less counts as no hit.
        /// </summary>
        internal static bool Hit(DetPhysics det, Vec2 from, Vec2 delta)
        {
            Fix distance = Vec2.Magnitude(delta);
            if (distance <= (Fix)0.01) return false;
            var hit = det.RaycastToClosest(from, delta / distance, distance, wallMask);
            return hit && hit.nearDist <= distance;
        }

        private static int FreeId()
        {
            return nextCloneId++;
        }

        /// <summary>
        /// Builds the clone's Player, slime body, ability instances and three ready indicators, and
        /// registers the clone before the body exists. Owner abilities are matched to catalog
        /// prefabs by object name. The slime is instantiated here but not spawned; PreTick does
        /// that after SpawnIn runs out.
        /// </summary>
        private static Clone Spawn(GameSessionHandler gsh, Player owner, int id, Vec2 pos, int index)
        {
            var abilities = new List<GameObject>();
            var icons = new List<Sprite>();
            var main = MiraVia.Shared.PlayerKill.SlimeOf(owner);
            var catalog = SteamManager.instance.abilityIcons.sprites;
            for (int i = 0; main != null && i < main.abilities.Count; i++)
            {
                var ab = main.abilities[i];
                if (ab == null || ab.IsDestroyed) continue;
                if (ab.GetComponent<PossessionMark>() != null) continue; // zincirleme fırlatma yapmasın
                // Unity instance names end in "(Clone)". Stripping it lets the owner's ability
                // match the prefab name, and only the first matching catalog entry is taken.
                string wanted = ab.gameObject.name.Replace("(Clone)", "").Trim();
                foreach (var it in catalog)
                {
                    var go = it.associatedGameObject;
                    if (go == null || go.name != wanted) continue;
                    abilities.Add(go);
                    icons.Add(it.sprite);
                    break;
                }
            }

            // The clone's team is the owner's, so SameSide treats them as allies. The material is
            // a new copy, so the tint below changes only the clone.
            var player = new Player(id, owner.Team)
            {
                IsLocalPlayer = false,
                Color = new Material(owner.Color),
                Abilities = abilities,
                AbilityIcons = icons,
                CurrentAbilities = new List<GameObject>(),
                playersAndClonesStillAlive = 1,
                SpawnPosition = pos,
                Position = pos,
                CauseOfDeath = CauseOfDeath.SELF_ON_DEATH,
                UsesKeyboardAndMouse = true,
                Scale = owner.Scale
            };
            if (player.Color.HasProperty(ShadowId))
            {
                player.Color.SetColor(ShadowId, new Color(0.17f, 0.05f, 0.27f, 1f));
                player.Color.SetColor(MainId, new Color(0.07f, 0.01f, 0.12f, 1f));
            }

            var clone = new Clone { Id = id, Owner = owner.Id, Index = index, Player = player };
            clones.Add(clone);
            // Dictionary.Add throws on a repeated id. Ids from FreeId increase until RemoveAll
            // resets both tables together.
            clonesById.Add(id, clone);

            var slime = FixTransform.InstantiateFixed(gsh.PlayerPrefab, pos);
            slime.playerNumber = id;
            slime.transform.SetParent(gsh.playerSpawnsRoot.transform);
            slime.GetPlayerSprite().sprite = null;
            slime.GetPlayerSprite().material = player.Color;
            var list = new List<AbilityMonoBehaviour>();
            var kinds = new Kind[abilities.Count];
            for (int i = 0; i < abilities.Count; i++)
            {
                // Each ability is instantiated at the origin and left inactive. Kinds,
                // CurrentAbilities and slime.abilities are filled in the same order, so index i
                // means the same ability in all three.
                var inst = FixTransform.InstantiateFixed(abilities[i], Vec2.zero);
                inst.SetActive(false);
                player.CurrentAbilities.Add(inst);
                list.Add(inst.GetComponent<AbilityMonoBehaviour>());
                clone.OwnedAbilities.Add(list[list.Count - 1]);
                kinds[i] = KindOf(inst);
            }
            slime.abilities = list;

            // Always three entries. Slots past the session's indicator count stay null, and
            // DestroyBody skips null entries.
            var indicators = new AbilityReadyIndicator[3];
            for (int i = 0; i < 3 && i < gsh.AbilityReadyIndicators.Count; i++)
            {
                indicators[i] = UnityEngine.Object.Instantiate(gsh.AbilityReadyIndicators[i], gsh.playerSpawnsRoot.transform).GetComponent<AbilityReadyIndicator>();
                indicators[i].Init();
                indicators[i].SetColor(new Color(0.45f, 0.15f, 0.75f, 1f));
                indicators[i].GetComponent<FollowTransform>().Leader = slime.transform;
                indicators[i].gameObject.SetActive(false);
                if (i < icons.Count && icons[i] != null) indicators[i].SetSprite(icons[i], true);
            }
            slime.AbilityReadyIndicators = indicators;

            clone.Slime = slime;
            clone.Kinds = kinds;
            clone.Life = PossessionTuning.CloneLife;
            // The body appears 0.08 s after the cast.
            clone.SpawnIn = (Fix)0.08;
            // The seed mixes both ids with the low 16 bits of the tick count. For example, id 100,
            // owner 1 and tick 0 give 791900 + 104729 = 896629.
            clone.Rng = (uint)(id * 7919 + owner.Id * 104729 + (Updater.SimulationTicks & 0xffff));
            clone.LastPos = clone.TargetPrev = pos;
            clone.Indicators = indicators;

            DebugSpawned++;
            return clone;
        }

        /// <summary>
        /// Runs when a slime with a clone's id gains abilities. New objects join OwnedAbilities so
        /// teardown removes them too. For the clone's own slime, Kinds and Indicators are rebuilt,
        /// and a running plan is ended because its Slot index refers to the old list.
        /// </summary>
        internal static void OnAbilityPickup(SlimeController slime)
        {
            var c = Find(slime.playerNumber);
            if (c == null || c.Dead || c.BodyRetired || slime.abilities == null) return;
            foreach (var ab in slime.abilities)
                if (ab != null && !ab.IsDestroyed && !c.OwnedAbilities.Contains(ab)) c.OwnedAbilities.Add(ab);
            if (slime != c.Slime) return;
            c.Kinds = new Kind[slime.abilities.Count];
            for (int i = 0; i < c.Kinds.Length; i++)
            { var ab = slime.abilities[i]; c.Kinds[i] = ab != null && !ab.IsDestroyed ? KindOf(ab.gameObject) : Kind.Never; }
            c.Indicators = slime.AbilityReadyIndicators;
            if (c.Slot >= 0) EndPlan(c);
        }

        /// <summary>
        /// The first matching check wins, so order matters: an object with both Teleport and
        /// GunTransform counts as Teleport. Platform abilities map to Never, and anything
        /// unrecognised is treated as a simple Tap.
        /// </summary>
        internal static Kind KindOf(GameObject go)
        {
            if (go == null) return Kind.Never;
            if (go.GetComponent<PossessionMark>() != null) return Kind.Never;
            if (go.GetComponent("SelfStabMark") != null) return Kind.SelfStab; // referans derlenmiyor, isimle bakıyoruz
            if (go.GetComponent<Teleport>() != null) return Kind.Teleport;
            if (go.GetComponent("CancerBeamGun") != null) return Kind.LongCharge; // referans derlenmiyor, isimle bakıyoruz
            if (go.GetComponent<GunTransform>() != null || go.GetComponent<MagnetGun>() != null) return Kind.Shot;
            if (go.GetComponent<BowTransform>() != null || go.GetComponent<SparkShot>() != null || go.GetComponent<UseOrb>() != null) return Kind.Charge;
            if (go.GetComponent<ThrowItem2>() != null || go.GetComponent<ThrowItem>() != null || go.GetComponent<ThrowFireball>() != null) return Kind.Throw;
            if (go.GetComponent<Beam>() != null) return Kind.Beam;
            if (go.GetComponent<Dash>() != null) return Kind.Dash;
            if (go.GetComponent<BounceBall>() != null) return Kind.Rock;
            if (go.GetComponent<Roll>() != null) return Kind.Roll;
            if (go.GetComponent<Drill>() != null) return Kind.Drill;
            if (go.GetComponent<MeteorSmash>() != null) return Kind.Slam;
            if (go.GetComponent<MachoThrow2>() != null) return Kind.Macho;
            if (go.GetComponent<CastSpell>() != null) return Kind.Spell;
            if (go.GetComponent<Katana>() != null) return Kind.Melee;
            if (go.GetComponent<PlatformTransform>() != null || go.GetComponent<ControlPlatform>() != null) return Kind.Never;
            return Kind.Tap;
        }

        private static void InitLayers()
        {
            // One-shot setup. Layer names that do not exist return -1 and are left out of the
            // mask. For example, if "wall" were layer 8, it would add bit 256.
            if (wallMask != -1) return;
            GameLayers.Init();
            wallMask = 0;
            foreach (var name in new[] { "wall", "LethalTerrain", "NonLethalTerrain" })
            {
                int l = LayerMask.NameToLayer(name);
                if (l >= 0) wallMask |= 1 << l;
            }
            itemLayer = LayerMask.NameToLayer("item");
            projectileLayer = LayerMask.NameToLayer("Projectile");
        }

        /// <summary>
        /// Advances every clone by one step, in this order: dead clones keep their body cleared and
        /// age; the Player updates; a clone whose Player is gone or dead is marked dead; a clone
        /// whose owner is gone or dead dissolves. Then come the spawn delay and the time-stop
        /// check, then the return flight, then the freeze check, and then life drain, Brain and
        /// input processing.
        /// </summary>
        public static void PreTick(Fix dt)
        {
            if (clones.Count == 0) return;
            InitLayers();
            var det = DetPhysics.Get();
            var handler = PlayerHandler.Get();
            if (det == null || handler == null) return;

            bool frozen = GameTime.IsTimeStopped();
            for (int ci = 0; ci < clones.Count; ci++)
            {
                var c = clones[ci];
                if (c.Dead)
                {
                    // DestroyBody returns at once after the first time, so repeating it each step
                    // costs only the flag check.
                    DestroyBody(c);
                    c.DeadAge += dt;
                    continue;
                }

                var p = c.Player;
                p?.UpdatePlayer(dt);
                // A returning clone's Player may already be dead without the clone being marked
                // Dead.
                if (p == null || (!p.IsAlive && !c.Returning)) { MarkDead(c); continue; }

                var owner = handler.GetPlayer(c.Owner);
                if (owner == null || !owner.IsAlive) { Dissolve(c); continue; }

                if (!c.Spawned)
                {
                    c.SpawnIn -= dt;
                    if (c.SpawnIn > Fix.Zero || c.Slime == null || c.Slime.IsDestroyed) continue;
                    c.Spawned = true;
                    c.Slime.Spawn();
                    c.Slime.body.selfImposedVelocity = Vec2.zero;
                    // İlk karede kullanabiliyordu: doğarken her yetenek bir süre kapalı kalsın.
                    var spawnTimers = timersRef.Invoke(c.Slime);
                    // Slot i starts 0.4 + 0.5·i seconds short of ready: 0.4 s for slot 0, 0.9 s
                    // for slot 1 and 1.4 s for slot 2.
                    if (spawnTimers != null)
                        for (int i = 0; i < spawnTimers.Length && i < c.Slime.abilities.Count; i++)
                            if (c.Slime.abilities[i] != null)
                                spawnTimers[i] = c.Slime.abilities[i].GetCooldown() - (Fix)0.4 - (Fix)i * (Fix)0.5;
                    continue;
                }
                // While time is stopped, spawning and deaths still run but no clone moves or loses
                // life.
                if (frozen) continue;

                if (c.Returning) { TickReturn(c, owner, dt); continue; }
                // A frozen clone neither thinks nor loses life.
                if (SelfStab.FreezeBridge.IsPlayerFrozen(c.Id)) continue;

                c.Life -= dt;
                if (c.Life <= Fix.Zero) { BeginReturn(c); continue; }

                Brain(c, dt, det, handler);
                // Brain has forced the inputs, and the Player then processes them for this frame.
                p.UpdateFRAMEDependentInputs();
            }
        }

        /// <summary>
        /// Safe to call repeatedly. The body is left for PreTick's dead branch or for the caller to
        /// destroy.
        /// </summary>
        private static void MarkDead(Clone c)
        {
            if (c.Dead) return;
            c.Dead = true;
            c.Returning = false;
            c.DeadAge = Fix.Zero;
            ShadowCloneLook.OnDeath(c);
        }

        /// <summary>
        /// Unlike MarkDead, the body is destroyed immediately.
        /// </summary>
        public static void Dissolve(Clone c)
        {
            if (c.Dead) return;
            DebugDissolved++;
            ShadowCloneLook.OnDissolve(c);
            MarkDead(c);
            DestroyBody(c);
        }

        /// <summary>
        /// If the dead id is a clone, it is marked dead. Every living clone owned by that id
        /// dissolves.
        /// </summary>
        public static void OnPlayerDied(int id)
        {
            for (int i = 0; i < clones.Count; i++)
            {
                var c = clones[i];
                if (c.Id == id) MarkDead(c);
                else if (c.Owner == id && !c.Dead) Dissolve(c);
            }
        }

        // ---------------- Beyin ----------------

        private static uint Next(Clone c)
        {
            // Standard linear congruential step, with arithmetic that wraps modulo 2^32. The shift
            // drops the low 8 bits, which have the shortest cycles in such a generator, and leaves
            // 24 bits.
            c.Rng = c.Rng * 1664525u + 1013904223u;
            return c.Rng >> 8;
        }

        private static Fix Rand01(Clone c)
        {
            // Gives a value from 0 to 0.999 in steps of 0.001.
            return (Fix)(int)(Next(c) % 1000) / 1000;
        }

        /// <summary>
        /// Produces one frame of input for a clone. It aims and moves toward the chosen enemy or,
        /// with no enemy, follows the owner. It then handles falls, hazards, dodges and being
        /// stuck, lets Navigate override movement, applies jump timing, and writes the final
        /// profile.
        /// </summary>
        private static void Brain(Clone c, Fix dt, DetPhysics det, PlayerHandler handler)
        {
            var p = c.Player;
            var s = c.Slime;
            if (s == null || s.IsDestroyed) return;

            Vec2 pos = p.Position;
            bool alive = s.gameObject.activeInHierarchy;
            bool grounded = alive && s.playerPhysics != null && s.playerPhysics.IsGrounded();
            var ground = grounded ? s.playerPhysics.getAttachedGround() : null;

            // Velocity comes from the change in position. The 0.001 floor on dt keeps the division
            // finite.
            Vec2 vel = (pos - c.LastPos) / Fix.Max(dt, (Fix)0.001);
            c.LastPos = pos;

            var buttons = c.Buttons;
            // Buttons start released every frame, so a held ability must be re-pressed by
            // PlanAbility each frame.
            Array.Clear(buttons, 0, buttons.Length);
            int move = 0;
            bool jump = false;
            Vec2 aim = c.Aim;

            // ---- Hedef: en yakın canlı düşman ----
            c.Think -= dt;
            var target = c.Target >= 0 ? handler.GetPlayer(c.Target) : null;
            // The target is re-chosen every 0.25 s, or at once when it disappears or dies.
            // Tracking history resets whenever the target changes.
            if (c.Think <= Fix.Zero || target == null || !target.IsAlive)
            {
                c.Think = (Fix)0.25;
                target = PickTarget(c, pos, handler);
                if (target == null || target.Id != c.Target) { c.TargetPrev = target != null ? target.Position : pos; c.TargetVel = Vec2.zero; c.SightBlocked = Fix.Zero; }
                c.Target = target != null ? target.Id : -1;
            }
            var owner = handler.GetPlayer(c.Owner);

            if (target != null)
            {
                Vec2 targetDelta = target.Position - c.TargetPrev;
                c.TargetPrev = target.Position;
                Fix span = Fix.Max(dt, (Fix)0.001);
                Vec2 v = targetDelta / span;
                // Per-frame speeds above 80 (6400 is 80 squared) are dropped from the average.
                if (Vec2.SqrMagnitude(v) > 6400) v = Vec2.zero; // ışınlanma (Teleport vb.)
                // Exponential smoothing with a quarter weight on the new sample. Starting from
                // zero, a steady 10 gives 2.5, then 4.375.
                c.TargetVel = c.TargetVel * (Fix)0.75 + v * (Fix)0.25;

                Vec2 to = target.Position - pos;
                Fix dist = Vec2.Magnitude(to);
                bool los = Clear(det, pos, target.Position);
                // A shot line counts as open only if no wall and no ally lies between.
                los = los && !AllyInLine(c, pos, target.Position);
                bool sameGround = grounded && SlimeGround(target) == ground && ground != null;

                PlanAbility(c, s, to, dist, los, grounded, sameGround, buttons, ref aim);
                // Approach gets the wall-only sight test, without the ally check.
                move = Approach(c, det, pos, to, dist, grounded, ground, target, Clear(det, pos, target.Position), dt, ref jump);
            }
            else if (owner != null && owner.IsAlive)
            {
                var d0 = owner.Position - pos;
                // With no target, the clone walks only when the owner is more than 3 away
                // horizontally, never off an edge, and drops any running plan.
                if (Fix.Abs(d0.x) > 3) move = d0.x > Fix.Zero ? 1 : -1;
                if (grounded && move != 0 && !GroundAhead(det, pos, move)) move = 0;
                c.Doing = "atanin yaninda";
                if (c.Slot >= 0) EndPlan(c);
            }

            // When falling with no ground within 60 below, the clone steers to the nearest
            // platform top. If it is descending, the top is no more than 1 below, and no plan is
            // running, it also tries a Dash or Teleport toward that top.
            if (!grounded && alive && !GroundBelow(det, pos) && NearestTop(c, det, pos, out Vec2 land))
            {
                move = land.x > pos.x ? 1 : -1;
                if (vel.y < Fix.Zero && land.y > pos.y - 1 && c.Slot < 0 && TryMobility(c, s, land - pos, buttons, ref aim))
                    DebugRecoveries++;
                c.Doing = "kurtariyor";
            }

            if (grounded)
            {
                // Standing on ground that is thorny for this clone, or within about 2.45 of an
                // enemy burn, makes it jump.
                if (DarkSpells.IsThorny(ground, c.Id) || InEnemyFire(c, pos))
                { jump = true; c.Doing = "tehlikeden kaciyor"; }
            }

            // ---- Kaçış ----
            c.DodgeCool -= dt;
            // Dodges are spaced at least 0.6 s apart. On the ground the clone jumps; in the air it
            // steers horizontally away from the threat.
            if (c.DodgeCool <= Fix.Zero && Threat(c, det, pos, out var away))
            {
                c.DodgeCool = (Fix)0.6;
                DebugDodges++;
                if (grounded) jump = true;
                else move = away.x > Fix.Zero ? 1 : -1;
                c.Doing = "kaciyor";
            }

            // ---- Sıkışma: yürümesine rağmen yerinde sayıyorsa ziplayarak cikmayi dene ----
            if (grounded && move != 0 && Vec2.SqrMagnitude(vel) < (Fix)0.25)
            {
                // Walking at under 0.5 speed for more than 0.5 s forces a jump.
                c.StuckTime += dt;
                if (c.StuckTime > (Fix)0.5) { jump = true; c.StuckTime = Fix.Zero; }
            }
            else c.StuckTime = Fix.Zero;

            // Defaults for SurfaceInput; Navigate overwrites WantDir when it runs.
            c.WantDir = new Vec2(move, Fix.Zero);
            c.Goal = target != null ? target.Position : owner != null ? owner.Position : pos;
            if (target != null)
                Navigate(c, det, pos, target.Position, ground, grounded, vel, Clear(det, pos, target.Position), dt, ref move, ref jump);

            c.JumpCool -= dt;
            // A jump press lasts 0.22 s, and a new one can start only 0.45 s after the last
            // started, and only from the ground.
            if (jump && c.JumpHold <= Fix.Zero && c.JumpCool <= Fix.Zero && grounded)
            { c.JumpHold = (Fix)0.22; c.JumpCool = (Fix)0.45; DebugJumps++; }
            // holdJump is read before the decrement, so the frame that starts a hold already
            // presses jump.
            bool holdJump = c.JumpHold > Fix.Zero;
            c.JumpHold -= dt;

            if (aim == Vec2.zero) aim = Vec2.right;
            c.Aim = aim;
            c.LastMove = move;

            // Axis flags trip beyond 0.3, so a diagonal push of about 0.707 on both axes presses
            // two directions at once.
            Vec2 surfaceMove = SurfaceInput(c, s, ground, grounded, pos, move);

            p.ForceSetInputProfile(false, false, holdJump,
                buttons[0], buttons[1], buttons[2],
                Player.InputProfile.JoyStickAngleByteFromVector(aim),
                surfaceMove.y > (Fix)0.3, surfaceMove.x < -(Fix)0.3, surfaceMove.y < -(Fix)0.3, surfaceMove.x > (Fix)0.3);
        }

        /// <summary>
        /// Checks whether any living ally other than this clone stands in the shot corridor,
        /// including the owner and sibling clones. Only allies between 0.4 from the start and 0.4
        /// before the end count; for a length of 10 that is 0.4 to 9.6. Their perpendicular
        /// distance comes from the 2D cross product with the unit direction.
        /// </summary>
        private static bool AllyInLine(Clone c, Vec2 from, Vec2 to)
        {
            Vec2 d = to - from;
            Fix len = Vec2.Magnitude(d);
            // Targets closer than 1 never count as blocked.
            if (len < Fix.One) return false;
            d /= len;
            foreach (var m in Combatants())
            {
                if (m == null || !m.IsAlive || m.Id == c.Id || !SameSide(m.Id, c.Id)) continue;
                Vec2 r = m.Position - from;
                Fix along = Vec2.Dot(r, d);
                if (along < (Fix)0.4 || along > len - (Fix)0.4) continue;
                Fix perp = Fix.Abs(r.x * d.y - r.y * d.x);
                if (perp < PossessionTuning.BodyRadius * m.Scale + (Fix)0.7) return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the nearest enemy that is not a clone. An enemy within 8 of the living owner
        /// counts as 10 units nearer, so an attacker 12 away but near the owner (scored 2) beats
        /// another enemy 5 away. Enemy clones are considered only when no other enemy is left.
        /// </summary>
        private static Player PickTarget(Clone c, Vec2 pos, PlayerHandler handler)
        {
            var sahip = handler.GetPlayer(c.Owner);
            Player best = null;
            Fix bestDist = Fix.MaxValue;
            foreach (var m in Combatants())
            {
                if (m == null || !m.IsAlive || SameSide(m.Id, c.Id) || IsClone(m.Id)) continue;
                Fix d = Vec2.Magnitude(m.Position - pos);
                if (sahip != null && sahip.IsAlive && Vec2.SqrMagnitude(m.Position - sahip.Position) < 8 * 8) d -= 10;
                if (d < bestDist) { bestDist = d; best = m; }
            }
            if (best == null)
                foreach (var m in Combatants())
                {
                    if (m == null || !m.IsAlive || SameSide(m.Id, c.Id)) continue;
                    Fix d = Vec2.Magnitude(m.Position - pos);
                    if (d < bestDist) { bestDist = d; best = m; }
                }
            return best;
        }

        private static Vec2 Lead(Clone c, Vec2 to, Fix dist, Fix speed)
        {
            // Lead time is the flight time at the given speed, capped at 0.6 s. For example,
            // distance 9 at speed 18 gives 0.5 s.
            Fix time = Fix.Min((Fix)0.6, dist / speed);
            return to + c.TargetVel * time;
        }

        private static bool Ready(SlimeController s, int slot)
        {
            var timers = timersRef.Invoke(s);
            // Missing lists or an out-of-range slot count as not ready.
            if (s.abilities == null || slot >= s.abilities.Count || timers == null || slot >= timers.Length) return false;
            var ab = s.abilities[slot];
            return ab != null && !ab.IsDestroyed && timers[slot] >= ab.GetCooldown();
        }

        /// <summary>
        /// While a plan runs, it re-aims every frame and holds the slot's button until Hold
        /// expires. A Macho plan instead presses for 0.12 s, releases for 0.45 s, and presses 0.12
        /// s more. With no plan running, it waits out Gap, then scores each ready slot among the
        /// first three and adds a random bonus of up to 2. For example, Shot 5 + 1.9 = 6.9 beats
        /// Beam 6 + 0.5 = 6.5.
        /// </summary>
        private static void PlanAbility(Clone c, SlimeController s, Vec2 to, Fix dist, bool los, bool grounded,
                                        bool samePlatform, bool[] buttons, ref Vec2 aim)
        {
            // Hold and Gap count down by the fixed step rather than Brain's dt.
            Fix step = GameTime.FixedTimeStep;

            if (c.Slot >= 0)
            {
                aim = AimFor(c, c.Plan, to, dist);
                if (c.Plan == Kind.Macho)
                {
                    c.Hold -= step;
                    if (c.Step == 0 || c.Step == 2) buttons[c.Slot] = true;
                    if (c.Hold <= Fix.Zero) { c.Step++; c.Hold = c.Step == 1 ? (Fix)0.45 : (Fix)0.12; if (c.Step > 2) EndPlan(c); }
                }
                else
                {
                    c.Hold -= step;
                    if (c.Hold > Fix.Zero) buttons[c.Slot] = true;
                    else EndPlan(c);
                }
                return;
            }
            if (c.Gap > Fix.Zero) { c.Gap -= step; return; }
            if (!s.gameObject.activeInHierarchy) return;

            int best = -1;
            Fix bestScore = Fix.Zero;
            for (int i = 0; i < c.Kinds.Length && i < 3; i++)
            {
                if (!Ready(s, i)) continue;
                Fix sc = Score(c.Kinds[i], to, dist, los, grounded, samePlatform);
                if (sc <= Fix.Zero) continue;
                sc += Rand01(c) * 2;
                if (sc > bestScore) { bestScore = sc; best = i; }
            }
            if (best < 0) return;
            // About 6% of the time the chosen ability is not pressed and a 0.2 s gap follows.
            if (Rand01(c) < (Fix)0.06) { c.Gap = (Fix)0.2; return; } // ara sıra tepki bekle

            c.Slot = best;
            c.Plan = c.Kinds[best];
            c.Step = 0;
            c.Hold = HoldFor(c.Plan, dist);
            aim = AimFor(c, c.Plan, to, dist);
            buttons[best] = true;
            DebugAbilityUses++;
            c.Doing = "yetenek: " + c.Plan;
        }

        private static void EndPlan(Clone c)
        {
            c.Slot = -1;
            // The next plan can start between 0.15 and about 0.5 s later.
            c.Gap = (Fix)0.15 + Rand01(c) * (Fix)0.35;
        }

        /// <summary>
        /// Base preference per kind, where zero forbids use. Line-of-sight kinds need los, and
        /// distances are in world units. Slam fires only in the air, with the target at least 1
        /// below and within 3 horizontally. Teleport and SelfStab score zero, so only TryMobility
        /// ever uses Teleport.
        /// </summary>
        private static Fix Score(Kind k, Vec2 to, Fix dist, bool los, bool grounded, bool samePlatform)
        {
            switch (k)
            {
                case Kind.Shot:
                    if (!los || dist >= 28) return Fix.Zero;
                    return 5;
                case Kind.Charge:
                    if (!los || dist <= (Fix)2.5 || dist >= 30) return Fix.Zero;
                    return 5;
                case Kind.LongCharge:
                    if (!los || dist >= 30) return Fix.Zero;
                    return 4;
                case Kind.Throw:
                    if (dist <= (Fix)2.5 || dist >= 16) return Fix.Zero;
                    return 4;
                case Kind.Beam:
                    if (!los || dist >= 22) return Fix.Zero;
                    return 6;
                case Kind.Rock:
                    if (!grounded || dist >= 9) return Fix.Zero;
                    return 4;
                case Kind.Roll:
                    if (!grounded || dist >= 12) return Fix.Zero;
                    return 3;
                case Kind.Drill:
                    if (dist >= 8) return Fix.Zero;
                    return 3;
                case Kind.Slam:
                    if (grounded || to.y >= -Fix.One || Fix.Abs(to.x) >= 3) return Fix.Zero;
                    return 7;
                case Kind.Macho:
                    if (!grounded || dist >= 16 || dist <= 3) return Fix.Zero;
                    return 4;
                case Kind.Spell:
                    if (dist >= 12) return Fix.Zero;
                    return 3;
                case Kind.Melee:
                    if (dist >= (Fix)3.5) return Fix.Zero;
                    return 6;
                case Kind.Dash:
                    if (!grounded || dist <= 12 || Fix.Abs(to.y) >= 4) return Fix.Zero;
                    return 1;
                case Kind.Tap:
                    if (dist >= 10) return Fix.Zero;
                    return 2;
                case Kind.Teleport: return Fix.Zero;
                case Kind.SelfStab: return Fix.Zero;
            }
            return Fix.Zero;
        }

        /// <summary>
        /// Seconds to keep the button down. Throw scales with distance: distance 8 gives 0.5,
        /// clamped to between 0.15 and 0.95. Kinds not listed hold for 0.15.
        /// </summary>
        private static Fix HoldFor(Kind k, Fix dist)
        {
            switch (k)
            {
                case Kind.Shot: return (Fix)0.2;
                case Kind.Charge: return (Fix)0.95;
                case Kind.LongCharge: return (Fix)3.15;
                case Kind.Throw: return Fix.Clamp(dist / 16, (Fix)0.15, (Fix)0.95);
                case Kind.Beam: return (Fix)2.8;
                case Kind.Rock: return (Fix)1.8;
                case Kind.Roll: return (Fix)1.15;
                case Kind.Drill: return (Fix)1.2;
                case Kind.Slam: return (Fix)0.45;
                case Kind.Macho: return (Fix)0.12;
                case Kind.Spell: return (Fix)0.3;
                case Kind.SelfStab: return (Fix)7.2;
            }
            return (Fix)0.15;
        }

        /// <summary>
        /// Throws lead the target at speed 18 and then tilt upward by up to 0.9 radians; distance
        /// 10 gives 0.6. The tilt is added for rightward aims and subtracted for leftward ones, so
        /// both arcs rise. Body-contact kinds aim straight at the target, and everything else leads
        /// at speed 35.
        /// </summary>
        private static Vec2 AimFor(Clone c, Kind k, Vec2 to, Fix dist)
        {
            switch (k)
            {
                case Kind.Throw:
                    Vec2 t = Vec2.NormalizedSafe(Lead(c, to, dist, (Fix)18));
                    Fix over = Fix.Min((Fix)0.9, (Fix)0.3 + dist * (Fix)0.03);
                    return new Vec2(Fix.Atan2(t.y, t.x) + (t.x >= Fix.Zero ? over : -over));
                case Kind.Slam: return new Vec2(Fix.Zero, -Fix.One); // aşağı fırla; gerisini yerçekimi yapar
                case Kind.Dash:
                case Kind.Rock:
                case Kind.Roll:
                case Kind.Drill:
                case Kind.Macho:
                case Kind.Melee: return Vec2.NormalizedSafe(to);
                default: return Vec2.NormalizedSafe(Lead(c, to, dist, (Fix)35));
            }
        }

        /// <summary>
        /// Uses the first ready Dash or Teleport among the first three slots as a 0.12 s plan aimed
        /// along dir. Setting Slot makes PlanAbility hold it on the following frames.
        /// </summary>
        private static bool TryMobility(Clone c, SlimeController s, Vec2 dir, bool[] buttons, ref Vec2 aim)
        {
            for (int i = 0; i < c.Kinds.Length && i < 3; i++)
                if ((c.Kinds[i] == Kind.Dash || c.Kinds[i] == Kind.Teleport) && Ready(s, i))
                {
                    c.Slot = i; c.Plan = c.Kinds[i]; c.Hold = (Fix)0.12;
                    aim = Vec2.NormalizedSafe(dir);
                    buttons[i] = true;
                    DebugAbilityUses++;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Returns the horizontal direction to walk. Horizontal distance beyond the preferred range
        /// plus 1 closes in, and straight distance under the range minus 2 backs off. In between,
        /// the clone strafes with a random choice of -1, 0 or 1 for 0.3 to 0.8 s. When sight is
        /// blocked within 16, the range shrinks to 3. If the line would clear from 2 units higher,
        /// the clone jumps after 0.45 s of blocked sight, with a cooldown of 1.6 + 0.2 × Index that
        /// keeps siblings out of step.
        /// </summary>
        private static int Approach(Clone c, DetPhysics det, Vec2 pos, Vec2 to, Fix dist, bool grounded,
                                    StickyRoundedRectangle ground, Player target, bool sight, Fix dt, ref bool jump)
        {
            Fix want = PreferredRange(c);
            c.SightJumpCooldown = Fix.Max(Fix.Zero, c.SightJumpCooldown - dt);
            c.SightBlocked = sight ? Fix.Zero : c.SightBlocked + dt;
            if (!sight && dist < 16)
            {
                want = Fix.Min(want, (Fix)3);
                if (grounded && dist < 10 && c.SightBlocked >= (Fix)0.45 && c.SightJumpCooldown <= Fix.Zero && Clear(det, pos + Vec2.up * (Fix)2, target.Position))
                { jump = true; c.SightJumpCooldown = (Fix)1.6 + (Fix)c.Index * (Fix)0.2; c.SightBlocked = Fix.Zero; DebugSightJumps++; c.Doing = "gorus icin zipliyor"; }
            }
            int dir = 0;
            Fix side = to.x;
            int towardTarget = side > Fix.Zero ? 1 : -1;
            if (Fix.Abs(side) > want + Fix.One) dir = towardTarget;
            else if (dist < want - 2) dir = -towardTarget;
            else
            {
                c.StrafeTime -= GameTime.FixedTimeStep;
                if (c.StrafeTime <= Fix.Zero)
                {
                    c.StrafeTime = (Fix)0.3 + Rand01(c) * (Fix)0.5;
                    uint r = Next(c) % 3;
                    c.Strafe = r == 0 ? -1 : r == 1 ? 1 : 0;
                }
                dir = c.Strafe;
            }

            // In the air the clone only steers toward a target more than 1.2 away horizontally.
            if (!grounded)
            {
                if (Fix.Abs(side) > (Fix)1.2) return towardTarget;
                return 0;
            }
            if (dir != 0 && !GroundAhead(det, pos, dir))
            {
                // At an edge, the clone jumps only when heading toward a target that Jumpable
                // accepts; otherwise it stops.
                if (dir == towardTarget && Jumpable(c, pos, target)) { jump = true; c.Doing = "karsiya atliyor"; }
                else dir = 0; // uçuruma yürüp ölmek yok
            }
            // When the target is more than 2.2 above and within 7 horizontally, there is a
            // one-in-four chance per frame of a jump.
            if (to.y > (Fix)2.2 && Fix.Abs(side) < (Fix)7 && Next(c) % 4 == 0) jump = true;

            // Movement labels do not overwrite a label set by the ability planner.
            if (c.Doing == "-" || !c.Doing.StartsWith("yetenek"))
                c.Doing = dir == towardTarget ? "yaklasiyor" : dir == 0 ? "bekliyor" : "geri cekiliyor";
            return dir;
        }

        /// <summary>
        /// Returns the smallest range among the clone's kinds, starting from 8. Kinds that map to 9
        /// never lower it, so only close-range kinds matter. For example, Shot plus Roll gives 5,
        /// and no kinds gives 8.
        /// </summary>
        private static Fix PreferredRange(Clone c)
        {
            Fix best = (Fix)8;
            foreach (var k in c.Kinds)
            {
                Fix r;
                switch (k)
                {
                    case Kind.Rock: case Kind.Drill: case Kind.Melee: r = (Fix)2; break;
                    case Kind.Roll: case Kind.Macho: r = (Fix)5; break;
                    case Kind.Throw: r = (Fix)7; break;
                    default: r = (Fix)9; break;
                }
                if (r < best) best = r;
            }
            return best;
        }

        private static bool Jumpable(Clone c, Vec2 pos, Player target)
        {
            // For a grounded target, its platform must have a closest point within 10 horizontally
            // and less than 4 above the clone, and must not be thorny. For a target in the air,
            // the target itself must be within 10 horizontally and no more than 3 below.
            var g = SlimeGround(target);
            if (g != null)
            {
                if (DarkSpells.IsThorny(g, c.Id)) return false; // koşup dikene basmak yok
                Vec2 top = g.GetClosestPoint(pos);
                return Fix.Abs(top.x - pos.x) < 10 && top.y - pos.y < 4;
            }
            Vec2 d = target.Position - pos;
            return Fix.Abs(d.x) < 10 && d.y > -3;
        }

        private static StickyRoundedRectangle SlimeGround(Player p)
        {
            var s = MiraVia.Shared.PlayerKill.SlimeOf(p);
            if (s != null && s.gameObject.activeInHierarchy && s.playerPhysics != null && s.playerPhysics.IsGrounded())
                return s.playerPhysics.getAttachedGround();
            return null;
        }

        private static bool Clear(DetPhysics det, Vec2 from, Vec2 to)
        {
            Vec2 d = to - from;
            Fix len = Vec2.Magnitude(d);
            // Points less than 0.5 apart always count as visible.
            if (len < (Fix)0.5) return true;
            // The ray stops 0.6 short of the end point, so terrain touching the destination, such
            // as the floor under the target, does not block sight. For example, a length of 10
            // casts 9.4.
            var hit = det.RaycastToClosest(from, d / len, len - (Fix)0.6, wallMask);
            return !hit || hit.nearDist >= len - (Fix)0.6;
        }

        private static bool GroundAhead(DetPhysics det, Vec2 pos, int dir)
        {
            // Casts straight down from 1.5 ahead and 1.5 up over 7 units, so floor up to 5.5 below
            // the clone's height counts. Off space levels, floor at or near the water does not
            // count.
            var hit = det.RaycastToClosestRoundedRect(pos + new Vec2(dir * (Fix)1.5, (Fix)1.5), Vec2.down, 7);
            return hit.pp.fixTrans != null && (Constants.leveltype == LevelType.space || hit.nearPos.y > SceneBounds.WaterHeight + (Fix)0.5);
        }

        private static bool GroundBelow(DetPhysics det, Vec2 pos)
        {
            // Same test straight below over 60 units.
            var hit = det.RaycastToClosestRoundedRect(pos, Vec2.down, 60);
            return hit.pp.fixTrans != null && (Constants.leveltype == LevelType.space || hit.nearPos.y > SceneBounds.WaterHeight + (Fix)0.5);
        }

        /// <summary>
        /// Finds the nearest standing point on a wall-layer platform that is not thorny for this
        /// clone and, off space levels, is above water + 0.5. Returns false with best left at pos
        /// when none qualifies.
        /// </summary>
        private static bool NearestTop(Clone c, DetPhysics det, Vec2 pos, out Vec2 best)
        {
            best = pos;
            Fix bestDist = Fix.MaxValue;
            int wall = GameLayers.Wall;
            var all = det.roundedRects;
            for (int i = 0; i < all.Length; i++)
            {
                var adapter = all.physicsParents[i].fixTrans;
                if (adapter == null || adapter.IsDestroyed || !adapter.gameObject.activeInHierarchy || adapter.gameObject.layer != wall) continue;
                var p = adapter.GetComponent<StickyRoundedRectangle>();
                if (p == null || DarkSpells.IsThorny(p, c.Id)) continue;
                Vec2 top = Top(p, pos.x, c.Player.Scale);
                if (Constants.leveltype != LevelType.space && top.y < SceneBounds.WaterHeight + (Fix)0.5) continue;
                Fix d = Vec2.SqrMagnitude(top - pos);
                if (d < bestDist) { bestDist = d; best = top; }
            }
            return bestDist < Fix.MaxValue;
        }

        private static bool InEnemyFire(Clone c, Vec2 pos)
        {
            foreach (var b in DarkSpells.Burns)
                if (!SameSide(b.Owner, c.Id) && Vec2.SqrMagnitude(b.Pos - pos) < 6) return true;
            return false;
        }

        // Geliyorsa ve isabet şansı varsa çık.
        private static bool Threat(Clone c, DetPhysics det, Vec2 pos, out Vec2 away)
        {
            // Checks circle and box colliders on the item and projectile layers and stops at the
            // first one that Danger flags.
            away = Vec2.zero;
            var circles = det.circles;
            for (int i = 0; i < circles.Length; i++)
            {
                int l = circles.colliders[i].layer;
                if (l != itemLayer && l != projectileLayer) continue;
                if (Danger(c, circles.physicsParents[i].fixTrans, circles.colliders[i].center, pos, ref away)) return true;
            }
            var boxes = det.boxes;
            for (int i = 0; i < boxes.Length; i++)
            {
                int l = boxes.colliders[i].layer;
                if (l != itemLayer && l != projectileLayer) continue;
                if (Danger(c, boxes.physicsParents[i].fixTrans, boxes.colliders[i].center, pos, ref away)) return true;
            }
            return false;
        }

        /// <summary>
        /// An object is a threat only if all of these hold: it is within 8, not owned by the
        /// clone's side, has an initialised body moving faster than 4 (16 squared) and closing at 5
        /// or more, will arrive within 0.6 s, and will pass within 1.8 of the clone. For example,
        /// an object 3 away closing at 10 arrives in 0.3 s.
        /// </summary>
        private static bool Danger(Clone c, FixTransform ft, Vec2 at, Vec2 pos, ref Vec2 away)
        {
            if (ft == null || ft.IsDestroyed) return false;
            Vec2 to = at - pos;
            Fix d2 = Vec2.SqrMagnitude(to);
            if (d2 > 8 * 8 || d2 < (Fix)0.01) return false;

            var holder = ft.GetComponent<IPlayerIdHolder>();
            if (holder != null && SameSide(holder.GetPlayerId(), c.Id)) return false;

            var body = ft.GetComponent<BoplBody>();
            if (body == null || !body.HasBeenInitialized) return false;
            Vec2 v = body.velocity;
            Fix v2 = Vec2.SqrMagnitude(v);
            if (v2 < 16) return false;
            Fix dist = Fix.Sqrt(d2);
            Fix speed = -Vec2.Dot(v, to) / dist;       // bize yaklaşma hattı
            if (speed < 5) return false;              // havada duran, yavaş, yerçekimyle dönen şeyler tehlike değil
            if (dist / speed > (Fix)0.6) return false;
            // Miss distance comes from the cross product of the offset and velocity, divided by
            // speed.
            Fix perp = Fix.Abs(to.x * v.y - to.y * v.x) / Fix.Sqrt(v2);
            if (perp > (Fix)1.8) return false;

            // The escape direction is perpendicular to the object's velocity, flipped if needed to
            // point away from the object.
            away = Vec2.NormalizedSafe(Vec2.MulByI(v));
            if (Vec2.Dot(away, to) > Fix.Zero) away = -away;
            return true;
        }

        private static void Remove(Clone c)
        {
            // Releases the clone's visuals and body, then destroys the material copied at spawn.
            DebugRemoved++;
            ShadowCloneLook.Forget(c);
            DestroyBody(c);
            if (c.Player?.Color != null)
                UnityEngine.Object.Destroy(c.Player.Color);
        }

        public static void RemoveAll()
        {
            if (clones.Count == 0) return;
            foreach (var c in clones)
            {
                // Each removal is wrapped so one failing clone does not stop the rest. The tables
                // are cleared and ids reset to 100 afterwards regardless.
                try { Remove(c); }
                catch (Exception e) { Plugin.Log.LogDebug("Klon silinemedi: " + e.Message); }
            }
            clones.Clear();
            clonesById.Clear();
            routes.Clear();
            nextCloneId = 100;
        }

        public static void OnRoundOver()
        {
            // Dissolved clones stay listed until RemoveAll.
            foreach (var c in clones)
                if (!c.Dead) Dissolve(c);
        }

        internal static void DebugSetLife(Fix seconds)
        {
            // Only shortens remaining life. For example, a life of 5 with seconds 2 becomes 2, and
            // dead clones are untouched.
            foreach (var c in clones) if (!c.Dead) c.Life = Fix.Min(c.Life, seconds);
        }

        internal static bool RoundInProgress()
        {
            // False when no session exists.
            var g = Session();
            return g != null && inProgressRef.Invoke(g);
        }
    }
}
