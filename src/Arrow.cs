using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using GameNetcodeStuff;

namespace LethalMinecraft;

// A simulated arrow: gravity, then a sweep along each frame's flight segment.
public class Arrow : MonoBehaviour
{
    public const float Speed = 26f;
    public const float Gravity = 6f;
    public const float Life = 4f;
    // Arrows shot by players fall twice as fast.
    const float PlayerGravity = Gravity * 2f;
    public const float StuckFor = 3f;
    public const int Hurt = 15;
    /// <summary>
    /// This marks a mob's arrow. A real client id never equals it, so PlayerShot is false only for
    /// mob shots.
    /// </summary>
    public const ulong NoShooter = ulong.MaxValue;

    Vector3 vel;
    /// <summary>
    /// stuck is below zero while flying; from zero it counts the seconds spent in a wall.
    /// </summary>
    float age, stuck = -1;
    ulong shooter = NoShooter;
    Potions.Effect effect;

    bool PlayerShot => shooter != NoShooter;

    // Velocity that carries an arrow from one point towards another,
    // with 3 units of lift per second of flight.
    public static Vector3 Aim(Vector3 from, Vector3 to)
    {
        // Flight time is the straight-line distance over Speed; at 26 units that is 1 s, which
        // gives 3 units of lift under Gravity 6.
        var t = Vector3.Distance(from, to) / Speed;
        // The floor on t keeps a zero-length shot from dividing by zero when both points coincide.
        var v = (to - from) / Mathf.Max(t, 0.01f);
        // Lift is half of g·t², spread over t seconds, so it is the 0.5·g·t added here. It assumes
        // mob gravity; player arrows fall at twice this rate.
        v.y += 0.5f * Gravity * t;
        return v;
    }

    public static int PlayerHits, Recovered, Hits;

    public static void Launch(Vector3 from, Vector3 vel, ulong shooter = NoShooter, byte effect = 0)
    {
        var go = new GameObject("LMC_Arrow");
        go.transform.position = from;
        var a = go.AddComponent<Arrow>();
        a.vel = vel;
        a.shooter = shooter;
        a.effect = (Potions.Effect)effect;
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        model.transform.localRotation = Quaternion.Euler(0, -90, -45);
        model.transform.localScale = Vector3.one * 0.6f;
        model.AddComponent<MeshFilter>().sharedMesh =
            MeshBuilder.ExtrudedSprite(Atlas.Tiles.ContainsKey("item_arrow") ? "item_arrow" : "item_pickaxe");
        Renderer rr = model.AddComponent<MeshRenderer>();
        rr.sharedMaterial = Atlas.Cutout;
        Atlas.NoDecals(rr);
        go.transform.rotation = Quaternion.LookRotation(vel);
        Sounds.Play("bow", from, 0.8f, Random.Range(0.9f, 1.15f), 24f);
    }

