// The host's part: starts the stand-in game, loads the plugins folder through the chainloader
// stand-in as BepInEx does, loads the level, then runs typed commands from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

// Drives a scripted run of the game and its plugins from standard input, echoing each command and
// printing what it changed. Each input line is split into tokens and dispatched by Run, either to
// the Match helpers or to reflection calls into plugin types looked up by name. An exception from
// one command is printed as an error line, and the loop carries on with the next line. Show,
// Describe and ShowGrid only read and print state: players, clones, plugin objects in the scene
// and the ability grid's scroll position. The culture is set to invariant first, so numbers
// printed with formats such as 0.00 use a dot whatever the machine's locale.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
// The folder is resolved next to the executable, not the working directory, and --soft anywhere
// among the arguments picks plugins-soft instead.
string plugins = Path.Combine(AppContext.BaseDirectory, args.Contains("--soft") ? "plugins-soft" : "plugins");
// The game's assets exist before the plugins load; the level comes after.
Catalog.Build();
Chainloader.Start(plugins);
Match.Boot();

string line;
// ReadLine gives null once standard input ends, which is the only way the loop stops, so a piped
// script runs to its last line.
while ((line = Console.ReadLine()) != null)
{
    // A token is either a double-quoted run, spaces included, or a run of non-space characters,
    // and the quotes are then trimmed off: a "b c" d gives a, b c and d.
    var a = Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();
    // Blank lines and lines whose first token starts with # are skipped before the echo, so they
    // leave nothing in the output.
    if (a.Length == 0 || a[0].StartsWith("#")) continue;
    Console.WriteLine("> " + line);
    // A bad number, a missing argument (index out of range) or a failure inside the game lands
    // here as one error line, and the next line is still read.
    try { Run(a); }
    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
}

