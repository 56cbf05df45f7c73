using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.Possession;
using Xunit;

namespace DarkMagic.Tests;

// Shadow clones: spawn, fight for the caster, side rules, death, dissolve, return and recharge.
public class CloneTests
{
    private static List<SlimeController> CloneBodies() => Match.Bodies.Where(s => ShadowClones.IsClone(s.playerNumber)).ToList();
    private static string Name(AbilityMonoBehaviour a) => a.gameObject.name.Replace("(Clone)", "").Trim();

    // Caster 1 (team 1) on the left platform, enemies 2 and 4 (team 2) on the right, ally 3 (team 1) in the middle.
    private static void Four(params string[] casterAbilities) => TestGame.NewMatch(
        new MatchPlayer(1, 1, casterAbilities), new MatchPlayer(2, 2, "Sword"),
        new MatchPlayer(3, 1, "Dash"), new MatchPlayer(4, 2, "Sword"));

    // Holds the button into phase 4 (the charge skipped to 13.5 s) and releases it.
    private static void CastClones(int id, int button = 0)
    {
        Match.Press(id, button);
        Match.Run(0.1f);
        PossessionManager.DebugSkipCharge(id, (Fix)1.5);
        Match.Run(0.1f);
        Match.Release(id, button);
        Match.Run(0.3f);
    }

    [Fact]
    public void ReleaseBetween12And15MakesTwoClonesThatFightForTheCaster()
    {
        TestGame.NewMatch(new MatchPlayer(1, 1, "Dark Magic", "Gun"), new MatchPlayer(2, 2, "Sword"), new MatchPlayer(3, 1, "Dash"));
        int logStart = TestGame.Log.Length;
        AudioManager.Played.Clear();
        Match.Press(1, 0);
        Match.Run(13f);
        Match.Release(1, 0);
        Match.Run(0.3f);

        List<SlimeController> clones = CloneBodies();
        Assert.Equal(2, clones.Count);
        Player caster = Match.PlayerOf(1);
        foreach (SlimeController s in clones)
        {
            Assert.Equal(1, Match.PlayerOf(s.playerNumber).Team);
            Assert.Equal(new[] { "Gun" }, s.abilities.Select(Name));
            Assert.True(Vec2.Distance(s.body.position, caster.Position) < (Fix)6);
        }
        Assert.Equal(PossessionTuning.Cooldown - PossessionTuning.CloneCooldown, Match.SlimeOf(1).CooldownTimer(0), new FixTolerance(0.35));

        // The clones shoot the enemy (the caster never presses its gun): the kill is the caster's, and
        // their shots sound under the caster's id.
        Match.Run(5f);
        Assert.False(Match.PlayerOf(2).IsAlive);
        Assert.Equal(1, Match.PlayerOf(2).KilledBy);
        Assert.Contains("shoot1", AudioManager.Played);
        Assert.DoesNotContain(AudioManager.Played, n => n.EndsWith("100") || n.EndsWith("101"));
        // The round is won: every clone and its body is gone.
        Assert.True(Match.RoundOver);
        Assert.False(ShadowClones.Any);
        Assert.Empty(CloneBodies());
        Assert.DoesNotContain("Exception", TestGame.Log.Substring(logStart));
    }

    [Fact]
    public void SameSideAndRootFollowOwnersAndTeams()
    {
        Four("Dark Magic");
        CastClones(1);
        Assert.True(ShadowClones.IsClone(100) && ShadowClones.IsClone(101));
        Assert.False(ShadowClones.IsClone(1));
        Assert.Equal(1, ShadowClones.Root(100));
        Assert.Equal(1, ShadowClones.Root(101));
        Assert.Equal(2, ShadowClones.Root(2));
        Assert.Equal(Constants.ENVIRONMENTAL_PLAYER_ID, ShadowClones.Root(Constants.ENVIRONMENTAL_PLAYER_ID));
        Assert.True(ShadowClones.SameSide(100, 1));
        Assert.True(ShadowClones.SameSide(100, 101));
        Assert.True(ShadowClones.SameSide(101, 3));
        Assert.True(ShadowClones.SameSide(1, 3));
        Assert.False(ShadowClones.SameSide(100, 2));
        Assert.False(ShadowClones.SameSide(1, 4));
        Assert.False(ShadowClones.SameSide(100, Constants.ENVIRONMENTAL_PLAYER_ID));
    }

