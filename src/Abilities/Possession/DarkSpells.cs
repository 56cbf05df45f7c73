/*
 * Keeps three static lists of live spell effects (fireballs, burn strips and thorn fields) that
 * the Cast methods fill and Tick advances. Tick does nothing while the lists are empty or game
 * time is stopped. A fireball ends when it dips below the water line, strikes an enemy combatant,
 * or strikes terrain, which leaves a burn on the struck platform; otherwise it fades once past its
 * range or the world bounds. Burns and thorn fields count down and kill enemy combatants that
 * touch them, each kill going through Kill, which reports whether the target really died. ResetAll
 * empties all three lists and the visuals together.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.Possession;

/// <summary>Fireballs, burn strips and thorn fields, ticked in fixed-point world space.</summary>
internal static class DarkSpells
{
    /// <summary>
    /// Running tallies bumped at each cast, hit, touch and kill; ResetAll leaves them untouched.
    /// </summary>
    internal static int DebugFireballs, DebugFireballHits, DebugPlatformHits,
        DebugFizzles, DebugFireballKills, DebugBurnTouches, DebugBurnKills,
        DebugThornTouches, DebugThornKills, DebugOwnerTouches;

    private static readonly List<Fireball> fireballs = new List<Fireball>();
    private static readonly List<Burn> burns = new List<Burn>();
    private static readonly List<ThornField> thorns = new List<ThornField>();
    /// <summary>
    /// One counter shared by all three kinds, so an id is unique across fireballs, burns and
    /// thorns; ResetAll does not rewind it.
    /// </summary>
    private static int nextId = 1;

    /// <summary>
    /// Read-only views of the live lists: callers cannot add or remove entries, but the entries are
    /// mutable classes.
    /// </summary>
    internal static IReadOnlyList<Fireball> Fireballs { get { return fireballs; } }
    internal static IReadOnlyList<Burn> Burns { get { return burns; } }
    internal static IReadOnlyList<ThornField> Thorns { get { return thorns; } }
    /// <summary>Does anything need ticking?</summary>
    public static bool Any { get { return fireballs.Count > 0 || burns.Count > 0 || thorns.Count > 0; } }

    /// <summary>Water fizzles fireballs. (Not in space.)</summary>
    private static bool HasWater { get { return Constants.leveltype != LevelType.space; } }

    /// <summary>Layers fireballs collide with (filled lazily on first use).</summary>
    private static int mask = -1;
    /// <summary>
    /// A mask of -1 means the layers have not been looked up yet; after the first call the mask
    /// holds one bit per layer name that resolved.
    /// </summary>
    private static void InitLayers()
    {
        if (mask != -1) return;
        GameLayers.Init();
        // Setting the mask to zero before the loop marks it as initialised even when no layer name
        // resolves, so the lookup is not repeated.
        mask = 0;
        foreach (string n in new[] { "wall", "LethalTerrain", "NonLethalTerrain" })
        {
            int l = LayerMask.NameToLayer(n);
            // NameToLayer gives -1 for an unknown name, so such layers are skipped rather than
            // shifting by a negative amount.
            if (l >= 0) mask |= 1 << l;
        }
    }

    // --- casting ---------------------------------------------------------

    /// <summary>The volley: a little fan around dir, wave added perpendicular
    /// to the line while the balls fly.</summary>
    public static void CastFireballs(int owner, Vec2 origin, Vec2 dir, int count = 3)
    {
        InitLayers();
        // A zero direction falls back to pointing right, so the fan still has an axis.
        dir = Vec2.NormalizedSafe(dir);
        if (dir == Vec2.zero) dir = Vec2.right;
        int n = count;
        for (int i = 0; i < n; i++)
        {
            // Offsets are centred on the aim: count 3 gives -1, 0 and 1 times FireballSpread, and
            // count 4 gives -1.5, -0.5, 0.5 and 1.5.
            Fix deg = PossessionTuning.FireballSpread * ((Fix)i - (Fix)(n - 1) / (Fix)2);
            // The spread in degrees is converted to radians and applied to dir by complex
            // multiplication, turning it into a rotation of the aim.
            Vec2 d = Vec2.NormalizedSafe(Vec2.ComplexMul(dir, new Vec2(deg * Fix.Pi / (Fix)180)));
            fireballs.Add(new Fireball
            {
                Id = nextId++, Owner = owner, Index = i,
                Start = origin, Pos = origin, LastPos = origin, Dir = d,
            });
            DebugFireballs++;
        }
        // The visuals receive the base aim and the ball count, not each ball's own direction.
        DarkSpellLook.OnFireballsCast(owner, (Vector2)origin, (Vector2)dir, n);
    }

    /// <summary>Lays thorns over a platform, or refreshes the ones already there.</summary>
    public static void CastThorns(int owner, StickyRoundedRectangle platform, Vec2 from)
    {
        if (platform == null || platform.IsDestroyed) return;
        // A platform has at most one field. Recasting hands it to the new owner and refills
        // Remaining but keeps Age, so a field already past its grace time stays harmful without
        // pause.
        foreach (ThornField existing in thorns)
        {
            if (existing.Platform == platform)
            {
                existing.Owner = owner;
                existing.Remaining = PossessionTuning.ThornTime;
                DarkSpellLook.OnThorns(existing, true);
                return;
            }
        }
        ThornField f = new ThornField
        {
            Id = nextId++, Owner = owner, Platform = platform,
            From = from, Remaining = PossessionTuning.ThornTime,
        };
        thorns.Add(f);
        DarkSpellLook.OnThorns(f, false);
    }

    /// <summary>Is this platform thorny for the given player (enemy thorns past their grace time)?</summary>
    public static bool IsThorny(StickyRoundedRectangle platform, int playerId)
    {
        // A field only harms players once Age reaches ThornGrace, and never harms anyone on the
        // owner's side.
        foreach (ThornField f in thorns)
            if (f.Platform == platform && !ShadowClones.SameSide(f.Owner, playerId) &&
                f.Age >= PossessionTuning.ThornGrace) return true;
        return false;
    }

    // --- ticking ---------------------------------------------------------

    public static void Tick(Fix dt)
    {
        // While time is stopped nothing advances, including the ages and countdowns.
        if (!Any || GameTime.IsTimeStopped()) return;
        InitLayers();
        TickFireballs(dt);
        TickBurns(dt);
        TickThorns(dt);
    }

    /// <summary>
    /// Each fireball is moved to an absolute target on its path, and the segment from its old
    /// position is tested against water, then players and terrain. The nearest contact along that
    /// segment decides the outcome.
    /// </summary>
    private static void TickFireballs(Fix dt)
    {
        DetPhysics phys = DetPhysics.Get();
        PlayerHandler ph = PlayerHandler.Get();
        if (phys == null || ph == null) return;
        // The loop runs backward so RemoveAt(i) does not skip the next entry. The bounds check
        // guards against the list having shrunk further during an iteration.
        for (int i = fireballs.Count - 1; i >= 0; i--)
        {
            if (i >= fireballs.Count) continue;
            Fireball f = fireballs[i];
            // The local time scale slows both the wave phase and the travel; at a scale of zero
            // the target does not move and the ball is skipped below.
            Fix ts = PossessionManager.TimeScaleAt(f.Pos, -1);
            f.Age += dt * ts;
            f.Travel += PossessionTuning.FireballSpeed * dt * ts;
            Vec2 side = Vec2.MulByI(f.Dir);
            // The wave ramps in over the first 3 units of travel: at a travel of 1.5 it is half of
            // FireballWave, and from 3 on it is full.
            Fix amp = PossessionTuning.FireballWave *
                Fix.Min(Fix.One, f.Travel / (Fix)3);
            // The target comes from Start rather than from the previous position, so no drift
            // accumulates. Each ball's Index shifts its wave phase by 2.1 radians, keeping the
            // volley out of step.
            Vec2 target = f.Start + f.Dir * f.Travel +
                          side * Fix.Sin(f.Age * (Fix)9 + (Fix)f.Index * (Fix)2.1) * amp;
            Vec2 delta = target - f.Pos;
            Fix step = Vec2.Magnitude(delta);
            if (step <= Fix.Zero) continue;
            Vec2 dir = delta / step;
            // water first
            if (HasWater && target.y < Constants.WATER_HEIGHT)
            {
                // t is the fraction of the step at which the ball crosses the water line. For
                // example, going from y 2 to y -2 with water at 0 gives t = 0.5. A ball already
                // below or rising gets 0.
                Fix t = f.Pos.y > target.y
                    ? Fix.Clamp01((f.Pos.y - Constants.WATER_HEIGHT) / (f.Pos.y - target.y))
                    : Fix.Zero;
                DebugFizzles++;
                DarkSpellLook.Fizzle((Vector2)(f.Pos + delta * t));
                fireballs.RemoveAt(i);
                continue;
            }
            RaycastInformation ray = phys.RaycastToClosest(f.Pos, dir, step, mask);
            // A terrain hit beyond the step counts as no hit, with MaxValue standing for none.
            Fix platT = (bool)ray && ray.nearDist <= step ? ray.nearDist : Fix.MaxValue;
            // players (not the owner, not same side)
            Player hit = null;
            Fix pT = Fix.MaxValue;
            foreach (Player p in ShadowClones.Combatants())
            {
                if (p == null || !p.IsAlive || ShadowClones.SameSide(p.Id, f.Owner)) continue;
                Fix rr = PossessionTuning.FireballRadius + PossessionTuning.BodyRadius * p.Scale;
                // Projects the player centre onto the segment, clamped to [0, step]. The player
                // counts as hit when that closest point lies within the fireball radius plus the
                // scaled body radius; the earliest such player wins.
                Fix t = Fix.Clamp(Vec2.Dot(p.Position - f.Pos, dir), Fix.Zero, step);
                Vec2 closest = f.Pos + dir * t;
                if (Vec2.SqrMagnitude(closest - p.Position) <= rr * rr && t < pT)
                {
                    pT = t;
                    hit = p;
                }
            }
            // On an equal distance the player takes precedence over the terrain.
            if (hit != null && pT <= platT)
            {
                Vec2 at = f.Pos + dir * pT;
                fireballs.RemoveAt(i);
                DebugFireballHits++;
                if (Kill(hit, f.Owner)) DebugFireballKills++;
                DarkSpellLook.Boom((Vector2)at, (Vector2)(-dir), true);
                continue;
            }
            if (platT <= step)
            {
                fireballs.RemoveAt(i);
                DebugPlatformHits++;
                StickyRoundedRectangle platform =
                    ray.pp.fixTrans != null && !ray.pp.fixTrans.IsDestroyed
                        ? ray.pp.fixTrans.GetComponent<StickyRoundedRectangle>() : null;
                // Without a platform component on the struck collider, the explosion faces back
                // along the flight direction and no burn is left.
                Vec2 normal = platform != null ? platform.currentNormal(ray.nearPos) : -dir;
                DarkSpellLook.Boom((Vector2)ray.nearPos, (Vector2)normal, false);
                if (platform != null) AddBurn(f.Owner, platform, ray.nearPos);
                continue;
            }
            f.LastPos = f.Pos;
            f.Pos = target;
            // Beyond FireballRange, or outside x ±400, above y 300 or below y -200, the ball fades
            // out instead of exploding.
            if (f.Travel > PossessionTuning.FireballRange ||
                Fix.Abs(f.Pos.x) > (Fix)400 || f.Pos.y > (Fix)300 || f.Pos.y < (Fix)(-200))
            {
                DarkSpellLook.Fade((Vector2)f.Pos);
                fireballs.RemoveAt(i);
            }
        }
    }

    // --- burn ------------------------------------------------------------

    private static void AddBurn(int owner, StickyRoundedRectangle platform, Vec2 at)
    {
        // A burn needs the platform's ground body; without one, the hit leaves no burn.
        BoplBody g = platform.GetGroundBody();
        if (g == null) return;
        Vec2 local = at - g.position;
        Vec2 normal = platform.currentNormal(at);
        Burn b = new Burn
        {
            Id = nextId++, Owner = owner, Platform = platform,
            LocalX = Vec2.Dot(local, g.right), SurfacePosition = platform.LocalPlayerPosFromPos(at, Fix.Zero), LocalY = Vec2.Dot(local, g.up),
            NormalX = Vec2.Dot(normal, g.right), NormalY = Vec2.Dot(normal, g.up),
            Remaining = PossessionTuning.BurnTime, Pos = at, Normal = normal,
        };
        burns.Add(b);
        DarkSpellLook.OnBurn(b);
    }

    /// <summary>
    /// Burns age by the local time scale and are dropped once they expire or their platform is
    /// destroyed or inactive. A burn can kill several players in one tick, and it stays after a
    /// kill.
    /// </summary>
    private static void TickBurns(Fix dt)
    {
        PlayerHandler.Get();
        for (int i = burns.Count - 1; i >= 0; i--)
        {
            if (i >= burns.Count) continue;
            Burn b = burns[i];
            Fix ts = PossessionManager.TimeScaleAt(b.Pos, -1);
            b.Remaining -= dt * ts;
            BoplBody g = b.Platform != null && !b.Platform.IsDestroyed &&
                         b.Platform.gameObject.activeInHierarchy
                ? b.Platform.GetGroundBody()
                : null;
            if (b.Remaining <= Fix.Zero || g == null)
            {
                burns.RemoveAt(i);
                continue;
            }
            // the strip rides the platform
            b.Pos = b.Platform.PositionFromLocalPlayerPos(b.SurfacePosition, Fix.Zero);
            b.Normal = b.Platform.currentNormal(b.Pos);
            // Rotating the normal a quarter turn gives the tangent along the surface.
            Vec2 along = Vec2.MulByNegI(b.Normal);
            foreach (Player p in ShadowClones.Combatants())
            {
                if (p == null || !p.IsAlive) continue;
                Vec2 delta = p.Position - b.Pos;
                Fix h = PossessionTuning.BodyRadius * p.Scale;
                Fix alongDist = Fix.Abs(Vec2.Dot(delta, along));
                Fix above = Vec2.Dot(delta, b.Normal);
                // This is a box test around the strip. With h = 1, a player must be within
                // BurnRadius + 0.4 of the strip along the surface, and between 1 below and 2.6
                // above it along the normal.
                if (alongDist > PossessionTuning.BurnRadius + h * (Fix)0.4 ||
                    above < -h || above > (Fix)1.6 + h) continue;
                // Same-side touches, the owner's included, are only counted.
                if (ShadowClones.SameSide(p.Id, b.Owner)) { DebugOwnerTouches++; continue; }
                DebugBurnTouches++;
                if (Kill(p, b.Owner))
                {
                    DebugBurnKills++;
                    DarkSpellLook.Boom((Vector2)p.Position, (Vector2)b.Normal, true);
                }
            }
        }
    }

    // --- thorns ----------------------------------------------------------

    private static void TickThorns(Fix dt)
    {
        PlayerHandler.Get();
        for (int i = thorns.Count - 1; i >= 0; i--)
        {
            if (i >= thorns.Count) continue;
            ThornField f = thorns[i];
            // Thorn fields age by raw dt, unlike fireballs and burns, so the local time scale does
            // not stretch them.
            f.Age += dt;
            f.Remaining -= dt;
            bool live = f.Platform != null && !f.Platform.IsDestroyed &&
                        f.Platform.gameObject.activeInHierarchy;
            if (f.Remaining <= Fix.Zero || !live)
            {
                thorns.RemoveAt(i);
                continue;
            }
            // During the grace time the field exists but harms no one.
            if (f.Age < PossessionTuning.ThornGrace) continue;
            foreach (Player p in ShadowClones.Combatants())
            {
                if (p == null || !p.IsAlive || !Touches(p, f.Platform)) continue;
                if (ShadowClones.SameSide(p.Id, f.Owner)) { DebugOwnerTouches++; continue; }
                DebugThornTouches++;
                // The contact point is captured before Kill, so the impale effect uses where the
                // player stood when touched.
                Vec2 at = p.Position;
                if (Kill(p, f.Owner))
                {
                    DebugThornKills++;
                    DarkSpellLook.Impale((Vector2)at, (Vector2)f.Platform.currentNormal(at));
                }
            }
        }
    }

    /// <summary>Is the player standing on, or touching, this platform?</summary>
    private static bool Touches(Player p, StickyRoundedRectangle platform)
    {
        // A grounded slime attached to this platform counts as touching. Otherwise the player
        // touches when its centre is inside the platform, or within the scaled body radius plus
        // ThornReach of the platform's closest point.
        SlimeController s = global::MiraVia.Shared.PlayerKill.SlimeOf(p);
        if (s != null && s.gameObject.activeInHierarchy && s.playerPhysics != null &&
            s.playerPhysics.IsGrounded() &&
            s.playerPhysics.getAttachedGround() == platform) return true;
        Vec2 cp = p.Position;
        Fix h = PossessionTuning.BodyRadius * p.Scale + PossessionTuning.ThornReach;
        if (platform.ContainsPoint(cp)) return true;
        return Vec2.SqrMagnitude(platform.GetClosestPoint(cp) - cp) <= h * h;
    }

    /// <summary>Kills the player in the killer's name. False when the player
    /// can't be killed now, is invulnerable, or is still alive afterwards.</summary>
    private static bool Kill(Player p, int killer)
    {
        // Returns false without killing when there is no slime, when CanKillNow refuses, or when
        // the collision is missing, destroyed or invulnerable. The final check means counters and
        // effects only follow real deaths.
        SlimeController s = global::MiraVia.Shared.PlayerKill.SlimeOf(p);
        if (s == null || !global::MiraVia.Shared.PlayerKill.CanKillNow(s)) return false;
        PlayerCollision col = s.GetActivePlayerCollision();
        if (col == null || col.IsDestroyed || col.IsInvulnerable) return false;
        col.killPlayer(killer, true, false, default(CauseOfDeath));
        return !p.IsAlive;
    }

    /// <summary>
    /// Clears the lists and their visuals; nextId and the debug tallies keep their values.
    /// </summary>
    public static void ResetAll()
    {
        fireballs.Clear();
        burns.Clear();
        thorns.Clear();
        DarkSpellLook.ResetAll();
    }

    // --- types -----------------------------------------------------------

    internal sealed class Fireball
    {
        /// <summary>
        /// Index is the ball's slot in its volley and sets its wave phase.
        /// </summary>
        public int Id, Owner, Index;
        public Vec2 Start, Dir, Pos, LastPos;
        public Fix Age, Travel;
    }

    internal sealed class Burn
    {
        public int Id, Owner;
        public StickyRoundedRectangle Platform;
        public Fix LocalX, LocalY, NormalX, NormalY;
        public Fix SurfacePosition;
        public Fix Remaining;
        public Vec2 Pos, Normal;
    }

    /// <summary>
    /// Age counts up against ThornGrace while Remaining counts down to removal; both are reset
    /// together only when the field is created.
    /// </summary>
    internal sealed class ThornField
    {
        public int Id, Owner;
        public StickyRoundedRectangle Platform;
        public Vec2 From;
        public Fix Age, Remaining;
    }
}