static void Run(string[] a)
{
    // A missing index throws, and the loop reports it; F parses with the invariant culture
    // explicitly, so 0.5 is accepted whatever the locale.
    int N(int i) => int.Parse(a[i]);
    float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
    switch (a[0])
    {
        case "list":
            // Each sprite prints as its name and size; an entry with no sprite prints empty sizes,
            // as in Name (x).
            foreach (NamedSpriteList l in Resources.FindObjectsOfTypeAll<NamedSpriteList>())
                Console.WriteLine($"{l.name}: " + string.Join(", ", l.sprites.Select(s => $"{s.name} ({s.sprite?.rect.width}x{s.sprite?.rect.height})")));
            break;
        case "text": Console.WriteLine(LocalizationTable.GetText(a[1], Enum.Parse<Language>(a[2]))); break;
        // match ID[/TEAM][*]:Ability,Ability ...   (* = keyboard and mouse)
        case "match":
            // The arguments are joined back with single spaces. Each player is then read as an id,
            // an optional /team, an optional *, a colon and a comma list running up to the next
            // id-colon or the end, and the team defaults to the id. For example, 1/0*:Dash,Rock
            // Throw 2:Sword gives player 1 on team 0 with keyboard and mouse, holding Dash and
            // Rock Throw, and player 2 on team 2 with Sword. Text that fits no player is skipped.
            var players = Regex.Matches(string.Join(" ", a.Skip(1)), @"(\d+)(?:/(\d+))?(\*?):([^:]*?)(?=\s+\d+(?:/\d+)?\*?:|$)")
                .Select(m => new MatchPlayer(int.Parse(m.Groups[1].Value), m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : int.Parse(m.Groups[1].Value),
                    m.Groups[4].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) { KeyboardAndMouse = m.Groups[3].Value == "*" })
                .ToArray();
            Match.NextLevel(players);
            Show();
            break;
        case "press": Match.Press(N(1), N(2)); break;
        case "release": Match.Release(N(1), N(2)); break;
        // The third number is optional and is passed as 0 when left out.
        case "move": Match.Move(N(1), N(2), a.Length > 3 ? N(3) : 0); break;
        case "aim": Match.Aim(N(1), F(2), F(3)); break;
        // True is passed only for the exact word on; any other word passes false.
        case "jump": Match.Jump(N(1), a[2] == "on"); break;
        case "mouse": Match.Mouse(N(1), F(2), F(3)); break;
        case "wait": Match.Run(F(1)); break;
        case "kill": Console.WriteLine(Match.Kill(N(1), N(2)) ? "killed" : "not killed"); break;
        case "fall": Match.Fall(N(1)); break;
        case "duplicate":
            GameObject copy = Match.Duplicate(N(1));
            Console.WriteLine(copy == null ? "no copy" : "copy: " + Describe(copy, ""));
            break;
        // grid [kbm] [columns]: the screen opens and shows its first frame.
        case "grid": Match.OpenGrid(a.Contains("kbm"), a.Skip(1).Where(x => x != "kbm").Select(int.Parse).DefaultIfEmpty(3).First()); Engine.Frame(Match.FrameTime); ShowGrid(); break;
        // The grid is printed only after Match.Run(0.5f), so what shows is its state half a second
        // after the selection.
        case "select": Match.Select(N(1)); Match.Run(0.5f); ShowGrid(); break;
        case "wheel": Match.Wheel(F(1)); ShowGrid(); break;
        case "level": Match.NextLevel(); Show(); break;
        case "show": Show(); break;
        case "sounds":
            foreach (var s in AudioSource.Played) Console.WriteLine($"sound {s.clip} vol {s.volume:0.00} pitch {s.pitch:0.00}");
            foreach (string s in AudioManager.Played) Console.WriteLine("game sound " + s);
            // Both logs are cleared after printing, so each sounds command lists only what played
            // since the previous one.
            AudioSource.Played.Clear();
            AudioManager.Played.Clear();
            break;
        // The soft dependencies' stand-ins (host's soft option), reached by name as the plugin reaches them.
        case "freeze":
            // TypeByName gives null when no loaded assembly defines the type, and the command then
            // prints no freeze ray.
            var fm = AccessTools.TypeByName("MiraVia.Abilities.FreezeRay.FreezeManager");
            if (fm == null) { Console.WriteLine("no freeze ray"); break; }
            // The target is either the last ThrownItem in FindObjectsOfType's order (the word
            // item) or the body of the player numbered by the second argument; either can be null.
            GameObject target = a[2] == "item" ? UnityEngine.Object.FindObjectsOfType<ThrownItem>().LastOrDefault()?.gameObject : Match.SlimeOf(N(2))?.gameObject;
            if (target == null) { Console.WriteLine("no target"); break; }
            // A hit record is built with only its physics parent set, taken from the target's
            // collider; a target without an IPhysicsCollider throws and ends as an error line.
            var hit = new RaycastInformation { pp = target.GetComponent<IPhysicsCollider>().GetPhysicsParent() };
            // The method is static, so there is no instance; the first number goes in as its
            // second argument.
            AccessTools.Method(fm, "OnRayHit").Invoke(null, new object[] { hit, N(1) });
            Console.WriteLine($"{target.name} frozen: {AccessTools.Method(fm, "IsFrozen").Invoke(null, new object[] { target })}"
                + (a[2] == "item" ? "" : $", player frozen: {AccessTools.Method(fm, "IsPlayerFrozen").Invoke(null, new object[] { N(2) })}"));
            break;
        case "infect":
            var rad = AccessTools.TypeByName("MiraVia.Abilities.CancerBeam.Radiation");
            if (rad == null) { Console.WriteLine("no beam"); break; }
            // Traverse on a type reads the static field Infections, and its Count is compared
            // before and after the call, so infected means Infect added an entry to that list.
            var infections = Traverse.Create(rad).Field("Infections").GetValue<System.Collections.IList>();
            int before = infections.Count;
            // The numbers go in swapped: infect 1 2 calls Infect(2, 1, Fix.One).
            AccessTools.Method(rad, "Infect").Invoke(null, new object[] { N(2), N(1), BoplFixedMath.Fix.One });
            Console.WriteLine(infections.Count > before ? "infected" : "not infected");
            break;
        default: Console.WriteLine("unknown command: " + a[0]); break;
    }
}

