/*
 * Sets up a BepInEx plugin. On load it stores the logger and the plugin folder for other code and
 * registers the possession ability. It then applies the Harmony patch classes in the assembly one
 * at a time and runs ability registration now and again after every scene load. The soft
 * dependencies only affect load order when those plugins are present; the plugin still loads
 * without them.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiraVia
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.mitarel.freezerayplus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.mitarel.seppuku", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.mitarel.cancerousbeam", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.mitarel.darkmagic";
        public const string Name = "Dark Magic";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        /// <summary>
        /// Folder holding the plugin DLL. ModAudio builds its sounds path from it, so it must be
        /// set before any sound is loaded.
        /// </summary>
        internal static string PluginDir;

        private static bool loggedSounds;

        void Awake()
        {
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            MiraVia.Abilities.Possession.PossessionAbility.Register();

            PatchAll(new Harmony(Guid));

            // Together with the direct call below, registration runs once at startup and then once
            // more for every loaded scene.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            MiraVia.Core.AbilityRegistry.EnsureRegistered();

            Log.LogInfo($"{Name} {Version} yuklendi.");
        }

        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            MiraVia.Core.AbilityRegistry.EnsureRegistered();
        }

        // Tum [HarmonyPatch] sinifindaki patch'leri el ile uyguluyoruz; boylece hedef
        // tip/metot yoksa diger yetenekleri etkilemek yerine sadece o patch atlanir.
        static void PatchAll(Harmony harmony)
        {
            // Only types carrying the attribute directly are taken (inherit false). Nested classes
            // are included, since GetTypes returns nested types too.
            var patchedTypes = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any());
            foreach (var type in patchedTypes)
            {
                // A class that fails to patch is logged and skipped, so later classes in the loop
                // still get patched.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError($"Patch uygulanamadi: {type.FullName}\n{e}"); }
            }
        }
    }
}
