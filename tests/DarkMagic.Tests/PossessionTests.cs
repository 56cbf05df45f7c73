using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.Possession;
using UnityEngine;
using Xunit;
using Phase = MiraVia.Abilities.Possession.PossessionManager.Phase;
using PM = MiraVia.Abilities.Possession.PossessionManager;

namespace DarkMagic.Tests;

// Full charge: hunt, possession, return, dazes, wards, linked deaths, rescue and reset.
public class PossessionTests
{
    private static MatchPlayer P(int id, float x, float y, string ability, bool kbm = false) =>
        new MatchPlayer(id, id, ability) { Position = new Vector2(x, y), KeyboardAndMouse = kbm };

    // Caster 1 on the left platform, victim 2 on the right one, 3 beside the caster's right ward.
    private static void ThreePlayers(bool kbm = false) =>
        TestGame.NewMatch(P(1, -20f, 4f, "Dark Magic", kbm), P(2, 20f, 4f, "Gun"), P(3, -18f, 4f, "Gun"));

    private static float X(int id) => (float)Match.PlayerOf(id).Position.x;
    private static GameObject[] Wards() =>
        Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == "MitarelMod_ShadowWard").ToArray();

    // The player's way: hold 17.1 s, steer the ghost 40 units right onto player 2, press afresh.
    private static PM.Cast HuntAndJumpIn()
    {
        Match.Press(1, 0); Match.Run(17.1f); Match.Release(1, 0);
        Match.Move(1, 1); Match.Run(2.2f); Match.Move(1, 0);
        Match.Press(1, 0); Match.Run(0.5f); Match.Release(1, 0);
        PM.Cast c = PM.FindCast(1);
        Assert.Equal(Phase.Control, c.Phase);
        return c;
    }

    // The rules' short way: skip the charge, put the ghost on player 2, press.
    private static PM.Cast QuickControl()
    {
        Match.Press(1, 0); Match.Run(0.1f);
        PM.DebugSkipCharge(1, (Fix)0.05);
        Match.Run(2.1f); Match.Release(1, 0);
        PM.Cast c = PM.FindCast(1);
        Assert.Equal(Phase.Hunt, c.Phase);
        c.Ghost = Match.PlayerOf(2).Position;
        Match.Run(0.05f); Match.Press(1, 0); Match.Run(0.5f);
        Match.Release(1, 0);
        Assert.Equal(Phase.Control, c.Phase);
        return c;
    }

    [Fact]
    public void FullChargeStopsTimeHuntsPossessesAndDazesBoth()
    {
        ThreePlayers(kbm: true);
        int log = TestGame.Log.Length;
        Match.Press(1, 0); Match.Run(17.1f);
        PM.Cast c = PM.FindCast(1);
        Assert.Equal(Phase.Hunt, c.Phase);
        Assert.True(GameTime.IsTimeStopped() && Match.PlayerOf(1).isProtectedFromTimeStop && PossessionScreen.DebugGrayShown);
        Assert.False(Match.PlayerOf(2).isProtectedFromTimeStop);
        // Wards on both sides of the caster, pinned; player 3 touching the right one lives.
        GameObject[] wards = Wards();
        Assert.Equal(2, wards.Length);
        Assert.Single(wards, w => w.transform.position.x < -20f);
        Assert.Single(wards, w => w.transform.position.x > -20f);
        Vector3[] at = wards.Select(w => w.transform.position).ToArray();

        // The ghost follows the caster's input while the others stand still; a fresh press jumps in.
        float before = (float)c.Ghost.x;
        Match.Release(1, 0); Match.Move(1, 1); Match.Run(2.2f);
        Match.Move(1, 0);
        Assert.True((float)c.Ghost.x > before + 38f);
        Assert.Equal(20f, X(2), 1);
        Assert.Equal(2, c.Target);
        Match.Press(1, 0); Match.Run(0.5f); Match.Release(1, 0);
        Assert.Equal(Phase.Control, c.Phase);
        Assert.False(GameTime.IsTimeStopped());

        // The caster's input moves the victim, its own body stays; the mouse aims from the victim.
        Match.Move(1, -1); Match.Run(0.2f); Match.Move(1, 0);
        Assert.True(X(2) < 19f);
        Assert.Equal(-20f, X(1), 2);
        Vector2 victim = (Vector2)Match.PlayerOf(2).Position;
        Match.Mouse(1, victim.x, victim.y + 5f); Match.Run(0.05f);
        Assert.True((float)Match.PlayerOf(1).GetRawInputProfile().AimVector.y > 0.95f);
        Assert.True(Match.PlayerOf(3).IsAlive);
        Assert.Equal(at, Wards().Select(w => w.transform.position).ToArray());

        // Holding jump 6 s escapes early; both are dazed, the ability waits the full cooldown.
        Match.Jump(1, true); Match.Run(6.1f); Match.Jump(1, false);
        Assert.Equal(Phase.Return, c.Phase);
        Assert.True(c.ControlLeft > (Fix)10);
        Match.Run(0.8f);
        Assert.Null(PM.FindCast(1));
        Assert.True(PM.IsReversed(2) && PM.IsReversed(1));
        Assert.Empty(Wards());
        SlimeController s = Match.SlimeOf(1);
        Assert.True((float)s.CooldownTimer(0) < 1f);
        Assert.Equal(PossessionTuning.Cooldown, s.abilities[0].GetCooldown());
        // The looks leave when the dazes end (the screen stays, clear); nothing threw.
        Match.Run(13f);
        Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.parent == null && t.name.StartsWith("MitarelMod_")
            && t.name != "MitarelMod_ModAudio" && t.name != "MitarelMod_PossessionScreen");
        Assert.DoesNotContain("xception", TestGame.Log.Substring(log));
    }

    [Fact]
    public void LinkedDeathsAndRescueOntoTheCentrePlatform()
    {
        ThreePlayers();
        HuntAndJumpIn();
        int rescues = PM.DebugRescues;
        // The possessor's kill, a fall into the water and a self-kill are all cancelled.
        Assert.False(Match.Kill(2, 1));
        Match.Run(0.05f);
        Vector2 at = (Vector2)Match.PlayerOf(2).Position;
        Assert.True(Mathf.Abs(at.x) < 1f && at.y > (float)SceneBounds.WaterHeight + 1f);
        Assert.True(Match.SlimeOf(2).playerPhysics.IsGrounded());
        Assert.True(Match.SlimeOf(2).GetPlayerCollision().IsInvulnerable);
        Match.Run(2.6f);
        Assert.False(Match.SlimeOf(2).GetPlayerCollision().IsInvulnerable);
        Assert.False(Match.Kill(2, 2));
        Match.Fall(2);
        Assert.True(Match.PlayerOf(2).IsAlive);
        Assert.Equal(rescues + 3, PM.DebugRescues);
        Match.Run(2.6f);

        // Anyone else's kill goes through and takes the caster along.
        Assert.True(Match.Kill(2, 3));
        Match.Run(0.05f);
        Assert.False(Match.PlayerOf(2).IsAlive || Match.PlayerOf(1).IsAlive);
        Assert.Null(PM.FindCast(1));
    }

    [Fact]
    public void PreLevelLoadClearsEveryCastDazeShieldWardAndScreen()
    {
        // During the hunt: time stopped, wards up, the screen grey.
        ThreePlayers();
        Match.Press(1, 0); Match.Run(17.1f);
        Assert.True(GameTime.IsTimeStopped() && PossessionScreen.DebugGrayShown);
        Match.Release(1, 0);
        Updater.PreLevelLoad();
        Match.Run(0.5f);
        Assert.False(PM.Any);
        Assert.False(GameTime.IsTimeStopped() || Match.PlayerOf(1).isProtectedFromTimeStop);
        Assert.True(Wards().Length == 0 && PossessionWards.All.Count == 0);
        Assert.False(PossessionScreen.DebugGrayShown);

        // After control: dazes, a grace and a shield.
        ThreePlayers();
        HuntAndJumpIn();
        Match.Jump(1, true); Match.Run(6.1f); Match.Jump(1, false);
        Assert.False(Match.Kill(2, 1));
        Assert.True(PM.IsShielded(2) && PM.IsPuppet(2) && PM.FindDaze(2) != null);
        Updater.PreLevelLoad();
        Match.Run(0.1f);
        Assert.False(PM.Any);
        Assert.False(PM.IsShielded(2) || PM.IsPuppet(2) || PM.IsReversed(2));
        Assert.Empty(Wards());
        Assert.False(PM.ShouldRescue(2, 1));
    }

    [Fact]
    public void ShouldRescueOnlySelfPossessorAndEnvironmentKillsDuringControlAndGrace()
    {
        ThreePlayers();
        QuickControl();
        Assert.Equal(new[] { true, true, true, false, false, false },
            new[] { (2, 2), (2, 1), (2, Constants.ENVIRONMENTAL_PLAYER_ID), (2, 3), (3, 1), (1, 1) }.Select(k => PM.ShouldRescue(k.Item1, k.Item2)));
        PM.ForceKill = true;
        Assert.False(PM.ShouldRescue(2, 1));
        PM.ForceKill = false;
        // The caster's death takes the victim along.
        Assert.True(Match.Kill(1, 3));
        Assert.False(Match.PlayerOf(2).IsAlive);
        Assert.Equal(1, Match.PlayerOf(2).KilledBy);

        // For KillGrace seconds after control the rule still holds, then not.
        ThreePlayers();
        QuickControl();
        PM.DebugSetControlLeft(1, (Fix)0.02);
        Match.Run(0.1f);
        Assert.True(PM.ShouldRescue(2, 1));
        Assert.False(PM.ShouldRescue(2, 3));
        Match.Run(3f);
        Assert.False(PM.ShouldRescue(2, 1));
    }

    [Fact]
    public void EscapeMeterFillsWhileJumpIsHeldAndDecaysTwiceAsFast()
    {
        ThreePlayers();
        PM.Cast c = QuickControl();
        Match.Jump(1, true); Match.Run(3f);
        Assert.Equal(3f, (float)c.Escape, 1);
        Match.Jump(1, false); Match.Run(1f);
        Assert.Equal(1f, (float)c.Escape, 1);
        Match.Run(1f);
        Assert.Equal(Fix.Zero, c.Escape);
        Assert.Equal(Phase.Control, c.Phase);
        // Without an escape, control ends when its time runs out.
        PM.DebugSetControlLeft(1, (Fix)0.02);
        Match.Run(0.1f);
        Assert.Equal(Phase.Return, c.Phase);
        Assert.True(c.Escape < PossessionTuning.EscapeHold);
    }

    [Fact]
    public void InputsAreHandedOverOrMirroredForTheTickAndRestoredAfter()
    {
        var prof = new Player.InputProfile { a_IS_DOWN = true,
            joystickAngleByte = Player.InputProfile.JoyStickAngleByteFromVector(new Vec2((Fix)1, (Fix)0.5)) };
        Patch_Updater_PossessionInputs.Mirror(prof);
        Assert.True(prof.d_IS_DOWN && !prof.a_IS_DOWN);
        Assert.True((float)prof.AimVector.x < -0.85f && (float)prof.AimVector.y > 0.4f);
        var still = new Player.InputProfile();
        Patch_Updater_PossessionInputs.Mirror(still);
        Assert.Equal(0, still.joystickAngleByte);

        // In control the caster's input drives the victim; after the tick the victim's own is back.
        TestGame.NewMatch(P(1, -20f, 4f, "Dark Magic"), P(2, 0f, 2f, "Gun"), P(3, 20f, 4f, "Gun"));
        PM.Cast c = QuickControl();
        Match.Move(1, -1); Match.Move(2, 1);
        float x = X(2);
        Match.Run(0.25f);
        Assert.True(X(2) < x - 1f);
        Assert.True(Match.PlayerOf(2).GetRawInputProfile().d_IS_DOWN && !Match.PlayerOf(2).GetRawInputProfile().a_IS_DOWN);

        // Dazed after control: right goes left, and the profile still holds right afterwards.
        Match.Move(1, 0); Match.Move(2, 0);
        PM.DebugSetControlLeft(1, (Fix)0.02);
        Match.Run(1f);
        Assert.Null(PM.FindCast(1));
        Match.Move(2, 1);
        x = X(2);
        Match.Run(0.25f);
        Assert.True(X(2) < x - 1f);
        Assert.True(Match.PlayerOf(2).GetRawInputProfile().d_IS_DOWN);
    }

    [Fact]
    public void AMissedHuntReturnsHomeUndazedAfterHuntTime()
    {
        // Player 2 within reach of the ghost's start: a button still held from the charge is no press.
        TestGame.NewMatch(P(1, -20f, 4f, "Dark Magic"), P(2, -19f, 4f, "Gun"));
        int misses = PM.DebugMisses;
        Match.Press(1, 0); Match.Run(0.1f);
        PM.DebugSkipCharge(1, (Fix)0.05);
        Match.Run(3f);
        PM.Cast c = PM.FindCast(1);
        Assert.Equal(Phase.Hunt, c.Phase);
        Assert.Equal(2, c.Target);
        Match.Release(1, 0);
        // The ghost goes no further than HuntMaxRange; time comes back at the miss.
        Match.Move(1, 0, 1); Match.Run(3f);
        Assert.Equal((float)PossessionTuning.HuntMaxRange, (float)Vec2.Distance(c.Ghost, c.Center), 2);
        Match.Run(3.1f);
        Assert.Equal(Phase.Return, c.Phase);
        Assert.False(GameTime.IsTimeStopped());
        Assert.Equal(misses + 1, PM.DebugMisses);
        Match.Run(0.8f);
        Assert.True(PM.FindCast(1) == null && PM.FindDaze(1) == null && Match.PlayerOf(2).IsAlive);
        Assert.True((float)Match.SlimeOf(1).CooldownTimer(0) < 1f);
    }

    [Fact]
    public void RecoverSpeedRampsFromStartSpeedToFullAfterTheMirroring()
    {
        TestGame.NewMatch(P(1, -20f, 4f, "Dark Magic"), P(2, 0f, 2f, "Gun"));
        QuickControl();
        PM.DebugSetControlLeft(1, (Fix)0.02);
        Match.Run(0.1f);
        PM.Daze d = PM.FindDaze(2);
        Assert.Equal(Fix.One, PM.RecoverSpeed(2)); // still mirrored: no slowdown
        Assert.Equal(Fix.One, PM.RecoverSpeed(3));
        d.Remaining = Fix.Zero;
        Assert.Equal(PossessionTuning.RecoverStartSpeed, PM.RecoverSpeed(2));
        d.Recover = d.RecoverTotal / (Fix)2;
        Assert.Equal(0.725f, (float)PM.RecoverSpeed(2), 2);
        d.Recover = d.RecoverTotal;
        Assert.Equal(Fix.One, PM.RecoverSpeed(2));
        d.Recover = Fix.Zero;
        Match.Run((float)PossessionTuning.RecoverVictim + 0.1f);
        Assert.Null(PM.FindDaze(2));
    }
}