// Players, time and the plugin's objects in the scene (named MitarelMod_ or holding one of its
// behaviours); the many short-lived particles are counted by name.
static void Show()
{
    foreach (Player p in PlayerHandler.Get().PlayerList()) Console.WriteLine(Match.Describe(p));
    // Bodies of ids outside the player list (the plugin's shadow clones), resolved through GetPlayer.
    foreach (SlimeController s in Match.Bodies.Where(s => !PlayerHandler.Get().PlayerList().Any(p => p.Id == s.playerNumber)))
        Console.WriteLine("clone " + (Match.PlayerOf(s.playerNumber) is Player c ? Match.Describe(c) : $"P{s.playerNumber} (no player)"));
    Console.WriteLine($"time scale {(float)GameTime.PlayerTimeScale:0.00}");
    // The possession state (casts, dazes, shields) read from the plugin by name.
    var pm = Traverse.CreateWithType("MiraVia.Abilities.Possession.PossessionManager");
    // Each cast prints the listed fields in this fixed order, as cast PlayerId 1 Phase … Escape …
    foreach (object c in pm.Property("Casts").GetValue<System.Collections.IEnumerable>())
        Console.WriteLine(new[] { "PlayerId", "Phase", "T", "Charge", "Ghost", "Target", "Victim", "ControlLeft", "Escape" }.Aggregate("cast", (s, f) => $"{s} {f} {Traverse.Create(c).Field(f).GetValue()}"));
    // Dazes print every field Traverse lists for them, except Look.
    foreach (object d in pm.Property("Dazes").GetValue<System.Collections.IEnumerable>())
        Console.WriteLine(Traverse.Create(d).Fields().Aggregate("daze", (s, f) => f == "Look" ? s : $"{s} {f} {Traverse.Create(d).Field(f).GetValue()}"));
    // IsShielded is called with the player id; invulnerable prints empty when the player has no
    // body.
    foreach (Player p in PlayerHandler.Get().PlayerList())
        if (pm.Method("IsShielded", p.Id).GetValue<bool>()) Console.WriteLine($"P{p.Id} shielded, invulnerable {Match.SlimeOf(p.Id)?.GetPlayerCollision().IsInvulnerable}");
    // The charge fields' time scale at each player, and the spells alive (the plugin's own state).
    var field = AccessTools.Method("MiraVia.Abilities.Possession.PossessionManager:TimeScaleAt");
    // TimeScaleAt takes the player's position and id and returns a boxed Fix, which is unboxed and
    // printed as a float, e.g. P1 0.50.
    Console.WriteLine("field " + string.Join(" ", PlayerHandler.Get().PlayerList().Select(p => $"P{p.Id} {(float)(BoplFixedMath.Fix)field.Invoke(null, new object[] { p.Position, p.Id }):0.00}")));
    // The argument is Type:Property under the Possession namespace, read as a static property and
    // counted as an ICollection; Count("VoidOrbs:All") counts the static All of VoidOrbs.
    int Count(string list) => ((System.Collections.ICollection)AccessTools.Property("MiraVia.Abilities.Possession." + list).GetValue(null)).Count;
    Console.WriteLine($"fireballs {Count("DarkSpells:Fireballs")} burns {Count("DarkSpells:Burns")} thorns {Count("DarkSpells:Thorns")} orbs {Count("VoidOrbs:All")}");
    foreach (ThrownItem it in UnityEngine.Object.FindObjectsOfType<ThrownItem>()) Console.WriteLine($"  item at {it.GetComponent<BoplBody>().position} velocity {it.GetComponent<BoplBody>().velocity}");
    // Only the top plugin object of each chain is kept: one with no parent or a non-plugin parent.
    // Describe prints plugin children under their parent, so they would otherwise appear twice.
    var roots = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
        .Where(go => IsPlugin(go) && (go.transform.parent == null || !IsPlugin(go.transform.parent.gameObject))).ToList();
    // More than three roots sharing a name collapse to one count line, e.g. five same-named
    // particles print as NAME x5; up to three are described one by one.
    foreach (var group in roots.GroupBy(go => go.name))
        if (group.Count() > 3) Console.WriteLine($"  {group.Key} x{group.Count()}");
        else foreach (GameObject go in group) Console.WriteLine("  " + Describe(go, "  "));
}

