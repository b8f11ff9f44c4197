using GameNetcodeStuff;
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft;

// One of the witch's bottles, lobbed at where her target is heading.
// It breaks on the first solid thing it meets, or on the local player.
public class WitchPotion : MonoBehaviour
{
    /// <summary>
    /// Sent over the network as a byte, so reordering changes what the thrown values mean.
    /// </summary>
    public enum Kind : byte { Harming, Slowness, Poison, Weakness }

    /// <summary>
    /// Weakness falls to the default colour.
    /// </summary>
    public static Color ColorOf(Kind k) => k switch
    {
        Kind.Poison => new Color(0.53f, 0.64f, 0.10f),
        Kind.Slowness => new Color(0.35f, 0.42f, 0.54f),
        Kind.Harming => new Color(0.26f, 0.04f, 0.04f),
        _ => new Color(0.28f, 0.30f, 0.28f),
    };

    public const float Speed = 11f;
    public const float Gravity = 9f;
    /// <summary>
    /// A bottle that breaks on nothing is removed after 5 seconds.
    /// </summary>
    public const float Life = 5f;

    // Debug: how many of her throws broke, and how many had a player
    // standing in the splash. Exposed so a probe can tell "she threw at
    // the ground" apart from "she never got a throw off at all".
    public static int Splashes, Hits;
    Vector3 vel;
    float age;
    Kind kind;

    public static Vector3 Aim(Vector3 from, Vector3 to)
    {
        // Flight time is distance over speed, at least 0.3 s. Extra upward speed of ½·g·t cancels
        // the drop, e.g. 11 units away: t = 1 s, +4.5 up.
        float t = Mathf.Max(0.3f, Vector3.Distance(from, to) / Speed);
        Vector3 v = (to - from) / t;
        v.y += 0.5f * Gravity * t;
        return v;
    }

    public static void Launch(Vector3 from, Vector3 vel, Kind kind)
    {
        var go = new GameObject("LMC_WitchPotion");
        go.transform.position = from;
        var p = go.AddComponent<WitchPotion>();
        p.vel = vel; p.kind = kind;
        // bottle, upright and tumbling
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        model.transform.localScale = Vector3.one * 0.45f;
        string icon = Atlas.Tiles.ContainsKey("item_potion_awkward") ? "item_potion_awkward" : "item_glass_bottle";
        model.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.ExtrudedSprite(icon);
        Renderer rr = model.AddComponent<MeshRenderer>();
        rr.sharedMaterial = Atlas.Cutout;
        Atlas.NoDecals(rr);
        Sounds.Play("witch.throw", from, 0.8f, Random.Range(0.9f, 1.1f), 20f);
    }

    void Update()
    {
        age += Time.deltaTime;
        if (age > Life) { Destroy(gameObject); return; }
        // Gravity is applied before the move, so the path sags a little below Aim's exact arc.
        vel.y -= Gravity * Time.deltaTime;
        Vector3 from = transform.position;
        Vector3 step = vel * Time.deltaTime;
        transform.Rotate(Vector3.right, 720f * Time.deltaTime, Space.Self);
        // Only the local player is tested, so each machine applies hits to its own player.
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // a direct hit: the bottle passes within reach of the local player's body
        if (local != null && !local.isPlayerDead)
        {
            // The body is a segment from 0.3 to 2 above the feet; a hit is within 0.6 of its
            // closest point.
            Vector3 lc = local.transform.position + Vector3.up * 0.3f;
            Vector3 seg = (local.transform.position + Vector3.up * 2f) - lc;
            float t = Mathf.Clamp01(Vector3.Dot(from - lc, seg) / seg.sqrMagnitude);
            if (Vector3.Distance(from, lc + seg * t) < 0.6f) { Break(from, true); return; }
        }

        // walls and blocks break it; enemies don't
        if (Physics.Raycast(from, step.normalized, out var hit, step.magnitude + 0.1f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<EnemyAI>() == null)
        { Break(hit.point + hit.normal * 0.1f, false); return; }
        transform.position = from + step;
    }

    void Break(Vector3 at, bool direct)
    {
        Splashes++;
        Sounds.Play("break.glass", at, 0.9f, Random.Range(0.9f, 1.1f), 20f);
        SplashBits.Play(at, ColorOf(kind));
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && !local.isPlayerDead)
        {
            float d = Vector3.Distance(at, local.transform.position + Vector3.up * 0.9f);
            // a direct hit is always full strength; the splash falls off
            // over a few blocks - that's what makes aiming for the ground
            // work.
            float strength = direct ? 1f : 1f - d / (4f * BlockWorld.S);
            if (strength > 0f)
            {
                Hits++;
                switch (kind)
                {
                    // Any splash that lands does at least 1 damage.
                    case Kind.Harming: local.DamagePlayer(Mathf.Max(1, Mathf.RoundToInt(WitchAI.Harming * strength)), true, true, CauseOfDeath.Unknown, 0, false, vel.normalized); break;
                    case Kind.Slowness: Potions.GiveEffect(Potions.Effect.Slowness, 1, 90f * strength); break;
                    case Kind.Poison: Potions.GiveEffect(Potions.Effect.Poison, 1, 45f * strength); break;
                    case Kind.Weakness: Potions.GiveEffect(Potions.Effect.Weakness, 1, 90f * strength); break;
                }
            }
        }
        Destroy(gameObject);
    }
}

// A little burst of the potion's own colour where it broke: square bits
// arcing up and away under gravity and shrinking as they fall, with a
// glow in the potion's colour.
public class SplashBits : MonoBehaviour
{
    readonly List<(Transform t, Vector3 v)> bits = new List<(Transform, Vector3)>();
    Material mat;
    float age;
    const float Life = 0.9f;

    public static void Play(Vector3 at, Color c)
    {
        var go = new GameObject("LMC_Splash");
        go.transform.position = at;
        var s = go.AddComponent<SplashBits>();
        // Each splash gets its own material, destroyed with it when its life ends.
        s.mat = Atlas.MakeLit("LMC_SplashBit", false, false, true);
        s.mat.SetColor("_BaseColor", c);
        if (s.mat.HasProperty("_EmissiveColor")) s.mat.SetColor("_EmissiveColor", c * 2f);
        const int n = 18;
        for (int i = 0; i < n; i++)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The bits are visual only and never collide.
            Object.Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(go.transform, false);
            g.transform.localScale = Vector3.one * Random.Range(0.06f, 0.12f);
            g.GetComponent<MeshRenderer>().sharedMaterial = s.mat;
            Vector3 dir = Random.insideUnitSphere;
            // Every bit gets at least 0.3 upward, so all of them arc up.
            dir.y = Mathf.Abs(dir.y) + 0.3f;
            s.bits.Add((g.transform, dir.normalized * Random.Range(1.5f, 3.5f)));
        }
    }

    void Update()
    {
        age += Time.deltaTime;
        if (age > Life)
        {
            Object.Destroy(mat);
            Object.Destroy(gameObject);
            return;
        }
        for (int i = 0; i < bits.Count; i++)
        {
            var (t, v) = bits[i];
            v.y -= 6f * Time.deltaTime;
            t.localPosition += v * Time.deltaTime;
            // Shrinks by 0.8 of its size per second, compounded each frame.
            t.localScale *= 1f - Time.deltaTime * 0.8f;
            // The tuple is a copy; writing it back keeps the new velocity.
            bits[i] = (t, v);
        }
    }
}
