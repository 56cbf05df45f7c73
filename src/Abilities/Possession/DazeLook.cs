/*
 * One DazeLook follows one daze: Create builds four star sprites and a swirl as hidden children,
 * starts the dizzy sound loop and bumps the static Live count. Each LateUpdate places these around
 * the dazed player's head, scaled by player size and faded by a life factor. That factor stays 1
 * while the daze has time remaining, then falls as recovery progresses. End starts a 0.3 second
 * fade once, after which the object destroys itself, and OnDestroy puts the body sprite's rotation
 * back and removes the sound loop.
 */
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.Possession;

/// <summary>
/// Daze visuals: stars circling the head, a swirl, a rocking body sprite,
/// question marks popping up and a dizzy sound loop.
/// </summary>
[DefaultExecutionOrder(1000)]
internal sealed class DazeLook : MonoBehaviour
{
    /// <summary>
    /// Reads the controller's private spriteRen field through a Harmony field reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<SlimeController, SpriteRenderer> slimeRenRef =
        AccessTools.FieldRefAccess<SlimeController, SpriteRenderer>("spriteRen");

    private PossessionManager.Daze daze;
    private readonly SpriteRenderer[] stars = new SpriteRenderer[4];
    private SpriteRenderer swirl;
    private AudioSource loop;
    private Transform spriteT;
    private Quaternion baseRot;
    private float t;
    /// <summary>
    /// Below zero the daze is still showing; from End on it counts the seconds of the fade-out.
    /// </summary>
    private float end = -1f;
    /// <summary>
    /// The first question mark appears after one second.
    /// </summary>
    private float qTimer = 1f;
    /// <summary>
    /// Counts looks that have not yet been ended; End decrements it at most once per look, never
    /// below zero.
    /// </summary>
    internal static int Live;
    private int fx;

    public static DazeLook Create(PossessionManager.Daze daze)
    {
        GameObject go = new GameObject("MitarelMod_Daze");
        DazeLook l = go.AddComponent<DazeLook>();
        l.daze = daze;
        l.fx = SortingLayer.NameToID("effect");
        for (int i = 0; i < l.stars.Length; i++)
            l.stars[i] = l.Make("Star" + i, PossessionArt.Star, 20);
        l.swirl = l.Make("Swirl", PossessionArt.Swirl, 19);
        l.loop = PossessionSounds.StartDizzy();
        Live++;
        return l;
    }

    private SpriteRenderer Make(string name, Sprite sprite, int order)
    {
        GameObject go = new GameObject("MitarelMod_Daze" + name);
        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.transform.SetParent(transform, false);
        sr.sprite = sprite;
        sr.sharedMaterial = FreezeRay.IceArt.DefaultSpriteMaterial;
        sr.sortingLayerID = fx;
        sr.sortingOrder = order;
        sr.color = Color.clear;
        return sr;
    }

