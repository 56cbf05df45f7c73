// Stand-in for the game: what the plain catalog abilities do when used (shots, hits, dashes, throws, spells).
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

public static class PlainActs
{
    public static bool Act(PlainAbility a, SlimeController s, Player user)
    {
        Vec2 aim = user.AimVector();
        if (aim == Vec2.zero) aim = new Vec2(s.facing, 0);
        Vec2 from = s.body.position;
        switch (a.act)
        {
            case PlainAct.Shot:
            {
                // The first enemy along the line, unless a platform is nearer.
                RaycastInformation wall = DetPhysics.Get().RaycastToClosest(from, aim, a.range, (LayerMask)WallMask());
                Fix limit = wall ? wall.nearDist : a.range;
                Player best = null;
                Fix bestT = limit;
                foreach (Player e in Enemies(user))
                {
                    Fix t = Vec2.Dot(e.Position - from, aim);
                    if (t < Fix.Zero || t > bestT) continue;
                    if (Vec2.Distance(from + aim * t, e.Position) <= PlayerPhysics.Radius * e.Scale + (Fix)0.3) { best = e; bestT = t; }
                }
                if (best != null) Hit(best, user.Id, CauseOfDeath.Projectile);
                Sound("shoot", user);
                break;
            }
            case PlainAct.Melee:
                foreach (Player e in Enemies(user))
                    if (Vec2.Distance(e.Position, from) <= (Fix)3.2) Hit(e, user.Id, CauseOfDeath.Melee);
                Sound("slash", user);
                break;
            case PlainAct.Dash:
            case PlainAct.Slam:
                s.playerPhysics.UnGround(true, false);
                s.body.externalVelocity = (a.act == PlainAct.Slam ? Vec2.down : aim) * (Fix)28;
                Sound("dash", user);
                break;
            case PlainAct.Throw:
            {
                ThrowItem2 t2 = a.GetComponent<ThrowItem2>();
                GameObject prefab = t2 != null && t2.ItemPrefab != null ? t2.ItemPrefab : Catalog.ItemPrefab;
                GameObject item = FixTransform.InstantiateFixed(prefab, from + aim * (Fix)1.3);
                item.GetComponent<ThrownItem>().ownerId = user.Id;
                item.GetComponent<BoplBody>().velocity = aim * (Fix)18 + Vec2.up * (Fix)4;
                Sound("throw", user);
                break;
            }
            case PlainAct.Spell:
            {
                CastSpell cs = a.GetComponent<CastSpell>();
                if (cs == null || cs.Spell == null) break;
                GameObject spell = Object.Instantiate(cs.Spell);
                TimeStop ts = spell.GetComponent<TimeStop>();
                if (ts != null) ts.casterId = user.Id;
                break;
            }
        }
        return true;
    }

    public static int WallMask()
    {
        int m = 0;
        foreach (string n in new[] { "wall", "LethalTerrain", "NonLethalTerrain" }) { int l = LayerMask.NameToLayer(n); if (l >= 0) m |= 1 << l; }
        return m;
    }

    // Living players of other teams with a body in the match (clones included).
    public static List<Player> Enemies(Player user)
    {
        var list = new List<Player>();
        foreach (SlimeController s in Object.FindObjectsOfType<SlimeController>())
        {
            Player p = PlayerHandler.Get().GetPlayer(s.playerNumber);
            if (p != null && p.IsAlive && p.Id != user.Id && p.Team != user.Team && !list.Contains(p)) list.Add(p);
        }
        return list;
    }

    public static void Hit(Player target, int userId, CauseOfDeath cause)
    {
        foreach (SlimeController s in Object.FindObjectsOfType<SlimeController>())
            if (s.playerNumber == target.Id) { s.GetActivePlayerCollision()?.killPlayer(userId, true, false, cause); return; }
    }

    private static void Sound(string name, Player user) => AudioManager.Get()?.Play(name + user.Id);
}

// A thrown item (on the "item" layer): kills the first enemy it touches, and is gone after a while.
public class ThrownItem : MonoBehaviour, ICollisionListener, IPlayerIdHolder
{
    public int ownerId = -1;
    public float life = 3f;

    public int GetPlayerId() => ownerId;

    public void OnCollide(CollisionInformation collision)
    {
        SlimeController s = collision.pp.fixTrans != null ? collision.pp.fixTrans.GetComponent<SlimeController>() : null;
        Player owner = PlayerHandler.Get().GetPlayer(ownerId);
        Player target = s != null ? PlayerHandler.Get().GetPlayer(s.playerNumber) : null;
        if (owner == null || target == null || target.Team == owner.Team) return;
        PlainActs.Hit(target, ownerId, CauseOfDeath.Projectile);
        Updater.DestroyFix(gameObject);
    }

    private void Update()
    {
        life -= Time.deltaTime;
        if (life <= 0f) Updater.DestroyFix(gameObject);
    }
}
