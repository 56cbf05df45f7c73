// Stand-in for the Self Stab plugin: an instant ability in the catalog that kills its own caster.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    [BepInPlugin("com.mitarel.seppuku", "Self Stab", "1.0.0")]
    public class SelfStabPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            GameObject go = Catalog.Prefab("Self Stab", null);
            go.AddComponent<InstantAbility>().Cooldown = (BoplFixedMath.Fix)3;
            go.AddComponent<SelfStabMark>();
            Catalog.Main.sprites.Add(new NamedSprite(go.name, Catalog.Main.sprites[0].sprite, go, true));
            new Harmony("com.mitarel.seppuku").Patch(AccessTools.Method(typeof(InstantAbility), "EnterAbility"),
                postfix: new HarmonyMethod(typeof(SelfStabPlugin), nameof(Stab)));
        }

        private static void Stab(InstantAbility __instance, PlayerInfo playerInfo)
        {
            if (__instance.GetComponent<SelfStabMark>() != null && playerInfo.slimeController != null)
                playerInfo.slimeController.GetActivePlayerCollision()?.killPlayer(playerInfo.playerId, true, false, CauseOfDeath.Other);
        }
    }

    public class SelfStabMark : MonoBehaviour
    {
    }
}
