// Stand-in for the game's deterministic physics world: body lists, stepping, raycasts and contacts (only what the plugin uses).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public enum Shape { Circle, Box, RoundedRectangle }

public struct PhysicsParent
{
    public FixTransform fixTrans;
    public int instanceId;
}

public struct PhysicsBody
{
    public Vec2 position, velocity, force;
    public Fix rotation, angularVelocity, gravityScale, inverseMass, inverseMomentOfInertia;
    public bool composite;
    public bool IsComposite() => composite;
}

// Shape data of a registered collider in world space, refreshed by DetPhysics.
public struct Circle { public Vec2 center; public Fix radius; public int layer; }
public struct Box { public Vec2 center, extents; public Fix rotation; public int layer; }
public struct RoundedRect { public Box box; public Fix radius; }

public struct RaycastInformation
{
    public PhysicsParent pp;
    public Fix nearDist;
    public Vec2 nearPos, normal;
    public static implicit operator bool(RaycastInformation r) => r.pp.fixTrans != null;
}

// What a collider touched: layer and parent of the other collider.
public struct CollisionInformation
{
    public int layer;
    public PhysicsParent pp, colliderPP;
    public Vec2 contactPoint, normal;
}

// Stand-in-only hook: components on a collider's object that get every contact of a step.
public interface ICollisionListener
{
    void OnCollide(CollisionInformation collision);
}

public interface IPhysicsCollider
{
    bool IsDestroyed { get; }
    bool initHasBeenCalled { get; }
    Shape shape { get; }
    Fix Scale { get; set; }
    bool IsComposite();
    PhysicsParent GetPhysicsParent();
    PhysicsBody GetBody();
}

public class PhysicsBodyList
{
    public int Length;
    public PhysicsParent[] physicsParents = new PhysicsParent[0];
    public PhysicsBody[] physicsBodies = new PhysicsBody[0];
    internal DPhysicsCollider[] owners = new DPhysicsCollider[0];
    private readonly Dictionary<int, int> index = new Dictionary<int, int>();

    public bool ContainsParent(int instanceId) => index.ContainsKey(instanceId);
    public int ColliderIndex(int instanceId) => index.TryGetValue(instanceId, out int i) ? i : -1;

    protected virtual void Resize(int n)
    {
        Array.Resize(ref physicsParents, n);
        Array.Resize(ref physicsBodies, n);
        Array.Resize(ref owners, n);
    }

    internal void Add(DPhysicsCollider owner, PhysicsParent pp, PhysicsBody body)
    {
        if (Length == owners.Length) Resize(Math.Max(8, Length * 2));
        physicsParents[Length] = pp;
        physicsBodies[Length] = body;
        owners[Length] = owner;
        index[pp.instanceId] = Length++;
    }

    // The last entry fills the hole, so indices change; callers look them up by instance id.
    internal void Remove(int instanceId)
    {
        if (!index.Remove(instanceId, out int i)) return;
        int last = --Length;
        if (i != last)
        {
            physicsParents[i] = physicsParents[last];
            physicsBodies[i] = physicsBodies[last];
            owners[i] = owners[last];
            index[physicsParents[i].instanceId] = i;
            owners[i].WriteShape();
        }
        physicsParents[last] = default;
        physicsBodies[last] = default;
        owners[last] = null;
    }
}

public class PhysicsBodyList<T> : PhysicsBodyList where T : struct
{
    public T[] colliders = new T[0];

    protected override void Resize(int n)
    {
        base.Resize(n);
        Array.Resize(ref colliders, n);
    }
}

public class DetPhysics
{
    private static DetPhysics instance;
    public static DetPhysics Get() => instance ??= new DetPhysics();

    public readonly PhysicsBodyList<RoundedRect> roundedRects = new PhysicsBodyList<RoundedRect>();
    public readonly PhysicsBodyList<Circle> circles = new PhysicsBodyList<Circle>();
    public readonly PhysicsBodyList<Box> boxes = new PhysicsBodyList<Box>();
    public Vec2 gravity = new Vec2(Fix.Zero, (Fix)(-30));
    // Dynamic bodies rest on static colliders of these layers (platforms).
    public static readonly string[] SolidLayers = { "wall", "LethalTerrain", "NonLethalTerrain" };

    internal PhysicsBodyList ListOf(Shape s) => s == Shape.Circle ? circles : s == Shape.Box ? boxes : roundedRects;
    private IEnumerable<PhysicsBodyList> Lists() { yield return roundedRects; yield return circles; yield return boxes; }

    public static bool IsActive(PhysicsParent pp) => pp.fixTrans != null && pp.fixTrans.gameObject.activeInHierarchy;

    private List<DPhysicsCollider> Active()
    {
        var all = new List<DPhysicsCollider>();
        foreach (var l in Lists())
            for (int i = 0; i < l.Length; i++)
                if (l.owners[i] != null && IsActive(l.physicsParents[i])) all.Add(l.owners[i]);
        return all;
    }

