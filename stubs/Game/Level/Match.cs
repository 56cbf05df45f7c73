// Stand-in for the game (stand-in only, no game counterpart): the driver the host and tests use to boot the game, play a match and read its state.
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// One player of a match: id, team, ability names (catalog names, in button order).
public class MatchPlayer
{
    public int Id, Team;
    public string[] Abilities;
    public bool KeyboardAndMouse;
    public Vector2? Position;

    public MatchPlayer(int id, int team, params string[] abilities)
    {
        Id = id;
        Team = team;
        Abilities = abilities;
    }
}

public static class Match
{
    public const string LevelScene = "Level";
    public const float FrameTime = 1f / 60f;
    public static readonly Dictionary<int, InputUpdater> Inputs = new Dictionary<int, InputUpdater>();
    public static AbilityGrid Grid;
    private static MatchPlayer[] roster = new MatchPlayer[0];
    private static bool booted;

    // Platforms of the level: centre, half size (corners included), corner radius. The first is at x = 0.
    public static readonly (Vector2 center, Vector2 half, float radius)[] Platforms =
    {
        (new Vector2(0f, 0f), new Vector2(7f, 1f), 0.8f),
        (new Vector2(-20f, 2f), new Vector2(5f, 1f), 0.8f),
        (new Vector2(20f, 2f), new Vector2(5f, 1f), 0.8f),
        (new Vector2(0f, 9f), new Vector2(4f, 0.8f), 0.6f),
    };
    private static readonly Vector2[] spawns = { new(-20f, 4f), new(20f, 4f), new(-4f, 2f), new(4f, 2f), new(0f, 10.5f), new(-18f, 4f), new(18f, 4f), new(0f, 2f) };

    // Once, after the plugins are loaded: managers, catalog, camera, then the level.
    public static void Boot()
    {
        if (booted) return;
        booted = true;
        Catalog.Build();
        var managers = new GameObject("Managers");
        Object.DontDestroyOnLoad(managers);
        managers.AddComponent<AudioManager>();
        managers.AddComponent<Updater>();
        var steam = new GameObject("SteamManager");
        steam.SetActive(false);
        Object.DontDestroyOnLoad(steam);
        steam.AddComponent<SteamManager>().abilityIcons = Catalog.Main;
        steam.SetActive(true);
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        Object.DontDestroyOnLoad(cam);
        cam.AddComponent<Camera>().orthographicSize = 20f;
        cam.transform.position = new Vector3(0f, 2f, -10f);
        SceneManager.SceneBuilder = BuildScene;
        SceneManager.LoadScene(LevelScene);
    }

    private static void BuildScene(string scene)
    {
        foreach (var (c, h, r) in Platforms)
        {
            StickyRoundedRectangle p = StickyRoundedRectangle.Create("Platform", (Vec2)c, (Vec2)h, (Fix)r);
            p.gameObject.AddComponent<SpriteRenderer>().sprite = Catalog.PlatformSprite;
            p.gameObject.AddComponent<ShakablePlatform>();
        }
        KillZone.Create(SceneBounds.WaterHeight);
        var gsh = new GameObject("GameSessionHandler").AddComponent<GameSessionHandler>();
        gsh.PlayerPrefab = Catalog.PlayerPrefab;
        gsh.playerSpawnsRoot = new GameObject("PlayerSpawns");
        gsh.AbilityReadyIndicators = new List<GameObject>(Catalog.IndicatorPrefabs);
    }

