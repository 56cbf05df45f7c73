/*
 * Lazily finds the boulder and rock clone prefabs by scanning the game's ability icon entries for
 * ShootDuplicator components. Each property read retries the scan until both are found.
 */
namespace MiraVia.Core
{
    /// <summary>
    /// Oyunun SteamManager.abilityIcons listesindeki ShootDuplicator bilesenlerinden
    /// Boulder ve RockClone prefab referanslarini okur.
    /// </summary>
    internal static class GamePrefabs
    {
        private static Boulder boulder;
        private static BoplBody rockClone;

        public static Boulder Boulder { get { Find(); return boulder; } }
        public static BoplBody RockClone { get { Find(); return rockClone; } }

        private static void Find()
        {
            // Rescans on every access until both are non-null; a failed or partial scan is tried
            // again on the next read.
            if (boulder != null && rockClone != null) return;
            if (SteamManager.instance == null || SteamManager.instance.abilityIcons == null
                || SteamManager.instance.abilityIcons.sprites == null) return;

            foreach (NamedSprite entry in SteamManager.instance.abilityIcons.sprites)
            {
                UnityEngine.GameObject go = entry.associatedGameObject;
                if (go == null) continue;

                ShootDuplicator dup = go.GetComponent<ShootDuplicator>();
                if (dup == null) continue;

                // When several entries carry prefabs, later entries overwrite earlier ones, so the
                // last non-null one found wins.
                if (dup.boulderPrefab != null) boulder = dup.boulderPrefab;
                if (dup.bounceBallPrefab != null) rockClone = dup.bounceBallPrefab;
            }
        }
    }
}
