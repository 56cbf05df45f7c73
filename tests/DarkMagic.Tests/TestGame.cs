using System;
using System.IO;
using System.Text;
using BepInEx.Bootstrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DarkMagic.Tests;

// Loads the plugin and the soft dependencies' stand-ins once per run through the chainloader
// stand-in, as the host does with --soft, and keeps the log.
internal static class TestGame
{
    private static readonly StringBuilder log = new StringBuilder();
    public static string Log => log.ToString();

    static TestGame()
    {
        var tee = new StringWriter(log);
        Console.SetOut(tee);
        // The referenced plugin assembly is the one the chainloader reuses, so tests see its state.
        _ = new[] { typeof(MiraVia.Plugin), typeof(MiraVia.Abilities.FreezeRay.FreezeManager),
                    typeof(MiraVia.Abilities.CancerBeam.Radiation), typeof(MiraVia.Abilities.SelfStab.SelfStabMark) };
        Catalog.Build();
        Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "plugins"));
        Match.Boot();
    }

    // A fresh level (through the game's PreLevelLoad, which the plugin patches) with these players.
    public static void NewMatch(params MatchPlayer[] players) => Match.NextLevel(players);

    public static void Boot() { }
}