    // A new round on the current level with these players.
    public static void Start(params MatchPlayer[] players)
    {
        Boot();
        roster = players;
        foreach (SlimeController s in Object.FindObjectsOfType<SlimeController>()) Updater.DestroyFix(s.gameObject);
        foreach (InputUpdater u in Inputs.Values) if (u != null) Object.Destroy(u.gameObject);
        Inputs.Clear();
        foreach (Player old in PlayerHandler.Get().PlayerList()) foreach (GameObject a in old.CurrentAbilities) if (a != null) Object.Destroy(a);
        PlayerHandler.Get().PlayerList().Clear();
        GameTime.PlayerTimeScale = Fix.One;
        GameSessionHandler gsh = GameSessionHandler.Get();
        gsh.BeginRound();
        for (int i = 0; i < players.Length; i++)
        {
            MatchPlayer m = players[i];
            var p = new Player(m.Id, m.Team) { UsesKeyboardAndMouse = m.KeyboardAndMouse, Color = new Material(Shader.Find("Slime")) };
            p.Color.SetColor("_ShadowColor", Color.gray);
            p.Color.SetColor("_MainColor", Color.white);
            PlayerHandler.Get().PlayerList().Add(p);
            Vector2 at = m.Position ?? spawns[i % spawns.Length];
            SlimeController slime = FixTransform.InstantiateFixed(gsh.PlayerPrefab, (Vec2)at);
            slime.playerNumber = m.Id;
            slime.transform.SetParent(gsh.playerSpawnsRoot.transform);
            var indicators = new AbilityReadyIndicator[3];
            for (int k = 0; k < 3 && k < gsh.AbilityReadyIndicators.Count; k++)
            {
                indicators[k] = Object.Instantiate(gsh.AbilityReadyIndicators[k], gsh.playerSpawnsRoot.transform).GetComponent<AbilityReadyIndicator>();
                indicators[k].Init();
                indicators[k].GetComponent<FollowTransform>().Leader = slime.transform;
            }
            slime.AbilityReadyIndicators = indicators;
            slime.Spawn();
            foreach (string name in m.Abilities ?? new string[0])
            {
                NamedSprite entry = Catalog.Find(name);
                if (entry == null) { Debug.LogWarning("No ability named " + name); continue; }
                GameObject inst = FixTransform.InstantiateFixed(entry.associatedGameObject, Vec2.zero);
                inst.SetActive(false);
                p.Abilities.Add(entry.associatedGameObject);
                p.AbilityIcons.Add(entry.sprite);
                p.CurrentAbilities.Add(inst);
                slime.AddAdditionalAbility(inst.GetComponent<AbilityMonoBehaviour>(), entry.sprite);
            }
            p.Position = p.SpawnPosition = slime.body.position;
            p.SetPositionSetter(slime);
            var input = new GameObject("InputUpdater " + m.Id).AddComponent<InputUpdater>();
            input.LinkedPlayer = p;
            Inputs[m.Id] = input;
        }
    }

    // Frames at 60 fps for this many seconds.
    public static void Run(float seconds)
    {
        int frames = Mathf.RoundToInt(seconds / FrameTime);
        for (int i = 0; i < frames; i++) Engine.Frame(FrameTime);
    }

    // The next level: the game's PreLevelLoad, a fresh scene, the given players or the same again.
    public static void NextLevel(MatchPlayer[] players = null)
    {
        Updater.PreLevelLoad();
        SceneManager.LoadScene(LevelScene);
        Grid = null;
        Start(players ?? roster);
    }

    // ---- inputs (as a human's device; copied into the player by its InputUpdater each frame) ----
    private static Player.InputProfile Device(int id) => Inputs[id].Device;
    public static void Press(int id, int button) => SetButton(id, button, true);
    public static void Release(int id, int button) => SetButton(id, button, false);
    private static void SetButton(int id, int button, bool down)
    {
        var d = Device(id);
        if (button == 0) d.firstAbilityButton_IS_DOWN = down;
        else if (button == 1) d.secondAbilityButton_IS_DOWN = down;
        else d.thirdAbilityButton_IS_DOWN = down;
    }
    // Left/right (-1, 0, 1) and, optionally, up/down.
    public static void Move(int id, int x, int y = 0)
    {
        var d = Device(id);
        d.a_IS_DOWN = x < 0; d.d_IS_DOWN = x > 0; d.s_IS_DOWN = y < 0; d.w_IS_DOWN = y > 0;
    }
    public static void Jump(int id, bool down) => Device(id).jumpButton_IS_DOWN = down;
    public static void Aim(int id, float x, float y) => Device(id).joystickAngleByte = Player.InputProfile.JoyStickAngleByteFromVector(new Vec2((Fix)x, (Fix)y));
    public static void Mouse(int id, float x, float y)
    {
        Player p = PlayerHandler.Get().GetPlayer(id);
        p.mouseWorldPos = new Vector2(x, y);
        Inputs[id].MouseSet = true;
    }

