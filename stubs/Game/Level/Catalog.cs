// Stand-in for the game: the ability catalog and the prefabs a match is built from (plain shapes and sprites).
using System;
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

public static class Catalog
{
    public static NamedSpriteList Main, Demo, Other;
    public static GameObject Holder, ItemPrefab;
    public static SlimeController PlayerPrefab;
    public static Boulder BoulderPrefab;
    public static readonly List<GameObject> IndicatorPrefabs = new List<GameObject>();
    public static Sprite PlatformSprite, SlimeSprite;

    // Plain abilities: name, the component the game tells it by (null: none), what it does, cooldown.
    private static readonly (string name, Type kind, PlainAct act, float cooldown)[] plain =
    {
        ("Dash", typeof(Dash), PlainAct.Dash, 2.5f),
        ("Grenade", typeof(ThrowItem2), PlainAct.Throw, 4f),
        ("Bow", typeof(BowTransform), PlainAct.Shot, 2.5f),
        ("Gun", typeof(GunTransform), PlainAct.Shot, 2f),
        ("Sword", typeof(Katana), PlainAct.Melee, 1.5f),
        ("Teleport", typeof(Teleport), PlainAct.Dash, 3f),
        ("Magnet", typeof(MagnetGun), PlainAct.Shot, 3f),
        ("Spark", typeof(SparkShot), PlainAct.Shot, 3f),
        ("Orb", typeof(UseOrb), PlainAct.Shot, 3.5f),
        ("Rock Throw", typeof(ThrowItem), PlainAct.Throw, 3f),
        ("Fireball", typeof(ThrowFireball), PlainAct.Throw, 3f),
        ("Beam", typeof(Beam), PlainAct.Shot, 5f),
        ("Rock", typeof(BounceBall), PlainAct.Melee, 4f),
        ("Roll", typeof(Roll), PlainAct.Dash, 3f),
        ("Drill", typeof(Drill), PlainAct.Melee, 3f),
        ("Meteor", typeof(MeteorSmash), PlainAct.Slam, 3f),
        ("Macho", typeof(MachoThrow2), PlainAct.Melee, 4f),
        ("Platform", typeof(PlatformTransform), PlainAct.Tap, 5f),
        ("Control", typeof(ControlPlatform), PlainAct.Tap, 5f),
        ("Shield", null, PlainAct.Tap, 4f),
        ("Spike", null, PlainAct.Tap, 3f),
        ("Bubble", null, PlainAct.Tap, 3f),
        ("Smoke", null, PlainAct.Tap, 3f),
        ("Push", null, PlainAct.Tap, 3f),
        ("Grow", null, PlainAct.Tap, 4f),
        ("Shrink", null, PlainAct.Tap, 4f),
        ("Mine", null, PlainAct.Tap, 4f),
        ("Hook", null, PlainAct.Tap, 3f),
    };

    public static void Build()
    {
        if (Main != null) return;
        // Prefabs live under an inactive holder, so they never run.
        Holder = new GameObject("GamePrefabs");
        Holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(Holder);
        var white = SolidTexture(100, 100, Color.white);
        Sprite icon = Sprite.Create(white, new Rect(0, 0, 100, 100), new Vector2(0.5f, 0.5f), 100f);
        PlatformSprite = Sprite.Create(white, new Rect(0, 0, 100, 100), new Vector2(0.5f, 0.5f), 100f);
        SlimeSprite = Sprite.Create(SolidTexture(32, 32, Color.white), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 20f);

        ItemPrefab = Prefab("Grenade Item", "item");
        ItemPrefab.AddComponent<FixTransform>();
        var ic = ItemPrefab.AddComponent<DPhysicsCircle>();
        ic.radius = (Fix)0.35;
        ic.inverseMass = Fix.One;
        ItemPrefab.AddComponent<BoplBody>();
        ItemPrefab.AddComponent<ThrownItem>();
        ItemPrefab.AddComponent<GrenadeExplode>();
        ItemPrefab.AddComponent<SpriteRenderer>().sprite = SlimeSprite;
        BoulderPrefab = MakeBoulder();
        PlayerPrefab = MakePlayer();
        for (int i = 0; i < 3; i++)
        {
            var ind = Prefab("AbilityReadyIndicator" + i, null);
            ind.AddComponent<SpriteRenderer>();
            ind.AddComponent<AbilityReadyIndicator>();
            ind.AddComponent<FollowTransform>().offset = new Vector3(i - 1, 1.6f, 0f);
            IndicatorPrefabs.Add(ind);
        }

        Main = List("AbilityIcons");
        Demo = List("AbilityIcons_demo");
        Other = List("PickupIcons");
        foreach (var (name, kind, act, cooldown) in plain)
        {
            GameObject go = Prefab(name, null);
            var ab = go.AddComponent<PlainAbility>();
            ab.act = act;
            ab.Cooldown = (Fix)cooldown;
            if (kind != null) go.AddComponent(kind);
            if (kind == typeof(ThrowItem2)) go.GetComponent<ThrowItem2>().ItemPrefab = ItemPrefab;
            Main.sprites.Add(new NamedSprite(name, icon, go, act != PlainAct.Tap));
        }

        GameObject inv = Prefab("Invisibility", null);
        var instant = inv.AddComponent<InstantAbility>();
        instant.isInvisibilty = true;
        instant.AudioOnCast = "invisibility";
        instant.Cooldown = (Fix)4;
        inv.AddComponent<Invisibility>();
        Main.sprites.Insert(5, new NamedSprite("Invisibility", icon, inv, false));

        GameObject dup = Prefab("Duplicator", null);
        var sd = dup.AddComponent<ShootDuplicator>();
        sd.Cooldown = (Fix)3;
        sd.boulderPrefab = BoulderPrefab;
        sd.bounceBallPrefab = ItemPrefab.GetComponent<BoplBody>();
        Main.sprites.Add(new NamedSprite("Duplicator", icon, dup, false));

        GameObject ts = Prefab("Time Stop", null);
        var tsAb = ts.AddComponent<PlainAbility>();
        tsAb.act = PlainAct.Spell;
        tsAb.Cooldown = (Fix)8;
        GameObject spell = Prefab("Time Stop Spell", null);
        spell.AddComponent<TimeStop>();
        ts.AddComponent<CastSpell>().Setup(spell, CasterAnimations());
        Main.sprites.Add(new NamedSprite("Time Stop", icon, ts, true));

        // A demo list (skipped by registration) and a list without the template (left alone).
        foreach (NamedSprite s in Main.sprites.GetRange(0, 8)) Demo.sprites.Add(s);
        foreach (NamedSprite s in Main.sprites) if (s.name != "Invisibility" && Other.sprites.Count < 6) Other.sprites.Add(s);
    }