// An object counts as the plugin's by either name prefix, or by carrying a behaviour whose
// assembly's simple name is DarkMagic.
static bool IsPlugin(GameObject go) => go.name.StartsWith("MitarelMod_") || go.name.StartsWith("ZalreDor_")
    || go.GetComponents<MonoBehaviour>().Any(b => b.GetType().Assembly.GetName().Name == "DarkMagic");

// An object with its sprite (name, or size when unnamed) and alpha; its plugin children below it,
// counted by name when more than three share one.
static string Describe(GameObject go, string pad)
{
    var sr = go.GetComponent<SpriteRenderer>();
    // No renderer or no sprite prints none; an unnamed sprite prints its rect size instead, e.g.
    // 100x100.
    string sprite = sr?.sprite == null ? "none" : sr.sprite.name != "" ? sr.sprite.name : $"{sr.sprite.rect.width}x{sr.sprite.rect.height}";
    // The parent's name is added only when that parent is not itself a plugin object, since a
    // plugin parent already shows this object nested under it.
    string s = $"{go.name} at ({go.transform.position.x:0.0}, {go.transform.position.y:0.0})" + (sr != null ? $" sprite {sprite} alpha {sr.color.a:0.00}" : "")
        + (go.transform.parent != null && !IsPlugin(go.transform.parent.gameObject) ? $" on {go.transform.parent.name}" : "");
    // Only direct children that are plugin objects are listed; the recursion reaches deeper ones.
    var kids = Enumerable.Range(0, go.transform.childCount).Select(i => go.transform.GetChild(i).gameObject).Where(IsPlugin);
    // Children follow the same more-than-three rule as Show, each on its own line, indented two
    // spaces more per level.
    foreach (var group in kids.GroupBy(c => c.name))
        if (group.Count() > 3) s += $"\n{pad}  {group.Key} x{group.Count()}";
        else foreach (GameObject c in group) s += $"\n{pad}  " + Describe(c, pad + "  ");
    return s;
}

// The selected entry, the first visible row, the content offset and the scrollbar thumb.
static void ShowGrid()
{
    AbilityGrid g = Match.Grid;
    // SelectedIcon is an index into Catalog.Main.sprites, and one out of range throws into an
    // error line. With the catalog as Catalog.Build leaves it, index 5 is Invisibility, which
    // Build inserts there.
    Console.WriteLine($"selected {g.SelectedIcon} ({Catalog.Main.sprites[g.SelectedIcon].name}) of {Catalog.Main.sprites.Count}");
    // The scroll behaviour is found by type name, so the host needs no compile-time reference to
    // it; Traverse then reads its members by name.
    var scroll = g.GetComponents<MonoBehaviour>().FirstOrDefault(b => b.GetType().Name == "AbilityGridScroll");
    if (scroll == null) { Console.WriteLine("no scrolling"); return; }
    var t = Traverse.Create(scroll);
    var content = t.Field("content").GetValue<RectTransform>();
    var thumb = t.Field("thumb").GetValue<RectTransform>();
    // A null thumb prints no scrollbar instead of its size and position.
    Console.WriteLine($"first row {t.Property("FirstRow").GetValue<int>()} of {t.Property("MaxFirstRow").GetValue<int>()}, content y {content.anchoredPosition.y:0.0}, "
        + (thumb == null ? "no scrollbar" : $"thumb {thumb.sizeDelta.y:0.0} at {thumb.anchoredPosition.y:0.0}"));
}
