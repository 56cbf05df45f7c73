/*
 * Keeps the game's duplicator from copying or failing on objects this mod added. Before
 * DuplicateObject runs, children of the target recognised as the mod's are detached to world space
 * and handed on as Harmony state. The postfix puts them back, or the finalizer does when the call
 * throws. Two patches guard the platform duplicate effect: one skips ScaleEffect when its sprite
 * texture is missing, and the other swallows an UpdateSim exception, restores the saved platform
 * scale and destroys the effect's pieces. A finalizer on Shoot swallows exceptions. Warnings share
 * one counter capped at five.
 */
using BoplFixedMath;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MiraVia.Shared
{
    internal static class DuplicatorGuard
    {
        /// <summary>
        /// One counter shared by every patch in this file.
        /// </summary>
        private static int warnings;
        private static readonly Assembly Ours = typeof(DuplicatorGuard).Assembly;

        internal static bool IsOurs(Transform t)
        {
            // Objects created by this mod carry the MitarelMod_ prefix in their names, so they
            // match here without a component scan.
            if (t.name.StartsWith("MitarelMod_", StringComparison.Ordinal)) return true;

            // Inactive components count too, so one matching script anywhere in the child's
            // subtree marks the whole child as the mod's.
            var behaviours = t.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] != null && behaviours[i].GetType().Assembly == Ours)
                    return true;
            }
            return false;
        }

        internal static void Warn(string what, Exception e)
        {
            // Compares before incrementing, so calls with the counter at 0 to 4 log and every
            // later call is silent.
            if (warnings++ < 5)
                Plugin.Log.LogWarning($"Klonlama korumasi ({what}): {e}");
        }
    }

    [HarmonyPatch(typeof(ShootDuplicator), "DuplicateObject")]
    internal static class Patch_Duplicate_SkipModChildren
    {
        /// <summary>
        /// __state stays null when nothing was moved, which makes both the postfix and the
        /// finalizer return early.
        /// </summary>
        static void Prefix(GameObject obj, out List<Transform> __state)
        {
            __state = null;
            if (obj == null) return;

            var t = obj.transform;
            // Scans from the last child, so the list is reversed. For mod children A, B, C the
            // list is [C, B, A], and the postfix's reverse loop reattaches them as A, B, C.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                var child = t.GetChild(i);
                if (!DuplicatorGuard.IsOurs(child)) continue;

                (__state ?? (__state = new List<Transform>())).Add(child);
            }
            if (__state == null) return;

            // Detaching happens after the scan so child indexes don't shift mid-loop.
            // worldPositionStays true keeps them where they are in the scene.
            foreach (var child in __state) child.SetParent(null, true);
        }

        static void Postfix(GameObject obj, List<Transform> __state)
        {
            if (__state == null || obj == null) return;
            for (int i = __state.Count - 1; i >= 0; i--)
            {
                // Reattached children go after whatever children remain. Ones destroyed in the
                // meantime compare equal to null through Unity's == and are skipped.
                if (__state[i] != null) __state[i].SetParent(obj.transform, true);
            }
        }

        static Exception Finalizer(Exception __exception, GameObject obj, List<Transform> __state)
        {
            // Harmony skips the postfix when the original throws, so the finalizer reattaches in
            // that case. Returning the exception lets it propagate unchanged.
            if (__exception != null) Postfix(obj, __state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(DuplicatePlatformEffect), "ScaleEffect")]
    internal static class Patch_DuplicateEffect_ScaleGuard
    {
        private static readonly AccessTools.FieldRef<DuplicatePlatformEffect, SpriteRenderer> shaderRef =
            AccessTools.FieldRefAccess<DuplicatePlatformEffect, SpriteRenderer>("platformShaderEffect");

        /// <summary>
        /// Returning false skips the original ScaleEffect when the renderer, its sprite or its
        /// texture is missing.
        /// </summary>
        private static bool Prefix(DuplicatePlatformEffect __instance)
        {
            var shader = shaderRef(__instance);
            return shader != null && shader.sprite != null && shader.sprite.texture != null;
        }
    }

    [HarmonyPatch(typeof(DuplicatePlatformEffect), "UpdateSim")]
    internal static class Patch_DuplicateEffect_Guard
    {
        private static readonly AccessTools.FieldRef<DuplicatePlatformEffect, StickyRoundedRectangle> srrRef =
            AccessTools.FieldRefAccess<DuplicatePlatformEffect, StickyRoundedRectangle>("srr");
        private static readonly AccessTools.FieldRef<DuplicatePlatformEffect, SpriteRenderer> shaderRef =
             AccessTools.FieldRefAccess<DuplicatePlatformEffect, SpriteRenderer>("platformShaderEffect");
        private static readonly AccessTools.FieldRef<DuplicatePlatformEffect, ParticleSystem> spawnInRef =
            AccessTools.FieldRefAccess<DuplicatePlatformEffect, ParticleSystem>("spawnInEffect");

        /// <summary>
        /// Saves the platform scale before UpdateSim so it can be restored if the call throws
        /// partway. Fix.Zero stands for a missing or destroyed rectangle.
        /// </summary>
        private static void Prefix(DuplicatePlatformEffect __instance, out Fix __state)
        {
            var srr = srrRef(__instance);
            __state = srr != null && !srr.IsDestroyed ? srr.rr.Scale : Fix.Zero;
        }

        private static Exception Finalizer(Exception __exception, DuplicatePlatformEffect __instance, Fix __state)
        {
            if (__exception == null || __instance == null) return __exception;

            DuplicatorGuard.Warn("efekt", __exception);

            try
            {
                var srr = srrRef(__instance);
                if (srr != null && !srr.IsDestroyed)
                {
                    // Only a positive saved scale is written back, so a Fix.Zero from a missing
                    // rectangle never overwrites the current scale.
                    if (__state > Fix.Zero) srr.rr.Scale = __state;
                    // Clears the rectangle's link only when it still points at this effect,
                    // leaving another effect's link intact.
                    if (srr.currentDuplicatePlatformEffect == __instance) srr.currentDuplicatePlatformEffect = null;
                }

                var shader = shaderRef(__instance);
                if (shader != null) UnityEngine.Object.Destroy(shader.gameObject);

                var spawnIn = spawnInRef(__instance);
                if (spawnIn != null) UnityEngine.Object.Destroy(spawnIn.gameObject);

                // The renderer and particle objects above go through Object.Destroy, but the
                // effect itself is removed with the game's Updater.DestroyFix.
                if (!__instance.IsDestroyed) Updater.DestroyFix(__instance.gameObject);
            }
            catch (Exception cleanup)
            {
                DuplicatorGuard.Warn("efekt temizligi", cleanup);
            }

            // Returning null swallows the original exception so UpdateSim's caller continues.
            // Errors during cleanup are only logged.
            return null;
        }
    }

    [HarmonyPatch(typeof(ShootDuplicator), "Shoot")]
    internal static class Patch_ShootDuplicator_Guard
    {
        static Exception Finalizer(Exception __exception, ShootDuplicator __instance, ref bool hasFired)
        {
            if (__exception == null) return null;

            DuplicatorGuard.Warn("atis", __exception);
            // Sets the Shoot argument named hasFired to true through the by-ref injection before
            // the exception is dropped.
            hasFired = true;

            // Turns the duplicator's object back on if the failed shot left it inactive.
            if (__instance != null && !__instance.gameObject.activeSelf)
                __instance.gameObject.SetActive(true);

            return null;
        }
    }
}