    public static NamedSprite Find(string name)
    {
        NamedSpriteList list = SteamManager.instance != null ? SteamManager.instance.abilityIcons : Main;
        return list.sprites.Find(s => s.name == name);
    }

    private static NamedSpriteList List(string name)
    {
        var list = ScriptableObject.CreateInstance<NamedSpriteList>();
        list.name = name;
        return list;
    }

    // A prefab under the inactive holder; other plugins' stand-ins add their abilities with it too.
    public static GameObject Prefab(string name, string layer)
    {
        var go = new GameObject(name);
        if (layer != null) go.layer = LayerMask.NameToLayer(layer);
        go.transform.SetParent(Holder.transform, false);
        return go;
    }

    public static Texture2D SolidTexture(int w, int h, Color c)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var px = new Color32[w * h];
        Color32 c32 = c;
        for (int i = 0; i < px.Length; i++) px[i] = c32;
        t.SetPixels32(px);
        t.Apply();
        return t;
    }

    // The slime: inactive until it spawns; a kinematic circle on the Player layer.
    private static SlimeController MakePlayer()
    {
        GameObject go = Prefab("Player", "Player");
        go.SetActive(false);
        go.AddComponent<FixTransform>();
        go.AddComponent<DPhysicsCircle>().radius = PlayerPhysics.Radius;
        go.AddComponent<PlayerBody>();
        go.AddComponent<PlayerPhysics>();
        go.AddComponent<PlayerCollision>();
        var sprite = new GameObject("Sprite");
        sprite.transform.SetParent(go.transform, false);
        sprite.AddComponent<SpriteRenderer>().sprite = SlimeSprite;
        return go.AddComponent<SlimeController>();
    }

    private static Boulder MakeBoulder()
    {
        GameObject go = Prefab("Boulder", "wall");
        go.AddComponent<FixTransform>();
        var rr = go.AddComponent<DPhysicsRoundedRect>();
        rr.radius = (Fix)0.3;
        rr.SetExtents(new Vec2((Fix)0.5, (Fix)0.5));
        rr.inverseMass = Fix.One;
        var body = go.AddComponent<BoplBody>();
        go.AddComponent<StickyRoundedRectangle>().rr = rr;
        go.AddComponent<SpriteRenderer>().sprite = PlatformSprite;
        var b = go.AddComponent<Boulder>();
        b.hitbox = rr;
        b.body = body;
        return b;
    }

    // The caster's pose frames, by animation name.
    private static AnimationData CasterAnimations()
    {
        var data = ScriptableObject.CreateInstance<AnimationData>();
        var tex = SolidTexture(32, 32, Color.white);
        foreach (string anim in new[] { "castSpell", "easeOutSpellCast", "idleToFall", "fallToLoop", "loop" })
        {
            var frames = new SpriteFrame[3];
            for (int i = 0; i < 3; i++)
            {
                frames[i] = new SpriteFrame { sprite = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 20f), frameDuration = 4 };
                frames[i].sprite.name = anim + i;
            }
            data.animations.Add(new Animation { name = anim, animation = frames });
        }
        return data;
    }
}