    private static int SolidMask()
    {
        int m = 0;
        foreach (string n in SolidLayers) { int l = LayerMask.NameToLayer(n); if (l >= 0) m |= 1 << l; }
        return m;
    }

    // One fixed step: integrate dynamic bodies (gravity, force, velocity; not while time is stopped),
    // push them out of solid static colliders, then report every contact to the ICollisionListener components.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Simulate(Fix deltaTime)
    {
        List<DPhysicsCollider> all = Active();
        int solid = SolidMask();
        foreach (DPhysicsCollider c in all)
        {
            ref PhysicsBody b = ref c.Body;
            if (b.inverseMass <= Fix.Zero || GameTime.IsTimeStopped()) continue;
            b.velocity = b.velocity + (gravity * b.gravityScale + b.force * b.inverseMass) * deltaTime;
            b.position = b.position + b.velocity * deltaTime;
            b.rotation = b.rotation + b.angularVelocity * deltaTime;
            b.force = Vec2.zero;
            foreach (DPhysicsCollider s in all)
            {
                if (s == c || s.Body.inverseMass > Fix.Zero || (solid & (1 << s.gameObject.layer)) == 0) continue;
                foreach (var (p, r) in c.Probes())
                {
                    if (!s.Penetration(p, r, out Vec2 n, out Fix depth)) continue;
                    ref PhysicsBody bb = ref c.Body;
                    bb.position = bb.position + n * depth;
                    Fix vn = Vec2.Dot(bb.velocity, n);
                    if (vn >= Fix.Zero) continue;
                    // Stop the motion into the surface; friction takes off half as much sideways.
                    Vec2 tangent = bb.velocity - n * vn;
                    Fix ts = Vec2.Magnitude(tangent), cut = -vn * (Fix)0.5;
                    bb.velocity = ts <= cut ? Vec2.zero : tangent * ((ts - cut) / ts);
                }
            }
            c.AfterStep();
        }
        foreach (DPhysicsCollider c in all) c.WriteShape();

        // Contacts, gathered first because listeners may destroy or create colliders.
        var contacts = new List<(ICollisionListener, DPhysicsCollider, CollisionInformation)>();
        foreach (DPhysicsCollider a in all)
        {
            ICollisionListener[] ls = a.GetComponents<ICollisionListener>();
            if (ls.Length == 0) continue;
            foreach (DPhysicsCollider o in all)
            {
                if (o.gameObject == a.gameObject || !Overlap(a, o, out Vec2 at, out Vec2 n)) continue;
                var info = new CollisionInformation { layer = o.gameObject.layer, pp = o.GetPhysicsParent(), colliderPP = o.GetPhysicsParent(), contactPoint = at, normal = n };
                foreach (var l in ls) contacts.Add((l, a, info));
            }
        }
        foreach (var (l, a, info) in contacts)
            if (a != null && a.gameObject.activeInHierarchy && info.pp.fixTrans != null && info.pp.fixTrans.gameObject.activeInHierarchy)
                l.OnCollide(info);
    }

    private static bool Overlap(DPhysicsCollider a, DPhysicsCollider o, out Vec2 at, out Vec2 n)
    {
        foreach (var (p, r) in a.Probes())
            if (o.Penetration(p, r, out n, out _)) { at = p; return true; }
        foreach (var (p, r) in o.Probes())
            if (a.Penetration(p, r, out n, out _)) { at = p; n = -n; return true; }
        at = n = Vec2.zero;
        return false;
    }

    public RaycastInformation RaycastToClosest(Vec2 origin, Vec2 dir, Fix maxDist, LayerMask layerMask)
    {
        int mask = layerMask;
        var best = new RaycastInformation { nearDist = maxDist };
        foreach (var l in Lists()) Raycast(l, origin, dir, mask, ref best);
        return best;
    }

    public RaycastInformation RaycastToClosestRoundedRect(Vec2 origin, Vec2 dir, Fix maxDist)
    {
        var best = new RaycastInformation { nearDist = maxDist };
        Raycast(roundedRects, origin, dir, -1, ref best);
        return best;
    }

    private static void Raycast(PhysicsBodyList l, Vec2 origin, Vec2 dir, int mask, ref RaycastInformation best)
    {
        dir = Vec2.NormalizedSafe(dir);
        if (dir == Vec2.zero) return;
        for (int i = 0; i < l.Length; i++)
        {
            DPhysicsCollider c = l.owners[i];
            if (c == null || !IsActive(l.physicsParents[i]) || (mask & (1 << c.gameObject.layer)) == 0) continue;
            if (!c.Raycast(origin, dir, out Fix t, out Vec2 n) || t > best.nearDist || (best && t == best.nearDist)) continue;
            best = new RaycastInformation { pp = l.physicsParents[i], nearDist = t, nearPos = origin + dir * t, normal = n };
        }
    }
}
