/*
 * Simulates a thrown snowball as a small sprite object that falls under constant gravity and
 * sweeps a sphere along each frame's step to find players or monsters, stopping on solid geometry
 * otherwise. Throw spends one held item, unless in creative, and passes the launch to BlockNet;
 * Launch builds the object with its velocity and thrower id; Update moves it until it hits
 * something or its lifetime ends. Only the owning side applies monster damage and counts Hits.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    // A thrown snowball: a flying cutout sprite that splats on what it hits.
    // Simulated on every client; only the thrower's side scores monster hits.
    public class Snowball : MonoBehaviour
    {
        public const float Speed = 18f;
        public const float Gravity = 9f;
        public const float Life = 4f;
        public static int Hits;

        Vector3 vel;
        float age;
        ulong thrower;

        // Launch velocity that reaches the target under gravity, with a flight
        // time set by Speed.
        public static Vector3 Aim(Vector3 from, Vector3 to)
        {
            // Flight time is distance over Speed, floored at 0.2 s so very close targets don't get
            // huge velocities; a target 9 m away gives t = 0.5.
            float t = Mathf.Max(0.2f, Vector3.Distance(from, to) / Speed);
            Vector3 v = (to - from) / t;
            // Adds back the height gravity takes away over t, so the arc ends on the target: with
            // t = 0.5, v.y gains 0.5 * 9 * 0.5 = 2.25.
            v.y += 0.5f * Gravity * t;
            return v;
        }

        public static void Throw(PlayerControllerB p)
        {
            // Outside creative mode the throw is dropped when no item could be taken from the held
            // slot.
            if (!GameModes.LocalCreative && Inventory.Take(p, p.currentItemSlot, 1) == null) return;
            Transform cam = p.gameplayCamera.transform;
            // Starts half a metre ahead of the camera, with a small upward boost on top of full
            // Speed.
            BlockNet.RequestSnowball(cam.position + cam.forward * 0.5f,
                cam.forward * Speed + Vector3.up * 1.5f);
        }

        public static void Launch(Vector3 from, Vector3 vel, ulong thrower)
        {
            var go = new GameObject("LMC_Snowball");
            go.transform.position = from;
            var s = go.AddComponent<Snowball>();
            s.vel = vel;
            s.thrower = thrower;

            var model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.transform.localScale = Vector3.one * 0.3f;
            model.AddComponent<MeshFilter>().sharedMesh =
                MeshBuilder.ExtrudedSprite(Atlas.Tiles.ContainsKey("item_snowball") ? "item_snowball" : "item_bone_meal");
            Renderer r = model.AddComponent<MeshRenderer>();
            r.sharedMaterial = Atlas.Cutout;
            Atlas.NoDecals(r);
            Sounds.Play("snowball.throw", from, 0.6f, Random.Range(0.9f, 1.1f), vol2dMax: 16f);
        }

        /// <summary>
        /// A thrower of ulong.MaxValue belongs to the server; otherwise only the client with the
        /// matching id owns the snowball.
        /// </summary>
        bool Mine =>
            thrower == ulong.MaxValue ? BlockNet.IsServer : (GameNetworkManager.Instance?.localPlayerController?.actualClientId == thrower);

        void Update()
        {
            age += Time.deltaTime;
            // Checked before moving, so after Life seconds the snowball vanishes even if it never
            // hit anything.
            if (age > Life) { Destroy(gameObject); return; }

            float dt = Time.deltaTime;
            vel += Vector3.down * Gravity * dt;

            Vector3 pos = transform.position;
            Vector3 step = vel * dt;
            float dist = step.magnitude;
            // Skips the sweep for a near-zero step, which would otherwise divide by zero.
            if (dist > 0.0001f)
            {
                RaycastHit[] hits = Physics.SphereCastAll(pos, 0.18f, step / dist, dist,
                    1084754248, QueryTriggerInteraction.Collide);
                foreach (var h in hits)
                {
                    if (!h.transform.TryGetComponent(out IHittable hittable)) continue;
                    // Ignore the thrower and dead players.
                    var player = h.transform.GetComponent<PlayerControllerB>();
                    if (player != null && (player.actualClientId == thrower || player.isPlayerDead)) continue;
                    // Monsters only — never golems (the snowball is an anti-monster tool).
                    var enemyHit = h.transform.GetComponent<EnemyAICollisionDetect>();
                    // Colliders with no main script, dead monsters and golems are all passed
                    // through.
                    if (enemyHit != null && (enemyHit.mainScript == null || enemyHit.mainScript.isEnemyDead || enemyHit.mainScript is GolemAI)) continue;
                    if (player == null && enemyHit == null) continue;
                    // A zero hit point, which Unity reports for colliders already overlapping at
                    // the start of the cast, falls back to the current position.
                    Splat(h.point != Vector3.zero ? h.point : pos);
                    if (player != null && player == GameNetworkManager.Instance?.localPlayerController)
                        Knockback.Toss(player, new Vector3(vel.x, 0, vel.z).normalized * 4f, 2f);
                    if (Mine && enemyHit != null)
                    {
                        // Blazes take 1 damage and other monsters 0; any exception is swallowed so
                        // the snowball is still destroyed.
                        try { enemyHit.mainScript.HitEnemyOnLocalClient(enemyHit.mainScript is BlazeAI ? 1 : 0, vel.normalized,
                            thrower == ulong.MaxValue ? null : GameNetworkManager.Instance.localPlayerController, true, -1); } catch { }
                        Hits++;
                    }
                    Destroy(gameObject);
                    return;
                }
            }
            // The ray reaches slightly past the step, and colliders under an EnemyAI are excluded
            // so monsters are handled only by the sweep above.
            if (Physics.Raycast(pos, step.normalized, out RaycastHit wall, dist + 0.05f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault | 1 << BlockWorld.SolidLayer,
                QueryTriggerInteraction.Ignore)
                && wall.collider.GetComponentInParent<EnemyAI>() == null)
            {
                Redstone.ServerProjectileHit(wall, false);
                Splat(wall.point);
                Destroy(gameObject);
                return;
            }
            // Reached only when nothing was hit this frame.
            transform.position = pos + step;
        }

        static void Splat(Vector3 at)
        {
            Sounds.Play("dig.snow", at, 0.5f, 1.3f);
            if (BlockWorld.Instance != null)
                BlockWorld.Instance.SpawnParticles(Blocks.Snow, at, 6);
        }
    }
}