    public void End()
    {
        // The null check covers a destroyed Unity object, and the end check makes repeated calls
        // harmless so Live drops only once.
        if (this != null && end < 0f)
        {
            end = 0f;
            Live = Mathf.Max(0, Live - 1);
        }
    }

    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        t += dt;
        float life;
        if (end >= 0f)
        {
            end += dt;
            // The fade is linear: 0.15 seconds after End, life is 0.5.
            life = 1f - Mathf.Clamp01(end / 0.3f);
            if (end >= 0.3f)
            {
                Destroy(gameObject);
                return;
            }
        }
        else
        {
            // Full strength while the daze lasts, then fading as Recover counts up to RecoverTotal;
            // the 0.01 floor keeps a zero RecoverTotal from dividing by zero.
            life = daze.Remaining > Fix.Zero ? 1f : 1f - Mathf.Clamp01((float)daze.Recover /
                Mathf.Max(0.01f, (float)daze.RecoverTotal));
        }
        Player p = PlayerHandler.Get()?.GetPlayer(daze.PlayerId);
        // Without the player the effects stay where they were, but the fade timer above still runs
        // and finishes the destruction.
        if (p == null) return;
        float s = (float)p.Scale;
        Vector2 head = (Vector2)p.Position + Vector2.up * 1.05f * s;
        // the stars, seen in exaggerated perspective (closer ones bigger)
        for (int i = 0; i < stars.Length; i++)
        {
            // The four stars sit 90 degrees apart on an ellipse 0.8 wide and 0.25 tall, circling
            // at 4 radians per second.
            float ang = t * 4f + i * Mathf.PI * 2f / stars.Length;
            Vector2 off = new Vector2(Mathf.Cos(ang) * 0.8f, Mathf.Sin(ang) * 0.25f) * s;
            stars[i].transform.position = head + off;
            stars[i].transform.rotation = Quaternion.Euler(0f, 0f, t * 200f + i * 40f);
            // Stars on the upper half of the ellipse are drawn full size at order 20, those on the
            // lower half at 0.75 size at order 2.
            float depth = Mathf.Sin(ang) > 0f ? 1f : 0.75f;   // in front / behind
            // Dividing by the sprite's width makes each star about 0.38 times the player scale
            // wide, whatever the art size.
            stars[i].transform.localScale = Vector3.one * 0.38f * s * depth /
                PossessionArt.Star.bounds.size.x;
            stars[i].sortingOrder = Mathf.Sin(ang) > 0f ? 20 : 2;
            stars[i].color = new Color(1f, 1f, 1f, life);
        }
        swirl.transform.position = head + Vector2.up * 0.15f * s;
        swirl.transform.rotation = Quaternion.Euler(0f, 0f, -t * 300f);
        swirl.transform.localScale = new Vector3(0.9f * s, 0.35f * s, 1f) /
            PossessionArt.Swirl.bounds.size.x;
        swirl.color = new Color(0.85f, 0.8f, 1f, 0.55f * life);
        // a slow rock of the body sprite
        SlimeController sc = global::MiraVia.Shared.PlayerKill.SlimeOf(p);
        SpriteRenderer r = sc != null ? slimeRenRef(sc) : null;
        bool rest = daze.Caster && t < 0.45f;   // the caster holds still for a moment
        // The body only rocks when its renderer sits on its own child transform, the look is not
        // ending, and a caster's first 0.45 seconds are over.
        if (r != null && r.transform != sc.transform && end < 0f && !rest)
        {
            // When the renderer's transform changes, the old one is restored first, then the new
            // one's resting rotation is saved as the base.
            if (spriteT != r.transform)
            {
                Restore();
                spriteT = r.transform;
                baseRot = spriteT.localRotation;
            }
            // The rock swings up to 11 degrees either way and shrinks with life.
            spriteT.localRotation = baseRot *
                Quaternion.Euler(0f, 0f, Mathf.Sin(t * 3.2f) * 11f * life);
        }
        else if (end >= 0f) Restore();
        // question marks pop up over the head
        qTimer -= dt;
        // A new mark comes every 1.2 to 2.2 seconds, and only while life is above 0.5.
        if (qTimer <= 0f && life > 0.5f)
        {
            qTimer = Random.Range(1.2f, 2.2f);
            FreezeRay.Debris q = FreezeRay.Debris.Spawn(PossessionArt.Question,
                head + new Vector2(Random.Range(-0.5f, 0.5f), 0.6f) * s, 0.4f * s,
                new Color(1f, 1f, 0.8f, 0.9f), fx, 21);
            q.Velocity = Vector2.up * 1.2f;
            q.PopIn = 0.15f;
            q.MaxLife = 0.8f;
            q.FadeStart = 0.5f;
        }
        // the loop fades with the daze
        if (loop != null) PossessionSounds.SetVolume(loop, 0.3f * life);
    }

    private void Restore()
    {
        if (spriteT != null) spriteT.localRotation = baseRot;
        spriteT = null;
    }

    private void OnDestroy()
    {
        Restore();
        // The sound loop's object belongs to this look and is destroyed with it.
        if (loop != null) Destroy(loop.gameObject);
    }
}
