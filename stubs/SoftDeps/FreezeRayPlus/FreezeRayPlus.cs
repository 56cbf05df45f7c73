// Stand-in for the freeze ray plugin: keeps the players and objects its ray has frozen.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    [BepInPlugin("com.mitarel.freezerayplus", "Freeze Ray Plus", "1.0.0")]
    public class FreezeRayPlugin : BaseUnityPlugin
    {
    }

    public static class FreezeManager
    {
        private static readonly HashSet<int> frozenPlayers = new HashSet<int>();
        private static readonly HashSet<GameObject> frozenObjects = new HashSet<GameObject>();

        public static bool IsPlayerFrozen(int playerId) => frozenPlayers.Contains(playerId);

        public static bool IsFrozen(GameObject go) => go != null && frozenObjects.Contains(go);

        // The ray freezes the player whose body it hit, or else the object itself.
        public static void OnRayHit(RaycastInformation hit, int shooterId)
        {
            FixTransform ft = hit.pp.fixTrans;
            if (ft == null) return;
            IPlayerIdHolder holder = ft.GetComponent<IPlayerIdHolder>() ?? ft.GetComponentInParent<IPlayerIdHolder>();
            if (holder != null && ft.GetComponent<PlayerCollision>() != null) frozenPlayers.Add(holder.GetPlayerId());
            else frozenObjects.Add(ft.gameObject);
        }

        public static void Clear()
        {
            frozenPlayers.Clear();
            frozenObjects.Clear();
        }
    }
}
