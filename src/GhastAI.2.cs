using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;

namespace LethalMinecraft
{
    // Ghasts, which float a little under the Nether ceiling, turn to face whoever they hunt and
    // spit fireballs at them from within ShootRange while they can see them. Having lost sight of
    // their target for a while, they move to a spot with a clear view. Killed, they drop some
    // gunpowder and sometimes a ghast tear.
    public class GhastAI : MinecraftMobAI
    {
        public const string Name = "Ghast";
        public static EnemyType Type;
        public const float ShootRange = 28, Size = 1.9f;

        float sway, nextShot = 4, chargeAt = -1;
        Transform body;
        readonly List<Transform> tentacles = new List<Transform>();
        public static int Shots;

        protected override string Sound => "ghast";
        protected override float SightRange => ShootRange;
        protected override float ChaseSpeed => 2.6f;
        protected override float RoamSpeed => 1.4f;
        protected override int Damage => 0; // the fireball is the attack
        public override void Start()
        {
            base.Start();
            var model = transform.Find("Model");
            if (model != null)
            {
                body = model.Find("Body");
                foreach (Transform t in model)
                    if (t.name.StartsWith("Tentacle")) tentacles.Add(t);
            }
            if (agent != null)
            {
                agent.stoppingDistance = 9;
                agent.baseOffset = 1;
            }
        }

        static bool ClearLine(Vector3 a, Vector3 b)
            => !Physics.Linecast(a, b, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // Any state but chasing drops the lookout so a later chase starts a fresh search.
            if (isEnemyDead || !IsServer || targetPlayer == null || currentBehaviourStateIndex != 1)
            {
                if (lookout.HasValue && agent != null) agent.stoppingDistance = 9;
                lookout = null;
                return;
            }

            var head = targetPlayer.gameplayCamera.transform.position;
            var seen = ClearLine(eye.position, head);
            // Grows by one AI interval per unseen tick and resets on any clear line.
            unseenFor = seen ? 0 : unseenFor + AIIntervalTime;

            // Out of sight for a while, it heads for a spot from which the target's head can be
            // seen, picking a new one every few seconds until it has a view again.
            if (seen)
            {
                // Restores the normal stopping distance once it can see again.
                if (lookout.HasValue) { lookout = null; agent.stoppingDistance = 9; }
            }
            else if (unseenFor > 1.5f && agent != null && agent.enabled
                     && !DevNoReposition)
            {
                // A lookout is replaced after six seconds even if still unreached, in case it
                // never gives a view.
                if (!lookout.HasValue || Time.time > lookoutUntil)
                {
                    lookout = FindLookout(head);
                    lookoutUntil = Time.time + 6;
                    if (lookout.HasValue) Repositions++;
                }
                if (lookout.HasValue)
                {
                    movingTowardsTargetPlayer = false;
                    // Close stopping distance so it actually reaches the lookout instead of
                    // halting nine units short.
                    agent.stoppingDistance = 0.5f;
                    SetDestinationToPosition(lookout.Value, false);
                }
            }
            // While charging no new shot is started; Update fires it and clears chargeAt.
            if (chargeAt > 0) return;
            float dist = Vector3.Distance(transform.position, targetPlayer.transform.position);
            if (Time.time >= nextShot && dist <= ShootRange && seen)
            {
                // The shot leaves one second after the charge sound, fired from Update.
                chargeAt = Time.time + 1f;
                BlockNet.ServerSound(transform.position + Vector3.up * Size, "ghast.charge", 1f, 1f);
            }
        }

        public static int Repositions;
        public static bool DevNoReposition;
        float unseenFor;
        Vector3? lookout;
        float lookoutUntil;

