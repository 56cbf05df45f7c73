/*
 * Registers the custom "Dark Magic" ability, built from a copy of the game's invisibility ability,
 * and hooks InstantAbility through Harmony. Setup strips the invisibility behaviour, sets the
 * cooldown, adds PossessionMark and warms art and sounds. The postfixes start possession when a
 * marked ability is entered, refuse marked casts when possession is already running or cannot
 * start, and stop puppet players from using Self Stab.
 */
using BepInEx;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    // Kendi yetenegimiz: "Dark Magic", kendi simgesiyle (DarkMagic.png).
    internal static class PossessionAbility
    {
        public const string AbilityName = "Dark Magic";

        public static void Register()
        {
            // IsTemplate chooses an entry by whether its object carries an Invisibility component;
            // SetupTemplate then receives the template.
            AbilityRegistry.Add(new CustomAbility
            {
                Name = AbilityName,
                IconFile = "DarkMagic.png",
                PlaceholderColor = new Color(0.45f, 0.2f, 0.75f),
                // Gorunmezlik yetenegi sablon olarak kullanilir
                IsTemplate = entry => entry.associatedGameObject.GetComponent<Invisibility>() != null,
                Setup = SetupTemplate,
                Translations = { [Language.Turkish] = "kara büyü" }
            });
        }

        private static void SetupTemplate(GameObject template, NamedSprite source)
        {
            // The component is fetched before Invisibility is destroyed immediately, so the
            // template no longer acts as invisibility.
            var instant = template.GetComponent<InstantAbility>();
            // Gorunmezlik davranisi, efekti ve sesi kaldirilir.
            Object.DestroyImmediate(template.GetComponent<Invisibility>());
            // A fresh empty event drops any listeners copied from the invisibility template.
            instant.funcOnEnter = new UnityEngine.Events.UnityEvent();
            instant.EffectOnEnter = null;
            instant.AudioOnCast = "";
            instant.isInvisibilty = false;
            instant.SetCoolDown(PossessionTuning.Cooldown);
            // This mark is what both postfixes check to recognise the ability.
            template.AddComponent<PossessionMark>();
            // Gorseller ve sesler ilk kullanimdan once hazirlanir.
            PossessionArt.Warmup();
            PossessionSounds.Warmup();
            Plugin.Log.LogInfo(string.Format("Dark Magic: bekleme suresi {0:0.##} sn", (float)PossessionTuning.Cooldown));
        }
    }

    // Sablonu ele verdigimiz isaret: EnterAbility yalniz bu isaret varsa
    // ele gecirme davranisina girer, digerleri burada dokunulmadan gecer.
    internal sealed class PossessionMark : MonoBehaviour { }

    [HarmonyPatch(typeof(InstantAbility), "EnterAbility")]
    internal static class Patch_InstantAbility_Possession
    {
        /// <summary>
        /// Runs after the original EnterAbility and starts possession with the caster's controller
        /// and the button index used.
        /// </summary>
        static void Postfix(InstantAbility __instance, PlayerInfo playerInfo)
        {
            if (__instance.GetComponent<PossessionMark>() != null)
                PossessionManager.Begin(playerInfo.slimeController, __instance, playerInfo.AbilityButtonUsedIndex012);
        }
    }

    // Ele gecirme zaten suruyorsa ya da baslatilamiyorsa yetenek kullanilamaz.
    [HarmonyPatch(typeof(InstantAbility), "IsCastable")]
    internal static class Patch_InstantAbility_PossessionCastable
    {
        static void Postfix(InstantAbility __instance, Player player, ref bool __result)
        {
            // The patch only narrows: a cast already refused is never allowed.
            if (!__result || player == null) return;
            if (__instance.GetComponent<PossessionMark>() != null)
            {
                if (PossessionManager.FindCast(player.Id) != null || !PossessionManager.CanStart(player))
                    __result = false;
                // Marked abilities stop here, so the puppet check below applies only to other
                // abilities.
                return;
            }

            // Kuklaya cevrilmis oyuncu Self Stab kullanamaz.
            if (PossessionManager.Any && __instance.GetComponent("SelfStabMark") != null
                && PossessionManager.IsPuppet(player.Id))
                __result = false;
        }
    }
}
