// Stand-in for the game: abilities, their components and their small helper objects (only what the plugin uses).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.Events;

public struct AbilityExitInfo
{
    public Vec2 position;
    public bool isDead;
    public int killerId;
    public CauseOfDeath causeOfDeath;
}

public interface IAbilityComponent
{
    void ExitAbility(AbilityExitInfo exitInfo);
}

// Base of the game's behaviours that can be destroyed mid-simulation.
public class GameBehaviour : MonoBehaviour
{
    public bool IsDestroyed => this == null;
}

public class AbilityMonoBehaviour : GameBehaviour
{
    public Fix Cooldown = (Fix)2;

    public virtual Fix GetCooldown() => Cooldown;

    // Stand-in: what a press does for an ability that is not an InstantAbility; true when it was used.
    public virtual bool Use(SlimeController slime, Player player, int button) => true;
}

// What a plain ability does when its button is pressed.
public enum PlainAct { Tap, Shot, Melee, Dash, Throw, Slam, Spell }

public class PlainAbility : AbilityMonoBehaviour
{
    public PlainAct act;
    public Fix range = (Fix)28;

    public override bool Use(SlimeController slime, Player player, int button) => PlainActs.Act(this, slime, player);
}

public class InstantAbility : AbilityMonoBehaviour
{
    public UnityEvent funcOnEnter = new UnityEvent();
    public GameObject EffectOnEnter;
    public string AudioOnCast = "";
    public bool isInvisibilty;

    public void SetCoolDown(Fix cooldown) => Cooldown = cooldown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCastable(Player player) => player != null && player.IsAlive && !player.ignoreAllInputs;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterAbility(PlayerInfo playerInfo)
    {
        funcOnEnter?.Invoke();
        if (!string.IsNullOrEmpty(AudioOnCast)) AudioManager.Get()?.Play(AudioOnCast + playerInfo.playerId);
        Invisibility inv = GetComponent<Invisibility>();
        if (isInvisibilty && inv != null && playerInfo.slimeController != null) playerInfo.slimeController.MakeInvisible(inv.duration);
    }
}

public class Invisibility : MonoBehaviour
{
    public Fix duration = (Fix)3;
}

// Components the plugin tells abilities apart by (their behaviour is the PlainAbility beside them).
public class Teleport : MonoBehaviour { }
public class GunTransform : MonoBehaviour { }
public class MagnetGun : MonoBehaviour { }
public class BowTransform : MonoBehaviour { }
public class SparkShot : MonoBehaviour { }
public class UseOrb : MonoBehaviour { }
public class ThrowItem : MonoBehaviour { }
public class ThrowFireball : MonoBehaviour { }
public class Beam : MonoBehaviour { }
public class Dash : MonoBehaviour { }
public class BounceBall : MonoBehaviour { }
public class Roll : MonoBehaviour { }
public class Drill : MonoBehaviour { }
public class MeteorSmash : MonoBehaviour { }
public class MachoThrow2 : MonoBehaviour { }
public class Katana : MonoBehaviour { }
public class PlatformTransform : MonoBehaviour { }
public class ControlPlatform : MonoBehaviour { }

public class ThrowItem2 : MonoBehaviour
{
    public GameObject ItemPrefab;
}

public class GrenadeExplode : MonoBehaviour
{
    public Explosion explosion;
}

// The spell ability: its spell prefab and the caster's animations.
public class CastSpell : MonoBehaviour
{
    private GameObject spell;
    private AnimationData animData;

    public void Setup(GameObject spellPrefab, AnimationData data)
    {
        spell = spellPrefab;
        animData = data;
    }

    public GameObject Spell => spell;
}

public class SpriteFrame
{
    public Sprite sprite;
    public int frameDuration = 4;
}

public class Animation
{
    public string name;
    public SpriteFrame[] animation;
}

public class AnimationData : ScriptableObject
{
    public List<Animation> animations = new List<Animation>();
}

// Stops time for every player but its caster while it lives.
public class TimeStop : MonoBehaviour
{
    public int casterId = -1;
    public Fix duration = (Fix)2.5;

    public void Tick(Fix dt)
    {
        duration -= dt;
        if (duration > Fix.Zero)
        {
            GameTime.PlayerTimeScale = Fix.Zero;
            foreach (Player p in PlayerHandler.Get().PlayerList()) p.isProtectedFromTimeStop = p.Id == casterId;
            return;
        }
        GameTime.PlayerTimeScale = Fix.One;
        foreach (Player p in PlayerHandler.Get().PlayerList()) p.isProtectedFromTimeStop = false;
        Updater.DestroyFix(gameObject);
    }
}

public class FollowTransform : MonoBehaviour
{
    public Transform Leader;
    public Vector3 offset = new Vector3(0f, 1.6f, 0f);

    private void LateUpdate()
    {
        if (Leader != null) transform.position = Leader.position + offset;
    }
}

public class AbilityReadyIndicator : MonoBehaviour
{
    private SpriteRenderer ren;
    public Color color = Color.white;
    public bool ready;

    public void Init()
    {
        ren = GetComponent<SpriteRenderer>();
        if (ren == null) ren = gameObject.AddComponent<SpriteRenderer>();
    }

    public void SetColor(Color c)
    {
        color = c;
        if (ren != null) ren.color = c;
    }

    public void SetSprite(Sprite sprite, bool resize)
    {
        if (ren == null) Init();
        ren.sprite = sprite;
    }
}

public class ReviveEffect : GameBehaviour
{
    private Player player;

    public void Init(Player p) => player = p;
}

public class ReviveParticle : GameBehaviour, IPlayerIdHolder
{
    public int playerId;

    public int GetPlayerId() => playerId;
}

public class RevivePositionIndicator : GameBehaviour, IPlayerIdHolder
{
    public int playerId;

    public int GetPlayerId() => playerId;
    public void End() => Updater.DestroyFix(gameObject);
}
