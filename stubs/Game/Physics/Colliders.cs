// Stand-in for the game's fixed-point transforms, colliders and bodies (only what the plugin uses).
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

public class FixTransform : MonoBehaviour
{
    private Vec2 pos;
    private Fix rot;

    public bool IsDestroyed => this == null;
    private DPhysicsCollider Col { get { var c = GetComponent<DPhysicsCollider>(); return c != null && c.initHasBeenCalled ? c : null; } }
    public Vec2 position { get => pos; set { Set(value, rot); if (Col != null) Col.position = value; } }
    public Fix rotation { get => rot; set { Set(pos, value); if (Col != null) Col.rotation = value; } }
    public Vec2 right => new Vec2(rot);
    public Vec2 up { get => Vec2.MulByI(right); set => rotation = Fix.Atan2(-value.x, value.y); }

    private void Awake() => pos = (Vec2)transform.position;

    // Keeps the engine transform on the fixed-point pose.
    internal void Set(Vec2 p, Fix r)
    {
        pos = p;
        rot = r;
        transform.position = new Vector3((float)p.x, (float)p.y, transform.position.z);
        transform.rotation = Quaternion.Euler(0f, 0f, (float)r * Mathf.Rad2Deg);
    }

    // Instantiate, then place the copy's fixed-point transform.
    public static T InstantiateFixed<T>(T original, Vec2 position) where T : Object
    {
        T copy = Object.Instantiate(original);
        GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
        FixTransform ft = go != null ? go.GetComponent<FixTransform>() : null;
        if (ft != null) ft.position = position;
        else if (go != null) go.transform.position = (Vector3)position;
        return copy;
    }
}

// A fixed-point collider: a rounded rectangle with inner half extents and a corner radius, both
// times Scale (a circle has no extents, a box no radius). Registers with DetPhysics on Awake.
public abstract class DPhysicsCollider : MonoBehaviour, IPhysicsCollider
{
    private static int nextId;
    protected Vec2 extents;
    protected Fix cornerRadius;
    protected Fix scale = Fix.One;
    private int instanceId;
    // The body's values before registration (and the starting values at registration).
    private PhysicsBody config = new PhysicsBody { gravityScale = Fix.One };

    public abstract Shape shape { get; }
    public bool IsDestroyed => this == null;
    public bool IsComposite() => false;

    private PhysicsBodyList List => DetPhysics.Get().ListOf(shape);
    private int Index { get { var l = List; int i = l.ColliderIndex(instanceId); return i >= 0 && l.owners[i] == this ? i : -1; } }
    public bool initHasBeenCalled => Index >= 0;
    public ref PhysicsBody Body { get { int i = Index; if (i >= 0) return ref List.physicsBodies[i]; return ref config; } }
    public PhysicsBody GetBody() => Body;
    public PhysicsParent GetPhysicsParent() => new PhysicsParent { fixTrans = GetComponent<FixTransform>(), instanceId = instanceId };

    public Fix Scale { get => scale; set { scale = value; WriteShape(); } }
    public Fix radius { get => cornerRadius * scale; set { cornerRadius = value / scale; WriteShape(); } }
    public void SetExtents(Vec2 halfExtents) { extents = halfExtents; WriteShape(); }
    public Vec2 CalcExtents() => extents * scale;
    public Fix inverseMass { get => Body.inverseMass; set => Body.inverseMass = value; }
    public Fix inverseMomentOfInertia { get => Body.inverseMomentOfInertia; set => Body.inverseMomentOfInertia = value; }
    public Fix gravityScale { get => Body.gravityScale; set => Body.gravityScale = value; }
    public Vec2 velocity { get => Body.velocity; set => Body.velocity = value; }
    public Vec2 position { get => Body.position; set { Body.position = value; AfterStep(); WriteShape(); } }
    public Fix rotation { get => Body.rotation; set { Body.rotation = value; AfterStep(); WriteShape(); } }

    protected virtual void Awake() => ManualInit();
    protected virtual void OnDestroy() { if (initHasBeenCalled) List.Remove(instanceId); }

    // Registers the collider with DetPhysics at its FixTransform's pose (once).
    public void ManualInit()
    {
        if (initHasBeenCalled) return;
        FixTransform ft = GetComponent<FixTransform>() ?? gameObject.AddComponent<FixTransform>();
        // A copy made by Instantiate still holds its original's id: it starts from that live body.
        PhysicsBodyList l = List;
        int from = l.ColliderIndex(instanceId);
        PhysicsBody b = from >= 0 ? l.physicsBodies[from] : config;
        instanceId = ++nextId;
        b.position = ft.position;
        b.rotation = ft.rotation;
        l.Add(this, new PhysicsParent { fixTrans = ft, instanceId = instanceId }, b);
        WriteShape();
    }

    // Copies the body's pose to the FixTransform (and the engine transform).
    internal void AfterStep()
    {
        FixTransform ft = GetComponent<FixTransform>();
        if (ft != null && initHasBeenCalled) ft.Set(Body.position, Body.rotation);
    }