        // A spot on the nav mesh, near the target's head or near the ghast, that is not too close
        // to the head, from which the head can be seen at the ghast's height, and that a complete
        // path leads to.
        Vector3? FindLookout(Vector3 head)
        {
            // Measured from where the agent is projected onto, not the transform.
            float height = eye.position.y - (transform.position.y - agent.baseOffset);
            var tried = new NavMeshPath();
            for (int i = 0; i < 24; i++)
            {
                var d = Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward;
                // Even tries sample around the head, odd tries around the ghast, so both near and
                // far spots are tried.
                var around = i % 2 == 0 ? head + d * Random.Range(5f, 15f)
                    : transform.position + d * Random.Range(3f, 10f);
                if (!NavMesh.SamplePosition(around, out var hit, 4, agent.areaMask)) continue;
                // Spots within four units of the head are rejected.
                if (Vector3.Distance(hit.position, head) < 4) continue;
                // The view is tested at the ghast's floating height, not from the ground point.
                if (!ClearLine(hit.position + Vector3.up * height, head)) continue;
                if (!agent.CalculatePath(hit.position, tried)
                    || tried.status != NavMeshPathStatus.PathComplete) continue;
                return hit.position;
            }
            return null;
        }

        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            sway += Time.deltaTime * 2;
            for (int i = 0; i < tentacles.Count; i++)
                tentacles[i].localRotation = Quaternion.Euler(
                    12 * Mathf.Sin(sway + i * 0.7f), 0, 8 * Mathf.Cos(sway * 0.8f + i));
            // The body faces the way it is drifting between targets, and faces whoever it is
            // hunting while it hunts.
            if (IsOwner && agent != null && agent.enabled)
            {
                // Floats a little under whatever ceiling is above it, within limits.
                float room = Physics.Raycast(transform.position - Vector3.up * agent.baseOffset + Vector3.up * 0.2f,
                    Vector3.up, out var above, 12, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore) ? above.distance : 12;
                agent.baseOffset = Mathf.MoveTowards(agent.baseOffset,
                    Mathf.Clamp(room - 3.5f - 0.3f, 0.2f, 4.5f), Time.deltaTime * 1.5f);
                var chasing = currentBehaviourStateIndex == 1 && targetPlayer != null;
                // The agent stops steering rotation while chasing so the manual turn below is not
                // overwritten.
                agent.updateRotation = !chasing;
                if (chasing)
                {
                    // Horizontal only: over a player's rig it reads a slight climb otherwise.
                    var look = targetPlayer.transform.position - transform.position;
                    look.y = 0;
                    if (look.sqrMagnitude > 0.01f)
                    {
                        // Half a turn a second.
                        transform.rotation = Quaternion.RotateTowards(
                            transform.rotation, Quaternion.LookRotation(look), 180 * Time.deltaTime);
                    }
                }
            }
            if (IsServer && chargeAt > 0 && Time.time >= chargeAt)
            {
                chargeAt = -1;
                // The next charge can start three to five seconds after this shot, whether or not
                // it fired.
                nextShot = Time.time + Random.Range(3f, 5f);
                if (targetPlayer != null && !targetPlayer.isPlayerDead)
                {
                    // Fired from the front of the body, aimed half a unit under the target's
                    // camera.
                    var from = transform.position + Vector3.up * 2.55f + transform.forward * 1.14f;
                    BlockNet.ServerFireball(from,
                        (targetPlayer.gameplayCamera.transform.position + Vector3.down * 0.5f - from).normalized, true);
                    Shots++;
                }
            }
        }

        public override void OnCollideWithPlayer(Collider other) { } // ranged mob

        protected override void ServerDrops(Vector3 at)
        {
            // Zero to two gunpowder; zero spawns nothing.
            int powder = Random.Range(0, 3);
            if (powder > 0 && ModItems.ByKey.TryGetValue("gunpowder", out var it)) ModItems.ServerSpawnStack(it, powder, at);
            if (Random.value < 0.5f && ModItems.ByKey.TryGetValue("ghast_tear", out var tear)) ModItems.ServerSpawnStack(tear, 1, at);
        }

        public static void Register()
        {
            if (!Plugin.NetherGhasts.Value) return;
            Type = Register<GhastAI>(Name, Name, "Spits exploding fireballs",
                MinLevel: 0, MaxSpanwCount: 3, StartingSpeed: 3.5f, PowerLevel: 3,
                RoamSpeed: 1.4f, BuildModel: BuildModel, IsOutside: false, size: Size, DoReturn: false);
        }

        // A 16-pixel cube body with nine tentacles of 8 to 14 pixels hanging under it, all sharing
        // one texture (see EntityModels.Guide).
        static Material sharedMat;
        static void BuildModel(Transform parent)
        {
            const float s = 0.11875f;
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Ghast", "entity/ghast/ghast", new Color(0.95f, 0.95f, 0.95f));
            bool hd = sharedMat.mainTexture != null && sharedMat.mainTexture.width >= 128;
            int scale = hd ? 2 : 1;
            // The body's centre sits 22px up.
            EntityModels.Part(parent, "Body", new Vector3(0, 22, 0), new Vector3(16, 16, 16), 0, 0, s, sharedMat, inflate:19, perPixel:scale);
            // Fixed seed, so every ghast gets the same tentacle lengths.
            var rng = new System.Random(1847);
            for (int i = 0; i < 9; i++)
            {
                float x = ((i % 3 - i / 3 % 2 * 0.5f + 0.25f) / 2 * 2 - 1) * 5, z = (i / 3 / 2f * 2 - 1) * 5;
                // Lengths 8 to 14 pixels.
                int len = rng.Next(7) + 8;
                var t = new GameObject("Tentacle" + i).transform;
                t.SetParent(parent, false);
                t.localPosition = new Vector3(x, 22 - 7.8f, z) * s;
                EntityModels.Part(t, "T", new Vector3(0, -len / 2f, 0), new Vector3(2, len, 2), 0, 0, s, sharedMat, inflate:19, perPixel:scale);
            }
        }
    }
}
