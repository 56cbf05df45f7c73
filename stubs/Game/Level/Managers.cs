// Stand-in for the game: its managers (ability catalog, texts, sounds, game time, the session) as the plugin uses them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public enum Language { English, Turkish, German }

public class NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
    public bool isOffensiveAbility;

    public NamedSprite(string name, Sprite sprite, GameObject associatedGameObject, bool isOffensiveAbility)
    {
        this.name = name;
        this.sprite = sprite;
        this.associatedGameObject = associatedGameObject;
        this.isOffensiveAbility = isOffensiveAbility;
    }
}

public class NamedSpriteList : ScriptableObject
{
    public List<NamedSprite> sprites = new List<NamedSprite>();

    public int IndexOf(string name) => sprites.FindIndex(s => s.name == name);
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public NamedSpriteList abilityIcons;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (abilityIcons == null) abilityIcons = Catalog.Main;
    }
}

public class LocalizationTable
{
    // A small table: English text -> translations.
    private static readonly Dictionary<string, Dictionary<Language, string>> table = new Dictionary<string, Dictionary<Language, string>>
    {
        ["Invisibility"] = new Dictionary<Language, string> { [Language.Turkish] = "görünmezlik", [Language.German] = "Unsichtbarkeit" },
        ["Dash"] = new Dictionary<Language, string> { [Language.Turkish] = "atılma", [Language.German] = "Sprint" },
        ["Play"] = new Dictionary<Language, string> { [Language.Turkish] = "oyna", [Language.German] = "Spielen" },
        ["Abilities"] = new Dictionary<Language, string> { [Language.Turkish] = "yetenekler", [Language.German] = "Fähigkeiten" },
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetText(string enText, Language lang)
    {
        if (enText != null && table.TryGetValue(enText, out var row) && row.TryGetValue(lang, out var text)) return text;
        return enText;
    }
}

public class Sound
{
    public string name;
    public AudioClip clip;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    // Stand-in only: every game sound played by name, for the host to print.
    public static readonly List<string> Played = new List<string>();

    public Sound[] sounds;
    public float sfxVolume = 0.8f;
    public float musicVolume = 1f;
    private float currentMasterVolume = 1f;

    public static AudioManager Get() => instance;

    private void Awake()
    {
        instance = this;
        string[] names = { "startAura", "slimeLand1", "timeStop", "reviveDing", "detonateAura", "jump", "death", "shoot", "dash", "throw", "slash", "invisibility" };
        sounds = Array.ConvertAll(names, n => new Sound { name = n });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(string name, float volumeVariation = 0f, float pitchVariation = 0f) => Played.Add(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayInterruptable(string name) => Played.Add(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayOrContinueLoop(string name) => Played.Add(name);

    public void FadeOutMusicTick(float speed) => musicVolume = Mathf.Max(0f, musicVolume - speed * Time.unscaledDeltaTime);
}

public static class GameTime
{
    public static readonly Fix FixedTimeStep = Fix.One / (Fix)60;
    public static Fix PlayerTimeScale = Fix.One;

    public static bool IsTimeStopped() => PlayerTimeScale == Fix.Zero;
}

public static class GameLobby
{
    public static bool isPlayingAReplay;
}

// The round: who spawns from which prefab, and whether the round still runs.
public class GameSessionHandler : MonoBehaviour
{
    private static GameSessionHandler selfRef;
    private bool gameInProgress;
    public SlimeController PlayerPrefab;
    public GameObject playerSpawnsRoot;
    public List<GameObject> AbilityReadyIndicators = new List<GameObject>();
    public int winnerTeam = -1;

    private void Awake()
    {
        selfRef = this;
        gameInProgress = true;
    }

    public static GameSessionHandler Get() => selfRef;
    public void BeginRound()
    {
        gameInProgress = true;
        winnerTeam = -1;
    }
    public bool GameInProgress => gameInProgress;

    // Ends the round when at most one of its teams has living players.
    public void CheckRoundOver()
    {
        if (!gameInProgress) return;
        var teams = new HashSet<int>();
        var alive = new HashSet<int>();
        foreach (Player p in PlayerHandler.Get().PlayerList()) { teams.Add(p.Team); if (p.IsAlive) alive.Add(p.Team); }
        if (teams.Count < 2 || alive.Count > 1) return;
        winnerTeam = alive.Count == 1 ? new List<int>(alive)[0] : -1;
        ActivateWinnerTriangle();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateWinnerTriangle()
    {
        gameInProgress = false;
    }
}