    internal void WriteShape()
    {
        int i = Index;
        if (i < 0) return;
        var box = new Box { center = Body.position, extents = CalcExtents(), rotation = Body.rotation, layer = gameObject.layer };
        DetPhysics d = DetPhysics.Get();
        if (shape == Shape.Circle) d.circles.colliders[i] = new Circle { center = box.center, radius = radius, layer = box.layer };
        else if (shape == Shape.Box) d.boxes.colliders[i] = box;
        else d.roundedRects.colliders[i] = new RoundedRect { box = box, radius = radius };
    }

    // ---- geometry (world <-> local frame of the body) ----
    private Vec2 Right => new Vec2(Body.rotation);
    public Vec2 ToLocal(Vec2 p) { Vec2 d = p - Body.position, r = Right; return new Vec2(Vec2.Dot(d, r), Vec2.Dot(d, Vec2.MulByI(r))); }
    public Vec2 DirToWorld(Vec2 l) { Vec2 r = Right; return r * l.x + Vec2.MulByI(r) * l.y; }
    public Vec2 ToWorld(Vec2 l) => Body.position + DirToWorld(l);

    // Nearest point of the rim (local) and the outward normal there.
    public Vec2 ClosestLocal(Vec2 l, out Vec2 n)
    {
        Vec2 e = CalcExtents();
        Fix r = radius;
        Vec2 c = new Vec2(Fix.Clamp(l.x, -e.x, e.x), Fix.Clamp(l.y, -e.y, e.y));
        n = Vec2.NormalizedSafe(l - c);
        if (n != Vec2.zero) return c + n * r;
        // Inside the inner box: out through the nearest side.
        if (e.x - Fix.Abs(l.x) < e.y - Fix.Abs(l.y))
        {
            n = new Vec2(l.x >= Fix.Zero ? 1 : -1, 0);
            return new Vec2(n.x * (e.x + r), l.y);
        }
        n = new Vec2(0, l.y >= Fix.Zero ? 1 : -1);
        return new Vec2(l.x, n.y * (e.y + r));
    }

    public bool ContainsLocal(Vec2 l)
    {
        Vec2 e = CalcExtents();
        Vec2 d = l - new Vec2(Fix.Clamp(l.x, -e.x, e.x), Fix.Clamp(l.y, -e.y, e.y));
        return Vec2.SqrMagnitude(d) <= radius * radius;
    }

    // How deep a disc (world centre p, radius r) sits in this shape, and the way out.
    internal bool Penetration(Vec2 p, Fix r, out Vec2 n, out Fix depth)
    {
        Vec2 l = ToLocal(p);
        Vec2 c = ClosestLocal(l, out Vec2 ln);
        Fix dist = Vec2.Magnitude(l - c);
        n = DirToWorld(ln);
        depth = ContainsLocal(l) ? r + dist : r - dist;
        return depth > Fix.Zero;
    }

    // Discs standing for the shape when it moves: the corner circles and a core disc.
    internal IEnumerable<(Vec2, Fix)> Probes()
    {
        Vec2 e = CalcExtents();
        Fix r = radius;
        if (e != Vec2.zero)
        {
            for (int k = 0; k < 4; k++) yield return (ToWorld(new Vec2(k < 2 ? e.x : -e.x, k % 2 == 0 ? e.y : -e.y)), r);
        }
        yield return (Body.position, Fix.Min(e.x, e.y) + r);
    }

    // First hit of a ray (unit dir) with the shape; a ray starting inside hits at 0.
    public bool Raycast(Vec2 origin, Vec2 dir, out Fix t, out Vec2 normal)
    {
        Vec2 o = ToLocal(origin), d = new Vec2(Vec2.Dot(dir, Right), Vec2.Dot(dir, Vec2.MulByI(Right)));
        Vec2 e = CalcExtents();
        Fix r = radius;
        t = Fix.MaxValue;
        if (ContainsLocal(o)) t = Fix.Zero;
        else
        {
            if (RayBox(o, d, new Vec2(e.x + r, e.y), out Fix tb) && tb < t) t = tb;
            if (RayBox(o, d, new Vec2(e.x, e.y + r), out tb) && tb < t) t = tb;
            for (int k = 0; k < 4 && r > Fix.Zero; k++)
                if (RayCircle(o, d, new Vec2(k < 2 ? e.x : -e.x, k % 2 == 0 ? e.y : -e.y), r, out Fix tc) && tc < t) t = tc;
        }
        ClosestLocal(o + d * (t == Fix.MaxValue ? Fix.Zero : t), out Vec2 ln);
        normal = DirToWorld(ln);
        return t != Fix.MaxValue;
    }

    private static bool RayBox(Vec2 o, Vec2 d, Vec2 h, out Fix t)
    {
        Fix lo = Fix.Zero, hi = Fix.MaxValue;
        t = Fix.Zero;
        for (int a = 0; a < 2; a++)
        {
            Fix oa = a == 0 ? o.x : o.y, da = a == 0 ? d.x : d.y, ha = a == 0 ? h.x : h.y;
            if (da == Fix.Zero) { if (Fix.Abs(oa) > ha) return false; continue; }
            Fix t1 = (-ha - oa) / da, t2 = (ha - oa) / da;
            if (t1 > t2) (t1, t2) = (t2, t1);
            lo = Fix.Max(lo, t1);
            hi = Fix.Min(hi, t2);
        }
        t = lo;
        return lo <= hi;
    }

