using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.Possession;
using UnityEngine;
using Xunit;

namespace DarkMagic.Tests;

// The charge and the released spells, played through a match as the host plays them.
public class SpellTests
{
    private static MatchPlayer At(int id, int team, float x, float y, string ability = "Dash") =>
        new MatchPlayer(id, team, ability) { Position = new Vector2(x, y) };

    private static Player P(int id) => Match.PlayerOf(id);

    // Seconds until player 1's Dark Magic (slot 0) is ready again.
    private static float ReadyIn()
    {
        SlimeController s = Match.SlimeOf(1);
        return (float)(s.abilities[0].GetCooldown() - s.CooldownTimer(0));
    }

    // Charges player 1's Dark Magic for this long with this aim, then releases it.
    private static void Charge(float seconds, float ax = 0f, float ay = 0f)
    {
        Match.Aim(1, ax, ay);
        Match.Press(1, 0);
        Match.Run(seconds);
        Match.Release(1, 0);
        Match.Run(0.05f);
    }

    private static GameObject Item(float x, float y) => FixTransform.InstantiateFixed(Catalog.ItemPrefab, new Vec2((Fix)x, (Fix)y));

    [Fact]
    public void ChargeLocksTheCasterAndItsFieldSlowsOthersAndBodies()
    {
        TestGame.NewMatch(At(1, 1, -4, 2, "Dark Magic"), At(2, 2, 0, 2), At(3, 3, -20, 4));
        Match.Press(1, 0);
        Match.Run(9f);
        Assert.NotNull(PossessionManager.FindCast(1));
        Vec2 c0 = P(1).Position, a0 = P(2).Position, b0 = P(3).Position;
        GameObject inside = Item(-4, 6), outside = Item(-20, 12);
        foreach (int id in new[] { 1, 2, 3 }) Match.Move(id, 1);
        Match.Run(0.3f);

        Assert.Equal(c0, P(1).Position);
        float slowed = (float)(P(2).Position.x - a0.x), free = (float)(P(3).Position.x - b0.x);
        Assert.InRange(slowed, 0.1f, free * 0.8f);
        float inDrop = 6f - (float)inside.GetComponent<BoplBody>().position.y;
        float outDrop = 12f - (float)outside.GetComponent<BoplBody>().position.y;
        Assert.InRange(inDrop, 0.05f, outDrop * 0.8f);
    }

    [Fact]
    public void TapFireballKillsTheNearestEnemyAndWaitsTapCooldown()
    {
        // No aim held: the ball heads for the nearest enemy (left), not the far one (right).
        TestGame.NewMatch(At(1, 1, -4, 2, "Dark Magic"), At(2, 2, -20, 4), At(3, 3, 20, 4));
        Charge(1f);
        Assert.Single(DarkSpells.Fireballs);
        Assert.Equal((float)PossessionTuning.TapCooldown, ReadyIn(), 1);
        Match.Run(1f);
        Assert.False(P(2).IsAlive);
        Assert.Equal(1, P(2).KilledBy);
        Assert.True(P(3).IsAlive);
        Assert.Empty(DarkSpells.Fireballs);
        Match.Run(1.1f);
        Assert.True(ReadyIn() <= 0f);
    }

    [Fact]
    public void ThreeFireballsBurnThePlatformForEnemiesAndOneFizzlesInWater()
    {
        // Player 4 stands on the side of the middle platform and fires straight down into the water.
        TestGame.NewMatch(At(1, 1, -4, 2, "Dark Magic"), At(2, 2, 5, 2), At(3, 1, 3, 2), At(4, 4, 7.8f, 0, "Dark Magic"));
        int fizzles = DarkSpells.DebugFizzles;
        Match.Aim(4, 0, -1);
        Match.Press(4, 0);
        Match.Run(1f);
        Match.Release(4, 0);
        Charge(3.2f, 1, -1);
        Assert.Equal((float)PossessionTuning.FireballCooldown, ReadyIn(), 1);
        Match.Run(0.3f);
        Assert.Equal(3, DarkSpells.Burns.Count);
        Assert.Equal(fizzles + 1, DarkSpells.DebugFizzles);

        // The ally walks through the strip first, then the enemy.
        Match.Move(2, -1);
        Match.Move(3, -1);
        Match.Run(1.5f);
        Assert.True(P(3).IsAlive);
        Assert.False(P(2).IsAlive);
        Assert.Equal(1, P(2).KilledBy);
        Match.Run(4f);
        Assert.Empty(DarkSpells.Burns);
    }

    [Fact]
    public void ThornsKillAnEnemyOnTheCastersPlatformAfterTheGrace()
    {
        TestGame.NewMatch(At(1, 1, -4, 2, "Dark Magic"), At(2, 2, 4, 2), At(3, 1, 0, 2), At(4, 4, -20, 4));
        Charge(7f);
        Assert.Single(DarkSpells.Thorns);
        Assert.Equal((float)PossessionTuning.ThornCooldown, ReadyIn(), 1);
        Match.Run(0.4f);
        Assert.True(P(2).IsAlive);
        Match.Run(0.3f);
        Assert.False(P(2).IsAlive);
        Assert.True(P(1).IsAlive && P(3).IsAlive);

        // An enemy jumping onto the thorny platform later dies on it too.
        Match.Move(4, 1);
        Match.Run(0.4f);
        Match.Jump(4, true);
        Match.Run(0.05f);
        Match.Jump(4, false);
        Match.Run(1.6f);
        Assert.False(P(4).IsAlive);
        for (int i = 0; i < 480 && DarkSpells.Thorns.Count > 0; i++) Match.Run(Match.FrameTime);
        Assert.Empty(DarkSpells.Thorns);

        // Run out, the field has faded away; its last fade-out after it leaves keeps the spikes gone.
        Match.Run(Match.FrameTime);
        SpriteRenderer[] spikes = Object.FindObjectsOfType<SpriteRenderer>()
            .Where(r => r.sprite == PossessionArt.Thorn && r.transform.parent.name == "ZalreDor_DarkThorns").ToArray();
        Assert.NotEmpty(spikes);
        Assert.All(spikes, r => Assert.True(r.transform.localScale.x < 0.05f));
    }

