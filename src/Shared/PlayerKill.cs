/*
 * kills a player's slime and runs a small state machine for space-debris platforms. PlayerKill
 * finds a player's slime, checks whether it can be killed while hidden behind an active ability,
 * and kills it by first sending every active ability an exit marked as a death, then calling the
 * slime's player-collision kill, stopping early once a death is seen. SpaceTrash keeps one State
 * per debris piece in a shared list, created on the first beam, freeze or meltdown hit. Tick moves
 * each state through heating, glitch or meltdown into three explosions, then hides the piece and
 * brings it back later. ResetAll must run when the platforms are rebuilt, since states hold
 * references to them.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Shared
{
    // single kill path: slime abilities get ExitAbility(isDead) first,
    // then slime.playerCollision.killPlayer.
    internal static class PlayerKill
    {
        /// <summary>
        /// reflection access to the slime's private ability list, read by CanKillNow and Kill.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, List<AbilityMonoBehaviour>> abilitiesRef =
            AccessTools.FieldRefAccess<SlimeController, List<AbilityMonoBehaviour>>("abilities");
        /// <summary>
        /// the slime that set this player's position last frame, the fallback when this frame's
        /// setter is null or destroyed.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, SlimeController> setterRef =
            AccessTools.FieldRefAccess<Player, SlimeController>("positionSetterLastFrame");
        private static readonly AccessTools.FieldRef<Player, SlimeController> setterNowRef =
            AccessTools.FieldRefAccess<Player, SlimeController>("positionSetterThisFrame");

        public static SlimeController SlimeOf(Player player)
        {
            // lookup order is this frame's setter, then last frame's setter, then the first live
            // slime in the scene whose playerNumber equals player.Id; null if none matches.
            if (player == null) return null;
            // the position setters can be null, so fall back to scanning the slimes
            SlimeController s = setterNowRef(player);
            if (s == null || s.IsDestroyed) s = setterRef(player);
            if (s != null && !s.IsDestroyed) return s;
            foreach (SlimeController c in UnityEngine.Object.FindObjectsOfType<SlimeController>())
            {
                if (c != null && !c.IsDestroyed && c.playerNumber == player.Id) return c;
            }
            return null;
        }

        // an inactive slime can still be killed while one of its abilities is active
        public static bool CanKillNow(SlimeController slime)
        {
            // a visible slime can always be killed; a hidden one only if some live, active ability
            // on it has an IAbilityComponent.
            if (slime == null || slime.IsDestroyed) return false;
            if (slime.gameObject.activeInHierarchy) return true;
            List<AbilityMonoBehaviour> abilities = abilitiesRef(slime);
            if (abilities == null) return false;
            foreach (AbilityMonoBehaviour a in abilities)
            {
                if (a != null && !a.IsDestroyed && a.gameObject.activeInHierarchy
                    && a.GetComponent<IAbilityComponent>() != null) return true;
            }
            return false;
        }

        public static void Kill(SlimeController slime, Player player, int killerId, bool spawnEffect)
        {
            if (slime == null || slime.IsDestroyed || player == null) return;
            // snapshot the alive count and extra-life status so Died() can tell if an ability exit
            // already killed or revived the player.
            int before = player.playersAndClonesStillAlive;
            ReviveStatus reviveBefore = player.ExtraLife;

            bool Died() => slime == null || slime.IsDestroyed
                || player.playersAndClonesStillAlive != before || player.ExtraLife != reviveBefore;

            // exit active abilities first
            List<AbilityMonoBehaviour> abilities = abilitiesRef(slime);
            if (abilities != null)
            {
                // loops over a copy, so exits that change the slime's ability list don't break the
                // loop.
                foreach (AbilityMonoBehaviour a in new List<AbilityMonoBehaviour>(abilities))
                {
                    // stops as soon as a death shows up, so the player isn't killed a second time
                    // by a later exit or by killPlayer.
                    if (Died()) return;
                    // only live, active abilities with an IAbilityComponent get the exit; the
                    // death position is the ability's own position, else the player's.
                    if (a == null || a.IsDestroyed || !a.gameObject.activeInHierarchy) continue;
                    IAbilityComponent comp = a.GetComponent<IAbilityComponent>();
                    if (comp == null) continue;
                    FixTransform ft = a.GetComponent<FixTransform>();
                    comp.ExitAbility(new AbilityExitInfo
                    {
                        isDead = true,
                        killerId = killerId,
                        position = ft != null ? ft.position : player.Position,
                        causeOfDeath = CauseOfDeath.Other
                    });
                }
            }

            // if no exit caused a death, the kill falls to the slime's active player collision;
            // nothing happens if that is missing or destroyed.
            if (Died()) return;
            PlayerCollision collision = slime.GetActivePlayerCollision();
            if (collision != null && !collision.IsDestroyed)
            {
                collision.killPlayer(killerId, spawnEffect, true, CauseOfDeath.Other);
            }
        }
    }

    // a destructible piece of space debris. a beam heats it: 1.6s of heat -> it explodes.
    // a freeze turns it into a glitch: one small boom, then it explodes at 1.15s.
    internal static class SpaceTrash
    {
        public static readonly Fix HeatToExplode = (Fix)1.6;  // explodes after this much beam time
        public static readonly Fix CoolRate = (Fix)0.6;       // heat lost per second with no beam
        public static readonly Fix GlitchBoom1 = (Fix)0.55;   // small in-place boom
        public static readonly Fix GlitchBoom2 = (Fix)1.15;   // the main blast
        public static readonly Fix MeltdownTime = (Fix)1.4;    // meltdown before it explodes
        public static readonly Fix BlastScale = (Fix)1.25;     // scale of each main blast
        /// <summary>
        /// scale of the glitch's first, smaller boom.
        /// </summary>
        public static readonly Fix SmallBlastScale = (Fix)0.85;
        public static readonly Fix RespawnTime = (Fix)10L;         // 10s after the blast
        /// <summary>
        /// delay before checking again when a player blocks the respawn.
        /// </summary>
        public static readonly Fix RespawnRetry = (Fix)0.5;

        internal enum Mode { Heating, Glitch, Meltdown, Gone }

        internal sealed class State
        {
            public StickyRoundedRectangle Platform;
            public GameObject Go;
            public Mode Mode;
            /// <summary>
            /// rises by one fixed step per ticked beam hit and falls at CoolRate while unbeamed; at
            /// 0.8 heat and no beam it reaches zero after about 1.33s and the state is dropped.
            /// </summary>
            public Fix Heat;     // seconds of accumulated beam
            public Fix T;        // glitch/melt clock
            public Fix Respawn;
            public int Owner;
            /// <summary>
            /// 0 until the glitch's small boom fires, then 1, so that boom happens once.
            /// </summary>
            public int Booms;
            /// <summary>
            /// set by BeamHit, cleared in Tick; it limits heating to one step per tick and stops
            /// cooling on ticks with a hit.
            /// </summary>
            public bool HitThisTick;
            public Vec2 HitPoint;
            public SpaceTrashLook Look;
        }

        /// <summary>
        /// one entry per piece that is heating, glitching, melting or gone; removed when it cools
        /// to zero, respawns or its platform is destroyed.
        /// </summary>
        private static readonly List<State> states = new List<State>();
        /// <summary>
        /// given the piece's center and the owner id of the meltdown that caused the blast.
        /// </summary>
        public static event Action<Vec2, int> OnRadioactiveBlast; // raised after a meltdown blast
        private static int lastTick = -1;

        public static bool Is(StickyRoundedRectangle p)
        {
            // inactive pieces fail this, so a gone piece ignores beam, freeze and meltdown hits
            // until it respawns.
            return p != null && !p.IsDestroyed && p.platformType == PlatformType.SpaceTrash
                && p.GetComponent<Boulder>() == null && p.gameObject.activeInHierarchy;
        }

        internal static State Find(StickyRoundedRectangle p)
        {
            for (int i = 0; i < states.Count; i++) if (states[i].Platform == p) return states[i];
            return null;
        }
        private static State Get(StickyRoundedRectangle p)
        {
            State s = Find(p);
            if (s != null) return s;
            // new states start in Heating with zero heat, and the visual layer is attached once
            // here.
            s = new State { Platform = p, Go = p.gameObject, Mode = Mode.Heating };
            s.Look = SpaceTrashLook.Attach(p);
            states.Add(s);
            return s;
        }

        // count at most one fixed step of beam per simulation tick
        public static void BeamHit(StickyRoundedRectangle p, int owner, Vec2 at)
        {
            if (!Is(p)) return;
            State s = Get(p);
            if (s.Mode != Mode.Heating) return;
            // owner and hit point follow the latest hit even when heat has already been counted
            // this tick.
            s.Owner = owner; s.HitPoint = at;
            if (s.HitThisTick) return;
            s.HitThisTick = true;
            s.Heat += GameTime.FixedTimeStep;
        }

        public static void FreezeHit(StickyRoundedRectangle p, int owner)
        {
            if (!Is(p)) return;
            State s = Get(p);
            // freezing only works while heating; a freeze resets the clock and boom count and
            // hands ownership to the freezer.
            if (s.Mode != Mode.Heating) return;   // can't re-freeze a dying one
            s.Mode = Mode.Glitch; s.T = Fix.Zero; s.Booms = 0; s.Owner = owner;
            DebugGlitches++;
            if (s.Look != null) s.Look.StartGlitch();
        }

        // start a meltdown that ends in a blast
        public static void Meltdown(StickyRoundedRectangle p, int owner)
        {
            if (!Is(p)) return;
            State s = Get(p);
            // a meltdown overrides heating or glitch, so it can cut a glitch short.
            if (s.Mode == Mode.Meltdown || s.Mode == Mode.Gone) return;
            s.Mode = Mode.Meltdown; s.T = Fix.Zero; s.Owner = owner;
            DebugMeltdowns++;
            if (s.Look != null) s.Look.StartMeltdown();
        }

        public static void Tick(Fix dt, bool timeStopped)
        {
            // run at most once per simulation tick
            int st = Updater.SimulationTicks;
            // repeat calls in the same simulation tick are ignored; with no states there is
            // nothing to do.
            if (st == lastTick || states.Count == 0) return;
            lastTick = st;
            // walks backwards because states can be removed at the current index.
            for (int i = states.Count - 1; i >= 0; i--)
            {
                State s = states[i];
                if (s.Go == null || s.Platform == null || s.Platform.IsDestroyed)
                {
                    if (s.Look != null) s.Look.Remove();
                    states.RemoveAt(i); continue;
                }
                switch (s.Mode)
                {
                    case Mode.Heating:
                    {
                        // cooling uses the passed dt, while heating uses the fixed step; time stop
                        // freezes cooling but still clears the hit flag.
                        if (!s.HitThisTick && !timeStopped) s.Heat -= dt * CoolRate;
                        s.HitThisTick = false;
                        if (s.Heat <= Fix.Zero) { if (s.Look != null) s.Look.Remove(); states.RemoveAt(i); break; }
                        Fix hf = s.Heat / HeatToExplode;                   // 0..1
                        // shaking starts above 40% heat and grows to (1 - 0.4) * 0.25 = 0.15 at
                        // full heat.
                        if (hf > (Fix)0.4)
                        {
                            ShakablePlatform sh = s.Platform.GetComponent<ShakablePlatform>();
                            if (sh != null) sh.AddShake((Fix)0.1, (hf - (Fix)0.4) * (Fix)0.25, 3, null, null);
                        }
                        if (s.Heat >= HeatToExplode) Blast(s);
                        break;
                    }
                    case Mode.Glitch:
                    {
                        if (timeStopped) break;
                        s.T += dt;
                        ShakablePlatform sh = s.Platform.GetComponent<ShakablePlatform>();
                        if (sh != null) sh.AddShake((Fix)0.1, (Fix)0.12, 3, null, null);
                        // small boom at 0.55s of glitch, full blast at 1.15s.
                        if (s.Booms == 0 && s.T >= GlitchBoom1)
                        {
                            s.Booms = 1; Explode(Center(s.Platform), SmallBlastScale, s.Owner);
                            if (s.Look != null) s.Look.SmallBoom();
                        }
                        if (s.T >= GlitchBoom2) Blast(s);
                        break;
                    }
                    case Mode.Meltdown:
                    {
                        if (timeStopped) break;
                        s.T += dt;
                        ShakablePlatform sh = s.Platform.GetComponent<ShakablePlatform>();
                        // shake grows from 0.05 at the start of the meltdown to 0.25 when it
                        // blasts at 1.4s.
                        if (sh != null) sh.AddShake((Fix)0.1, (Fix)0.05 + (s.T / MeltdownTime) * (Fix)0.2, 3, null, null);
                        if (s.T >= MeltdownTime)
                        {
                            // center and owner are read before Blast hides the piece and changes
                            // its mode.
                            Vec2 where = Center(s.Platform);
                            int owner = s.Owner;
                            Blast(s); // explodes
                            if (OnRadioactiveBlast != null) OnRadioactiveBlast(where, owner);
                        }
                        break;
                    }
                    case Mode.Gone:
                    {
                        if (!timeStopped) s.Respawn -= dt;
                        if (s.Respawn <= Fix.Zero)
                        {
                            // a living player inside the piece or within 1.2 units delays the
                            // respawn by RespawnRetry; once reactivated, the state is dropped so
                            // the next hit starts fresh.
                            if (PlayerInTheWay(s.Platform)) s.Respawn = RespawnRetry;
                            else { s.Go.SetActive(true); DebugRespawns++; if (s.Look != null) s.Look.WarpIn(); states.RemoveAt(i); }
                        }
                        break;
                    }
                }
            }
        }

        private static void Blast(State s)
        {
            StickyRoundedRectangle p = s.Platform;
            Vec2 center = Center(p);
            Vec2 dir = new Vec2(p.rr.rotation);
            // along is the x extent plus the corner radius; with 2 and 0.5 it is 2.5, so the
            // blasts sit at -1.625, 0 and +1.625 along the piece's rotation.
            Fix along = p.rr.CalcExtents().x + p.rr.radius;
            // three blasts along the piece
            for (int k = -1; k <= 1; k++)
            {
                Explode(center + dir * (along * (Fix)0.65 * (Fix)k), BlastScale, s.Owner);
            }
            DebugBlasts++;
            if (s.Look != null) s.Look.Blast();
            // the piece becomes Gone with a 10s respawn timer and its heat is cleared before the
            // object is hidden.
            s.Mode = Mode.Gone; s.Respawn = RespawnTime; s.Heat = Fix.Zero;
            p.gameObject.SetActive(false);
        }

        private static Vec2 Center(StickyRoundedRectangle p)
        {
            return p.rr.position;
        }

        private static void Explode(Vec2 pos, Fix scale, int owner)
        {
            Explosion pf = ExplosionPrefab();
            // with no prefab found, nothing explodes and the counter stays unchanged.
            if (pf == null) return;
            Explosion e = FixTransform.InstantiateFixed(pf, pos);
            IPhysicsCollider col = e.GetComponent<IPhysicsCollider>();
            if (col != null) col.Scale = scale;
            e.PlayerOwnerId = owner;
            DebugExplosions++;
        }

        // internal-test counters
        internal static int DebugExplosions, DebugBlasts, DebugGlitches, DebugRespawns, DebugMeltdowns;

        // a thrown item's prefab from the ability list carries the blast prefab;
        // re-scan until one is there (but don't cache a null)
        private static Explosion explosionPrefab;
        private static Explosion ExplosionPrefab()
        {
            // only a found prefab is cached; while none is found, each call scans the ability
            // icons again.
            if (explosionPrefab != null) return explosionPrefab;
            NamedSpriteList list = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            if (list == null) return null;
            foreach (NamedSprite ns in list.sprites)
            {
                // the first icon whose object has a ThrowItem2 with a GrenadeExplode item and an
                // explosion gives the prefab.
                ThrowItem2 ti = ns.associatedGameObject != null ? ns.associatedGameObject.GetComponent<ThrowItem2>() : null;
                GrenadeExplode g = ti != null && ti.ItemPrefab != null ? ti.ItemPrefab.GetComponent<GrenadeExplode>() : null;
                if (g != null && g.explosion != null) return explosionPrefab = g.explosion;
            }
            return null;
        }

        private static bool PlayerInTheWay(StickyRoundedRectangle platform)
        {
            foreach (Player p in PlayerHandler.Get().PlayerList())
            {
                if (p == null || !p.IsAlive) continue;
                Vec2 v = p.Position;
                if (platform.ContainsPoint(v) || Vec2.Distance(platform.GetClosestPoint(v), v) < (Fix)1.2) return true;
            }
            return false;
        }

        // round reset — forget everything (the platforms are destroyed/rebuilt)
        public static void ResetAll()
        {
            // also resets lastTick, so the first Tick after a reset always runs.
            states.Clear();
            lastTick = -1;
        }

        // the look layer's reads
        internal static float HeatOf(StickyRoundedRectangle p)
        {
            State s = Find(p);
            // heat fraction from 0 to 1 while heating, 0 in any other mode or with no state.
            return s != null && s.Mode == Mode.Heating ? UnityEngine.Mathf.Clamp01((float)(s.Heat / SpaceTrash.HeatToExplode)) : 0f;
        }
        internal static float MeltOf(StickyRoundedRectangle p)
        {
            State s = Find(p);
            // meltdown progress from 0 to 1; -1 when not melting, so it can't be mistaken for a
            // meltdown that just started.
            return s != null && s.Mode == Mode.Meltdown ? UnityEngine.Mathf.Clamp01((float)(s.T / SpaceTrash.MeltdownTime)) : -1f;
        }
        // the harness's hooks
        internal static bool DebugIsGone(StickyRoundedRectangle p)
        {
            State s = Find(p);
            return s != null && s.Mode == Mode.Gone;
        }
        internal static void DebugSetRespawn(StickyRoundedRectangle p, Fix t)
        {
            State s = Find(p);
            // only changes the timer of a piece that is already gone.
            if (s != null && s.Mode == Mode.Gone) s.Respawn = t;
        }
    }
}
