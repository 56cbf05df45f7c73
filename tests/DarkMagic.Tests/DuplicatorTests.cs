/*
 * Tests the game's ShootDuplicator against objects the plugin hangs under platforms. Each test
 * builds a match, then copies a platform in one of two ways: through Match.Duplicate in play, or
 * by calling DuplicateObject on a platform made by hand. Children whose names start with
 * "MitarelMod_", and any child branch holding a PossessionMark, must stay on the original at their
 * old world position and must not appear in the copy. Shoot and effect failures are provoked by
 * clearing rr, by leaving out a collider, or by a Harmony prefix that throws. The log is then
 * checked for a capped number of warnings.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.Possession;
using UnityEngine;
using Xunit;

namespace DarkMagic.Tests;

// The game's duplicator never copies the plugin's objects, and its failures are contained.
public class DuplicatorTests
{
    private static ShootDuplicator NewDuplicator()
    {
        // The duplicator prefab from the catalog is copied at the origin and switched on, so the
        // later check that it is still active after a failed Shoot starts from an active object.
        var dup = FixTransform.InstantiateFixed(Catalog.Find("Duplicator").associatedGameObject, Vec2.zero).GetComponent<ShootDuplicator>();
        dup.gameObject.SetActive(true);
        return dup;
    }

    private static Transform Child(Transform parent, string name, Vector3 at)
    {
        var t = new GameObject(name).transform;
        // Parenting without keeping the world position, then setting position, puts the child at
        // the given world point whatever the parent's offset, rotation or scale.
        t.SetParent(parent, false);
        t.position = at;
        return t;
    }

    /// <summary>
    /// Counts every match of this prefix in the whole log text; the backslash keeps the parenthesis
    /// literal in the regex.
    /// </summary>
    private static int Warnings => Regex.Matches(TestGame.Log, "Klonlama korumasi \\(").Count;

    [Fact]
    public void CopyOfAPlatformLeavesThePluginsChildrenOnTheOriginal()
    {
        TestGame.NewMatch(new MatchPlayer(1, 1, "Dark Magic"), new MatchPlayer(2, 2, "Dash"));
        StickyRoundedRectangle ground = Match.SlimeOf(1).playerPhysics.getAttachedGround();
        Transform decor = Child(ground.transform, "Decor", ground.transform.position + Vector3.up);
        // Holding the Dark Magic slot for a second is expected to leave a MitarelMod_ object under
        // the ground the slime stands on; the NotNull check below fails otherwise.
        Match.Press(1, 0);
        Match.Run(1f);
        Transform ours = Enumerable.Range(0, ground.transform.childCount).Select(ground.transform.GetChild)
            .FirstOrDefault(t => t.name.StartsWith("MitarelMod_"));
        Assert.NotNull(ours);
        // The world position is kept so the duplicate can be shown to leave the plugin's child
        // exactly where it was.
        Vector3 at = ours.position;

        GameObject copy = Match.Duplicate(1);

        Assert.NotNull(copy);
        Assert.NotNull(copy.GetComponent<StickyRoundedRectangle>().currentDuplicatePlatformEffect);
        var copied = copy.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToList();
        Assert.Contains("Decor", copied);
        Assert.DoesNotContain(copied, n => n.StartsWith("MitarelMod_"));
        Assert.Equal(ground.transform, ours.parent);
        Assert.Equal(at, ours.position);
        Assert.Equal(ground.transform, decor.parent);
    }

    [Fact]
    public void ChildWithAnInactivePluginBehaviourBelowIsSkippedAndOthersAreCopied()
    {
        TestGame.NewMatch(new MatchPlayer(1, 1, "Dash"));
        var platform = StickyRoundedRectangle.Create("Test", new Vec2((Fix)60, (Fix)30), new Vec2((Fix)3, (Fix)1), (Fix)0.5);
        Transform holder = Child(platform.transform, "Holder", new Vector3(61f, 32f, 0f));
        Transform inner = Child(holder, "Inner", new Vector3(62f, 32f, 0f));
        // The mark sits on an inactive grandchild, yet the whole Holder branch must be left out of
        // the copy, so the search has to include inactive objects below the child.
        inner.gameObject.AddComponent<PossessionMark>();
        inner.gameObject.SetActive(false);
        Child(platform.transform, "Plain", new Vector3(59f, 32f, 0f));

        NewDuplicator().DuplicateObject(platform.gameObject);
        // The copy is found by the "(Clone)" suffix that instantiating adds to the name.
        GameObject copy = UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>().Select(s => s.gameObject).Single(g => g.name == "Test(Clone)");

        Assert.Equal(new[] { "Plain" }, Enumerable.Range(0, copy.transform.childCount).Select(i => copy.transform.GetChild(i).name));
        Assert.Equal(platform.transform, holder.parent);
        Assert.Equal(new Vector3(61f, 32f, 0f), holder.position);
        // Holder and Plain both remain on the original, so nothing was taken away by the copy.
        Assert.Equal(2, platform.transform.childCount);
    }

    [Fact]
    public void DuplicateThatThrowsStillPutsTheChildrenBackAndRethrows()
    {
        TestGame.NewMatch(new MatchPlayer(1, 1, "Dash"));
        // A platform that lost its collider cannot be measured, so copying it fails.
        var broken = new GameObject("Broken");
        broken.transform.position = new Vector3(1f, 1f, 0f);
        broken.AddComponent<StickyRoundedRectangle>();
        Transform ours = Child(broken.transform, "MitarelMod_Mark", new Vector3(3f, 4f, 0f));

        // The exception must reach the caller, and the plugin's child must already be back on the
        // original at its world point.
        Assert.Throws<NullReferenceException>(() => NewDuplicator().DuplicateObject(broken));

        Assert.Equal(broken.transform, ours.parent);
        Assert.Equal(new Vector3(3f, 4f, 0f), ours.position);
    }

    [Fact]
    public void ShootThatThrowsIsLoggedAtMostFiveTimesFiredAndActiveAgain()
    {
        TestGame.NewMatch(new MatchPlayer(1, 1, "Dash"));
        var platform = StickyRoundedRectangle.Create("Broken", new Vec2((Fix)60, (Fix)30), new Vec2((Fix)3, (Fix)1), (Fix)0.5);
        // Clearing rr makes the shot fail; the shot starts at x 50 heading along +x toward this
        // platform at x 60.
        platform.rr = null;
        ShootDuplicator dup = NewDuplicator();

        for (int i = 0; i < 6; i++)
        {
            bool hasFired = false;
            dup.Shoot(new Vec2((Fix)50, (Fix)30), new Vec2(Fix.One, Fix.Zero), ref hasFired);
            Assert.True(hasFired);
            Assert.True(dup.gameObject.activeSelf);
        }
        Assert.Contains("Klonlama korumasi (atis)", TestGame.Log);
        // Six failed shots give five warnings, so the sixth failure still fires and stays active
        // but is not logged.
        Assert.Equal(5, Warnings);
    }

    private static void Throw() => throw new InvalidOperationException("effect failed");

    [Fact]
    public void EffectUpdateThatThrowsRestoresTheScaleClearsTheLinkAndRemovesTheEffect()
    {
        TestGame.NewMatch(new MatchPlayer(1, 1, "Dash"));
        StickyRoundedRectangle copy = Match.Duplicate(1).GetComponent<StickyRoundedRectangle>();
        DuplicatePlatformEffect effect = copy.currentDuplicatePlatformEffect;
        // The effect's objects are listed before the update because they are destroyed afterwards.
        var parts = effect.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
        Fix before = copy.rr.Scale;

        var harmony = new Harmony("gridup.tests");
        var scaleEffect = AccessTools.Method(typeof(DuplicatePlatformEffect), "ScaleEffect");
        // A prefix that throws stops ScaleEffect inside UpdateSim. The patch is removed in finally
        // so later tests run the real method.
        harmony.Patch(scaleEffect, prefix: new HarmonyMethod(typeof(DuplicatorTests), nameof(Throw)));
        try { effect.UpdateSim(GameTime.FixedTimeStep); }
        finally { harmony.Unpatch(scaleEffect, HarmonyPatchType.Prefix, harmony.Id); }

        Assert.Equal(before, copy.rr.Scale);
        Assert.Null(copy.currentDuplicatePlatformEffect);
        Engine.Frame(Match.FrameTime);
        // This is checked only after a frame, and with == null rather than Assert.Null, because
        // the engine's equality reports destroyed objects as null.
        Assert.All(parts, p => Assert.True(p == null));
        Assert.Equal(before, copy.rr.Scale);
    }

    [Fact]
    public void EffectWithoutASpriteSkipsScaleEffectAndStillGrows()
    {
        TestGame.NewMatch(new MatchPlayer(1, 1, "Dash"));
        var bare = StickyRoundedRectangle.Create("Bare", new Vec2((Fix)60, (Fix)30), new Vec2((Fix)3, (Fix)1), (Fix)0.5);
        // A baseline is taken because the log may already hold warnings from earlier steps.
        int warnings = Warnings;

        NewDuplicator().DuplicateObject(bare.gameObject);
        var copy = UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>().Single(s => s.name == "Bare(Clone)");
        DuplicatePlatformEffect effect = copy.currentDuplicatePlatformEffect;
        // The copy starts smaller than the original and must reach its exact scale within a
        // second, without a warning, even with no sprite to drive ScaleEffect.
        Assert.True(copy.rr.Scale < bare.rr.Scale);
        Match.Run(1f);

        Assert.Equal(bare.rr.Scale, copy.rr.Scale);
        Assert.Null(copy.currentDuplicatePlatformEffect);
        Assert.True(effect == null);
        Assert.Equal(warnings, Warnings);
    }
}
