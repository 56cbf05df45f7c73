/*
 * Harmony patches that make shadow clones act as players with a side of their own: lookups by id
 * can return a clone's Player, a clone's death skips the game's Kill, and kills and freeze-ray
 * hits between a clone and its copy are blocked. When kills are allowed, the killer id is swapped
 * for ShadowClones.Root before the game's killPlayer runs. Each simulation tick first advances the
 * clones through PreTick, then calls OnRoundOver once no round is in progress. The win screen and
 * level loading both clear every clone. All clone state lives in ShadowClones; these patches only
 * read it or call into it.
 */
using System;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.SelfStab;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    // Player lookups by id, with a shadow folded in.
    [HarmonyPatch(typeof(PlayerHandler), nameof(PlayerHandler.GetPlayer))]
    internal static class Patch_PlayerHandler_ShadowLookup
    {
        /// <summary>
        /// When Find returns a clone, returning false skips the original GetPlayer, so the caller
        /// gets the clone's Player. A null Find lets the normal lookup run.
        /// </summary>
        private static bool Prefix(int playerId, ref Player __result)
        {
            ShadowClones.Clone clone = ShadowClones.Find(playerId);
            if (clone == null) return true;
            __result = clone.Player;
            return false;
        }
    }

    // A clone's death is its own: it does not ride the copy's lives.
    [HarmonyPatch(typeof(Player), nameof(Player.Kill))]
    internal static class Patch_Player_ShadowDeath
    {
        private static bool Prefix(Player __instance, int idOfKiller, long timestamp, CauseOfDeath causeOfDeath)
        {
            // Non-clones take the original Kill. For a clone, an environmental kill always goes on
            // to the death bookkeeping below, whatever SameSide would say.
            if (ShadowClones.Find(__instance.Id) == null) return true;

            // Its own side cannot kill it.
            if (idOfKiller != Constants.ENVIRONMENTAL_PLAYER_ID &&
                ShadowClones.SameSide(__instance.Id, idOfKiller)) return false;

            // The clone's own alive count, revive status and alive flag are cleared and the cause
            // is recorded. Returning false means the original Kill never runs for a clone.
            __instance.playersAndClonesStillAlive = 0;
            __instance.ExtraLife = default(ReviveStatus);
            __instance.stillAliveThisRound = false;
            __instance.CauseOfDeath = causeOfDeath;
            return false;
        }
    }

    [HarmonyPatch(typeof(SlimeController), nameof(SlimeController.AddAdditionalAbility))]
    internal static class Patch_SlimeController_ShadowPickup
    {
        /// <summary>
        /// Runs after the slime has gained its extra ability, so ShadowClones sees the pickup
        /// already applied.
        /// </summary>
        private static void Postfix(SlimeController __instance)
        {
            ShadowClones.OnAbilityPickup(__instance);
        }
    }

    // The shadows move ahead of the game's tick and come off once the round
    // is over.
    [HarmonyPatch(typeof(Updater), nameof(Updater.TickSimulation))]
    internal static class Patch_Updater_ShadowClones
    {
        /// <summary>
        /// High priority puts this prefix ahead of lower-priority prefixes on TickSimulation.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Fix deltaTime)
        {
            // With no clones, neither PreTick nor the round-over check runs.
            if (!ShadowClones.Any) return;
            ShadowClones.PreTick(deltaTime);
            if (!ShadowClones.RoundInProgress()) ShadowClones.OnRoundOver();
        }
    }

    // A clone's kills are its copy's.
    [HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    internal static class Patch_PlayerCollision_ShadowClones
    {
        /// <summary>
        /// Accessor for the private playerIdHolder field, built once when the class loads.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerCollision, IPlayerIdHolder> idRef =
            AccessTools.FieldRefAccess<PlayerCollision, IPlayerIdHolder>("playerIdHolder");

        /// <summary>
        /// Priority.First lets the blocking and the killer remap happen before other killPlayer
        /// prefixes read killerId.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(PlayerCollision __instance, ref int killerId, ref bool __result)
        {
            if (!ShadowClones.Any) return true;
            if (__instance == null || killerId == Constants.ENVIRONMENTAL_PLAYER_ID) return true;
            IPlayerIdHolder holder = idRef(__instance);
            if (holder == null) return true;

            int target = holder.GetPlayerId();
            // Only pairs that involve a clone are checked for side. Two ordinary players always go
            // straight to the remap.
            if (ShadowClones.IsClone(target) || ShadowClones.IsClone(killerId))
            {
                // A clone and the player it copies cannot kill each other.
                if (ShadowClones.SameSide(target, killerId))
                {
                    ShadowClones.DebugBlockedAllyKills++;
                    // Skipping the original with __result false reports to the caller that no kill
                    // took place.
                    __result = false;
                    return false;
                }
            }
            // killerId is passed by ref, so the original killPlayer and any later prefixes see the
            // root id.
            killerId = ShadowClones.Root(killerId);
            return true;
        }
    }

    // Hooks the freeze ray only where it is loaded.
    [HarmonyPatch]
    internal static class Patch_FreezeManager_ShadowClones
    {
        private static MethodBase target;

        /// <summary>
        /// When the FreezeManager type or its OnRayHit(RaycastInformation, int) overload is not
        /// found, returning false makes Harmony skip this patch class, so nothing is patched.
        /// </summary>
        private static bool Prepare()
        {
            Type fm = AccessTools.TypeByName("MiraVia.Abilities.FreezeRay.FreezeManager");
            target = fm != null ? AccessTools.Method(fm, "OnRayHit", new[] { typeof(RaycastInformation), typeof(int) }) : null;
            return target != null;
        }

        /// <summary>
        /// Hands Harmony the method that Prepare found. Prepare runs first.
        /// </summary>
        private static MethodBase TargetMethod() => target;

        private static bool Prefix(RaycastInformation hit, int shooterId)
        {
            if (!ShadowClones.Any) return true;

            FixTransform ft = hit.pp.fixTrans;
            // Checks the hit's own object first, then its parents.
            IPlayerIdHolder holder = ft != null && !ft.IsDestroyed
                ? (ft.GetComponent<IPlayerIdHolder>() ?? ft.GetComponentInParent<IPlayerIdHolder>())
                : null;
            if (holder == null) return true;

            int victimId = holder.GetPlayerId();
            // Between a clone and its copy the ray does nothing.
            if (!ShadowClones.IsClone(victimId) && !ShadowClones.IsClone(shooterId)) return true;
            // Skips OnRayHit only when victim and shooter share a side. Hits across sides run
            // normally.
            return !ShadowClones.SameSide(victimId, shooterId);
        }
    }

    // A round ending is a round over.
    [HarmonyPatch(typeof(GameSessionHandler), nameof(GameSessionHandler.ActivateWinnerTriangle))]
    internal static class Patch_GameSessionHandler_ShadowClones
    {
        /// <summary>
        /// Clears the clones before the winner is shown.
        /// </summary>
        private static void Prefix() => ShadowClones.RemoveAll();
    }

    // Backstop for the case the win screen is never reached.
    [HarmonyPatch(typeof(Updater), nameof(Updater.PreLevelLoad))]
    internal static class Patch_Updater_PreLevelLoad_ShadowClones
    {
        /// <summary>
        /// Also clears them before the next level loads.
        /// </summary>
        private static void Prefix() => ShadowClones.RemoveAll();
    }
}
