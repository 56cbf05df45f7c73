// Stand-in for the beam plugin: its gun in the ability catalog and the infections its beam records.
using System.Collections.Generic;
using BepInEx;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    [BepInPlugin("com.mitarel.cancerousbeam", "Cancerous Beam", "1.0.0")]
    public class CancerBeamPlugin : BaseUnityPlugin
    {
        // The gun joins the game's ability catalog as a plain shot.
        private void Awake()
        {
            GameObject go = Catalog.Prefab("Cancerous Beam", null);
            PlainAbility ability = go.AddComponent<PlainAbility>();
            ability.act = PlainAct.Shot;
            ability.Cooldown = (Fix)5;
            go.AddComponent<CancerBeamGun>();
            Catalog.Main.sprites.Add(new NamedSprite(go.name, Catalog.Main.sprites[0].sprite, go, true));
        }
    }

    public class CancerBeamGun : MonoBehaviour
    {
    }

    public static class Radiation
    {
        // Radiation each player has taken, by who shot it.
        public static readonly List<(int playerId, int shooter, Fix amount)> Infections = new List<(int, int, Fix)>();

        public static void Infect(int playerId, int shooter, Fix amount) => Infections.Add((playerId, shooter, amount));
    }
}
