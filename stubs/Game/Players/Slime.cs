// Stand-in for the game: the player's body in a match (slime, movement, collision), plainly simulated.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public class PlayerBody : MonoBehaviour
{
    public Vec2 selfImposedVelocity;
    public Vec2 externalVelocity;
    private FixTransform ft;

    private FixTransform Ft => ft != null ? ft : ft = GetComponent<FixTransform>();
    public Vec2 position { get => Ft.position; set => Ft.position = value; }
    public Vec2 up { get => Ft.up; set => Ft.up = value; }
    public Vec2 Velocity => selfImposedVelocity + externalVelocity;
}

// Sticky movement: on the ground the body slides along the platform's rim; in the air it flies
// and sticks to the first platform it touches.
public class PlayerPhysics : MonoBehaviour
{
    public static readonly Fix Radius = (Fix)0.76;
    public static readonly Fix Gravity = (Fix)40;

    public Fix Speed = (Fix)12;
    public Fix accel = (Fix)80;
    public Fix airAccel = (Fix)40;
    public Fix jumpStrength = (Fix)18;
    public Fix gravity_modifier = Fix.One;

    private IPlayerIdHolder playerIdHolder;
    private PlayerBody body;
    private StickyRoundedRectangle ground;
    private Fix groundPos, groundSpeed;

    private void Awake()
    {
        playerIdHolder = GetComponent<IPlayerIdHolder>();
        body = GetComponent<PlayerBody>();
    }

    public bool IsGrounded() => ground != null && ground.gameObject.activeInHierarchy;
    public StickyRoundedRectangle getAttachedGround() => IsGrounded() ? ground : null;

    public void UnGround(bool keepVelocity, bool playSound)
    {
        if (!keepVelocity) body.selfImposedVelocity = Vec2.zero;
        ground = null;
        groundSpeed = Fix.Zero;
    }

    public void AttachToGround(StickyRoundedRectangle platform, Vec2 point)
    {
        ground = platform;
        groundPos = platform.LocalPlayerPosFromPos(point, Fix.Zero);
        groundSpeed = Fix.Zero;
        body.selfImposedVelocity = Vec2.zero;
        Stick();
    }

    // Keeps the body on its place of the rim (the platform may move or scale).
    public void Stick()
    {
        body.position = ground.PositionFromLocalPlayerPos(groundPos, Radius);
        body.up = ground.currentNormal(body.position);
    }

