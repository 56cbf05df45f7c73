/*
 * Resolves the game's layer indices by name once and keeps them in static fields. Init must run
 * before the fields are read, since they start at 0.
 */
using UnityEngine;

namespace MiraVia.Core
{
    internal static class GameLayers
    {
        private static bool initialized;

        /// <summary>
        /// LayerMask.NameToLayer gives -1 for a name that does not exist, so any of these can be
        /// -1.
        /// </summary>
        public static int Player, Water, Wall, Projectile, Explosion, LethalTerrain, Orb, RigidBodyAffector;

        public static void Init()
        {
            if (initialized) return;
            Player = LayerMask.NameToLayer("Player");
            Water = LayerMask.NameToLayer("Water");
            Wall = LayerMask.NameToLayer("wall");
            Projectile = LayerMask.NameToLayer("Projectile");
            Explosion = LayerMask.NameToLayer("Explosion");
            LethalTerrain = LayerMask.NameToLayer("LethalTerrain");
            Orb = LayerMask.NameToLayer("orb");
            RigidBodyAffector = LayerMask.NameToLayer("RigidBodyAffector");
            initialized = true;
        }

        /// <summary>
        /// Negative indices, such as an unresolved -1, print as "?" instead of being passed to
        /// LayerToName.
        /// </summary>
        public static string Name(int layer) => layer < 0 ? "?" : LayerMask.LayerToName(layer);
    }
}
