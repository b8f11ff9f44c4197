using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft;

// Thrown with RMB while holding snow. Arcs, dies on terrain, damages/knocks back what it hits. No items.
public class Snowball : MonoBehaviour
{
    public const float Speed = 18f;          // m/s — quick flick (real Minecraft uses ~22.5; this is what feels right against the fast spider)
    public const float Gravity = 9f;          // less drop than the arc's max, so the flick stays flat and readable
    public const float Life = 4f;
    public static int Hits;                           // test counter: enemies hit by own throws
    private Vector3 vel;
    private float age;
    private ulong thrower;                    // NetworkObjectId of the player who threw it (ulong.MaxValue = anonymous launch, e.g. from an entity)
    private byte kind;                        // Snowball or Egg — same physics, different splat (eggs roll a chicken hatch)

    public const byte SnowballKind = 0, EggKind = 1, SpitKind = 2;
    public static int SpitHits;

    public static Vector3 Aim(Vector3 from, Vector3 to)
    {
        // The 0.2 s floor keeps very close targets from producing a huge launch speed. For
        // example, 9 m away gives t = 0.5 s, so the horizontal speed is 18 m/s.
        float t = Mathf.Max(0.20f, Vector3.Distance(from, to) / Speed);
        Vector3 v = (to - from) / t;
        // This adds the lift that cancels the drop 0.5·g·t² over t, using g = 9, the same as
        // Gravity. In the 9 m case it adds 2.25 m/s of upward speed.
        v.y += 0.5f * Gravity * t;
        return v;
    }

    public static void Throw(PlayerControllerB p, byte kind = SnowballKind)
    {
        // Creative mode throws without using up an item. Otherwise an empty slot means no throw.
        if (!GameModes.LocalCreative && Inventory.Take(p, p.currentItemSlot, 1) == null) return;
        Transform c = p.gameplayCamera.transform;
        BlockNet.RequestSnowball(c.position + c.forward * 0.5f, c.forward * Speed + Vector3.up * 1.5f, kind);
    }

    public static void Launch(Vector3 from, Vector3 vel, ulong thrower, byte kind = SnowballKind)
    {
        var go = new GameObject(kind == SpitKind ? "LMC_LlamaSpit" : kind == EggKind ? "LMC_Egg" : "LMC_Snowball");
        go.transform.position = from;
        var sb = go.AddComponent<Snowball>();
        sb.vel = vel;
        sb.thrower = thrower;
        sb.kind = kind;
        // Spit returns early, so it gets no model and no throw sound.
        if (kind == SpitKind) { sb.spit = true; return; }   // spit has no mesh — it trails puffs instead
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        model.transform.localScale = Vector3.one * 0.3f;
        string tile = kind == EggKind ? "item_egg" : "item_snowball";
        // If the tile is missing from the atlas, the bone meal sprite is used instead.
        model.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.ExtrudedSprite(Atlas.Tiles.ContainsKey(tile) ? tile : "item_bone_meal");
        var rd = model.AddComponent<MeshRenderer>();
        rd.sharedMaterial = Atlas.Cutout;
        Atlas.NoDecals(rd);
        Sounds.Play(kind == EggKind ? "egg.throw" : "snowball.throw", from, 0.6f, Random.Range(0.9f, 1.1f), 16f);
    }

    /// <summary>
    /// Enemy damage and the hit counter are applied on one machine only: the thrower's client, or
    /// the server for anonymous launches.
    /// </summary>
    private bool Mine => thrower != ulong.MaxValue ? thrower == GameNetworkManager.Instance?.localPlayerController?.actualClientId : BlockNet.IsServer;

