/*
 * Harmony patches that let the possession feature hook the game's kill, kill-zone, input,
 * radiation, level-load, simulation-tick, slime-controller and physics methods. They cancel some
 * deaths, drive a victim's body with another player's inputs, mirror dazed players' inputs, lock
 * bodies and slow time inside fields. Each patch first asks PossessionManager (Any, AnyField or
 * Dazes) whether anything is active and otherwise leaves the original method untouched. Temporary
 * changes are made in a Prefix and undone in a Finalizer, which runs even when the original throws
 * and passes that exception on. The level-load postfix clears the manager and screen state before
 * each new level.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MiraVia;
using MiraVia.Abilities.Possession;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    /// <summary>
    /// Kurtarilacak oyuncuda olum iptal edilir; sifat hala aciksa formdan cikilir.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCollision), nameof(PlayerCollision.killPlayer))]
    internal static class Patch_PlayerCollision_PossessionRescue
    {
        /// <summary>
        /// Field accessors read the private playerIdHolder and ability fields of PlayerCollision by
        /// name, so each call avoids a reflection lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerCollision, IPlayerIdHolder> idRef =
            AccessTools.FieldRefAccess<PlayerCollision, IPlayerIdHolder>("playerIdHolder");
        private static readonly AccessTools.FieldRef<PlayerCollision, IAbilityComponent> abilityRef =
            AccessTools.FieldRefAccess<PlayerCollision, IAbilityComponent>("ability");

        /// <summary>
        /// Returning true lets the original killPlayer run. Invulnerable players are left to it
        /// unless ignoreInvulnerability is set, and so are players without an id holder or whom
        /// ShouldRescue declines for this killer.
        /// </summary>
        private static bool Prefix(PlayerCollision __instance, int killerId, bool ignoreInvulnerability, ref bool __result)
        {
            if (!PossessionManager.Any || __instance == null || (__instance.IsInvulnerable && !ignoreInvulnerability))
                return true;

            IPlayerIdHolder holder = idRef(__instance);
            if (holder == null)
                return true;
            int id = holder.GetPlayerId();
            if (!PossessionManager.ShouldRescue(id, killerId))
                return true;

            // Sifat hala aciksa formdan cik.
            IAbilityComponent ability = abilityRef(__instance);
            // The ability form is exited only when the component exists and the object is active;
            // without a FixTransform the exit position falls back to Vec2.zero.
            if (ability != null && __instance.gameObject.activeInHierarchy)
            {
                FixTransform fixTransform = __instance.GetComponent<FixTransform>();
                try
                {
                    ability.ExitAbility(new AbilityExitInfo
                    {
                        position = fixTransform != null ? fixTransform.position : Vec2.zero,
                        isDead = false
                    });
                }
                catch (System.Exception e)
                {
                    // An exception from ExitAbility is logged at debug level and swallowed, so the
                    // Rescue call below still runs.
                    Plugin.Log.LogDebug("Formdan cikis: " + e.Message);
                }
            }
            PossessionManager.Rescue(id);

            // Setting __result to false and returning false skips the original body and reports to
            // callers that no kill happened.
            __result = false;  // kill iptali
            return false;      // asil killPlayer govdesi calismasin
        }
    }

    /// <summary>
    /// KillZone isabetinde kurtarilacak oyuncu killPlayer uzerinden kurtarilir;
    /// PlayerCollision yoksa formdan dogrudan cikilir.
    /// </summary>
    [HarmonyPatch(typeof(KillZone), "OnCollide")]
    internal static class Patch_KillZone_PossessionRescue
    {
        /// <summary>
        /// Only kill-zone hits on the "Player" layer with a fixTrans are handled; anything else
        /// runs the kill zone's normal OnCollide.
        /// </summary>
        private static bool Prefix(CollisionInformation collision)
        {
            if (!PossessionManager.Any ||
                collision.layer != LayerMask.NameToLayer("Player") ||
                collision.pp.fixTrans == null)
                return true;

            GameObject go = collision.pp.fixTrans.gameObject;
            IPlayerIdHolder holder = go.GetComponent<IPlayerIdHolder>();
            // The environmental player id stands in as killer, the same id passed to killPlayer
            // below, so both checks ask ShouldRescue the same question.
            if (holder == null ||
                !PossessionManager.ShouldRescue(holder.GetPlayerId(), Constants.ENVIRONMENTAL_PLAYER_ID))
                return true;

            PlayerCollision playerCollision = go.GetComponent<PlayerCollision>();
            if (playerCollision != null)
            {
                // When a PlayerCollision exists, the hit is sent through killPlayer so the rescue
                // prefix above does the work; returning false skips the kill zone's own handling.
                playerCollision.killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, false, true, CauseOfDeath.Killzone);
                return false;
            }

            // Fallback for an object without PlayerCollision: it exits the form directly at the
            // hit object's position and then rescues.
            IAbilityComponent ability = go.GetComponent<IAbilityComponent>();
            if (ability != null)
            {
                try
                {
                    ability.ExitAbility(new AbilityExitInfo
                    {
                        position = collision.pp.fixTrans.position,
                        isDead = false
                    });
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogDebug("Formdan cikis: " + e.Message);
                }
            }
            PossessionManager.Rescue(holder.GetPlayerId());
            return false;
        }
    }

    /// <summary>
    /// Control fazinda klavye/mouse kullanan oyuncunun nisan yonu, mouse'un bedene gore
    /// konumundan hesaplanip kendi girdi profiline yazilir.
    /// </summary>
    [HarmonyPatch(typeof(InputUpdater), "Update")]
    internal static class Patch_InputUpdater_PossessionAim
    {
        private static readonly AccessTools.FieldRef<InputUpdater, Player> playerRef =
            AccessTools.FieldRefAccess<InputUpdater, Player>("linkedPlayer");

        /// <summary>
        /// Runs after InputUpdater.Update only for a keyboard-and-mouse player who is not ignoring
        /// inputs, is outside a replay and owns a cast in Control phase.
        /// </summary>
        private static void Postfix(InputUpdater __instance)
        {
            if (!PossessionManager.Any)
                return;
            Player human = playerRef(__instance);
            if (human == null || !human.UsesKeyboardAndMouse || human.ignoreAllInputs || GameLobby.isPlayingAReplay)
                return;
            PossessionManager.Cast cast = PossessionManager.FindCast(human.Id);
            if (cast == null || cast.Phase != PossessionManager.Phase.Control)
                return;
            Player body = PlayerHandler.Get().GetPlayer(cast.Victim);
            if (body == null)
                return;

            // The aim origin is the body's custom aim position during a spark shot, platform
            // transform or macho throw, and its plain position otherwise.
            Vector2 bodyPos = (Vector2)((body.InSparkShot || body.InPlatformTransform || body.InMachoThrow)
                ? body.CustomAimAbilityPosition
                : body.Position);
            Vector2 dir = human.mouseWorldPos - bodyPos;
            // Dead zone: a squared distance under 0.2 gives a zero direction, e.g. an offset of
            // (0.3, 0.3) has sqrMagnitude 0.18 and aims nowhere.
            dir = dir.sqrMagnitude < 0.2f ? Vector2.zero : dir.normalized;

            // The angle goes onto the human's own raw profile; Patch_Updater_PossessionInputs
            // later copies that profile onto the body.
            Player.InputProfile profile = human.GetRawInputProfile();
            if (profile != null)
                profile.joystickAngleByte = Player.InputProfile.JoyStickAngleByteFromVector((Vec2)dir);
        }
    }

    /// <summary>
    /// The target is resolved at run time; Harmony calls Prepare first, and a false result skips
    /// the patch when the Radiation type or Infect overload is absent.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_Radiation_PossessionSelf
    {
        private static MethodBase target;

        /// <summary>Cancer'in Radiation.Infect metodu bulunamazsa patch devre disi kalir.</summary>
        private static bool Prepare()
        {
            var t = AccessTools.TypeByName("MiraVia.Abilities.CancerBeam.Radiation");
            target = t != null
                ? AccessTools.Method(t, "Infect", new[] { typeof(int), typeof(int), typeof(BoplFixedMath.Fix) })
                : null;
            return target != null;
        }

        private static MethodBase TargetMethod() => target;

        /// <summary>
        /// Returning false skips the infection. Same-side clone hits are blocked first, and for a
        /// puppet the infection runs only when another player shoots and ShouldRescue declines, so
        /// self-infection is always blocked.
        /// </summary>
        private static bool Prefix(int playerId, int shooter)
        {
            if (ShadowClones.Any)
            {
                if ((ShadowClones.IsClone(playerId) || ShadowClones.IsClone(shooter))
                    && ShadowClones.SameSide(playerId, shooter))
                    return false;
            }

            if (!PossessionManager.Any || !PossessionManager.IsPuppet(playerId))
                return true;
            return shooter != playerId && !PossessionManager.ShouldRescue(playerId, shooter);
        }
    }

    [HarmonyPatch(typeof(Updater), nameof(Updater.PreLevelLoad))]
    internal static class Patch_Updater_PreLevelLoad_Possession
    {
        /// <summary>
        /// Clears all possession and screen state before the next level loads.
        /// </summary>
        private static void Postfix()
        {
            PossessionManager.ResetAll();
            PossessionScreen.ResetAll();
        }
    }

    /// <summary>
    /// Control fazinda sponsorun girdileri bedenin girdi profiline kopyalanir; sersemlemis
    /// oyuncularin yatay girdileri aynalanir. Simulasyon adimindan sonra asil profiller geri yuklenir.
    /// </summary>
    [HarmonyPatch(typeof(Updater), nameof(Updater.TickSimulation))]
    internal static class Patch_Updater_PossessionInputs
    {
        /// <summary>
        /// Pairs a live input profile with the snapshot that restores it after the tick.
        /// </summary>
        private struct Saved
        {
            public Player.InputProfile Target;
            public Player.InputProfile Copy;
        }

        /// <summary>
        /// saved holds this tick's snapshots; pool recycles InputProfile copies so later ticks can
        /// reuse them instead of allocating.
        /// </summary>
        private static readonly List<Saved> saved = new List<Saved>();
        private static readonly List<Player.InputProfile> pool = new List<Player.InputProfile>();

        /// <summary>
        /// Priority.Last places this prefix after other patches' prefixes. It clears saved first so
        /// no stale pairs from a previous tick survive.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix()
        {
            saved.Clear();
            if (!PossessionManager.Any)
                return;
            PlayerHandler pl = PlayerHandler.Get();
            if (pl == null)
                return;

            foreach (PossessionManager.Cast cast in PossessionManager.Casts)
            {
                if (cast.Phase != PossessionManager.Phase.Control)
                    continue;
                Player.InputProfile sponsor = PossessionManager.InputsRef(pl.GetPlayer(cast.PlayerId));
                Player victim = pl.GetPlayer(cast.Victim);
                Player.InputProfile body = victim != null ? PossessionManager.InputsRef(victim) : null;
                // A cast is skipped when either profile is missing or both are the same object,
                // since copying a profile onto itself would change nothing.
                if (sponsor == null || body == null || sponsor == body)
                    continue;
                Save(body);
                // The body's snapshot is taken before the sponsor's profile is cloned into it, so
                // the Finalizer can restore the body's own inputs.
                sponsor.Clone(body);
            }

            // Sersemleme suresi dolmamis oyuncularin girdileri aynalanir.
            foreach (PossessionManager.Daze d in PossessionManager.Dazes)
            {
                if (d.Remaining <= BoplFixedMath.Fix.Zero)
                    continue;
                Player p = pl.GetPlayer(d.PlayerId);
                Player.InputProfile prof = p != null ? PossessionManager.InputsRef(p) : null;
                if (prof == null)
                    continue;
                Save(prof);
                Mirror(prof);
            }
        }
        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(Exception __exception)
        {
            // Restores in reverse order of saving, then returns each copy to the pool. Returning
            // __exception passes any error from TickSimulation on unchanged.
            for (int i = saved.Count - 1; i >= 0; i--)
            {
                saved[i].Copy.Clone(saved[i].Target);
                pool.Add(saved[i].Copy);
            }
            saved.Clear();
            return __exception;
        }

        // Kopya havuzdan alinir; havuz bossa yeni kopya olusturulur.
        private static void Save(Player.InputProfile target)
        {
            // A profile already saved this tick is not saved again, so the first snapshot wins.
            foreach (Saved s in saved)
                if (s.Target == target)
                    return;
            Player.InputProfile copy;
            if (pool.Count > 0)
            {
                copy = pool[pool.Count - 1];
                pool.RemoveAt(pool.Count - 1);
            }
            else
            {
                copy = new Player.InputProfile();
            }
            target.Clone(copy);
            saved.Add(new Saved { Target = target, Copy = copy });
        }

        // Yatay tuslari ve joystick yon byte'ini yatay eksende aynalar.
        internal static void Mirror(Player.InputProfile profile)
        {
            // Left and right keys are swapped. A zero joystick byte is left alone, and a mirrored
            // result of zero is never written.
            bool t = profile.a_IS_DOWN;
            profile.a_IS_DOWN = profile.d_IS_DOWN;
            profile.d_IS_DOWN = t;
            if (profile.joystickAngleByte != 0)
            {
                Vec2 f = Player.InputProfile.inputVectorFromByte(profile.joystickAngleByte);
                byte m = Player.InputProfile.JoyStickAngleByteFromVector(new Vec2(-f.x, f.y));
                if (m != 0)
                    profile.joystickAngleByte = m;
            }
        }
    }

    /// <summary>
    /// Bedeni kilitli oyuncuda OldUpdate suresince girdi bastirilir; Finalizer geri alir.
    /// </summary>
    [HarmonyPatch(typeof(SlimeController), nameof(SlimeController.OldUpdate))]
    internal static class Patch_SlimeController_PossessionLock
    {
        /// <summary>
        /// __state is true only when this prefix turned suppressInput on, so the Finalizer never
        /// clears a suppression set elsewhere.
        /// </summary>
        private static void Prefix(SlimeController __instance, out bool __state)
        {
            __state = false;
            if (!PossessionManager.Any || __instance.suppressInput)
                return;
            if (!PossessionManager.IsBodyLocked(__instance.GetPlayerId()))
                return;
            __instance.suppressInput = true;
            __state = true;
        }

        private static Exception Finalizer(SlimeController __instance, bool __state, Exception __exception)
        {
            if (__state)
                __instance.suppressInput = false;
            return __exception;
        }
    }

    /// <summary>Yavaslatma alanindaki oyuncunun simulasyon adimi olceklenir.</summary>
    [HarmonyPatch(typeof(SlimeController), nameof(SlimeController.UpdateSim))]
    internal static class Patch_SlimeController_PossessionSlow
    {
        internal static int DebugScaled;
        internal static float DebugLastK = 1f;

        /// <summary>
        /// Only factors below one change anything: with k = 0.5 the controller steps half its usual
        /// sim time. DebugScaled counts scaled steps and DebugLastK keeps the latest factor.
        /// </summary>
        private static void Prefix(SlimeController __instance, ref BoplFixedMath.Fix simDeltaTime)
        {
            if (!PossessionManager.AnyField || __instance.body == null)
                return;
            BoplFixedMath.Fix k = PossessionManager.TimeScaleAt(__instance.body.position, __instance.GetPlayerId());
            if (k >= BoplFixedMath.Fix.One)
                return;
            simDeltaTime = simDeltaTime * k;
            DebugScaled++;
            DebugLastK = (float)k;
        }
    }

    /// <summary>
    /// Yavaslatma alanindaki oyuncunun yercekimi carpani AddGravityFactor suresince
    /// olceklenir; Finalizer geri alir.
    /// </summary>
    [HarmonyPatch(typeof(PlayerPhysics), "AddGravityFactor")]
    internal static class Patch_PlayerPhysics_PossessionGravity
    {
        private static readonly AccessTools.FieldRef<PlayerPhysics, IPlayerIdHolder> idRef =
            AccessTools.FieldRefAccess<PlayerPhysics, IPlayerIdHolder>("playerIdHolder");
        private static readonly AccessTools.FieldRef<PlayerPhysics, PlayerBody> bodyRef =
            AccessTools.FieldRefAccess<PlayerPhysics, PlayerBody>("body");

        private static void Prefix(PlayerPhysics __instance, out BoplFixedMath.Fix __state)
        {
            // -1 is a sentinel meaning nothing changed; the Finalizer restores only when __state
            // is zero or more.
            __state = -BoplFixedMath.Fix.One;
            if (!PossessionManager.AnyField)
                return;
            IPlayerIdHolder holder = idRef(__instance);
            PlayerBody body = bodyRef(__instance);
            if (holder == null || body == null)
                return;
            BoplFixedMath.Fix k = PossessionManager.TimeScaleAt(body.position, holder.GetPlayerId());
            if (k >= BoplFixedMath.Fix.One)
                return;
            __state = __instance.gravity_modifier;
            // The original modifier is stored in __state before scaling, so the Finalizer puts
            // back the exact value rather than dividing.
            __instance.gravity_modifier = __instance.gravity_modifier * k;
        }

        private static Exception Finalizer(PlayerPhysics __instance, BoplFixedMath.Fix __state, Exception __exception)
        {
            if (__state >= BoplFixedMath.Fix.Zero)
                __instance.gravity_modifier = __state;
            return __exception;
        }
    }

    /// <summary>
    /// Yavaslatma alanindaki fizik govdelerinin hizi, yercekimi ve kuvveti simulasyon
    /// adimi suresince olceklenir; Finalizer hiz ve yercekimini geri alir.
    /// </summary>
    [HarmonyPatch(typeof(DetPhysics), nameof(DetPhysics.Simulate))]
    internal static class Patch_DetPhysics_PossessionTime
    {
        /// <summary>
        /// Records which list a slowed body came from (0 rounded rects, 1 circles, 2 boxes), its
        /// parent instance id, its factor and its original gravity scale.
        /// </summary>
        private struct Slowed
        {
            public int List;
            public int Id;
            public BoplFixedMath.Fix K;
            public BoplFixedMath.Fix Gravity;
        }

        private static readonly List<Slowed> slowed = new List<Slowed>();
        internal static int DebugLastSlowed;

        private static void Prefix(DetPhysics __instance)
        {
            slowed.Clear();
            // Bodies are not slowed while game time is stopped.
            if (!PossessionManager.AnyField || GameTime.IsTimeStopped())
                return;

            var rr = __instance.roundedRects;
            for (int i = 0; i < rr.Length; i++)
                Slow(0, rr.physicsParents[i], ref rr.physicsBodies[i], rr.colliders[i].box.center);
            var ci = __instance.circles;
            for (int i = 0; i < ci.Length; i++)
                Slow(1, ci.physicsParents[i], ref ci.physicsBodies[i], ci.colliders[i].center);
            var bo = __instance.boxes;
            for (int i = 0; i < bo.Length; i++)
                Slow(2, bo.physicsParents[i], ref bo.physicsBodies[i], bo.colliders[i].center);
            DebugLastSlowed = slowed.Count;
        }

        private static void Slow(int list, PhysicsParent pp, ref PhysicsBody body, Vec2 center)
        {
            // Immovable bodies (inverseMass zero or less), composite bodies and inactive parents
            // are skipped, and -1 is passed as the player id.
            if (body.inverseMass <= BoplFixedMath.Fix.Zero || body.IsComposite() || !DetPhysics.IsActive(pp))
                return;
            BoplFixedMath.Fix k = PossessionManager.TimeScaleAt(center, -1);
            if (k >= BoplFixedMath.Fix.One)
                return;
            slowed.Add(new Slowed { List = list, Id = pp.instanceId, K = k, Gravity = body.gravityScale });
            body.velocity = body.velocity * k;
            body.angularVelocity *= k;
            // Velocities scale by k while gravity and force scale by k squared, e.g. k = 0.5
            // halves velocity and quarters gravity and force.
            body.gravityScale = body.gravityScale * k * k;
            body.force = body.force * (k * k);
        }

        /// <summary>
        /// Each body is found again by parent instance id instead of by its Prefix index, and a
        /// parent no longer in its list yields -1, which Restore ignores.
        /// </summary>
        private static Exception Finalizer(DetPhysics __instance, Exception __exception)
        {
            for (int i = 0; i < slowed.Count; i++)
            {
                Slowed s = slowed[i];
                switch (s.List)
                {
                    case 0:
                        Restore(__instance.roundedRects.ContainsParent(s.Id) ? __instance.roundedRects.ColliderIndex(s.Id) : -1,
                            __instance.roundedRects.physicsBodies, s);
                        break;
                    case 1:
                        Restore(__instance.circles.ContainsParent(s.Id) ? __instance.circles.ColliderIndex(s.Id) : -1,
                            __instance.circles.physicsBodies, s);
                        break;
                    default:
                        Restore(__instance.boxes.ContainsParent(s.Id) ? __instance.boxes.ColliderIndex(s.Id) : -1,
                            __instance.boxes.physicsBodies, s);
                        break;
                }
            }
            slowed.Clear();
            return __exception;
        }

        private static void Restore(int index, PhysicsBody[] bodies, Slowed s)
        {
            if (index < 0 || bodies == null || index >= bodies.Length)
                return;
            ref PhysicsBody body = ref bodies[index];
            // Dividing the post-step velocity by K undoes the Prefix scaling; with K = 0.5 a
            // resulting velocity of 3 becomes 6. Gravity scale is restored exactly.
            body.velocity = body.velocity / s.K;
            body.angularVelocity /= s.K;
            body.gravityScale = s.Gravity;
        }
    }

    /// <summary>
    /// Sersemlemis oyuncunun hiz, havadaki ivme ve ziplama gucu hareket metotlari
    /// suresince dusurulur; Finalizer geri alir.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_PlayerPhysics_PossessionRecover
    {
        private static readonly AccessTools.FieldRef<PlayerPhysics, IPlayerIdHolder> idRef =
            AccessTools.FieldRefAccess<PlayerPhysics, IPlayerIdHolder>("playerIdHolder");

        /// <summary>
        /// The same prefix and finalizer wrap all four movement methods.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerPhysics), "Move");
            yield return AccessTools.Method(typeof(PlayerPhysics), "MachoMove");
            yield return AccessTools.Method(typeof(PlayerPhysics), "AirealMovement");
            yield return AccessTools.Method(typeof(PlayerPhysics), "Jump");
        }

        private struct Saved
        {
            public bool Active;
            public BoplFixedMath.Fix Speed, Accel, AirAccel, Jump;
        }

        private static void Prefix(PlayerPhysics __instance, out Saved __state)
        {
            __state = default(Saved);
            // An empty Dazes list skips the id lookup; a RecoverSpeed factor of one or more leaves
            // movement unchanged.
            if (PossessionManager.Dazes.Count == 0)
                return;
            IPlayerIdHolder holder = idRef(__instance);
            if (holder == null)
                return;
            BoplFixedMath.Fix k = PossessionManager.RecoverSpeed(holder.GetPlayerId());
            if (k >= BoplFixedMath.Fix.One)
                return;
            // accel is saved and restored but not scaled; only Speed, airAccel and jumpStrength
            // change.
            __state = new Saved
            {
                Active = true,
                Speed = __instance.Speed,
                Accel = __instance.accel,
                AirAccel = __instance.airAccel,
                Jump = __instance.jumpStrength
            };
            __instance.Speed = __instance.Speed * k;
            __instance.airAccel = __instance.airAccel * k;
            // Ziplama gucu, hiz kaybinin yarisi kadar dusurulur.
            __instance.jumpStrength = __instance.jumpStrength * (BoplFixedMath.Fix.One - (BoplFixedMath.Fix.One - k) * (BoplFixedMath.Fix)0.5);
        }

        /// <summary>
        /// Restores all four saved values only when the Prefix changed them, then passes any
        /// exception on.
        /// </summary>
        private static Exception Finalizer(PlayerPhysics __instance, Saved __state, Exception __exception)
        {
            if (__state.Active)
            {
                __instance.Speed = __state.Speed;
                __instance.accel = __state.Accel;
                __instance.airAccel = __state.AirAccel;
                __instance.jumpStrength = __state.Jump;
            }
            return __exception;
        }
    }
}
