/*
 * Boots the game, loads the level scene and registers abilities again to check the plugin's load
 * messages, where Dark Magic is listed, what its prefab carries, its icon width and its localised
 * name.
 */
using System.Linq;
using MiraVia.Abilities.Possession;
using MiraVia.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace DarkMagic.Tests;

public class LoadTests
{
    [Fact]
    public void PluginLoadsAndDarkMagicJoinsTheListsOnce()
    {
        TestGame.Boot();
        SceneManager.LoadScene(Match.LevelScene);
        // Registration runs again after the scene load, and the single-entry check below shows a
        // repeat adds nothing.
        AbilityRegistry.EnsureRegistered();

        Assert.Contains("Dark Magic 1.0.0 yuklendi.", TestGame.Log);
        Assert.Contains("'Dark Magic' olusturuldu ('Invisibility' kopyalandi)", TestGame.Log);
        // Any log line with this failure text means a patch did not apply.
        var failed = TestGame.Log.Split('\n').Where(l => l.Contains("Patch uygulanamadi")).ToList();
        Assert.Empty(failed);

        Assert.Equal("Dark Magic", Catalog.Main.sprites.Last().name);
        Assert.Single(Catalog.Main.sprites, s => s.name == "Dark Magic");
        Assert.DoesNotContain(Catalog.Demo.sprites, s => s.name == "Dark Magic");
        Assert.DoesNotContain(Catalog.Other.sprites, s => s.name == "Dark Magic");

        GameObject prefab = Catalog.Main.sprites.Last().associatedGameObject;
        // The prefab is built from Invisibility's, with that component swapped for PossessionMark
        // and the cooldown taken from PossessionTuning.
        Assert.Null(prefab.GetComponent<Invisibility>());
        Assert.NotNull(prefab.GetComponent<PossessionMark>());
        Assert.Equal(PossessionTuning.Cooldown, prefab.GetComponent<InstantAbility>().GetCooldown());
        Assert.Equal(64f, Catalog.Main.sprites.Last().sprite.rect.width);

        Assert.Equal("kara büyü", LocalizationTable.GetText("Dark Magic", Language.Turkish));
        Assert.Equal("Dash", LocalizationTable.GetText("Dash", Language.English));
    }
}