    [Fact]
    public void VoidOrbStopsShortOfAWallPullsAndBlasts()
    {
        // Aimed up at the high platform's underside; the enemy stands on that platform.
        TestGame.NewMatch(At(1, 1, -4, 2, "Dark Magic"), At(2, 2, 0, 10.5f), At(3, 3, 4, 2));
        Charge(10f, 0.25f, 1f);
        Assert.Equal((float)PossessionTuning.OrbCooldown, ReadyIn(), 1);
        Match.Run(1f);
        VoidOrbs.Orb orb = Assert.Single(VoidOrbs.All);
        Assert.True(orb.Stopped);
        Assert.InRange((float)orb.Position.y, 7.2f, 7.6f); // the platform's underside is at 8.2
        BoplBody item = Item(-7, (float)orb.Position.y).GetComponent<BoplBody>();
        Match.Run(0.4f);
        Assert.True((float)item.velocity.x > 2f); // still, then drawn sideways toward the orb
        Assert.True((float)P(2).Position.x < -1f); // drawn from x = 0 along the platform toward the orb
        Assert.True(P(2).IsAlive);

        Match.Run(2.6f);
        Assert.Empty(VoidOrbs.All);
        Assert.False(P(2).IsAlive);
        Assert.Equal(1, P(2).KilledBy);
        Assert.True(P(3).IsAlive);
    }

    [Theory]
    [InlineData(0, 0), InlineData(2.99, 0), InlineData(3, 1), InlineData(5.99, 1), InlineData(6, 2), InlineData(8.99, 2)]
    [InlineData(9, 3), InlineData(11.99, 3), InlineData(12, 4), InlineData(14.99, 4), InlineData(15, 5), InlineData(40, 5)]
    public void SpellPhaseBands(double charge, int phase) => Assert.Equal(phase, PossessionManager.SpellPhaseOf((Fix)charge));

    [Fact]
    public void TimeScaleIsTheFieldsInsideRampsToTheEdgeAndIsOneOutside()
    {
        TestGame.NewMatch(At(1, 1, -4, 2, "Dark Magic"), At(2, 2, 20, 4));
        Match.Press(1, 0);
        Match.Run(12f);
        PossessionManager.Cast c = PossessionManager.FindCast(1);
        float r = (float)c.FieldRadius, s = (float)c.FieldScale, inner = r * (1f - (float)PossessionTuning.FieldEdge);
        float Scale(float d, int except = -1) => (float)PossessionManager.TimeScaleAt(c.Center + new Vec2((Fix)d, Fix.Zero), except);

        Assert.InRange(s, 0.3f, 0.9f);
        Assert.Equal(s, Scale(0f), 3);
        Assert.Equal(s, Scale(inner * 0.9f), 3);
        float mid = (inner + r) / 2f;
        Assert.Equal(s + (1f - s) * (mid - inner) / (r - inner), Scale(mid), 2);
        Assert.Equal(1f, Scale(r), 3);
        Assert.Equal(1f, Scale(r + 5f), 3);
        Assert.Equal(1f, Scale(0f, 1), 3); // the caster is never slowed by its own field

        Match.Release(1, 0);
        Match.Run(0.1f);
        Assert.Equal(1f, Scale(0f), 3);
    }

    [Fact]
    public void CastingIsRefusedInTheAirWhileCastingAndWhenDead()
    {
        TestGame.NewMatch(At(1, 1, -4, 2, "Dark Magic"), At(2, 2, 4, 2));
        var ability = (InstantAbility)Match.SlimeOf(1).abilities[0];
        Assert.True(ability.IsCastable(P(1)));

        // Pressed in the air: refused, and nothing starts until a grounded press.
        Match.Jump(1, true);
        Match.Run(0.1f);
        Match.Jump(1, false);
        Assert.False(ability.IsCastable(P(1)));
        Match.Press(1, 0);
        Match.Run(0.1f);
        Assert.Null(PossessionManager.FindCast(1));
        Match.Release(1, 0);
        Match.Run(1.5f);
        Match.Press(1, 0);
        Match.Run(0.1f);
        PossessionManager.Cast cast = PossessionManager.FindCast(1);
        Assert.NotNull(cast);

        // Already casting: refused, and a second Begin keeps the one cast.
        Assert.False(ability.IsCastable(P(1)));
        PossessionManager.Begin(Match.SlimeOf(1), ability, 0);
        Assert.Single(PossessionManager.Casts);
        Assert.Same(cast, PossessionManager.FindCast(1));

        // A player the game already refuses stays refused.
        Match.Kill(2, 1);
        Assert.False(ability.IsCastable(P(2)));
    }
}