    private static bool RayCircle(Vec2 o, Vec2 d, Vec2 c, Fix r, out Fix t)
    {
        Vec2 oc = o - c;
        Fix b = Vec2.Dot(oc, d), disc = b * b - (Vec2.Dot(oc, oc) - r * r);
        t = disc < Fix.Zero ? Fix.Zero : -b - Fix.Sqrt(disc);
        return disc >= Fix.Zero && t >= Fix.Zero;
    }

    // ---- the rim as a loop: 4 sides and 4 corner arcs, counter-clockwise from the bottom of the right side ----
    private static readonly int[] sx = { 1, -1, -1, 1 }, sy = { 1, 1, -1, -1 };
    private Vec2 Corner(int k) { Vec2 e = CalcExtents(); k = (k + 4) % 4; return new Vec2(e.x * sx[k], e.y * sy[k]); }
    private static Vec2 Dir(int k) => new Vec2(k == 0 ? 1 : k == 2 ? -1 : 0, k == 1 ? 1 : k == 3 ? -1 : 0);
    private Fix Quarter => radius * Fix.Pi / 2;
    public Fix RimLength { get { Vec2 e = CalcExtents(); return (e.x + e.y) * 4 + Quarter * 4; } }

    public Vec2 RimPoint(Fix s, out Vec2 n)
    {
        Fix len = RimLength;
        if (len > Fix.Zero) { s = s % len; if (s < Fix.Zero) s = s + len; }
        for (int k = 0; k < 4; k++)
        {
            n = Dir(k);
            Vec2 a = Corner(k - 1) + n * radius, b = Corner(k) + n * radius;
            Fix side = Vec2.Distance(a, b);
            if (s <= side) return side == Fix.Zero ? a : a + (b - a) * (s / side);
            s = s - side;
            if (s <= Quarter && radius > Fix.Zero)
            {
                n = new Vec2((Fix)k * Fix.Pi / 2 + s / radius);
                return Corner(k) + n * radius;
            }
            s = s - Quarter;
        }
        n = Dir(0);
        return Corner(3) + n * radius;
    }

    // Arc length of the rim point nearest to a local point.
    public Fix RimParam(Vec2 l)
    {
        Fix best = Fix.MaxValue, at = Fix.Zero, acc = Fix.Zero;
        for (int k = 0; k < 4; k++)
        {
            Vec2 a = Corner(k - 1) + Dir(k) * radius, b = Corner(k) + Dir(k) * radius;
            Fix side = Vec2.Distance(a, b);
            Fix t = side == Fix.Zero ? Fix.Zero : Fix.Clamp01(Vec2.Dot(l - a, b - a) / (side * side));
            Fix d = Vec2.SqrMagnitude(a + (b - a) * t - l);
            if (d < best) { best = d; at = acc + side * t; }
            acc = acc + side;
            if (radius > Fix.Zero)
            {
                Vec2 v = l - Corner(k);
                Fix ang = Fix.Atan2(v.y, v.x) - (Fix)k * Fix.Pi / 2;
                while (ang < -Fix.Pi) ang = ang + Fix.Pi * 2;
                while (ang >= Fix.Pi) ang = ang - Fix.Pi * 2;
                ang = Fix.Clamp(ang, Fix.Zero, Fix.Pi / 2);
                d = Vec2.SqrMagnitude(Corner(k) + new Vec2((Fix)k * Fix.Pi / 2 + ang) * radius - l);
                if (d < best) { best = d; at = acc + ang * radius; }
            }
            acc = acc + Quarter;
        }
        return at;
    }
}

public class DPhysicsCircle : DPhysicsCollider
{
    public override Shape shape => Shape.Circle;
}

public class DPhysicsBox : DPhysicsCollider
{
    public override Shape shape => Shape.Box;
}

public class DPhysicsRoundedRect : DPhysicsCollider
{
    public override Shape shape => Shape.RoundedRectangle;
}

// A rigid body: the pose and velocity of the collider on the same object.
public class BoplBody : MonoBehaviour
{
    public MonoBehaviour magnetGunHolder;
    private DPhysicsCollider Col => GetComponent<DPhysicsCollider>();

    public bool IsDestroyed => this == null;
    public bool HasBeenInitialized => Col != null && Col.initHasBeenCalled;
    public Vec2 position { get => Col.position; set => Col.position = value; }
    public Fix rotation { get => Col.rotation; set => Col.rotation = value; }
    public Vec2 velocity { get => Col.velocity; set => Col.velocity = value; }
    public Vec2 right => new Vec2(rotation);
    public Vec2 up { get => Vec2.MulByI(right); set => rotation = Fix.Atan2(-value.x, value.y); }
}
