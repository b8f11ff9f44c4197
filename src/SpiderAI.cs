using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// <summary>Vanilla hostile spider (Blockbench spider model). Fast and skittish, always hostile in the
    /// dark, but only provoked once hit. Drops string; rarely a spider eye.</summary>
    public class SpiderAI : MinecraftMobAI
    {
        /// <summary>
        /// Clock minutes start at 360 and daylight lasts while below 1140. With 18 hours, a
        /// normalized time of 0.5 gives 0.5*60*18 + 360 = 900, which is daylight. Without a
        /// TimeOfDay instance this counts as dark.
        /// </summary>
        public const string Name = "Spider";
        public static EnemyType Type;
        /// <summary>
        /// ulong.MaxValue matches no player, so nobody counts as provoking it until it is hit.
        /// </summary>
        private ulong provokedBy = ulong.MaxValue;
        private float provokedUntil;
        public static int Leaps;
        public static int Climbs;

        protected override string Sound => "spider";
        protected override float ChaseSpeed => 5.4f;
        protected override float RoamSpeed => 2.2f;
        protected override int Damage => 15;

        private static bool Daylight
        {
            get
            {
                TimeOfDay tod = TimeOfDay.Instance;
                if (tod == null) return false;
                return tod.normalizedTimeOfDay * 60f * tod.numberOfHours + 360f < 1140f;
            }
        }

        /// <summary>
        /// Indoors or at night every player is wanted. Outside by day, only the last player to hit
        /// it is wanted, and only for 30 seconds after that hit.
        /// </summary>
        protected override bool Wants(PlayerControllerB p)
            => !isOutside || !Daylight || (p != null && p.actualClientId == provokedBy && Time.time < provokedUntil);

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // A new hit replaces the provoker and restarts the 30 seconds. Hits with no player
            // never provoke.
            if (playerWhoHit != null) { provokedBy = playerWhoHit.actualClientId; provokedUntil = Time.time + 30f; }
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }

        private float leapUntil = -1f, leapCheck;
        private float hop;

        /// <summary>Servers: a spider about to strike can leap at its target, briefly at full run-up speed.</summary>
        private void LeapTick()
        {
            // Leaps happen only in behaviour state 1 and never while climbing, because a climb
            // moves the body by hand and the agent's speed has no effect then.
            if (currentBehaviourStateIndex != 1 || targetPlayer == null || agent == null || Climbing) return;
            // Distance is measured in blocks, not world units.
            float dist = Vector3.Distance(transform.position, targetPlayer.transform.position) / BlockWorld.S;
            // This must run before the landing reset below, so the boosted speed lasts the full
            // 0.35 s.
            if (Time.time < leapUntil) return;  // mid-air: hold the throttle
            if (leapUntil > 0f) { leapUntil = -1f; agent.speed = ChaseSpeed; }  // landed: back to normal
            // Rolls four times a second. Within 2 to 4 blocks, each roll has an even chance to
            // leap.
            if ((leapCheck -= Time.deltaTime) > 0f) return;
            leapCheck = 0.25f;
            if (dist < 2f || dist > 4f || Random.value >= 0.5f) return;
            leapUntil = Time.time + 0.35f;
            // 5.4 * 2.2 = 11.88 units per second for 0.35 s.
            agent.speed = ChaseSpeed * 2.2f;
            Leaps++;
            // Clients get kind 1, which starts the hop in ReceiveState.
            BlockNet.ServerMobState(NetworkObjectId, 1);
        }

        public override void ReceiveState(byte kind, byte value)
        {
            // The value is ignored. Any kind-1 state restarts a full hop.
            if (kind == 1) hop = 1f;
        }

        private readonly Transform[] legs = new Transform[8];
        private readonly Quaternion[] legRest = new Quaternion[8];
        private float phase;
        private Vector3 last;

        public override void Start()
        {
            base.Start();
            // The legs are named Leg0..Leg7 under a "Model" pivot, the left four first.
            Transform model = transform.Find("Model");
            // A missing leg stays null and is skipped by the gait. Start reads these names and
            // rest poses, so BuildModel must create them under "Model".
            for (int i = 0; i < 8 && model != null; i++) { legs[i] = model.Find("Leg" + i); if (legs[i] != null) legRest[i] = legs[i].localRotation; }
        }

        /// <summary>Hop after a leap, then swing the legs in a gait scaled by the walking speed.</summary>
        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            // Climbing runs on the owner, which moves the transform. Leaping runs on the server,
            // which owns the agent speed.
            if (IsOwner) ClimbTick();
            if (IsServer) LeapTick();
            if (hop > 0f)
            {
                // The hop lasts 1/3 s. sin(hop*PI) peaks at 0.45 blocks when hop is 0.5 and
                // returns to 0 as hop reaches 0, so the model settles back onto its pivot.
                hop = Mathf.Max(0f, hop - Time.deltaTime * 3f);
                Transform model = transform.Find("Model");
                if (model != null) model.localPosition = Vector3.up * Mathf.Sin(hop * Mathf.PI) * 0.45f * BlockWorld.S;
            }
            // Speed comes from this frame's movement. The floor on deltaTime avoids dividing by
            // zero, and the clamp below keeps teleports from spinning the legs.
            float speed = Vector3.Distance(transform.position, last) / Mathf.Max(Time.deltaTime, 0.0001f);
            last = transform.position;
            // The phase advances at no more than 6 * 4 = 24 radians per second.
            phase += Time.deltaTime * Mathf.Clamp(speed, 0f, 6f) * 4f;
            // The swing reaches full size at 2 units per second.
            float amp = Mathf.Clamp01(speed / 2f);
            for (int i = 0; i < 8; i++)
            {
                if (legs[i] == null) continue;
                // Neighbouring legs are half a cycle apart. Each pair (0-1, 2-3, 4-5, 6-7) is
                // offset a further 0.5 rad.
                float swing = Mathf.Sin(phase + (i % 2 == 0 ? 0f : Mathf.PI) + (i / 2) * 0.5f);
                float lift = Mathf.Max(0f, swing);
                // The lift sign flips for the right four so both sides raise outward. The swing is
                // applied on top of the rest pose.
                legs[i].localRotation = Quaternion.Euler(0f, swing * 20f * amp, lift * 12f * amp * (i < 4 ? 1f : -1f)) * legRest[i];
            }
        }

        /// <summary>Whether the spider is climbing off the NavMesh, moved by hand instead of by its agent.</summary>
        public bool Climbing { get; private set; }
        private float climbVy, climbSince;
        private float stuckFor;
        private Vector3 stuckAt;

        private static bool SolidBlock(Vector3 at)
        {
            return BlockWorld.Instance != null && BlockWorld.Instance.IsSolidAt(Ground.KeyOf(Ground.CellOf(at)));
        }

        /// <summary>Top of the block cell directly underfoot, or none if the floor below is open.</summary>
        private static float BlockTopUnder(Vector3 feet)
        {
            // This samples 0.05 blocks below the feet so that standing exactly on a top face finds
            // the block beneath.
            Vector3Int c = Ground.CellOf(feet - Vector3.up * 0.05f * BlockWorld.S);
            // float.MinValue means there is no block underfoot, and callers test against it.
            if (BlockWorld.Instance == null || !BlockWorld.Instance.IsSolidAt(Ground.KeyOf(c))) return float.MinValue;
            // For cell y = 2 with S = 1 this is 3 plus the grid offset.
            return (c.y + 1) * BlockWorld.S + Ground.GridYOffMetres;
        }

        /// <summary>
        /// &amp; binds tighter than |, so the block layer is always included whatever the player
        /// mask holds.
        /// </summary>
        private static int Mask => StartOfRound.Instance.allPlayersCollideWithMask & ~(1 << 3) & ~(1 << 19) | (1 << BlockWorld.SolidLayer);
        private static int Blocks => 1 << BlockWorld.SolidLayer;

        private void ClimbTick()
        {
            // With the agent disabled, no climb starts or ends.
            if (agent == null || !agent.enabled) return;
            bool chasing = currentBehaviourStateIndex == 1 && targetPlayer != null && !targetPlayer.isPlayerDead;
            PlayerControllerB chaseTarget = chasing ? targetPlayer : null;
            Vector3 pos = transform.position;
            // Start climbing when the target stands on blocks above us, or when we're stuck against a wall toward it.
            if (!Climbing)
            {
                // The stuck timer only counts while chasing.
                if (chaseTarget == null) { stuckFor = 0f; return; }
                Vector3 d = chaseTarget.transform.position - pos;
                float above = d.y;
                d.y = 0f;
                // This 12 is in world units, unlike the block-scaled limits below.
                if (d.magnitude > 12f) { stuckFor = 0f; return; }
                // Moving more than 0.2 units (the square root of 0.04) resets the stuck timer.
                // Otherwise it keeps counting.
                if ((pos - stuckAt).sqrMagnitude > 0.04f) { stuckAt = pos; stuckFor = 0f; }
                else stuckFor += Time.deltaTime;
                // The target must be at least 0.9 blocks up, within 1.8 blocks across, and
                // standing on a block no more than about 1.3 blocks below its feet.
                bool targetOnBlockAbove = above > 0.9f * BlockWorld.S && d.magnitude < 1.8f * BlockWorld.S
                           && Physics.Raycast(chaseTarget.transform.position + Vector3.up * 0.2f, Vector3.down, 1.5f * BlockWorld.S, Blocks, QueryTriggerInteraction.Ignore);
                // The spider must be stuck for 0.8 s and find a block within 0.8 blocks ahead at
                // 0.35 blocks height.
                bool blocked = stuckFor > 0.8f && d.magnitude > 1.2f
                              && Physics.SphereCast(pos + Vector3.up * 0.35f * BlockWorld.S, 0.25f * BlockWorld.S, d.normalized, out RaycastHit _, 0.8f * BlockWorld.S, Blocks, QueryTriggerInteraction.Ignore);
                if (!targetOnBlockAbove && !blocked) return;
                Climbing = true; Climbs++;
                climbVy = 0f; climbSince = Time.time;
                // The agent stops moving the transform while the code below does it by hand. Warp
                // re-syncs the agent at release.
                agent.updatePosition = false;
                agent.updateRotation = false;
            }
            float dt = Time.deltaTime, S = BlockWorld.S;
            Vector3 toward = Vector3.zero;
            float targetAbove = 0f;
            if (chaseTarget != null)
            {
                Vector3 d = chaseTarget.transform.position - pos;
                targetAbove = d.y;
                d.y = 0f;
                // Within 0.6 units there is no direction, so the spider neither walks nor sees a
                // wall.
                if (d.magnitude > 0.6f) toward = d.normalized;
            }
            else if (NavMesh.SamplePosition(pos, out NavMeshHit near, 8f * S, agent.areaMask))
            {
                Vector3 d = near.position - pos;
                d.y = 0f;
                if (d.magnitude > 0.3f) toward = d.normalized;
            }
            bool faceWall = toward != Vector3.zero
                            && SolidBlock(pos + toward * 0.55f * S + Vector3.up * 0.1f * S);
            // Wall scrabbling is limited to the first 8 s of a climb. After that it walks or falls
            // instead.
            if (faceWall && Time.time - climbSince < 8f)
            {
                // Scrabble straight up that wall.
                pos.y += 4f * S * dt;
                climbVy = 0f;
            }
            else
            {
                // Walk toward the target, then drop down to whatever floor is found.
                Vector3 next = pos + toward * ChaseSpeed * 0.7f * dt;
                if (!SolidBlock(next + Vector3.up * 0.1f * S)) pos = next;  // ease off a wall we can't crest
                // Snap onto the top of the block underfoot while close to it.
                float want = BlockTopUnder(pos);
                // Snapping works from 0.3 blocks below the top to 0.25 blocks above it.
                if (want > float.MinValue && pos.y - want < 0.25f * S && pos.y - want > -0.3f * S)
                {
                    pos.y = want;
                    climbVy = 0f;
                }
                else if (Physics.Raycast(pos + Vector3.up * 0.5f * S, Vector3.down, out RaycastHit hit,
                    0.5f * S + Mathf.Max(0.05f, -climbVy * dt), Mask, QueryTriggerInteraction.Ignore))
                {
                    // Land on the floor the ray finds, unless it lies below the block top; then keep falling.
                    if (want == float.MinValue || hit.point.y >= want - 0.01f) { pos.y = hit.point.y; climbVy = 0f; }
                    else { climbVy -= 20f * dt; pos.y += climbVy * dt; }
                }
                else
                {
                    // Gravity here is 20 units/s², not scaled by block size.
                    climbVy -= 20f * dt;
                    pos.y += climbVy * dt;
                }
            }
            transform.position = pos;
            if (toward != Vector3.zero)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toward), 540f * dt);
            // Release once the player is not well above us and the NavMesh floor right here is level with us
            // - or if the climb runs much longer than any climb should.
            bool landed = climbVy == 0f && !faceWall;
            NavMeshHit hitMesh = default;
            // Release needs the target no more than 0.5 blocks above, or the climb to be over 12 s
            // old. It also needs NavMesh within 0.6 blocks whose height is within 0.4 blocks.
            bool nav = landed && (chaseTarget == null || targetAbove < 0.5f * S || Time.time - climbSince > 12f)
                       && NavMesh.SamplePosition(pos, out hitMesh, 0.6f * S, agent.areaMask)
                       && Mathf.Abs(hitMesh.position.y - pos.y) < 0.4f * S;
            // After 20 s the spider is released onto any NavMesh within 10 blocks, even in
            // mid-air.
            if (!nav && Time.time - climbSince > 20f && NavMesh.SamplePosition(pos, out hitMesh, 10f * S, agent.areaMask)) nav = true;
            if (nav)
            {
                // Warp comes before updatePosition is turned back on, so the agent does not pull
                // the body back to its old position.
                agent.Warp(hitMesh.position);
                agent.updatePosition = true;
                agent.updateRotation = true;
                Climbing = false;
                // Resetting stuckAt here makes the next stuck check start fresh from the release
                // point.
                stuckFor = 0f; stuckAt = hitMesh.position;
            }
        }

        protected override void ServerDrops(Vector3 at)
        {
            // The max of the int overload is exclusive, so this gives 0, 1 or 2 string, and 0
            // drops none.
            int drop = Random.Range(0, 3);
            if (drop > 0 && ModItems.ByKey.TryGetValue("string", out Item str)) ModItems.ServerSpawnStack(str, drop, at);
            if (KilledByPlayer && Random.value < 0.33f && ModItems.ByKey.TryGetValue("spider_eye", out Item eye)) ModItems.ServerSpawnStack(eye, 1, at);
        }

        /// <summary>Registers the spider when its rarity is set, and the spider jockey with it.</summary>
        public static void Register()
        {
            // A rarity of zero or less also skips registering the jockey.
            if (Plugin.SpiderRarity.Value <= 0) return;
            Type = Register<SpiderAI>(Name, Name, "Fast; drops string", Plugin.SpiderRarity.Value,
                3, 1.1f, 3, 2.2f, BuildModel, outside: false, size: 0.8f, anywhere: false);
            SpiderJockeyAI.Register();
        }

        /// <summary>A 1% chance that a spawn becomes a spider jockey instead.</summary>
        protected override EnemyType ReplaceWith() => Random.value < 0.01f ? SpiderJockeyAI.Type : null;

        /// <summary>Head, neck and body cuboids, an optional glowing eye overlay, and eight legs
        /// (the left four first, then the right four).</summary>
        public static void BuildModel(Transform parent)
        {
            // One model pixel: 1/16 of a block times 0.8. With S = 1 that is 0.05.
            float u = 0.0625f * BlockWorld.S * 0.8f;
            // Materials are static and built once for every spider.
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Spider", "entity/spider/spider",
                new Color(0.25f, 0.2f, 0.18f));
            EntityModels.Part(parent, "Head", new Vector3(0, 9, 7), new Vector3(8, 8, 8), 32, 4, u, sharedMat);
            EntityModels.Part(parent, "Neck", new Vector3(0, 9, 0), new Vector3(6, 6, 6), 0, 0, u, sharedMat);
            EntityModels.Part(parent, "Body", new Vector3(0, 9, -9), new Vector3(10, 8, 12), 0, 12, u, sharedMat);
            // A missing eye texture leaves eyesMat null, so the texture lookup is repeated on each
            // build.
            if (eyesMat == null) eyesMat = EyesMaterial();
            // The overlay is 0.04 pixels larger and 0.02 further forward so it draws over the head
            // faces.
            if (eyesMat != null) EntityModels.Part(parent, "Eyes", new Vector3(0, 9, 7.02f), new Vector3(8.04f, 8.04f, 8.04f), 32, 4, u, eyesMat);
            // Fan angles run from the front pair to the back pair.
            float[] spread = { 45f, 22.5f, -22.5f, -45f };
            for (int i = 0; i < 8; i++)
            {
                bool left = i < 4;
                int pair = i % 4;
                Transform leg = new GameObject("Leg" + i).transform;
                leg.SetParent(parent, false);
                // Legs sit 4 pixels out on each side, with pairs at z = 1, 0, -1 and -2 pixels.
                leg.localPosition = new Vector3(left ? -4f : 4f, 9, 1 - pair) * u;
                float swing = left ? spread[pair] : -spread[pair];
                // The front and back pairs rise 40 degrees and the middle pairs 33.
                float lift = pair == 0 || pair == 3 ? 40f : 33f;
                leg.localRotation = Quaternion.Euler(0f, swing, left ? lift : -lift);
                // The cuboid is centred 7 pixels outward, so the leg pivots at its inner end.
                EntityModels.Part(leg, "Leg", new Vector3(left ? -7f : 7f, 0f, 0f), new Vector3(16, 2, 2), 18, 0, u, sharedMat);
            }
        }

        private static Material sharedMat, eyesMat;

        /// <summary>Emissive material for the eye overlay, or none when the eye texture is missing.</summary>
        private static Material EyesMaterial()
        {
            if (McAssets.LoadTexture("entity/spider_eyes") == null) return null;
            Material m = EntityModels.Material("LMC_SpiderEyes", "entity/spider_eyes", new Color(0, 0, 0, 0));
            UnityEngine.Rendering.HighDefinition.HDMaterial.SetEmissiveIntensity(
                m, ArmorModels.AmbientEV + 7f, UnityEditor.Rendering.HighDefinition.EmissiveIntensityUnit.EV100);
            return m;
        }
    }
}
