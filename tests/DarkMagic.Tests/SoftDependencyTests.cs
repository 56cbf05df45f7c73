using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.CancerBeam;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Abilities.Possession;
using MiraVia.Abilities.SelfStab;
using UnityEngine;
using Xunit;
using Kind = MiraVia.Abilities.Possession.ShadowClones.Kind;
using PM = MiraVia.Abilities.Possession.PossessionManager;

namespace DarkMagic.Tests;

// The freeze ray, beam and Self Stab stand-ins are loaded before the plugin (the test run's plugins folder).
public class SoftDependencyTests : System.IDisposable
{
    // Frozen players would stay frozen in the other tests' matches.
    public void Dispose() => FreezeManager.Clear();

    private static MatchPlayer At(int id, int team, float x, float y, params string[] abilities) =>
        new MatchPlayer(id, team, abilities) { Position = new Vector2(x, y) };

    private static bool Frozen(int victim, int shooter)
    {
        var hit = new RaycastInformation { pp = Match.SlimeOf(victim).GetComponent<IPhysicsCollider>().GetPhysicsParent() };
        FreezeManager.OnRayHit(hit, shooter);
        return FreezeManager.IsPlayerFrozen(victim);
    }

    private static bool Infected(int victim, int shooter)
    {
        int before = Radiation.Infections.Count;
        Radiation.Infect(victim, shooter, Fix.One);
        return Radiation.Infections.Count > before;
    }

    // Holds Dark Magic, skips to this charge and releases it toward the aim.
    private static void Cast(float charge, float ax = 0f, float ay = 0f)
    {
        Match.Aim(1, ax, ay);
        Match.Press(1, 0);
        Match.Run(0.1f);
        PM.DebugSkipCharge(1, PossessionTuning.ChargeTime - (Fix)charge);
        Match.Run(0.05f);
        Match.Release(1, 0);
        Match.Run(0.05f);
    }

    [Fact]
    public void ClonesAndTheirSideIgnoreEachOthersRayAndBeamWhileEnemiesDoNot()
    {
        string[] owners = { "com.mitarel.darkmagic" };
        Assert.Equal(owners, Harmony.GetPatchInfo(AccessTools.Method(typeof(FreezeManager), "OnRayHit")).Prefixes.Select(p => p.owner));
        Assert.Equal(owners, Harmony.GetPatchInfo(AccessTools.Method(typeof(Radiation), "Infect")).Prefixes.Select(p => p.owner));
        Assert.True(FreezeBridge.Present);
        TestGame.NewMatch(At(1, 1, -20, 4, "Dark Magic", "Self Stab", "Cancerous Beam"), At(2, 2, 20, 4, "Dash"),
                          At(3, 1, -4, 2, "Dash"), At(4, 2, 18, 4, "Dash"));
        Cast(13.5f);
        Match.Run(0.25f);

        Assert.Equal(2, ShadowClones.All.Count);
        // A clone plans its owner's Self Stab and beam gun by their components, found by name.
        Assert.Equal(new[] { Kind.SelfStab, Kind.LongCharge }, ShadowClones.All[0].Kinds);
        Assert.False(Frozen(100, 1));
        Assert.False(Frozen(1, 100));
        Assert.False(Frozen(3, 101));
        Assert.True(Frozen(2, 100));
        Assert.False(Infected(100, 1));
        Assert.False(Infected(3, 101));
        Assert.True(Infected(4, 100));
        // Without clones the beam is the game's own business, even between teammates.
        ShadowClones.RemoveAll();
        Assert.True(Infected(3, 1));
    }

    [Fact]
    public void FrozenPlayersAndItemsAreNotPulledByTheVoidOrb()
    {
        TestGame.NewMatch(At(1, 1, -4, 2, "Dark Magic"), At(2, 2, 0, 10.5f), At(3, 3, 4, 2));
        Assert.True(Frozen(2, 3));
        Cast(10f, 0.25f, 1f);
        Match.Run(1f);
        GameObject item = FixTransform.InstantiateFixed(Catalog.ItemPrefab, new Vec2((Fix)(-7), (Fix)7.4)).gameObject;
        FreezeManager.OnRayHit(new RaycastInformation { pp = item.GetComponent<IPhysicsCollider>().GetPhysicsParent() }, 3);
        Match.Run(0.4f);
        Assert.Equal(0f, (float)Match.PlayerOf(2).Position.x, 1);
        Assert.True((float)item.GetComponent<BoplBody>().velocity.x <= 0f);
    }

    [Fact]
    public void APuppetCannotStabOrInfectItselfAndItsPossessorCannotInfectIt()
    {
        TestGame.NewMatch(At(1, 1, -20, 4, "Dark Magic"), At(2, 2, 20, 4, "Self Stab"), At(3, 3, -18, 4, "Dash"));
        var stab = (InstantAbility)Match.SlimeOf(2).abilities[0];
        Assert.NotNull(stab.GetComponent<SelfStabMark>());
        Assert.True(stab.IsCastable(Match.PlayerOf(2)));

        // Held through the full charge into the hunt; the ghost is put on player 2 and a fresh press jumps in.
        Match.Press(1, 0);
        Match.Run(0.1f);
        PM.DebugSkipCharge(1, (Fix)0.05);
        Match.Run(2.1f);
        Match.Release(1, 0);
        PM.Cast c = PM.FindCast(1);
        c.Ghost = Match.PlayerOf(2).Position;
        Match.Run(0.05f);
        Match.Press(1, 0);
        Match.Run(0.5f);
        Match.Release(1, 0);
        Assert.Equal(PM.Phase.Control, c.Phase);

        Assert.False(stab.IsCastable(Match.PlayerOf(2)));
        // The possessor's button is the puppet's: its Self Stab is refused and it lives.
        Match.Run(0.1f);
        Match.Press(1, 0);
        Match.Run(0.3f);
        Match.Release(1, 0);
        Assert.True(Match.PlayerOf(2).IsAlive);
        Assert.False(Infected(2, 2));
        Assert.False(Infected(2, 1));
        Assert.True(Infected(2, 3));
    }
}
