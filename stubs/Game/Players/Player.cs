// Stand-in for the game: players, their inputs and the player list (only what the plugin uses).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public enum CauseOfDeath { Other, Killzone, Projectile, Melee, SELF_ON_DEATH }

public enum ReviveStatus { Empty, Revive }

public interface IPlayerIdHolder
{
    int GetPlayerId();
}

public class PlayerInfo
{
    public int playerId;
    public SlimeController slimeController;
    public int AbilityButtonUsedIndex012;
    public Vec2 position;
}

public class Player
{
    public class InputProfile
    {
        public bool startButton_IS_DOWN, selectButton_IS_DOWN, jumpButton_IS_DOWN;
        public bool firstAbilityButton_IS_DOWN, secondAbilityButton_IS_DOWN, thirdAbilityButton_IS_DOWN;
        public bool w_IS_DOWN, a_IS_DOWN, s_IS_DOWN, d_IS_DOWN;
        // 0 = no aim, 1..255 = an angle around the full circle.
        public byte joystickAngleByte;

        public Vec2 InputVector => Vec2.NormalizedSafe(new Vec2((d_IS_DOWN ? 1 : 0) - (a_IS_DOWN ? 1 : 0), (w_IS_DOWN ? 1 : 0) - (s_IS_DOWN ? 1 : 0)));
        public Vec2 AimVector => inputVectorFromByte(joystickAngleByte);

        public bool AbilityDown(int i) => i == 0 ? firstAbilityButton_IS_DOWN : i == 1 ? secondAbilityButton_IS_DOWN : i == 2 && thirdAbilityButton_IS_DOWN;

        public void Clone(InputProfile target)
        {
            target.startButton_IS_DOWN = startButton_IS_DOWN; target.selectButton_IS_DOWN = selectButton_IS_DOWN;
            target.jumpButton_IS_DOWN = jumpButton_IS_DOWN;
            target.firstAbilityButton_IS_DOWN = firstAbilityButton_IS_DOWN;
            target.secondAbilityButton_IS_DOWN = secondAbilityButton_IS_DOWN;
            target.thirdAbilityButton_IS_DOWN = thirdAbilityButton_IS_DOWN;
            target.w_IS_DOWN = w_IS_DOWN; target.a_IS_DOWN = a_IS_DOWN; target.s_IS_DOWN = s_IS_DOWN; target.d_IS_DOWN = d_IS_DOWN;
            target.joystickAngleByte = joystickAngleByte;
        }

        public static Vec2 inputVectorFromByte(byte b)
        {
            if (b == 0) return Vec2.zero;
            return new Vec2((Fix)(b - 1) * (Fix)2 * Fix.Pi / (Fix)255);
        }

        public static byte JoyStickAngleByteFromVector(Vec2 v)
        {
            if (v == Vec2.zero) return 0;
            double a = Math.Atan2((double)v.y, (double)v.x);
            if (a < 0) a += 2 * Math.PI;
            return (byte)(1 + (int)Math.Round(a / (2 * Math.PI) * 255) % 255);
        }
    }

    public int Id;
    public int Team;
    public Vec2 Position;
    public Vec2 SpawnPosition;
    public Fix Scale = Fix.One;
    public int playersAndClonesStillAlive = 1;
    public bool stillAliveThisRound = true;
    public ReviveStatus ExtraLife;
    public CauseOfDeath CauseOfDeath;
    public int KilledBy = -1; // stand-in: the id credited with the kill
    public bool isProtectedFromTimeStop;
    public bool UsesKeyboardAndMouse;
    public bool ignoreAllInputs;
    public bool IsLocalPlayer = true;
    public bool InSparkShot, InPlatformTransform, InMachoThrow;
    public Vec2 CustomAimAbilityPosition;
    public Vector2 mouseWorldPos;
    public Material Color;
    public List<GameObject> Abilities = new List<GameObject>();
    public List<Sprite> AbilityIcons = new List<Sprite>();
    public List<GameObject> CurrentAbilities = new List<GameObject>();
    public List<RevivePositionIndicator> RespawnPositions = new List<RevivePositionIndicator>();
    public ReviveEffect ReviveInstance;

    private InputProfile Inputs = new InputProfile();
    private SlimeController positionSetterLastFrame;
    private SlimeController positionSetterThisFrame;

    public Player(int id, int team)
    {
        Id = id;
        Team = team;
    }

    public bool IsAlive => playersAndClonesStillAlive > 0;

    public InputProfile GetRawInputProfile() => Inputs;
    public Vec2 AimVector() => Inputs.AimVector;
    public bool AbilityButtonIsDown(int index) => Inputs.AbilityDown(index);

    // The slime that moved this player on this step.
    public void SetPositionSetter(SlimeController slime) => positionSetterThisFrame = slime;

    public void ForceSetInputProfile(bool start, bool select, bool jump, bool ability1, bool ability2, bool ability3,
                                     byte joystickAngle, bool w, bool a, bool s, bool d)
    {
        Inputs.startButton_IS_DOWN = start; Inputs.selectButton_IS_DOWN = select; Inputs.jumpButton_IS_DOWN = jump;
        Inputs.firstAbilityButton_IS_DOWN = ability1; Inputs.secondAbilityButton_IS_DOWN = ability2; Inputs.thirdAbilityButton_IS_DOWN = ability3;
        Inputs.joystickAngleByte = joystickAngle;
        Inputs.w_IS_DOWN = w; Inputs.a_IS_DOWN = a; Inputs.s_IS_DOWN = s; Inputs.d_IS_DOWN = d;
    }

    public void UpdatePlayer(Fix deltaTime)
    {
        if (positionSetterThisFrame != null) positionSetterLastFrame = positionSetterThisFrame;
    }

    public void UpdateFRAMEDependentInputs()
    {
        if (ignoreAllInputs) ForceSetInputProfile(false, false, false, false, false, false, 0, false, false, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill(int idOfKiller, long timestamp, CauseOfDeath causeOfDeath)
    {
        if (!IsAlive) return;
        playersAndClonesStillAlive = 0;
        stillAliveThisRound = false;
        CauseOfDeath = causeOfDeath;
        KilledBy = idOfKiller;
    }
}

public class PlayerHandler
{
    private static readonly PlayerHandler instance = new PlayerHandler();
    private readonly List<Player> players = new List<Player>();

    public static PlayerHandler Get() => instance;
    public List<Player> PlayerList() => players;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player GetPlayer(int playerId)
    {
        foreach (Player p in players) if (p.Id == playerId) return p;
        return null;
    }
}

// Copies a human player's device state (set by the host) into the player's inputs once per frame, before the steps.
[DefaultExecutionOrder(-2000)]
public class InputUpdater : MonoBehaviour
{
    private Player linkedPlayer;
    public readonly Player.InputProfile Device = new Player.InputProfile();
    public bool MouseSet;

    public Player LinkedPlayer { get => linkedPlayer; set => linkedPlayer = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (linkedPlayer == null || linkedPlayer.ignoreAllInputs) return;
        Player.InputProfile raw = linkedPlayer.GetRawInputProfile();
        Device.Clone(raw);
        if (linkedPlayer.UsesKeyboardAndMouse && MouseSet)
        {
            Vector2 d = linkedPlayer.mouseWorldPos - (Vector2)linkedPlayer.Position;
            raw.joystickAngleByte = d.sqrMagnitude < 0.2f ? (byte)0 : Player.InputProfile.JoyStickAngleByteFromVector((Vec2)d);
        }
    }
}