    private void Update()
    {
        age += Time.deltaTime;
        if (age > Life) { Destroy(gameObject); return; }
        if (spit && (puff -= Time.deltaTime) <= 0f) { puff = 0.03f;
            Totem.SwirlSpark(transform.position + Random.insideUnitSphere * 0.06f, new Color(0.92f, 0.92f, 0.88f), Random.insideUnitSphere * 0.2f, 0.06f, 0.25f);
        }
        // Gravity is added before the step is taken, so the sweep uses this frame's velocity.
        vel += Vector3.down * Gravity * Time.deltaTime;
        Vector3 from = transform.position, step = vel * Time.deltaTime;
        float dist = step.magnitude;
        // 1) hit something damageable along the way — a swept sphere, so thin targets aren't missed.
        if (dist > 1e-4f && Physics.SphereCastAll(from, 0.18f, step / dist, dist, 1084754248, QueryTriggerInteraction.Collide) is { } hits)
            foreach (RaycastHit h in hits)
            {
                if (!h.transform.TryGetComponent(out IHittable _)) continue;
                var player = h.transform.GetComponent<PlayerControllerB>();
                if (player && (player.actualClientId == thrower || player.isPlayerDead)) continue;
                var enemyCol = h.transform.GetComponent<EnemyAICollisionDetect>();
                if (enemyCol && (!enemyCol.mainScript || enemyCol.mainScript.isEnemyDead || enemyCol.mainScript is GolemAI || enemyCol.mainScript.NetworkObjectId == thrower)) continue;  // golem: invulnerable
                if (!player && !enemyCol) continue;
                // A sphere cast that already overlaps at its start reports point zero, so the
                // splat falls back to the current position.
                Splat(h.point != Vector3.zero ? h.point : from, kind);
                // Each client applies knockback or spit damage only to its own local player.
                if (player && player == GameNetworkManager.Instance?.localPlayerController)
                    if (kind == SpitKind) { player.DamagePlayer(7, true, true, CauseOfDeath.Unknown, 0, false, vel.normalized); SpitHits++; }
                    else Knockback.Toss(player, new Vector3(vel.x, 0, vel.z).normalized * 4, 2f);
                if (Mine && enemyCol)
                {
                    // Blazes get force 1 and everything else gets 0. Exceptions are swallowed so
                    // the projectile is still destroyed.
                    try { enemyCol.mainScript.HitEnemyOnLocalClient(enemyCol.mainScript is BlazeAI ? 1 : 0, vel.normalized, thrower == ulong.MaxValue ? null : GameNetworkManager.Instance.localPlayerController, true, -1); } catch { }
                    Hits++;
                }
                Destroy(gameObject);
                return;
            }
        // 2) terrain: stop at the first block (skip enemy colliders — handled above).
        if (Physics.Raycast(from, step.normalized, out RaycastHit hit, dist + 0.05f, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore) && hit.collider.GetComponentInParent<EnemyAI>() == null)
        {
            Redstone.ServerProjectileHit(hit, false);
            Splat(hit.point, kind);
            Destroy(gameObject);
            return;
        }
        transform.position = from + step;
    }

    private static void Splat(Vector3 at, byte kind)
    {
        if (kind == EggKind)
        {
            for (int i = 0; i < 8; i++)
                Totem.SwirlSpark(at + Random.insideUnitSphere * 0.15f, new Color(0.93f, 0.87f, 0.72f), Random.insideUnitSphere * 1.2f + Vector3.up * 0.8f, 0.05f, 0.5f);
            // The server alone rolls the hatch, so chickens spawn once. Four chickens come up 1 in
            // 256 throws (1/8 × 1/32).
            if (BlockNet.IsServer && Random.Range(0, 8) == 0) Hatch(at, Random.Range(0, 32) == 0 ? 4 : 1);   // 1/8 chance; rarely four
        }
        else if (kind == SpitKind)
        {
            for (int i = 0; i < 6; i++)
                Totem.SwirlSpark(at, new Color(0.92f, 0.92f, 0.88f), Random.insideUnitSphere * 1f, 0.06f, 0.4f);
        }
        else
        {
            Sounds.Play("dig.snow", at, 0.5f, 1.3f, 12f);
            if (BlockWorld.Instance) BlockWorld.Instance.SpawnParticles(Blocks.Snow, at, 6);
        }
    }

    // Hatched eggs spawn chickens where the egg landed.
    public static int Hatched;
    private bool spit;            // llama spit: no mesh, trails small puffs
    private float puff;

    private static void Hatch(Vector3 at, int n)
    {
        if (!ChickenAI.Type || !AnimalCare.BabyOf.TryGetValue(ChickenAI.Type, out EnemyType baby) || !RoundManager.Instance) return;
        Vector3 pos = at;   // ground the spawn point below the hit
        // Starting 0.3 above the impact lets the ray find ground even when the impact lies just
        // inside a surface. If nothing is found, the chickens spawn at the impact point.
        if (Physics.Raycast(at + Vector3.up * 0.3f, Vector3.down, out RaycastHit g, 3 * BlockWorld.S, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore)) pos = g.point;
        for (int i = 0; i < n; i++)
        {
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            RoundManager.Instance.SpawnEnemyGameObject(pos, Random.Range(0f, 360f), -1, baby);
            Hatched++;
        }
    }
}
