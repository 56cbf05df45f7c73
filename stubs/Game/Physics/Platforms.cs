// Stand-in for the game's platforms, level constants, kill zones and explosions (only what the plugin uses).
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public enum LevelType { grass, space }
public enum PlatformType { grass, SpaceTrash }

public static class Constants
{
    public const int ENVIRONMENTAL_PLAYER_ID = 255;
    public static readonly Fix WATER_HEIGHT = (Fix)(-8);
    public static LevelType leveltype = LevelType.grass;
}

public static class SceneBounds
{
    public static Fix WaterHeight = Constants.WATER_HEIGHT;
}

// A platform players stick to: the rounded rectangle of its DPhysicsRoundedRect.
public class StickyRoundedRectangle : MonoBehaviour
{
    public DPhysicsRoundedRect rr;
    public PlatformType platformType;
    public DuplicatePlatformEffect currentDuplicatePlatformEffect;

    public bool IsDestroyed => this == null;
    private void Awake() { if (rr == null) rr = GetComponent<DPhysicsRoundedRect>(); }

    public Vec2 GetClosestPoint(Vec2 pos) => rr.ToWorld(rr.ClosestLocal(rr.ToLocal(pos), out _));
    public bool ContainsPoint(Vec2 pos) => rr.ContainsLocal(rr.ToLocal(pos));
    public Vec2 currentNormal(Vec2 pos) { rr.ClosestLocal(rr.ToLocal(pos), out Vec2 n); return rr.DirToWorld(n); }
    // Direction of travel along the surface under the body ("right" on a floor).
    public Vec2 forwardsDirection(PlayerBody body) => Vec2.MulByNegI(currentNormal(body.position));
    public BoplBody GetGroundBody() => GetComponent<BoplBody>();
    public Fix Circumference() => rr.RimLength;

    // Place on the rim as a fraction (0..1) of its length, counter-clockwise; it follows the platform as it moves, turns and scales.
    public Fix LocalPlayerPosFromPos(Vec2 pos, Fix offset)
    {
        Fix len = rr.RimLength;
        return len == Fix.Zero ? Fix.Zero : rr.RimParam(rr.ClosestLocal(rr.ToLocal(pos), out _)) / len;
    }

    // The rim point at that fraction, lifted by offset along the normal.
    public Vec2 PositionFromLocalPlayerPos(Fix localPos, Fix offset)
    {
        Vec2 p = rr.RimPoint(localPos * rr.RimLength, out Vec2 n);
        return rr.ToWorld(p) + rr.DirToWorld(n) * offset;
    }

    // Stand-in-only: a static platform on the "wall" layer. halfSize is the outer half size (corners included).
    public static StickyRoundedRectangle Create(string name, Vec2 position, Vec2 halfSize, Fix radius, Fix rotation = default)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("wall") };
        var ft = go.AddComponent<FixTransform>();
        ft.position = position;
        ft.rotation = rotation;
        var rr = go.AddComponent<DPhysicsRoundedRect>();
        rr.radius = radius;
        rr.SetExtents(new Vec2(Fix.Max(Fix.Zero, halfSize.x - radius), Fix.Max(Fix.Zero, halfSize.y - radius)));
        go.AddComponent<BoplBody>();
        return go.AddComponent<StickyRoundedRectangle>();
    }
}

// Touching it kills a player (the water).
public class KillZone : MonoBehaviour, ICollisionListener
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(CollisionInformation collision)
    {
        if (collision.layer != LayerMask.NameToLayer("Player") || collision.pp.fixTrans == null) return;
        PlayerCollision pc = collision.pp.fixTrans.GetComponent<PlayerCollision>();
        if (pc != null) pc.killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, false, true, CauseOfDeath.Killzone);
    }

    // Stand-in-only: a static box on the "Water" layer covering everything below top.
    public static KillZone Create(Fix top)
    {
        var go = new GameObject("KillZone") { layer = LayerMask.NameToLayer("Water") };
        go.AddComponent<FixTransform>().position = new Vec2(Fix.Zero, top - 100);
        go.AddComponent<DPhysicsBox>().SetExtents(new Vec2((Fix)1000, (Fix)100));
        return go.AddComponent<KillZone>();
    }
}

// A blast in its owner's name (only the shared debris code makes one; nothing in this plugin does).
public class Explosion : MonoBehaviour
{
    public int PlayerOwnerId;
}
