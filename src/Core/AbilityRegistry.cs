/*
 * Keeps the custom abilities and inserts them into the game's NamedSpriteList assets. Harmony
 * patches call EnsureRegistered as a postfix on SteamManager.Awake and a prefix on
 * AbilityGrid.Awake, so it must be safe to repeat. Each pass first builds every unbuilt ability by
 * cloning the prefab of the first matching template entry. It then appends each built ability to
 * each non-demo list that holds its template and lacks its name. A prefix on
 * LocalizationTable.GetText answers for the custom ability names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>
    /// Ozel yetenekleri oyunun NamedSpriteList listelerine ekler ve adlarini cevirir.
    /// </summary>
    internal static class AbilityRegistry
    {
        private static readonly List<CustomAbility> abilities = new List<CustomAbility>();
        /// <summary>
        /// Keys are lowercased, so lookups ignore case. Adding a second ability with the same name
        /// in any case replaces the lookup entry, while the list keeps both.
        /// </summary>
        private static readonly Dictionary<string, CustomAbility> byLowerName = new Dictionary<string, CustomAbility>();
        /// <summary>
        /// Created on the first Build and reused for every later clone.
        /// </summary>
        private static GameObject templateHolder;

        public static IReadOnlyList<CustomAbility> All => abilities;

        public static void Add(CustomAbility ability)
        {
            abilities.Add(ability);
            byLowerName[ability.Name.ToLowerInvariant()] = ability;
        }

        /// <summary>LocalizationTable.GetText patch'i tarafindan cagrilir.</summary>
        public static bool TryTranslate(string enText, Language lang, out string result)
        {
            result = null;
            // Case-insensitive match: "Freeze" and "FREEZE" both find an ability registered as
            // "freeze".
            if (enText == null || !byLowerName.TryGetValue(enText.ToLowerInvariant(), out CustomAbility ability))
                return false;

            // When no translation exists for the language, the English text comes back unchanged,
            // but the method still returns true, so the game's own lookup is skipped.
            if (!ability.Translations.TryGetValue(lang, out result))
                result = enText;
            return true;
        }

        public static void EnsureRegistered()
        {
            NamedSpriteList[] allLists;
            try
            {
                allLists = Resources.FindObjectsOfTypeAll<NamedSpriteList>();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Yetenek listeleri bulunamadi: " + e);
                return;
            }

            // With no lists loaded yet, nothing is built, and a later call from the other patch
            // tries again.
            if (allLists == null || allLists.Length == 0)
                return;

            // 1. Henuz olusturulmamis yetenekleri bir sablon listesinden kopyala.
            foreach (CustomAbility ability in abilities)
            {
                // An ability whose build threw is never retried.
                if (ability.Prefab != null || ability.BuildFailed) continue;
                TryBuild(ability, allLists);
            }

            // 2. Olusturulmus her yetenegi, sablonunu iceren ama kendisini icermeyen her listeye ekle.
            //    Demo kopyalar atlanir.
            foreach (NamedSpriteList list in allLists)
            {
                if (list == null || list.sprites == null)
                    continue;
                // Any list whose name contains "demo" in any case is skipped.
                if (list.name.IndexOf("demo", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                foreach (CustomAbility ability in abilities)
                {
                    if (ability.Prefab == null)
                        continue;
                    // This check stops repeated calls from adding the same ability to a list
                    // twice.
                    if (list.IndexOf(ability.Name) >= 0)
                        continue;                       // zaten var
                    if (!ContainsTemplate(list, ability))
                        continue;                       // oradaki ana yetenegi olmayan listelere dokunma

                    // Appended at the end, so its index is Count - 1, as logged.
                    list.sprites.Add(new NamedSprite(ability.Name, ability.Icon, ability.Prefab, ability.IsOffensive));
                    Plugin.Log.LogInfo($"'{ability.Name}' yetenegi '{list.name}' listesine eklendi (sira: {list.sprites.Count - 1}).");
                }
            }
        }

        /// <summary>
        /// A list counts as holding the template if an entry has the template's name or points to
        /// the very same source GameObject.
        /// </summary>
        private static bool ContainsTemplate(NamedSpriteList list, CustomAbility ability)
        {
            foreach (NamedSprite entry in list.sprites)
            {
                if (entry.name == ability.TemplateName)
                    return true;
                if (ability.TemplateSource != null && entry.associatedGameObject == ability.TemplateSource)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Scans lists in the order given and builds from the first matching entry that has a
        /// prefab; later matches are ignored.
        /// </summary>
        private static void TryBuild(CustomAbility ability, NamedSpriteList[] lists)
        {
            foreach (NamedSpriteList list in lists)
            {
                if (list == null || list.sprites == null) continue;
                foreach (NamedSprite entry in list.sprites)
                {
                    if (entry.associatedGameObject == null) continue;
                    if (!ability.IsTemplate(entry)) continue;

                    try
                    {
                        Build(ability, entry);
                        return;
                    }
                    catch (Exception e)
                    {
                        // Any exception from Build or Setup marks the ability as failed, so
                        // EnsureRegistered skips it from then on.
                        ability.BuildFailed = true;
                        Plugin.Log.LogError($"'{ability.Name}' olusturulamadi:\n{e}");
                        return;
                    }
                }
            }
            // Sablon bulunamadi; BuildFailed ayarlanmaz, sonraki cagrida tekrar denenir.
        }

        /// <summary>
        /// Sablonun prefab'ini gizli bir tutucu altina kopyalar; oyunun kendi prefab'ina dokunmaz.
        /// </summary>
        private static void Build(CustomAbility ability, NamedSprite source)
        {
            // The holder is inactive, so clones parented to it are inactive in the hierarchy.
            // DontDestroyOnLoad keeps them across scene loads.
            if (templateHolder == null)
            {
                templateHolder = new GameObject("MiraVia_Templates");
                templateHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(templateHolder);
            }

            GameObject clone = UnityEngine.Object.Instantiate(source.associatedGameObject, templateHolder.transform);
            clone.name = ability.Name;

            // Setup runs before the template fields are filled, so it must work from the clone and
            // source arguments.
            ability.Setup(clone, source);

            ability.TemplateName = source.name;
            ability.TemplateSource = source.associatedGameObject;
            ability.IsOffensive = source.isOffensiveAbility;
            ability.Icon = IconLoader.LoadOrPlaceholder(ability.IconFile, ability.PlaceholderColor, source.sprite);
            // Prefab is set last, so if Setup or the icon load throws, Prefab stays null and step
            // 2 never adds a half-built ability.
            ability.Prefab = clone;

            Sprite srcSprite = source.sprite;
            Plugin.Log.LogInfo($"'{ability.Name}' olusturuldu ('{source.name}' kopyalandi). Ikon boyutu: " +
                               (srcSprite != null ? $"{(int)srcSprite.rect.width}x{(int)srcSprite.rect.height}" : "?"));
        }
    }

    /// <summary>Oyun acilir acilmaz yetenekleri listelere ekler.</summary>
    [HarmonyLib.HarmonyPatch(typeof(SteamManager), "Awake")]
    internal static class Patch_SteamManager_Awake
    {
        static void Postfix() => AbilityRegistry.EnsureRegistered();
    }

    /// <summary>Yetenek tablosu acilmadan once listeleri gunceller.</summary>
    [HarmonyLib.HarmonyPatch(typeof(AbilityGrid), "Awake")]
    internal static class Patch_AbilityGrid_Awake
    {
        static void Prefix() => AbilityRegistry.EnsureRegistered();
    }

    /// <summary>Ozel yeteneklerin adlarini cevirir.</summary>
    [HarmonyLib.HarmonyPatch(typeof(LocalizationTable), "GetText")]
    internal static class Patch_LocalizationTable_GetText
    {
        /// <summary>
        /// Returning false skips the game's GetText and uses __result; returning true lets the
        /// original run for names this mod does not know.
        /// </summary>
        static bool Prefix(string enText, Language lang, ref string __result)
        {
            if (AbilityRegistry.TryTranslate(enText, lang, out string translated))
            {
                __result = translated;
                return false;
            }
            return true;
        }
    }
}