    [Fact]
    public void NoKillsWithinTheSideAndClonesKillsAreTheCasters()
    {
        Four("Dark Magic");
        CastClones(1);
        // Either way between a clone and its caster, its twin or an ally: nobody dies.
        foreach (var (victim, killer) in new[] { (100, 1), (1, 100), (100, 101), (3, 101), (101, 3) })
            Assert.False(Match.Kill(victim, killer), $"{killer} killed {victim}");
        Assert.True(Match.PlayerOf(1).IsAlive && Match.PlayerOf(3).IsAlive);
        Assert.Equal(2, CloneBodies().Count);

        // An enemy kills a clone: only that clone goes.
        Assert.True(Match.Kill(100, 2));
        Match.Run(0.1f);
        Assert.Equal(new[] { 101 }, CloneBodies().Select(s => s.playerNumber));
        Assert.True(Match.PlayerOf(1).IsAlive);
        Assert.True(Match.PlayerOf(101).IsAlive);

        // A kill by the other clone is credited to the caster.
        Assert.True(Match.Kill(4, 101));
        Assert.Equal(1, Match.PlayerOf(4).KilledBy);
    }

    [Fact]
    public void CastersDeathDissolvesBothClonesAndASecondCastMakesNone()
    {
        Four("Dark Magic", "Dark Magic");
        CastClones(1, 0);
        Assert.Equal(2, CloneBodies().Count);

        // A second cast while they live: no clone, and ready again after 2 s.
        CastClones(1, 1);
        Assert.Equal(2, CloneBodies().Count);
        Assert.Equal(new[] { 100, 101 }, ShadowClones.All.Select(c => c.Id));
        Assert.Equal(PossessionTuning.Cooldown - (Fix)2, Match.SlimeOf(1).CooldownTimer(1), new FixTolerance(0.35));

        Assert.True(Match.Kill(1, 2));
        Match.Run(0.1f);
        Assert.Empty(CloneBodies());
        Assert.All(ShadowClones.All, c => Assert.True(c.Dead && !c.Returning));
        Assert.False(Match.PlayerOf(100).IsAlive);
    }

    [Fact]
    public void ClonesFlyBackAtTheEndOfTheirLifeAndRefillTheCastersCooldowns()
    {
        Four("Dark Magic", "Dash");
        CastClones(1);
        // The caster dashes: its dash slot and Dark Magic are far from ready.
        Match.Press(1, 1);
        Match.Run(0.1f);
        Match.Release(1, 1);
        SlimeController caster = Match.SlimeOf(1);
        Assert.True(caster.CooldownTimer(1) < (Fix)0.5);

        ShadowClones.DebugSetLife((Fix)0.2);
        Match.Run(0.3f);
        // The bodies are gone at once; the clones fly toward the caster.
        Assert.Empty(CloneBodies());
        Assert.All(ShadowClones.All, c => Assert.True(c.Returning));
        Assert.True(caster.CooldownTimer(1) < (Fix)1);

        Match.Run((float)PossessionTuning.CloneReturnTime + 0.1f);
        Assert.All(ShadowClones.All, c => Assert.True(c.Dead && !c.Returning));
        Assert.All(ShadowClones.All, c => Assert.True(Vec2.Distance(c.ReturnPosition, Match.PlayerOf(1).Position) < (Fix)0.5));
        for (int i = 0; i < caster.abilities.Count; i++)
            Assert.Equal(caster.abilities[i].GetCooldown(), caster.CooldownTimer(i));

        // The next level removes the rest.
        TestGame.NewMatch(new MatchPlayer(1, 1, "Dark Magic"), new MatchPlayer(2, 2, "Sword"));
        Assert.False(ShadowClones.Any);
    }

    private sealed class FixTolerance : IEqualityComparer<Fix>
    {
        private readonly double tolerance;
        public FixTolerance(double t) => tolerance = t;
        public bool Equals(Fix a, Fix b) => System.Math.Abs((double)a - (double)b) <= tolerance;
        public int GetHashCode(Fix f) => 0;
    }
}