    // ---- events ----
    // killPlayer of the victim in the killer's name (a clone id finds the clone's body); false when nobody died.
    public static bool Kill(int victim, int killer)
    {
        SlimeController s = SlimeOf(victim);
        PlayerCollision pc = s != null ? s.GetActivePlayerCollision() : null;
        return pc != null && pc.killPlayer(killer, true, false, CauseOfDeath.Other);
    }
    // The player touches the kill zone (the water).
    public static void Fall(int id)
    {
        SlimeController s = SlimeOf(id);
        KillZone kz = Object.FindObjectOfType<KillZone>();
        if (s == null || kz == null) return;
        kz.OnCollide(new CollisionInformation { layer = s.gameObject.layer, pp = s.GetComponent<DPhysicsCircle>().GetPhysicsParent(), colliderPP = s.GetComponent<DPhysicsCircle>().GetPhysicsParent() });
    }
    // The player's duplicator (its own, or the catalog's) copies the platform it stands on, or fires along its aim.
    public static GameObject Duplicate(int id)
    {
        SlimeController s = SlimeOf(id);
        if (s == null) return null;
        ShootDuplicator dup = s.abilities.OfType<ShootDuplicator>().FirstOrDefault();
        if (dup == null)
        {
            dup = FixTransform.InstantiateFixed(Catalog.Find("Duplicator").associatedGameObject, Vec2.zero).GetComponent<ShootDuplicator>();
            dup.gameObject.SetActive(false);
        }
        dup.LastCopy = null;
        StickyRoundedRectangle ground = s.playerPhysics.getAttachedGround();
        if (ground != null) dup.DuplicateObject(ground.gameObject);
        else dup.Use(s, PlayerHandler.Get().GetPlayer(id), 0);
        return dup.LastCopy;
    }

    // ---- the ability grid ----
    // Opens the ability-select screen: a 900x600 panel whose grid builds in Awake, then Init.
    public static AbilityGrid OpenGrid(bool keyboardAndMouse, int columns = 3)
    {
        if (Grid != null) Object.Destroy(Grid.gameObject);
        var panel = new GameObject("AbilityGrid", typeof(RectTransform));
        panel.SetActive(false);
        ((RectTransform)panel.transform).sizeDelta = new Vector2(900f, 600f);
        var circle = new GameObject("SelectionCircle", typeof(RectTransform));
        circle.transform.SetParent(panel.transform, false);
        circle.AddComponent<Image>();
        Grid = panel.AddComponent<AbilityGrid>();
        Grid.columns = columns;
        Grid.selectionCircle = (RectTransform)circle.transform;
        panel.SetActive(true);
        Grid.Init(keyboardAndMouse);
        return Grid;
    }
    public static void Select(int index) => Grid.Select(index);
    // The mouse wheel turned for one frame.
    public static void Wheel(float delta)
    {
        UnityEngine.InputSystem.Mouse.current.scroll.value = new Vector2(0f, delta);
        Engine.Frame(FrameTime);
        UnityEngine.InputSystem.Mouse.current.scroll.value = Vector2.zero;
    }

    // ---- state ----
    public static Player PlayerOf(int id) => PlayerHandler.Get().GetPlayer(id);
    // The living body of a player or clone.
    public static SlimeController SlimeOf(int id) => Object.FindObjectsOfType<SlimeController>().FirstOrDefault(s => s.playerNumber == id);
    public static IEnumerable<SlimeController> Bodies => Object.FindObjectsOfType<SlimeController>();
    public static bool RoundOver => !GameSessionHandler.Get().GameInProgress;

    public static string Describe(Player p)
    {
        SlimeController s = SlimeOf(p.Id);
        string cds = s == null ? "-" : string.Join(" ", s.abilities.Select((a, i) => $"{a.gameObject.name.Replace("(Clone)", "")}:{(float)s.CooldownTimer(i):0.0}/{(float)a.GetCooldown():0.0}"));
        return $"P{p.Id} team {p.Team} {(p.IsAlive ? "alive" : $"dead (by {p.KilledBy}, {p.CauseOfDeath})")} at {p.Position} " +
               $"{(s != null && s.playerPhysics.IsGrounded() ? "grounded" : "air")} protected {p.isProtectedFromTimeStop} cooldowns {cds}";
    }
}
