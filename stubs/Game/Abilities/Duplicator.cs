// Stand-in for the game: the duplicator ability, its boulder and platform effect, shakable platforms (only what the plugin uses).
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public class Boulder : GameBehaviour
{
    public DPhysicsRoundedRect hitbox;
    public BoplBody body;

    private void Awake()
    {
        if (hitbox == null) hitbox = GetComponent<DPhysicsRoundedRect>();
        if (body == null) body = GetComponent<BoplBody>();
    }

    // Keeps the rock where it is for this step.
    public void Hold()
    {
        if (body != null && body.HasBeenInitialized) body.velocity = Vec2.zero;
    }
}

public class ShakablePlatform : MonoBehaviour
{
    public Fix shakeTime, shakeAmount;

    public void AddShake(Fix duration, Fix magnitude, int frequency, GameObject source, System.Action onDone)
    {
        shakeTime = Fix.Max(shakeTime, duration);
        shakeAmount = Fix.Max(shakeAmount, magnitude);
    }
}

// Fires at what is in front of it and copies it (a platform grows in through a DuplicatePlatformEffect).
public class ShootDuplicator : AbilityMonoBehaviour
{
    public Boulder boulderPrefab;
    public BoplBody bounceBallPrefab;
    public GameObject LastCopy; // stand-in: the last object it made

    public override bool Use(SlimeController slime, Player player, int button)
    {
        bool hasFired = false;
        Vec2 aim = player.AimVector();
        Shoot(slime.body.position, aim == Vec2.zero ? new Vec2(slime.facing, 0) : aim, ref hasFired);
        return hasFired;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(Vec2 firePoint, Vec2 direction, ref bool hasFired)
    {
        gameObject.SetActive(false);
        int wall = LayerMask.NameToLayer("wall");
        RaycastInformation hit = DetPhysics.Get().RaycastToClosest(firePoint, direction, (Fix)40, (LayerMask)(1 << wall));
        if (hit) DuplicateObject(hit.pp.fixTrans.gameObject);
        hasFired = true;
        gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DuplicateObject(GameObject obj)
    {
        FixTransform ft = obj.GetComponent<FixTransform>();
        StickyRoundedRectangle srr = obj.GetComponent<StickyRoundedRectangle>();
        Vec2 at = ft != null ? ft.position : (Vec2)obj.transform.position;
        Fix lift = srr != null ? (srr.rr.CalcExtents().y + srr.rr.radius) * 2 + (Fix)1.5 : (Fix)2;
        GameObject copy = FixTransform.InstantiateFixed(obj, at + Vec2.up * lift);
        LastCopy = copy;
        StickyRoundedRectangle copySrr = copy.GetComponent<StickyRoundedRectangle>();
        if (copySrr != null) DuplicatePlatformEffect.Create(copySrr);
    }
}

// Grows a copied platform from a tenth of its size over GrowTime, with a glow sprite over it.
public class DuplicatePlatformEffect : GameBehaviour
{
    public static readonly Fix GrowTime = (Fix)0.5;

    private StickyRoundedRectangle srr;
    private SpriteRenderer platformShaderEffect;
    private ParticleSystem spawnInEffect;
    private Fix progress, targetScale;

    public static DuplicatePlatformEffect Create(StickyRoundedRectangle platform)
    {
        var go = new GameObject("DuplicatePlatformEffect");
        var e = go.AddComponent<DuplicatePlatformEffect>();
        e.srr = platform;
        e.targetScale = platform.rr.Scale;
        platform.rr.Scale = e.targetScale * (Fix)0.1;
        var shader = new GameObject("PlatformShaderEffect");
        shader.transform.SetParent(go.transform, false);
        e.platformShaderEffect = shader.AddComponent<SpriteRenderer>();
        SpriteRenderer ren = platform.GetComponent<SpriteRenderer>();
        e.platformShaderEffect.sprite = ren != null ? ren.sprite : null;
        var particles = new GameObject("SpawnInEffect");
        particles.transform.SetParent(go.transform, false);
        e.spawnInEffect = particles.AddComponent<ParticleSystem>();
        platform.currentDuplicatePlatformEffect = e;
        return e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSim(Fix deltaTime)
    {
        progress += deltaTime;
        Fix t = Fix.Clamp01(progress / GrowTime);
        srr.rr.Scale = targetScale * ((Fix)0.1 + (Fix)0.9 * t);
        ScaleEffect();
        if (t < Fix.One) return;
        srr.currentDuplicatePlatformEffect = null;
        Updater.DestroyFix(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ScaleEffect()
    {
        // The glow covers the platform's outer size, whatever the sprite's size.
        Vector3 size = platformShaderEffect.sprite.bounds.size;
        Vec2 outer = (srr.rr.CalcExtents() + new Vec2(srr.rr.radius, srr.rr.radius)) * 2;
        platformShaderEffect.transform.position = srr.transform.position;
        platformShaderEffect.transform.localScale = new Vector3((float)outer.x / size.x, (float)outer.y / size.y, 1f);
    }
}