    void Update()
    {
        age += Time.deltaTime;
        // A stuck arrow no longer moves or tests hits; it only waits out StuckFor before it is
        // removed.
        if (stuck >= 0)
        {
            stuck += Time.deltaTime;
            if (stuck > StuckFor)
                Destroy(gameObject);
            return;
        }
        if (age > Life)
        {
            Destroy(gameObject);
            return;
        }
        vel += Vector3.down * (PlayerShot ? PlayerGravity : Gravity) * Time.deltaTime;
        var p = transform.position;
        var step = vel * Time.deltaTime;
        // A player's arrow that hits someone has already been destroyed inside HitsSomeone, so
        // nothing else may run this frame.
        if (PlayerShot && HitsSomeone(p, step))
            return; // the arrow goes into whoever it hit
        // An arrow shot by a mob: test it against the local player's body.
        var me = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController : null;
        if (!PlayerShot && me != null && !me.isPlayerDead)
        {
            var bodyA = me.transform.position + Vector3.up * 0.3f;
            var bodyB = me.transform.position + Vector3.up * 2f;
            // The local player is modelled as a capsule of radius 0.5 from 0.3 to 2 units above
            // the feet.
            if (SegmentDistance(p, p + step, bodyA, bodyB) < 0.5f)
            {
                // Each client tests only its own player, so a mob arrow damages each player once,
                // on that player's machine.
                me.DamagePlayer(Hurt, hasDamageSFX: true, callRPC: true,
                    causeOfDeath: CauseOfDeath.Stabbing, force: vel.normalized * 2f);
                Affect(false);
                Sounds.Play("bowhit", p, 0.8f, 1f, 16f);
                Hits++;
                Destroy(gameObject);
                return;
            }
        }
        // Walls stop the arrow; enemy colliders don't.
        if (Physics.Raycast(p, step.normalized, out RaycastHit hit, step.magnitude,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer),
                QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<EnemyAI>() == null)
        {
            // The arrow is backed off 0.15 along its path so it rests at the surface instead of
            // inside it.
            transform.position = hit.point - step.normalized * 0.15f;
            stuck = 0;
            Redstone.ServerProjectileHit(hit, true);
            if (PlayerShot && Plugin.DevMode.Value)
                Plugin.Log.LogInfo($"[dev] arrow stuck in {hit.collider.name} (layer {hit.collider.gameObject.layer}) at {hit.point} after {age:F2} s");
            Sounds.Play("bowhit", hit.point, 0.5f, 1.2f, 14f);
            // The server drops a player's arrow as an item where it stuck,
            // when the Bow settings ask for that and the shooter is not in
            // creative mode.
            if (PlayerShot && BlockNet.IsServer && Bow.Recover
                && !GameModes.IsCreative(shooter) && ModItems.ByKey.TryGetValue("arrow", out var arrow))
            {
                ModItems.ServerSpawnStack(arrow, 1, hit.point + hit.normal * 0.25f);
                Recovered++;
                // With a recovered item spawned, the stuck arrow is removed at once; otherwise it
                // stays for StuckFor seconds.
                Destroy(gameObject);
            }
            return;
        }
        transform.position = p + step;
        if (vel.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.LookRotation(vel);
    }

    // Applies the arrow's potion effect to the local player
    // (fromBow = shot by a player, otherwise by a mob).
    void Affect(bool fromBow)
    {
        if (effect == Potions.Effect.None) return;
        float time = effect == Potions.Effect.Slowness ? (fromBow ? 11f : 30f)
            : effect == Potions.Effect.Poison ? (fromBow ? 5.6f : 4f) : 5f;
        Potions.GiveEffect(effect, 1, time);
    }

    bool HitsSomeone(Vector3 p, Vector3 step)
    {
        float dist = step.magnitude;
        // A near-zero step has no direction to cast along and would divide by zero below.
        if (dist < 0.0001f) return false;
        // Players and enemy bodies along the whole step.
        var hits = Physics.SphereCastAll(p, 0.2f, step / dist, dist,
            1084754248,
            QueryTriggerInteraction.Collide);
        foreach (var h in hits)
        {
            // Hits on layers 8 and 11 are passed over.
            if (h.transform.gameObject.layer == 8 || h.transform.gameObject.layer == 11) continue;
            if (!h.transform.TryGetComponent<IHittable>(out var target)) continue;
            var pc = h.transform.GetComponent<PlayerControllerB>();
            // A player's own arrow never hits the player who shot it.
            if (pc != null && pc.actualClientId == shooter) continue;
            if (pc != null && pc.isPlayerDead) continue;
            var col = h.transform.GetComponent<EnemyAICollisionDetect>();
            if (col != null && (col.mainScript == null || col.mainScript.isEnemyDead)) continue;
            // Only players and enemy bodies count; other hittable objects are ignored.
            if (pc == null && col == null) continue;
            // SphereCastAll ignores walls: a target behind one is not hit.
            Vector3 point = h.point != Vector3.zero ? h.point : h.transform.position;
            if (Physics.Linecast(p, point,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer),
                    QueryTriggerInteraction.Ignore))
                continue;
            Sounds.Play("bowhit", point, 0.8f, 1f, 16f);
            // The potion effect is applied by the client of the player hit.
            var me = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (pc != null && pc == me) Affect(true);
            // The arrow flies on every client, but only the shooter's
            // client deals the hit, so the target is hit once.
            if (me != null && me.actualClientId == shooter)
            {
                // A throwing Hit must not stop Update, because the arrow still has to be destroyed
                // below.
                try
                {
                    target.Hit(1, vel.normalized, me, playHitSFX: true, hitID: 1);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"arrow hit: {e.Message}");
                }
                PlayerHits++;
            }
            // Every client removes the arrow, including those that dealt no hit.
            Destroy(gameObject);
            return true;
        }
        return false;
    }

    // Distance from a segment to another one, sampled at five points.
    static float SegmentDistance(Vector3 p0, Vector3 p1, Vector3 a, Vector3 b)
    {
        float best = float.MaxValue;
        // The five samples at quarters of the flight step can miss a pass between them, but the
        // step per frame is short.
        for (int i = 0; i <= 4; i++)
        {
            var p = Vector3.Lerp(p0, p1, i / 4f);
            var ab = b - a;
            // The point is clamped onto the body segment, so its ends count as the nearest points
            // past either side.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            best = Mathf.Min(best, Vector3.Distance(p, a + ab * t));
        }
        return best;
    }
}