    private static Fix Approach(Fix v, Fix target, Fix step) => v < target ? Fix.Min(v + step, target) : Fix.Max(v - step, target);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(int dir, Fix deltaTime)
    {
        groundSpeed = Approach(groundSpeed, Speed * dir, accel * deltaTime);
        // A push (external velocity) slides the body along the surface and dies down.
        Vec2 fw = ground.forwardsDirection(body);
        Fix speed = groundSpeed + Vec2.Dot(body.externalVelocity, fw);
        body.externalVelocity = body.externalVelocity * Fix.Max(Fix.Zero, Fix.One - deltaTime * 4);
        if (speed != Fix.Zero) groundPos = ground.LocalPlayerPosFromPos(ground.GetClosestPoint(body.position) + fw * (speed * deltaTime), Fix.Zero);
        Stick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MachoMove(int dir, Fix deltaTime) => Move(dir, deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        Vec2 n = ground.currentNormal(body.position);
        body.selfImposedVelocity = n * jumpStrength + ground.forwardsDirection(body) * groundSpeed;
        UnGround(true, true);
        AudioManager.Get()?.Play("jump" + playerIdHolder.GetPlayerId());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AirealMovement(int dir, Fix deltaTime)
    {
        Vec2 v = body.selfImposedVelocity;
        body.selfImposedVelocity = new Vec2(Approach(v.x, Speed * dir, airAccel * deltaTime), v.y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddGravityFactor(Fix deltaTime)
    {
        Vec2 v = body.selfImposedVelocity;
        body.selfImposedVelocity = new Vec2(v.x, Fix.Max(v.y - Gravity * gravity_modifier * deltaTime, (Fix)(-45)));
    }

    // Flies one step, then sticks to a platform it reached while moving into it.
    public void AirStep(Fix deltaTime)
    {
        body.position = body.position + body.Velocity * deltaTime;
        body.externalVelocity = body.externalVelocity * Fix.Max(Fix.Zero, Fix.One - deltaTime * 2);
        TryLand(Radius);
    }

    // Sticks to the nearest platform within reach (or one the body is inside) unless moving away from it.
    public bool TryLand(Fix reach)
    {
        Vec2 pos = body.position;
        StickyRoundedRectangle best = null;
        Fix bestDist = reach;
        foreach (StickyRoundedRectangle p in Object.FindObjectsOfType<StickyRoundedRectangle>())
        {
            if (p.rr == null || !p.rr.initHasBeenCalled || p.GetComponent<Boulder>() != null) continue;
            Fix d = p.ContainsPoint(pos) ? Fix.Zero : Vec2.Distance(p.GetClosestPoint(pos), pos);
            if (d > bestDist || (d > Fix.Zero && Vec2.Dot(body.Velocity, p.currentNormal(pos)) > Fix.Zero)) continue;
            best = p;
            bestDist = d;
        }
        if (best != null) AttachToGround(best, best.GetClosestPoint(pos));
        return best != null;
    }
}

public class PlayerCollision : GameBehaviour, ICollisionListener
{
    private IPlayerIdHolder playerIdHolder;
    private IAbilityComponent ability;
    private uint invulnerable;

    public bool IsInvulnerable => invulnerable != 0;

    private void Awake() => playerIdHolder = GetComponent<IPlayerIdHolder>();

    public void SetInvulnerable(bool on, uint bit) => invulnerable = on ? invulnerable | bit : invulnerable & ~bit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool killPlayer(int killerId, bool spawnEffect, bool ignoreInvulnerability, CauseOfDeath causeOfDeath)
    {
        Player p = PlayerHandler.Get().GetPlayer(playerIdHolder.GetPlayerId());
        if (p == null || !p.IsAlive || (IsInvulnerable && !ignoreInvulnerability)) return false;
        p.Kill(killerId, Updater.SimulationTicks, causeOfDeath);
        if (p.IsAlive) return false;
        AudioManager.Get()?.Play("death" + p.Id);
        GetComponent<SlimeController>()?.Die();
        return true;
    }

    // A boulder or lethal terrain touching the player crushes it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KillPlayerOnCollision(CollisionInformation collision)
    {
        FixTransform other = collision.pp.fixTrans;
        if (other == null || (collision.layer != LayerMask.NameToLayer("LethalTerrain") && other.GetComponent<Boulder>() == null)) return false;
        IPlayerIdHolder owner = other.GetComponent<IPlayerIdHolder>();
        return killPlayer(owner != null ? owner.GetPlayerId() : Constants.ENVIRONMENTAL_PLAYER_ID, true, false, CauseOfDeath.Other);
    }

    public void OnCollide(CollisionInformation collision) => KillPlayerOnCollision(collision);
}

public class SlimeController : GameBehaviour, IPlayerIdHolder
{
    public int playerNumber = -1;
    public List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    public AbilityReadyIndicator[] AbilityReadyIndicators = new AbilityReadyIndicator[0];
    public PlayerPhysics playerPhysics;
    public PlayerBody body;
    public bool suppressInput;
    public int facing = 1;

    private Fix[] abilityCooldownTimers = new Fix[3];
    private PlayerCollision playerCollision;
    private SpriteRenderer spriteRen;
    private bool inputAllowed = true;
    private Fix invisible;

    private void Awake()
    {
        playerPhysics = GetComponent<PlayerPhysics>();
        body = GetComponent<PlayerBody>();
        playerCollision = GetComponent<PlayerCollision>();
        spriteRen = GetComponentInChildren<SpriteRenderer>(true);
        abilities = new List<AbilityMonoBehaviour>(abilities ?? new List<AbilityMonoBehaviour>());
        abilityCooldownTimers = new Fix[3];
    }

    public int GetPlayerId() => playerNumber;
    public SpriteRenderer GetPlayerSprite() => spriteRen != null ? spriteRen : GetComponentInChildren<SpriteRenderer>(true);
    public PlayerCollision GetPlayerCollision() => playerCollision != null ? playerCollision : GetComponent<PlayerCollision>();
    public PlayerCollision GetActivePlayerCollision() => gameObject.activeInHierarchy ? GetPlayerCollision() : null;
    public Fix CooldownTimer(int slot) => slot < abilityCooldownTimers.Length ? abilityCooldownTimers[slot] : Fix.Zero;

    // The body appears: active, and standing on the platform it was put on if one is close; its
    // spawn animation gives it the slime sprite when it has none.
    public void Spawn()
    {
        gameObject.SetActive(true);
        if (spriteRen != null && spriteRen.sprite == null) spriteRen.sprite = Catalog.SlimeSprite;
        playerPhysics.TryLand((Fix)2.5);
    }

    public void Die()
    {
        gameObject.SetActive(false);
        Updater.DestroyFix(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAdditionalAbility(AbilityMonoBehaviour ability, Sprite icon)
    {
        if (abilities.Count >= 3) abilities.RemoveAt(0);
        abilities.Add(ability);
        abilityCooldownTimers[abilities.Count - 1] = ability.GetCooldown();
        if (abilities.Count - 1 < AbilityReadyIndicators.Length && AbilityReadyIndicators[abilities.Count - 1] != null)
            AbilityReadyIndicators[abilities.Count - 1].SetSprite(icon, true);
    }

    public void MakeInvisible(Fix seconds) => invisible = seconds;

    private void Update() => OldUpdate();

    // The frame part: whether the body takes input on the next steps, and its looks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OldUpdate()
    {
        inputAllowed = !suppressInput;
        if (spriteRen != null) spriteRen.color = new Color(1f, 1f, 1f, invisible > Fix.Zero ? 0.15f : 1f);
    }

    // One fixed step: movement from the player's inputs, ability buttons, cooldowns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSim(Fix simDeltaTime)
    {
        Player p = PlayerHandler.Get().GetPlayer(playerNumber);
        if (p == null || !p.IsAlive) return;
        Fix dt = p.isProtectedFromTimeStop ? simDeltaTime : simDeltaTime * GameTime.PlayerTimeScale;
        if (dt > Fix.Zero)
        {
            Player.InputProfile inp = p.GetRawInputProfile();
            bool allow = inputAllowed && !p.ignoreAllInputs;
            Vec2 iv = allow ? inp.InputVector : Vec2.zero;
            if (iv.x != Fix.Zero) facing = iv.x > Fix.Zero ? 1 : -1;
            if (playerPhysics.IsGrounded())
            {
                Fix along = Vec2.Dot(iv, playerPhysics.getAttachedGround().forwardsDirection(body));
                playerPhysics.Move(along > (Fix)0.3 ? 1 : along < -(Fix)0.3 ? -1 : 0, dt);
                if (allow && inp.jumpButton_IS_DOWN) playerPhysics.Jump();
            }
            else
            {
                playerPhysics.AirealMovement(iv.x > (Fix)0.3 ? 1 : iv.x < -(Fix)0.3 ? -1 : 0, dt);
                playerPhysics.AddGravityFactor(dt);
                playerPhysics.AirStep(dt);
            }
            invisible -= dt;
            for (int i = 0; i < abilities.Count && i < abilityCooldownTimers.Length; i++)
            {
                AbilityMonoBehaviour a = abilities[i];
                if (a == null || a.IsDestroyed) continue;
                Fix cd = a.GetCooldown();
                if (abilityCooldownTimers[i] < cd) abilityCooldownTimers[i] = Fix.Min(cd, abilityCooldownTimers[i] + dt);
                if (allow && inp.AbilityDown(i) && abilityCooldownTimers[i] >= cd && gameObject.activeInHierarchy) Cast(i, a, p);
            }
        }
        p.Position = body.position;
        p.SetPositionSetter(this);
    }

    // A press on a ready ability: an InstantAbility casts through IsCastable then EnterAbility.
    private void Cast(int slot, AbilityMonoBehaviour a, Player p)
    {
        if (a is InstantAbility ia)
        {
            if (!ia.IsCastable(p)) return;
            abilityCooldownTimers[slot] = Fix.Zero;
            ia.EnterAbility(new PlayerInfo { playerId = p.Id, slimeController = this, AbilityButtonUsedIndex012 = slot, position = body.position });
        }
        else if (a.Use(this, p, slot))
        {
            abilityCooldownTimers[slot] = Fix.Zero;
        }
    }
}
