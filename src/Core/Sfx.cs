/*
 * Plays sounds through the game's AudioManager, reached through its static instance field by
 * reflection. Play takes several candidate names and plays the first one the game knows. The set
 * of known names is cached on first use. Calls do nothing when the manager or its sound list is
 * missing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>
    /// Oyunun kendi AudioManager'i uzerinden ses calar.
    /// </summary>
    internal static class Sfx
    {
        /// <summary>
        /// AccessTools.Field also finds a non-public field; if it is missing, Audio yields null and
        /// Play does nothing.
        /// </summary>
        private static readonly FieldInfo instanceField = AccessTools.Field(typeof(AudioManager), "instance");
        private static HashSet<string> known;

        public static AudioManager Audio => instanceField?.GetValue(null) as AudioManager;

        /// <summary>Oyunda bulunan ilk adayi calar.</summary>
        public static void Play(params string[] candidates)
        {
            AudioManager am = Audio;
            if (am == null || am.sounds == null) return;

            // Built once from the first non-empty sound list and rebuilt only while empty, so
            // names added later are not seen.
            if (known == null || known.Count == 0)
                known = new HashSet<string>(am.sounds.Where(s => s.name != null).Select(s => s.name));

            // Candidates are tried in order: Play("a", "b") with only "b" known plays "b" once and
            // stops.
            foreach (string candidate in candidates)
            {
                if (known.Contains(candidate))
                {
                    am.Play(candidate);
                    return;
                }
            }
            // Hicbiri yok: sessizce gecer.
        }

        public static void LogAllSoundNames()
        {
            AudioManager am = Audio;
            if (am == null || am.sounds == null) return;
            Plugin.Log.LogInfo("Oyundaki sesler: " + string.Join(", ", am.sounds.Select(s => s.name)));
        }
    }
}
