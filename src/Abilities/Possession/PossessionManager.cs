/*
 * Runs a charged, per-player ability as a state machine that a Harmony postfix on
 * Updater.TickSimulation advances once per simulation step. The static lists casts, dazes, graces
 * and shields hold all state: Begin adds a Cast, TickCast moves it through its phases, and Finish
 * removes it. Dazes, graces and shields are created when control ends or a rescue happens, and
 * Tick counts them down. A postfix on Player.Kill sends deaths to OnPlayerDied for linked kills,
 * and ShouldRescue with Rescue keeps a puppet alive. Private SlimeController and Player fields are
 * reached through Harmony field refs.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    // Possession — a charged ability, tracked per player.
    //
    // Charge: a field grows around the caster and slows everyone inside it
    //   except the caster (TimeScaleAt), softened toward its edge. Releasing
    //   before the charge completes casts a spell instead (SpellPhaseOf):
    //     0   a single fireball
    //     1   three fireballs
    //     2   earth thorns from the caster's ground
    //     3   void orbs
    //     4   shadow clones
    // Full charge: the field collapses, rises back, and time stops for all
    // players but the caster, who steers a ghost (Hunt). Confirming while the
    // ghost is on a player jumps into them and the caster controls that
    // player until the control time runs out or jump is held long enough to
    // escape. The victim is then dazed, the caster returns home and is dazed
    // too. A victim's death takes the caster with it, and the caster's death
    // takes a controlled victim with it.
    internal static class PossessionManager
    {
        // Invulnerability bit used for the rescue shield.
        private const uint ShieldBit = 1u << 19;

        /// <summary>
        /// ShouldRescue returns false while this is set. It is raised only around PlayerKill.Kill,
        /// and a finally clears it even if the kill throws.
        /// </summary>
        internal static bool ForceKill; // set while a linked kill must not be rescued
        /// <summary>
        /// These counters are only incremented here and never read in this class.
        /// </summary>
        internal static int DebugTimeStops, DebugPossessions, DebugReturns;
        internal static int DebugEscapes, DebugLinkedDeaths, DebugMisses, DebugRescues;
        /// <summary>
        /// Indexed by the spell number passed to CastSpell, which comes from SpellPhaseOf (0..5).
        /// </summary>
        internal static readonly int[] DebugCasts = new int[6];

        /// <summary>
        /// Private cooldown timers of the slime. StartCooldown writes the entry whose index matches
        /// the ability's position in the list reached through abilitiesRef.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, BoplFixedMath.Fix[]> timersRef =
            AccessTools.FieldRefAccess<SlimeController, BoplFixedMath.Fix[]>("abilityCooldownTimers");
        private static readonly AccessTools.FieldRef<SlimeController, List<AbilityMonoBehaviour>> abilitiesRef =
            AccessTools.FieldRefAccess<SlimeController, List<AbilityMonoBehaviour>>("abilities");
        /// <summary>
        /// Reads the player's raw input profile. Other code uses it for the charge aim, the escape
        /// hold, ghost movement and the confirm buttons.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Player, Player.InputProfile> InputsRef =
            AccessTools.FieldRefAccess<Player, Player.InputProfile>("Inputs");

        // ---- per-player casts
        private static readonly List<Cast> casts = new List<Cast>();
        /// <summary>
        /// State of one player's cast. Begin refuses a second cast for the same PlayerId, so there
        /// is at most one per player. T is a per-phase timer that Next resets, while Charge grows
        /// only in the Charge phase.
        /// </summary>
        internal sealed class Cast
        {
            public int PlayerId;
            public SlimeController Slime;
            public InstantAbility Ability;
            public int Button;
            public Phase Phase;
            public BoplFixedMath.Fix T;
            public BoplFixedMath.Fix Charge;
            public Vec2 Center;
            /// <summary>
            /// A FieldScale of 1 means no slowing. AnyField and TimeScaleAt skip a cast unless
            /// FieldRadius &gt; 0 and FieldScale &lt; 1.
            /// </summary>
            public BoplFixedMath.Fix FieldRadius, FieldScale = BoplFixedMath.Fix.One;
            public Vec2 Ghost;
            /// <summary>
            /// Target is the player under the ghost this tick and Victim is the one that was
            /// confirmed; -1 means none.
            /// </summary>
            public int Target = -1;
            public int Victim = -1;
            public BoplFixedMath.Fix ControlLeft;
            public BoplFixedMath.Fix Escape;
            public bool StoppedTime;
            /// <summary>
            /// Holds the confirm state from the previous Hunt tick, so that only a fresh press
            /// counts.
            /// </summary>
            public bool LastConfirm;
            public Vec2 Aim;        // charge aim = last aim input held
            public int SpellPhase;  // last spell phase signalled to the look
            public PossessionLook Look;
        }
        /// <summary>
        /// The usual order is Charge, Collapse, Rise, Hunt, JumpIn, Control, Return. A miss goes
        /// from Hunt straight to Return, and a release during Charge leaves through CastSpell.
        /// </summary>
        internal enum Phase { Charge, Collapse, Rise, Hunt, JumpIn, Control, Return }

        // ---- dazes (caster and victim) ------------------------------------
        internal sealed class Daze
        {
            public int PlayerId;
            public bool Caster;
            /// <summary>
            /// Remaining counts down first while controls are reversed. Total keeps its starting
            /// value, set in AddDaze.
            /// </summary>
            public BoplFixedMath.Fix Remaining, Total; // reversed controls
            /// <summary>
            /// Recover counts up only after Remaining has reached zero. Tick drops the daze once
            /// Recover reaches RecoverTotal.
            /// </summary>
            public BoplFixedMath.Fix Recover, RecoverTotal; // speed ramp back to full
            public DazeLook Look;
        }
        private static readonly List<Daze> dazes = new List<Daze>();
        internal static IReadOnlyList<Cast> Casts => casts;
        internal static IReadOnlyList<Daze> Dazes => dazes;
        /// <summary>
        /// Player.Kill's postfix checks this before it calls OnPlayerDied.
        /// </summary>
        public static bool Any => casts.Count > 0 || dazes.Count > 0 || graces.Count > 0 || shields.Count > 0;
        public static Cast FindCast(int playerId)
        {
            // Linear scan that returns the first match; Begin keeps player ids unique.
            for (int i = 0; i < casts.Count; i++)
                if (casts[i].PlayerId == playerId) return casts[i];
            return null;
        }
        /// <summary>
        /// Only the Control phase counts, so a victim whose caster is still in JumpIn is not yet
        /// controlled.
        /// </summary>
        public static Cast ControllerOf(int playerId)
        {
            for (int i = 0; i < casts.Count; i++)
                if (casts[i].Victim == playerId && casts[i].Phase == Phase.Control) return casts[i];
            return null;
        }
        public static Daze FindDaze(int playerId)
        {
            for (int i = 0; i < dazes.Count; i++)
                if (dazes[i].PlayerId == playerId) return dazes[i];
            return null;
        }
        // While dazed the move direction is reversed.
        public static bool IsReversed(int playerId)
        {
            Daze d = FindDaze(playerId);
            return d != null && d.Remaining > Fix.Zero;
        }
        // Movement speed scale during the recover phase (1.0 otherwise).
        public static BoplFixedMath.Fix RecoverSpeed(int playerId)
        {
            Daze d = FindDaze(playerId);
            // Returns full speed while controls are still reversed, and also when RecoverTotal is
            // not positive, which avoids dividing by zero below.
            if (d == null || d.Remaining > Fix.Zero || d.RecoverTotal <= Fix.Zero) return Fix.One;
            // Example: with RecoverStartSpeed 0.4 and Recover halfway through RecoverTotal, f =
            // 0.5 and the speed is 0.4 + 0.6 * 0.5 = 0.7.
            Fix f = Fix.Clamp01(d.Recover / d.RecoverTotal);
            // RecoverStartSpeed -> full speed
            return PossessionTuning.RecoverStartSpeed + (Fix.One - PossessionTuning.RecoverStartSpeed) * f;
        }
        // Casters are locked for the whole cast.
        public static bool IsBodyLocked(int playerId) => FindCast(playerId) != null;

        // ---- rescue shields ---------------------------------------------------
        private sealed class Shield
        {
            public int PlayerId;
            public BoplFixedMath.Fix Remaining;
        }
        /// <summary>
        /// Rescue refreshes an existing entry instead of adding a second one, so each player has at
        /// most one entry.
        /// </summary>
        private static readonly List<Shield> shields = new List<Shield>();
        public static bool IsShielded(int playerId)
        {
            for (int i = 0; i < shields.Count; i++)
                if (shields[i].PlayerId == playerId) return true;
            return false;
        }

        // ---- the charge field: slows everyone inside but the caster
        public static bool AnyField
        {
            get
            {
                // True while any cast is in Charge with a grown field, or in Collapse or Rise.
                for (int i = 0; i < casts.Count; i++)
                    if (casts[i].FieldRadius > Fix.Zero && casts[i].FieldScale < Fix.One) return true;
                return false;
            }
        }
        /// <summary>
        /// Returns the smallest scale over all slowing fields that contain p. Passing exceptPlayer
        /// skips that player's own field, so a caster is not slowed by itself. Inside the inner
        /// part the scale is the full FieldScale, and across the edge band it rises linearly to 1.
        /// Example: radius 4 and FieldEdge 0.25 give inner = 3; with FieldScale 0.2 and d = 3.5 the
        /// scale is 0.2 + 0.8 * 0.5 / 1 = 0.6.
        /// </summary>
        public static BoplFixedMath.Fix TimeScaleAt(Vec2 p, int exceptPlayer = -1)
        {
            Fix s = Fix.One;
            for (int i = 0; i < casts.Count; i++)
            {
                Cast c = casts[i];
                if (c.FieldRadius <= Fix.Zero || c.FieldScale >= Fix.One || c.PlayerId == exceptPlayer) continue;
                // FieldRadius is a plain distance, so the squared check compares against its
                // square.
                Fix radius = c.FieldRadius;
                Fix d2 = Vec2.SqrMagnitude(p - c.Center);
                // Points outside the field are skipped before the square root is taken.
                if (d2 >= radius * radius) continue;
                Fix d = Fix.Sqrt(d2);
                Fix inner = radius * (Fix.One - PossessionTuning.FieldEdge);
                Fix fs = (d <= inner) ? c.FieldScale
                    : c.FieldScale + (Fix.One - c.FieldScale) * (d - inner) / Fix.Max((Fix)0.01, radius - inner);
                if (fs < s) s = fs;
            }
            return s;
        }

        // ---- cast ------------------------------------------------------------

        public static bool CanStart(Player player)
        {
            // A cast can start only for an active, grounded slime that has physics.
            SlimeController slime = PlayerKill.SlimeOf(player);
            return slime != null && slime.gameObject.activeInHierarchy && slime.playerPhysics != null
                && slime.playerPhysics.IsGrounded();
        }

        /// <summary>
        /// Does nothing for a missing or destroyed slime or for a player who is already casting.
        /// The huge cooldown keeps the ability unusable during the cast until StartCooldown writes
        /// the real timer.
        /// </summary>
        public static void Begin(SlimeController slime, InstantAbility ability, int button)
        {
            if (slime == null || slime.IsDestroyed) return;
            int id = slime.GetPlayerId();
            if (FindCast(id) != null) return; // this player is already casting
            // Lock the ability while the cast runs
            ability?.SetCoolDown((Fix)10000);
            // Aim starts from the current aim, so a quick tap with no later aim input still has a
            // direction.
            Cast c = new Cast
            {
                PlayerId = id, Slime = slime, Ability = ability, Button = button,
                Phase = Phase.Charge,
                Center = slime.body.position,
                Aim = PlayerHandler.Get().GetPlayer(id).AimVector()
            };
            casts.Add(c);
            // The look is created after the cast is in the list, so it can already see the cast.
            c.Look = PossessionLook.Create(c);
        }

        /// <summary>
        /// Runs the spell subsystems first, then the casts, dazes, graces and shields. The casts
        /// loop runs backward and checks i &lt; casts.Count again, because one TickCast can remove
        /// its own cast and, through a kill and OnPlayerDied, other casts as well.
        /// </summary>
        public static void Tick(BoplFixedMath.Fix dt)
        {
            DarkSpells.Tick(dt);
            VoidOrbs.Tick(dt);
            PossessionWards.Tick(dt);

            // While time is stopped, dazes, graces and shields do not count down.
            for (int i = casts.Count - 1; i >= 0; i--)
                if (i < casts.Count) TickCast(casts[i], dt);

            // Read after the casts have ticked, so a time stop started or ended this tick already
            // applies to the countdowns below.
            bool frozen = GameTime.IsTimeStopped();
            for (int i = dazes.Count - 1; i >= 0; i--)
            {
                Daze d = dazes[i];
                Player p = PlayerHandler.Get()?.GetPlayer(d.PlayerId);
                // Dazes of missing or dead players are dropped even while time is frozen.
                if (p == null || !p.IsAlive)
                {
                    d.Look?.End();
                    dazes.RemoveAt(i);
                    continue;
                }
                if (frozen) continue;
                // Reversal is used up first. The recover ramp starts on the next tick after
                // Remaining reaches zero or below, and any overshoot is not carried over.
                if (d.Remaining > Fix.Zero) { d.Remaining -= dt; continue; }
                d.Recover += dt;
                if (d.Recover >= d.RecoverTotal) { d.Look?.End(); dazes.RemoveAt(i); }
            }
            // Graces and shields stay frozen along with dazes.
            if (frozen) return;

            for (int i = graces.Count - 1; i >= 0; i--)
            {
                graces[i].Remaining -= dt;
                if (graces[i].Remaining <= Fix.Zero) graces.RemoveAt(i);
            }
            for (int i = shields.Count - 1; i >= 0; i--)
            {
                shields[i].Remaining -= dt;
                if (shields[i].Remaining > Fix.Zero) continue;
                // An expired shield clears only ShieldBit, and its entry is removed even if the
                // slime can no longer be found.
                Player sp = PlayerHandler.Get()?.GetPlayer(shields[i].PlayerId);
                SlimeController ss = sp != null ? PlayerKill.SlimeOf(sp) : null;
                var pc = ss?.GetPlayerCollision();
                if (pc != null) pc.SetInvulnerable(false, ShieldBit);
                shields.RemoveAt(i);
            }
        }

        /// <summary>
        /// Advances one cast by one step of its current phase. If the caster is gone, the cast ends
        /// before any phase work runs.
        /// </summary>
        private static void TickCast(Cast c, BoplFixedMath.Fix dt)
        {
            Player p = PlayerHandler.Get()?.GetPlayer(c.PlayerId);
            if (p == null || !p.IsAlive || c.Slime == null || c.Slime.IsDestroyed)
            {
                // caster gone: end the cast; a controlled victim dies too
                Finish(c, PossessionLook.EndKind.Died);
                // Finish does not change Phase, so this still reads the phase the cast was in.
                if (c.Phase == Phase.Control) KillVictimToo(c);
                return;
            }

            switch (c.Phase)
            {
                case Phase.Charge:
                {
                    // Charging pauses during any time stop, including one made by another caster.
                    if (GameTime.IsTimeStopped()) break; // time is stopped: this charge waits
                    // The release check comes before dt is added, so the spell uses the charge
                    // reached on the previous tick.
                    if (!p.AbilityButtonIsDown(c.Button))
                    {
                        // Released: the spell follows the charge reached
                        int spell = SpellPhaseOf(c.Charge);
                        CastSpell(c, p, spell);
                        break;
                    }
                    c.Charge += dt;
                    Player.InputProfile inp = InputsRef(p);
                    // A zero angle byte counts as no aim input, so Aim keeps the last direction
                    // held.
                    if (inp != null && inp.joystickAngleByte != 0) c.Aim = inp.AimVector;
                    int sp = SpellPhaseOf(c.Charge);
                    // SpellPhase only ever increases, so the look hears each new phase once. Phase
                    // 5 is never signalled, because reaching full charge moves on to Collapse.
                    if (sp > c.SpellPhase && sp < 5)
                    {
                        c.SpellPhase = sp;
                        c.Look?.OnSpellPhase(sp);
                    }
                    // The field centre follows the caster only while charging. From Collapse on it
                    // stays fixed, and the ghost and its range are measured from it.
                    c.Center = c.Slime.body.position;
                    // Growth starts once the charge fraction passes FieldStart. Example:
                    // ChargeTime 2, FieldStart 0.25 and Charge 1 give a fraction of 0.5 and g =
                    // (0.5 - 0.25) / 0.75 = 1/3.
                    Fix g = Fix.Clamp01((Fix.Clamp01(c.Charge / PossessionTuning.ChargeTime) - PossessionTuning.FieldStart) / (Fix.One - PossessionTuning.FieldStart));
                    c.FieldRadius = PossessionTuning.FieldMaxRadius * g;
                    // Because the slowing uses g squared, it deepens slowly at first. At g = 1 the
                    // scale reaches FieldMinScale.
                    c.FieldScale = Fix.One - (Fix.One - PossessionTuning.FieldMinScale) * g * g;
                    if (c.Charge >= PossessionTuning.ChargeTime)
                        Next(c, Phase.Collapse);
                    break;
                }
                // Collapse keeps the full-radius, minimum-scale field for CollapseTime. Entering
                // Collapse through Next also creates the wards.
                case Phase.Collapse:
                    c.T += dt;
                    if (c.T >= PossessionTuning.CollapseTime)
                        Next(c, Phase.Rise);
                    break;
                case Phase.Rise:
                {
                    c.T += dt;
                    Fix u = Fix.Clamp01(c.T / PossessionTuning.RiseTime);
                    // Over RiseTime the scale ramps linearly from FieldMinScale back to 1.
                    c.FieldScale = PossessionTuning.FieldMinScale + (Fix.One - PossessionTuning.FieldMinScale) * u;
                    if (c.T < PossessionTuning.RiseTime) break;
                    // When the rise ends, the field is removed, time stops and the ghost starts
                    // above the centre.
                    c.FieldRadius = Fix.Zero;
                    c.FieldScale = Fix.One;
                    StopTime(c);
                    c.Ghost = GhostSpot(c);
                    c.Target = -1;
                    c.LastConfirm = true; // require a fresh press
                    Next(c, Phase.Hunt);
                    break;
                }
                case Phase.Hunt:
                    TickHunt(c, p, dt);
                    break;
                case Phase.JumpIn:
                    // Keeps time stopped for JumpInTime, then resumes it and starts the control
                    // and escape timers.
                    KeepTimeStopped(c);
                    c.T += dt;
                    if (c.T < PossessionTuning.JumpInTime) break;
                    ResumeTime(c);
                    c.ControlLeft = PossessionTuning.ControlTime;
                    c.Escape = Fix.Zero;
                    DebugPossessions++;
                    Next(c, Phase.Control);
                    break;
                case Phase.Control:
                {
                    Player victim = PlayerHandler.Get().GetPlayer(c.Victim);
                    if (victim == null || !victim.IsAlive)
                    {
                        // victim died: the caster dies with it
                        DebugLinkedDeaths++;
                        Finish(c, PossessionLook.EndKind.Died);
                        ForceKill = true;
                        // ForceKill makes ShouldRescue refuse this kill, and the finally clears
                        // the flag even if the kill throws.
                        try { PlayerKill.Kill(c.Slime, p, c.Victim, true); }
                        finally { ForceKill = false; }
                        break;
                    }
                    // The control timer and the escape hold both pause during a time stop.
                    if (GameTime.IsTimeStopped()) break; // time is stopped: control waits
                    c.ControlLeft -= dt;
                    Player.InputProfile inp = InputsRef(p);
                    // Escape builds while the caster's jump is held and otherwise falls at
                    // EscapeDecay times the tick, never below zero. Example: with decay 2, a 0.1 s
                    // release removes 0.2 s of hold.
                    if (inp != null && inp.jumpButton_IS_DOWN) c.Escape += dt;
                    else c.Escape = Fix.Max(Fix.Zero, c.Escape - dt * PossessionTuning.EscapeDecay);
                    bool escaped = c.Escape >= PossessionTuning.EscapeHold;
                    if (!escaped && c.ControlLeft > Fix.Zero) break;
                    if (escaped) DebugEscapes++;
                    // The victim is dazed and gets a grace of KillGrace seconds. During it, kills
                    // by the victim, by the possessor or by the environment are rescued.
                    AddDaze(c.Victim, false);
                    graces.Add(new Grace { Victim = c.Victim, Possessor = c.PlayerId,
                        Remaining = PossessionTuning.KillGrace });
                    Next(c, Phase.Return);
                    break;
                }
                // After ReturnTime the caster is dazed only if a victim was taken; a miss leaves
                // Victim at -1. The cooldown timer is then set to zero.
                case Phase.Return:
                    c.T += dt;
                    if (c.T < PossessionTuning.ReturnTime) break;
                    DebugReturns++;
                    if (c.Victim >= 0) AddDaze(c.PlayerId, true);
                    StartCooldown(c, Fix.Zero);
                    Finish(c, PossessionLook.EndKind.Home);
                    break;
            }
        }

        // Charge seconds -> spell phase 0..5
        public static int SpellPhaseOf(BoplFixedMath.Fix charge)
        {
            // Checks from the highest threshold down, so the first threshold passed decides the
            // phase. This relies on Phase1 < Phase2 < Phase3 < Phase4 < ChargeTime.
            if (charge >= PossessionTuning.ChargeTime) return 5;
            if (charge >= PossessionTuning.Phase4) return 4;
            if (charge >= PossessionTuning.Phase3) return 3;
            if (charge >= PossessionTuning.Phase2) return 2;
            return charge >= PossessionTuning.Phase1 ? 1 : 0;
        }
        /// <summary>
        /// Spells 0, 1 and 3 are aimed. Spell 4 makes clones, and any other number, 2 included,
        /// falls to the default branch and casts thorns. Each branch sets the cooldown and ends the
        /// cast.
        /// </summary>
        private static void CastSpell(Cast c, Player player, int spell)
        {
            DebugCasts[spell]++;
            Vec2 o = c.Slime.body.position;
            switch (spell)
            {
                case 0:
                case 1:
                case 3:
                {
                    Vec2 d = c.Aim;
                    // With no aim, the direction points at the nearest enemy, and TowardNearest
                    // returns Vec2.right if there is none.
                    if (d == Vec2.zero) d = TowardNearest(c.PlayerId, o);
                    d = Vec2.NormalizedSafe(d);
                    if (spell == 3) VoidOrbs.Cast(c.PlayerId, o + d * (Fix)1.2, d);
                    else DarkSpells.CastFireballs(c.PlayerId, o + d * (Fix)1.1, d, spell == 0 ? 1 : PossessionTuning.Fireballs);
                    Fix spellCooldown = spell == 3 ? PossessionTuning.OrbCooldown
                        : spell == 0 ? PossessionTuning.TapCooldown : PossessionTuning.FireballCooldown;
                    // The timer is set to Cooldown minus the spell's own cooldown. Example:
                    // Cooldown 8 and TapCooldown 2 put the timer at 6.
                    StartCooldown(c, PossessionTuning.Cooldown - spellCooldown);
                    Finish(c, spell == 3 ? PossessionLook.EndKind.CastOrb : PossessionLook.EndKind.CastFire);
                    break;
                }
                case 4:
                {
                    int n = ShadowClones.Cast(c.PlayerId, o);
                    // If no clone was made, the deduction is 2 seconds instead of CloneCooldown.
                    StartCooldown(c, PossessionTuning.Cooldown - (n > 0 ? PossessionTuning.CloneCooldown : (Fix)2));
                    Finish(c, PossessionLook.EndKind.CastClones);
                    break;
                }
                default:
                {
                    // ground may be null when the caster has no physics or no attached ground, and
                    // it is passed on as it is.
                    StickyRoundedRectangle ground = c.Slime.playerPhysics != null ? c.Slime.playerPhysics.getAttachedGround() : null;
                    DarkSpells.CastThorns(c.PlayerId, ground, o);
                    StartCooldown(c, PossessionTuning.Cooldown - PossessionTuning.ThornCooldown);
                    Finish(c, PossessionLook.EndKind.CastThorns);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the raw offset to the closest living player that is not on the caster's side, or
        /// Vec2.right if there is none; the caller normalizes it.
        /// </summary>
        private static Vec2 TowardNearest(int playerId, Vec2 from)
        {
            Vec2 best = Vec2.right;
            Fix bestSqr = Fix.MaxValue;
            foreach (Player p in PlayerHandler.Get().PlayerList())
            {
                if (p == null) continue;
                if (ShadowClones.SameSide(p.Id, playerId) || !p.IsAlive) continue;
                Fix d2 = Vec2.SqrMagnitude(p.Position - from);
                if (d2 < bestSqr) { bestSqr = d2; best = p.Position - from; }
            }
            return best;
        }

        private static void TickHunt(Cast c, Player player, BoplFixedMath.Fix dt)
        {
            // Time stays stopped while the ghost moves
            KeepTimeStopped(c);
            c.T += dt;
            Player.InputProfile inp = InputsRef(player);
            if (inp != null)
            {
                Vec2 mv = inp.InputVector;
                // The ghost moves at HuntSpeed whatever the stick's magnitude. It is then pulled
                // back onto a circle of HuntMaxRange around the centre. Example: range 5 with an
                // offset of length 6 scales the offset by 5/6.
                if (mv != Vec2.zero) c.Ghost += Vec2.NormalizedSafe(mv) * PossessionTuning.HuntSpeed * dt;
                Vec2 off = c.Ghost - c.Center;
                Fix m = Vec2.Magnitude(off);
                if (m > PossessionTuning.HuntMaxRange) c.Ghost = c.Center + off / m * PossessionTuning.HuntMaxRange;
            }
            c.Target = InReach(c);
            // Any of the three ability buttons confirms.
            bool confirm = inp != null && (inp.firstAbilityButton_IS_DOWN || inp.secondAbilityButton_IS_DOWN || inp.thirdAbilityButton_IS_DOWN);
            // Only a change from up to down counts as a press. Because LastConfirm starts true in
            // Hunt, a button still held from the charge must be released first.
            bool pressed = confirm && !c.LastConfirm;
            c.LastConfirm = confirm;
            // A confirm on a target wins over the timeout on the same tick.
            if (pressed && c.Target >= 0)
            {
                c.Victim = c.Target;
                Next(c, Phase.JumpIn);
            }
            else if (c.T >= PossessionTuning.HuntTime)
            {
                DebugMisses++;
                // Time resumes here. Return will not daze the caster, because Victim is -1.
                ResumeTime(c); // nothing caught
                c.Victim = -1;
                Next(c, Phase.Return);
            }
        }
        /// <summary>
        /// Picks the closest living player other than the caster, clones excluded, within HuntReach
        /// times its scale (never less than 1 times). Example: HuntReach 1 and scale 2 give a reach
        /// of 2.
        /// </summary>
        private static int InReach(Cast c)
        {
            int bestId = -1;
            Fix best = Fix.MaxValue;
            foreach (Player p in PlayerHandler.Get().PlayerList())
            {
                if (p == null || p.Id == c.PlayerId || !p.IsAlive || ShadowClones.IsClone(p.Id)) continue;
                Fix rr = PossessionTuning.HuntReach * Fix.Max(Fix.One, p.Scale);
                Fix d2 = Vec2.SqrMagnitude(p.Position - c.Ghost);
                if (d2 <= rr * rr && d2 < best) { best = d2; bestId = p.Id; }
            }
            return bestId;
        }
        /// <summary>
        /// The ghost starts 2.4 units straight above the fixed centre.
        /// </summary>
        public static Vec2 GhostSpot(Cast c) => c.Center + Vec2.up * (Fix)2.4;

        /// <summary>
        /// Every phase change resets T. Only entering Collapse creates wards, and the look is told
        /// after the phase is set.
        /// </summary>
        private static void Next(Cast c, Phase phase)
        {
            if (phase == Phase.Collapse) PossessionWards.Create(c);
            c.Phase = phase;
            c.T = Fix.Zero;
            c.Look?.OnPhase(phase);
        }

        // ---- stop-motion: time stops for everyone but the caster -------------
        private static void StopTime(Cast c)
        {
            // The flag is what lets KeepTimeStopped and ResumeTime act for this cast.
            c.StoppedTime = true;
            DebugTimeStops++;
            KeepTimeStopped(c);
        }
        /// <summary>
        /// Hunt and JumpIn call this again every tick. It sets the player time scale to zero, marks
        /// only the caster as protected and keeps fading the music.
        /// </summary>
        private static void KeepTimeStopped(Cast c)
        {
            if (!c.StoppedTime) return;
            GameTime.PlayerTimeScale = Fix.Zero;
            foreach (Player p in PlayerHandler.Get().PlayerList())
                if (p != null) p.isProtectedFromTimeStop = p.Id == c.PlayerId;
            AudioManager.Get()?.FadeOutMusicTick(0.2f);
        }
        private static void ResumeTime(Cast c)
        {
            // The flag is cleared first. If a TimeStop object still exists, the global time state
            // is left as it is and that time stop keeps its effect.
            if (!c.StoppedTime) return;
            c.StoppedTime = false;
            if (UnityEngine.Object.FindObjectOfType<TimeStop>() != null) return; // another time stop is still active
            foreach (Player p in PlayerHandler.Get().PlayerList())
                if (p != null) p.isProtectedFromTimeStop = false;
            GameTime.PlayerTimeScale = Fix.One;
        }

        // ---- kills: linked death ---------------------------------------------
        public static void OnPlayerDied(int playerId)
        {
            // Runs backward and checks the bound again, because a kill made here can re-enter
            // OnPlayerDied and remove casts.
            for (int i = casts.Count - 1; i >= 0; i--)
            {
                if (i >= casts.Count) continue;
                Cast c = casts[i];
                // Deaths link only in JumpIn and Control. A victim's death kills the caster in
                // either phase, while a caster's death kills the victim only in Control. Finish
                // runs before each kill, so the re-entered call no longer finds this cast.
                if (c.Phase != Phase.Control && c.Phase != Phase.JumpIn) continue;
                if (c.Victim == playerId)
                {
                    Player caster = PlayerHandler.Get()?.GetPlayer(c.PlayerId);
                    DebugLinkedDeaths++;
                    Finish(c, PossessionLook.EndKind.Died);
                    if (caster != null && caster.IsAlive)
                    {
                        ForceKill = true;
                        try { PlayerKill.Kill(c.Slime, caster, playerId, true); }
                        finally { ForceKill = false; }
                    }
                }
                else if (c.PlayerId == playerId && c.Phase == Phase.Control)
                {
                    Finish(c, PossessionLook.EndKind.Died);
                    KillVictimToo(c);
                }
            }
        }
        /// <summary>
        /// Does nothing if no victim was taken or the victim is already dead.
        /// </summary>
        private static void KillVictimToo(Cast c)
        {
            Player victim = c.Victim >= 0 ? PlayerHandler.Get()?.GetPlayer(c.Victim) : null;
            if (victim == null || !victim.IsAlive) return;
            DebugLinkedDeaths++;
            ForceKill = true;
            try { PlayerKill.Kill(PlayerKill.SlimeOf(victim), victim, c.PlayerId, true); }
            finally { ForceKill = false; }
        }

        // ---- rescue from kills during and shortly after control --------------
        private sealed class Grace
        {
            public int Victim;
            public int Possessor;
            public BoplFixedMath.Fix Remaining;
        }
        private static readonly List<Grace> graces = new List<Grace>();

        /// <summary>
        /// Finds the possessor from an active control, or else from a grace, where the last
        /// matching grace wins. The kill is rescued only if its killer is the victim itself, that
        /// possessor or the environment.
        /// </summary>
        public static bool ShouldRescue(int victimId, int killerId)
        {
            if (ForceKill) return false;
            int possessor = -1;
            Cast c = ControllerOf(victimId);
            if (c != null) possessor = c.PlayerId;
            else foreach (Grace g in graces) if (g.Victim == victimId) possessor = g.Possessor;
            if (possessor < 0) return false;
            return killerId == victimId || killerId == possessor || killerId == Constants.ENVIRONMENTAL_PLAYER_ID;
        }

        /// <summary>
        /// True while the player is being controlled or still has a grace.
        /// </summary>
        public static bool IsPuppet(int playerId)
        {
            if (ControllerOf(playerId) != null) return true;
            foreach (Grace g in graces) if (g.Victim == playerId) return true;
            return false;
        }

        /// <summary>
        /// Stops the player, attaches it to the platform nearest the centre and sets the shield
        /// bit. It then refreshes or adds the shield entry, which Tick counts down to clear the
        /// bit.
        /// </summary>
        public static void Rescue(int victimId)
        {
            Player p = PlayerHandler.Get()?.GetPlayer(victimId);
            SlimeController slime = p != null ? PlayerKill.SlimeOf(p) : null;
            if (slime == null) return;
            DebugRescues++;
            // Move onto the platform nearest the map centre and shield for
            // RescueShield seconds
            StickyRoundedRectangle platform = CenterPlatform(out Vec2 top);
            // The slime is moved only if a platform was found and it is active; the shield is
            // applied either way.
            if (platform != null && slime.gameObject.activeInHierarchy)
            {
                slime.body.selfImposedVelocity = Vec2.zero;
                slime.body.externalVelocity = Vec2.zero;
                slime.playerPhysics.AttachToGround(platform, top);
            }
            var pc = slime.GetPlayerCollision();
            if (pc != null) pc.SetInvulnerable(true, ShieldBit);
            bool refreshed = false;
            foreach (Shield s in shields)
                if (s.PlayerId == victimId) { s.Remaining = PossessionTuning.RescueShield; refreshed = true; }
            if (!refreshed) shields.Add(new Shield { PlayerId = victimId, Remaining = PossessionTuning.RescueShield });
            RescueLook.Show(victimId, (float)PossessionTuning.RescueShield);
        }

        // The wall-layer platform (no Boulder) whose top is nearest x = 0,
        // above the water line.
        private static StickyRoundedRectangle CenterPlatform(out Vec2 top)
        {
            top = Vec2.zero;
            DetPhysics phys = DetPhysics.Get();
            if (phys == null) return null;
            // Platforms are picked by the layer named "wall".
            int wall = LayerMask.NameToLayer("wall");
            StickyRoundedRectangle best = null;
            Fix bestAbsX = Fix.MaxValue;
            PhysicsBodyList<RoundedRect> rects = phys.roundedRects;
            for (int i = 0; i < rects.Length; i++)
            {
                FixTransform ft = rects.physicsParents[i].fixTrans;
                if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy || ft.gameObject.layer != wall) continue;
                StickyRoundedRectangle srr = ft.GetComponent<StickyRoundedRectangle>();
                if (srr == null || srr.GetComponent<Boulder>() != null || srr.rr == null) continue;
                // The closest point to a spot 50 units above the rect's position gives a point on
                // its top surface.
                Vec2 t = srr.GetClosestPoint(srr.rr.position + new Vec2(Fix.Zero, (Fix)50));
                // Tops within 0.5 units above the water line are skipped. If nothing qualifies,
                // the method returns null and top stays zero.
                if (t.y <= SceneBounds.WaterHeight + (Fix)0.5) continue;
                Fix ax = Fix.Abs(t.x);
                if (ax < bestAbsX) { bestAbsX = ax; best = srr; top = t; }
            }
            return best;
        }

        // ---- daze / cooldown / cleanup ---------------------------------------
        private static void AddDaze(int playerId, bool caster)
        {
            // An existing daze is ended and replaced, so a new daze restarts both timers and the
            // look.
            Daze d0 = FindDaze(playerId);
            if (d0 != null) { d0.Look?.End(); dazes.Remove(d0); }
            Daze d = new Daze
            {
                PlayerId = playerId, Caster = caster,
                Remaining = caster ? PossessionTuning.ConfuseCaster : PossessionTuning.ConfuseVictim,
                RecoverTotal = caster ? PossessionTuning.RecoverCaster : PossessionTuning.RecoverVictim
            };
            d.Total = d.Remaining;
            dazes.Add(d);
            d.Look = DazeLook.Create(d);
        }

        private static void StartCooldown(Cast c, BoplFixedMath.Fix fromSeconds)
        {
            // After SetCoolDown, the matching slot of the slime's private timer array is
            // overwritten with fromSeconds, clamped to at least zero. The timers array and the
            // abilities list are paired by index.
            c.Ability?.SetCoolDown(PossessionTuning.Cooldown);
            if (c.Slime == null || c.Slime.IsDestroyed) return;
            Fix[] timers = timersRef(c.Slime);
            List<AbilityMonoBehaviour> abilities = abilitiesRef(c.Slime);
            if (timers == null || abilities == null) return;
            for (int i = 0; i < abilities.Count && i < timers.Length; i++)
                if (abilities[i] != null && abilities[i] == c.Ability)
                    timers[i] = Fix.Max(Fix.Zero, fromSeconds);
        }

        private static void Finish(Cast c, PossessionLook.EndKind kind)
        {
            // Ends the wards, resumes any time stop, removes the cast and only then ends the look.
            PossessionWards.End(c.PlayerId);
            ResumeTime(c);
            casts.Remove(c);
            c.Look?.End(kind);
        }

        public static void ResetAll()
        {
            // Resumes every time stop before the looks end and the lists are cleared, then resets
            // ForceKill and every spell subsystem.
            foreach (Cast c in casts) { ResumeTime(c); c.Look?.End(PossessionLook.EndKind.Reset); }
            casts.Clear();
            foreach (Daze d in dazes) d.Look?.End();
            dazes.Clear();
            graces.Clear();
            shields.Clear();
            ForceKill = false;
            DarkSpells.ResetAll();
            ShadowClones.RemoveAll();
            VoidOrbs.ResetAll();
            PossessionWards.ResetAll();
        }

        // ---- test helpers -------------------------------------------------------
        internal static void DebugSkipCharge(int playerId, BoplFixedMath.Fix leftSeconds)
        {
            Cast c = FindCast(playerId);
            // Fix.Max means this can only move the charge forward, leaving leftSeconds to full
            // charge.
            if (c != null && c.Phase == Phase.Charge) c.Charge = Fix.Max(c.Charge, PossessionTuning.ChargeTime - leftSeconds);
        }
        internal static void DebugSetControlLeft(int playerId, BoplFixedMath.Fix seconds)
        {
            Cast c = FindCast(playerId);
            // Only a cast in Control is affected.
            if (c != null && c.Phase == Phase.Control) c.ControlLeft = seconds;
        }
    }

    /// <summary>
    /// Runs Tick after each simulation step with the same deltaTime.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Updater), "TickSimulation")]
    internal static class Patch_Updater_TickSimulation_Possession
    {
        private static void Postfix(Fix deltaTime) => PossessionManager.Tick(deltaTime);
    }

    /// <summary>
    /// Acts only when the player ended up not alive. It then passes the death to the linked-death
    /// and clone handlers, each only when it has something active.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "Kill")]
    internal static class Patch_Player_Kill_Possession
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance.IsAlive) return;
            if (PossessionManager.Any) PossessionManager.OnPlayerDied(__instance.Id);
            if (ShadowClones.Any) ShadowClones.OnPlayerDied(__instance.Id);
        }
    }
}
