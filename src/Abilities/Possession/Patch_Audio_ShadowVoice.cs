/*
 * Rewrites the sound name passed to every public AudioManager overload named Play,
 * PlayInterruptable or PlayOrContinueLoop. TargetMethods selects those overloads by name, and
 * Prefix edits the name by reference before the original method runs. When the name ends in digits
 * that parse as the id of a known shadow clone, the Prefix swaps that number for the clone's
 * Owner.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MiraVia.Abilities.Possession
{
    /// <summary>
    /// Sound names ending in a shadow clone's id are played with its owner's
    /// id instead, so clones sound like the player who owns them.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_Audio_ShadowVoice
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in typeof(AudioManager).GetMethods())
            {
                if (m.Name == "Play" || m.Name == "PlayInterruptable" || m.Name == "PlayOrContinueLoop")
                {
                    yield return m;
                }
            }
        }

        private static void Prefix(ref string name)
        {
            if (string.IsNullOrEmpty(name) || !ShadowClones.Any)
            {
                return;
            }

            var length = name.Length;
            var prefix = length;
            // Walks back over the trailing digits. For example, "jump12" stops with prefix 4 and
            // id 12; if clone 12 has Owner 3, the name becomes "jump3".
            while (prefix > 0 && char.IsDigit(name[prefix - 1]))
            {
                prefix--;
            }
            // prefix == length means the name has no trailing digits; a digit run too long for an
            // int also fails TryParse and leaves the name unchanged.
            if (prefix == length || !int.TryParse(name.Substring(prefix), out var id))
            {
                return;
            }

            var clone = ShadowClones.Find(id);
            if (clone == null)
            {
                return;
            }

            name = name.Substring(0, prefix) + clone.Owner;
        }
    }
}
