/*
 * Two enemy behaviours built on MinecraftMobAI: a spider that chases and climbs, and a squid that
 * swims. The spider animates its eight legs every frame. On the owner it also watches for a chased
 * player up a shaft or for being stuck against a block; it then turns off the NavMeshAgent's
 * position and rotation updates, moves its transform by hand, and warps back onto the navmesh once
 * it lands. The squid keeps to the bounds of the water volume it spawned in and moves in pulsed
 * strokes. A Harmony postfix on level generation makes the server wait 8 s and then spawn squid
 * into large enough water volumes. Both types build block-style models from parts with shared
 * static materials and spawn item drops on the server.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEditor.Rendering.HighDefinition;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

namespace LethalMinecraft
{
    public class SpiderAI : MinecraftMobAI
    {
        public const string Name = "Spider";

        public static EnemyType Type;
        /// <summary>
        /// Counts climb starts across all spiders; the shown code only increments it.
        /// </summary>
        public static int Climbs;

        protected override string Sound => "spider";
        protected override float ChaseSpeed => 5.4f;
        protected override float RoamSpeed => 2.2f;
        protected override int Damage => 15;
        /// <summary>
        /// True while ClimbTick, not the NavMeshAgent, drives the transform.
        /// </summary>
        public bool Climbing { get; private set; }
        /// <summary>
        /// climbVy is the vertical fall speed while climbing, climbSince the Time.time the climb
        /// began, and stuckFor how long the spider has stayed within 0.2 units of stuckAt.
        /// </summary>
        private float climbVy, climbSince, stuckFor;
        private Vector3 stuckAt;

        public override void Start()
        {
            // Caches the Leg0..Leg7 children, matching the names BuildModel gives, and stores each
            // rest rotation so the animation swings relative to it.
            base.Start();
            Transform model = transform.Find("Model");
            for (int i = 0; i < 8 && model != null; i++)
            {
                legs[i] = model.Find("Leg" + i);
                if (legs[i] != null) legRest[i] = legs[i].localRotation;
            }
        }

        private readonly Transform[] legs = new Transform[8];
        private readonly Quaternion[] legRest = new Quaternion[8];
        private float phase;
        private Vector3 last;

        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            // Only the owner runs the climbing logic.
            if (IsOwner) ClimbTick();

            // Speed comes from the frame's displacement, so it also covers hand-driven climbing;
            // the Max guards against a zero deltaTime. Example: 0.05 units moved in 0.02 s gives
            // 2.5 units/s, advancing phase by 0.02 × 2.5 × 4 = 0.2 rad, with gait clamped to 1.
            float speed = Vector3.Distance(transform.position, last) / Mathf.Max(Time.deltaTime, 0.0001f);
            last = transform.position;
            phase += Time.deltaTime * Mathf.Clamp(speed, 0, 6f) * 4f;
            float gait = Mathf.Clamp01(speed / 2f);
            for (int i = 0; i < 8; i++)
            {
                if (legs[i] == null) continue;
                // Even and odd legs are half a cycle apart, and each pair (i / 2) lags the
                // previous one by 0.5 rad.
                float s = Mathf.Sin(phase + (i % 2 == 0 ? 0 : Mathf.PI) + (i / 2) * 0.5f);
                // Yaw swings up to ±20° and lift uses only the positive half of the sine, up to
                // 12°. The lift's sign flips for legs 4–7, the right side in BuildModel. Both
                // scale with gait, so a still spider returns to its rest pose.
                legs[i].localRotation = Quaternion.Euler(0, s * 20 * gait, Mathf.Max(0, s) * 12 * gait * (i < 4 ? 1 : -1)) * legRest[i];
            }
        }

        private static bool SolidBlock(Vector3 at) =>
            BlockWorld.Instance != null && BlockWorld.Instance.IsSolidAt(Ground.KeyOf(Ground.CellOf(at)));

        /// <summary>
        /// Returns the top height of the solid cell just below the feet, or float.MinValue when
        /// there is none. Example: a solid cell at y = 3 gives 4 × BlockWorld.S +
        /// Ground.GridYOffMetres.
        /// </summary>
        private static float BlockTopUnder(Vector3 feet)
        {
            // Probes 0.05 × BlockWorld.S under the feet, so standing exactly on a block top still
            // finds that block.
            Vector3Int cell = Ground.CellOf(feet - Vector3.up * 0.05f * BlockWorld.S);
            if (BlockWorld.Instance == null || !BlockWorld.Instance.IsSolidAt(Ground.KeyOf(cell))) return float.MinValue;
            return (cell.y + 1) * BlockWorld.S + Ground.GridYOffMetres;
        }

        /// <summary>
        /// Clears layers 3 and 19 from the player-collide mask and adds the solid block layer; used
        /// for the ground raycast while climbing.
        /// </summary>
        private static int Mask => (StartOfRound.Instance.allPlayersCollideWithMask & ~(1 << 3) & ~(1 << 19)) | (1 << BlockWorld.SolidLayer);
        private static int Blocks => 1 << BlockWorld.SolidLayer;

        /// <summary>Climbs when the chased player is up a shaft right above it, or when it is stuck against a block.</summary>
        private void ClimbTick()
        {
            // The start check and the movement both need the agent: areaMask for sampling, and
            // Warp to hand control back.
            if (agent == null || !agent.enabled) return;
            // There is a target only while chasing a living player; otherwise a climb heads back
            // to the navmesh.
            PlayerControllerB target = currentBehaviourStateIndex == (int)State.Chase && targetPlayer != null && !targetPlayer.isPlayerDead ? targetPlayer : null;
            Vector3 pos = transform.position;

            if (!Climbing)
            {
                if (target == null) { stuckFor = 0f; return; }
                Vector3 toT = target.transform.position - pos;
                float dy = toT.y;
                toT.y = 0;
                // Beyond 12 units of horizontal distance no climb starts, and the stuck timer is
                // cleared.
                if (toT.magnitude > 12f) { stuckFor = 0f; return; }

                // Moving more than 0.2 units (sqrMagnitude 0.04) re-anchors stuckAt and restarts
                // the timer.
                if ((pos - stuckAt).sqrMagnitude > 0.04f) { stuckAt = pos; stuckFor = 0f; }
                else stuckFor += Time.deltaTime;
                // A shaft is a player more than 0.9 × BlockWorld.S above, horizontally within 1.8
                // × BlockWorld.S, standing on a solid block found within 1.5 × BlockWorld.S below
                // them.
                bool shaft = dy > 0.9f * BlockWorld.S && toT.magnitude < 1.8f * BlockWorld.S
                    && Physics.Raycast(target.transform.position + Vector3.up * 0.2f, Vector3.down, 1.5f * BlockWorld.S, Blocks, QueryTriggerInteraction.Ignore);
                // A wall is being stuck over 0.8 s while more than 1.2 units from the player, with
                // a block hit by a sphere cast toward them within 0.8 × BlockWorld.S.
                bool wall = stuckFor > 0.8f && toT.magnitude > 1.2f && Physics.SphereCast(pos + Vector3.up * 0.35f * BlockWorld.S, 0.25f * BlockWorld.S, toT.normalized, out _, 0.8f * BlockWorld.S, Blocks, QueryTriggerInteraction.Ignore);
                if (!shaft && !wall) return;
                Climbing = true;
                Climbs++;
                climbVy = 0f;
                climbSince = Time.time;
                // Turning off agent updates hands the transform to the code below until the
                // landing step turns them back on.
                agent.updatePosition = false;
                agent.updateRotation = false;
            }

            float dt = Time.deltaTime;
            float S = BlockWorld.S;
            Vector3 dir = Vector3.zero;
            float treeDy = 0f;
            if (target != null)
            {
                Vector3 toT = target.transform.position - pos;
                treeDy = toT.y;
                toT.y = 0;
                // Moves horizontally toward the player; within 0.6 units dir stays zero and the
                // spider only settles vertically.
                if (toT.magnitude > 0.6f) dir = toT.normalized;
            }
            else if (NavMesh.SamplePosition(pos, out NavMeshHit near, 8f * S, agent.areaMask))
            {
                // Without a target it heads to the nearest navmesh point within 8 × BlockWorld.S.
                Vector3 toN = near.position - pos;
                toN.y = 0;
                if (toN.magnitude > 0.3f) dir = toN.normalized;
            }

            // Probes a point 0.55 × BlockWorld.S ahead and slightly above the feet; a zero dir
            // never counts as a wall.
            bool wallAhead = dir != Vector3.zero && SolidBlock(pos + dir * 0.55f * S + Vector3.up * 0.1f * S);
            // Ascends at 4 × BlockWorld.S per second, but only in the first 8 s of a climb; after
            // that it walks or falls instead.
            if (wallAhead && Time.time - climbSince < 8f)
            {
                pos.y += 4f * S * dt;
                climbVy = 0f;
            }
            else
            {
                // Moves at 70% of ChaseSpeed, 3.78 units/s; the step is dropped if it would end
                // inside a block.
                Vector3 next = pos + dir * ChaseSpeed * 0.7f * dt;
                if (!SolidBlock(next + Vector3.up * 0.1f * S)) pos = next;

                float blockTop = BlockTopUnder(pos);
                // Snaps onto a block top that is up to 0.25 × BlockWorld.S below the feet or 0.3 ×
                // BlockWorld.S above them.
                if (blockTop > float.MinValue && pos.y - blockTop < 0.25f * S && pos.y - blockTop > -0.3f * S)
                { pos.y = blockTop; climbVy = 0f; }
                else if (Physics.Raycast(pos + Vector3.up * 0.5f * S, Vector3.down, out RaycastHit gh, 0.5f * S + Mathf.Max(0.05f, -climbVy * dt), Mask, QueryTriggerInteraction.Ignore)
                    && (blockTop == float.MinValue || gh.point.y >= blockTop - 0.01f))
                { pos.y = gh.point.y; climbVy = 0f; }
                else { climbVy -= 20f * dt; pos.y += climbVy * dt; }
            }

            transform.position = pos;
            // Turns toward dir at up to 540° per second.
            if (dir != Vector3.zero) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), 540f * dt);

            // Lands once it stands on the navmesh; after 20 s it is put back on the nearest navmesh regardless.
            bool grounded = climbVy == 0f && !wallAhead;
            NavMeshHit hit = default;
            // Landing needs zero fall speed and no wall ahead. The player must be absent, less
            // than 0.5 × BlockWorld.S above, or the climb older than 12 s. A navmesh point within
            // 0.6 × BlockWorld.S must also lie within 0.4 × BlockWorld.S in height.
            bool land = grounded
                && (target == null || treeDy < 0.5f * S || Time.time - climbSince > 12f)
                && NavMesh.SamplePosition(pos, out hit, 0.6f * S, agent.areaMask)
                && Mathf.Abs(hit.position.y - pos.y) < 0.4f * S;
            if (!land && Time.time - climbSince > 20f && NavMesh.SamplePosition(pos, out hit, 10f * S, agent.areaMask)) land = true;
            if (!land) return;

            // Warp syncs the agent to the landing point before updates resume; setting stuckAt
            // there starts the stuck timer fresh.
            agent.Warp(hit.position);
            agent.updatePosition = true;
            agent.updateRotation = true;
            Climbing = false;
            stuckFor = 0f;
            stuckAt = hit.position;
        }

        protected override void ServerDrops(Vector3 at)
        {
            // Integer Range excludes its maximum, so 0–2 string; a zero roll spawns none. A spider
            // eye drops on about a third of deaths.
            int n = UnityEngine.Random.Range(0, 3);
            if (n > 0 && ModItems.ByKey.TryGetValue("string", out Item s)) ModItems.ServerSpawnStack(s, n, at);
            if (UnityEngine.Random.value < 0.33f && ModItems.ByKey.TryGetValue("spider_eye", out Item e)) ModItems.ServerSpawnStack(e, 1, at);
        }

        public static void Register()
        {
            // A rarity of zero or below registers neither the spider nor, through this method, the
            // jockey.
            if (Plugin.SpiderRarity.Value <= 0) return;
            Type = Register<SpiderAI>(Name, Name, "Fast; drops string", Plugin.SpiderRarity.Value, 4, 1.1f, 3, 2.2f, BuildModel, false, 0.8f);
            SpiderJockeyAI.Register();
        }

        /// <summary>~1% of spawns are a skeleton riding the spider.</summary>
        protected override EnemyType ReplaceWith() => UnityEngine.Random.value < 0.01f ? SpiderJockeyAI.Type : null;

        public static void BuildModel(Transform parent)
        {
            // Model coordinates are in sixteenths of BlockWorld.S, scaled by 0.8.
            float u = 0.0625f * BlockWorld.S * 0.8f;
            // The material is created once and shared by every spider model.
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Spider", "entity/spider/spider", new Color(0.25f, 0.2f, 0.18f));
            EntityModels.Part(parent, "Head", new Vector3(0, 9, 7), new Vector3(8, 8, 8), 32, 4, u, sharedMat);
            EntityModels.Part(parent, "Neck", new Vector3(0, 9, 0), new Vector3(6, 6, 6), 0, 0, u, sharedMat);
            EntityModels.Part(parent, "Body", new Vector3(0, 9, -9), new Vector3(10, 8, 12), 0, 12, u, sharedMat);
            // A missing eye texture leaves eyesMat null, which skips the Eyes part and retries on
            // the next build.
            if (eyesMat == null) eyesMat = EyesMaterial();
            // The eye layer is 0.04 larger and 0.02 further forward than the head, so it sits just
            // outside the head's surface.
            if (eyesMat != null)
                EntityModels.Part(parent, "Eyes", new Vector3(0, 9, 7.02f), new Vector3(8.04f, 8.04f, 8.04f), 32, 4, u, eyesMat);

            // Yaw fan for the four legs on one side; the right side uses mirrored angles.
            float[] az = { 45, 22.5f, -22.5f, -45 };
            for (int i = 0; i < 8; i++)
            {
                bool left = i < 4; int k = i % 4;
                Transform leg = new GameObject("Leg" + i).transform;
                leg.SetParent(parent, false);
                // Leg roots sit 4 units either side of centre, spaced one unit apart along z from
                // 1 to −2.
                leg.localPosition = new Vector3(left ? -4f : 4f, 9, 1f - k) * u;
                float y = left ? az[k] : -az[k];
                // The front and back legs are raised 40°, the middle two 33°.
                float lift = k == 0 || k == 3 ? 40f : 33f;
                leg.localRotation = Quaternion.Euler(0, y, left ? lift : -lift);
                // Leg extends sideways from its root at the body
                EntityModels.Part(leg, "Leg", new Vector3(left ? -7 : 7, 0, 0), new Vector3(16, 2, 2), 18, 0, u, sharedMat);
            }
        }

        private static Material sharedMat, eyesMat;

        private static Material EyesMaterial()
        {
            // Emissive so the eyes show in the dark.
            if (McAssets.LoadTexture("entity/spider_eyes") == null) return null;
            Material m = EntityModels.Material("LMC_SpiderEyes", "entity/spider_eyes", new Color(0, 0, 0, 0));
            // Sets the eye emission in EV100, 7 above ArmorModels.AmbientEV.
            HDMaterial.SetEmissiveIntensity(m, ArmorModels.AmbientEV + 7f, EmissiveIntensityUnit.EV100);
            return m;
        }
    }

    /// <summary>Passive mob that swims inside the water volume it spawned in. After a level is generated the
    /// server places squid into the level's water volumes.</summary>
    [HarmonyPatch]
    public class SquidAI : MinecraftMobAI
    {
        public static EnemyType Type;
        /// <summary>
        /// Incremented once for each squid that ServerPopulate spawns.
        /// </summary>
        public static int Spawned;

        protected override string Sound => "squid";
        protected override bool Passive => true;
        protected override bool Swims => true;

        public override void Start()
        {
            base.Start();
            // The water volume containing its spawn point is its water.
            foreach (QuicksandTrigger w in UnityEngine.Object.FindObjectsOfType<QuicksandTrigger>())
            {
                Collider c = w.GetComponent<Collider>();
                if (!w.isWater || c == null) continue;
                // The first water collider whose axis-aligned bounds contain the spawn point
                // becomes the squid's water.
                if (c.bounds.Contains(transform.position)) { water = c.bounds; break; }
            }
            // If none was found the bounds keep their zero default size, so the squid falls back
            // to a 4-unit cube around its spawn point.
            if (water.size == Vector3.zero) water = new Bounds(transform.position, Vector3.one * 4f);
            Transform model = transform.Find("Model");
            for (int i = 0; i < 8 && model != null; i++) tentacles[i] = model.Find("Tentacle" + i);
        }

        protected override void SwimAI()
        {
            // A new goal is chosen once the timer runs out or the squid is within 0.5 units of its
            // goal.
            if (Time.time < nextGoal && Vector3.Distance(transform.position, goal) > 0.5f) return;
            nextGoal = Time.time + UnityEngine.Random.Range(3f, 8f);
            // Wanders to a random point inside its own water volume.
            Vector3 lo = water.min + Vector3.one * 0.6f, hi = water.max - new Vector3(0.6f, 0.9f, 0.6f);
            // The Max keeps each range valid in a thin volume. Example: 1 unit tall gives lo.y =
            // min + 0.6 and hi.y = min + 0.1, so y is fixed at lo.y.
            goal = new Vector3(UnityEngine.Random.Range(lo.x, Mathf.Max(lo.x, hi.x)), UnityEngine.Random.Range(lo.y, Mathf.Max(lo.y, hi.y)), UnityEngine.Random.Range(lo.z, Mathf.Max(lo.z, hi.z)));
        }

        private readonly Transform[] tentacles = new Transform[8];
        private Bounds water;
        private Vector3 goal;
        private float pulse, nextGoal;

        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            // The pulse runs at 1.1 cycles per second, doubled while panicking.
            pulse += Time.deltaTime * (Panicking ? 2.2f : 1.1f);
            float s = Mathf.Sin(pulse * 2 * Mathf.PI);
            for (int i = 0; i < 8; i++)
                if (tentacles[i] != null)
                    tentacles[i].localRotation = Quaternion.AngleAxis(-15 - s * 22, Quaternion.Euler(0, i * 45, 0) * Vector3.right);
            if (!IsOwner) return;

            Vector3 to = goal - transform.position;
            if (to.sqrMagnitude > 0.01f)
            {
                // Moves only while the sine is negative, so the squid travels in strokes peaking
                // at 0.7 units/s, or 2.2 while panicking.
                float speed = (Panicking ? 2.2f : 0.7f) * Mathf.Max(0, -s);
                Vector3 step = Vector3.ClampMagnitude(to, speed * Time.deltaTime);
                Vector3 next = transform.position + step;
                // A step that would leave the water is skipped; the squid stays put until a new
                // goal is picked.
                if (water.Contains(next)) transform.position = next;
                Vector3 flat = new Vector3(to.x, 0, to.z);
                // Turns only around the vertical axis, at 60° per second.
                if (flat.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), 60f * Time.deltaTime);
            }
            SyncPositionToClients();
        }

        protected override void ServerDrops(Vector3 at)
        {
            // Integer Range gives 1–3 ink sacs.
            if (ModItems.ByKey.TryGetValue("ink_sac", out Item s)) ModItems.ServerSpawnStack(s, UnityEngine.Random.Range(1, 4), at);
        }

        public static void Register()
        {
            if (!Plugin.Squid.Value) return;
            Type = Register<SquidAI>("Squid", "Squid", "Lives in the water. Drops ink sacs", 0, 2, 1.2f, 12, 0.7f, BuildModel, true);
        }

        /// <summary>After level generation the server fills the level's water with squid, except at the Company.</summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
        [HarmonyPostfix]
        private static void Landed(RoundManager __instance)
        {
            // The pending flag stops a second coroutine from being queued if the RPC fires again
            // before the first spawns.
            if (Type == null || !BlockNet.IsServer || TerrainCarver.AtCompany || populatePending) return;
            populatePending = true;
            __instance.StartCoroutine(SpawnLater());
        }

        private static bool populatePending;

        private static System.Collections.IEnumerator SpawnLater()
        {
            yield return new WaitForSeconds(8f);   // let the level's water volumes initialise first
            // Cleared before populating so a later level can schedule again.
            populatePending = false;
            int n = ServerPopulate();
            if (n > 0) Plugin.Log.LogInfo($"[squid] {n} in the moon's water");
        }

        /// <summary>Spawns squid in every water volume large enough to swim in: 1-4 each by surface area,
        /// or perVolume each when given.</summary>
        public static int ServerPopulate(int perVolume = -1)
        {
            int n = 0;
            foreach (QuicksandTrigger w in UnityEngine.Object.FindObjectsOfType<QuicksandTrigger>())
            {
                Collider c = w.GetComponent<Collider>();
                if (!w.isWater || c == null) continue;
                Bounds b = c.bounds;
                if (b.size.x < 4f || b.size.z < 4f || b.size.y < 1.8f) continue;   // a body needs room to swim
                // Example: a 20 × 20 volume gives round(400 / 300) = 1 squid, and a 30 × 30 volume
                // gives 3, clamped to 1–4. Any perVolume of zero or more overrides this, including
                // zero.
                int count = perVolume >= 0 ? perVolume : Mathf.Clamp(Mathf.RoundToInt(b.size.x * b.size.z / 300f), 1, 4);
                for (int i = 0; i < count; i++)
                {
                    // Points are inset 1 unit from the sides and top and 0.6 from the bottom.
                    Vector3 p = new Vector3(UnityEngine.Random.Range(b.min.x + 1f, b.max.x - 1f),
                        UnityEngine.Random.Range(b.min.y + 0.6f, b.max.y - 1f), UnityEngine.Random.Range(b.min.z + 1f, b.max.z - 1f));
                    // A point outside the bounds is skipped without a retry, so fewer than count
                    // may spawn.
                    if (!b.Contains(p)) continue;
                    MobSpawns.DevSpawnUntil = Time.time + 1f;
                    RoundManager.Instance.SpawnEnemyGameObject(p, UnityEngine.Random.Range(0f, 360f), -1, Type);
                    n++;
                    Spawned++;
                }
            }
            return n;
        }

        private static Material sharedMat;

        private static void BuildModel(Transform parent)
        {
            // As with the spider, in sixteenths of BlockWorld.S, scaled here by 0.7.
            float u = 0.0625f * BlockWorld.S * 0.7f;
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Squid", "entity/squid/squid", new Color(0.2f, 0.3f, 0.5f));
            EntityModels.Part(parent, "Body", new Vector3(0, 17, 0), new Vector3(12, 16, 12), 0, 0, u, sharedMat);
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                Transform arm = new GameObject("Tentacle" + i).transform;
                arm.SetParent(parent, false);
                // Tentacle roots form a ring of radius 5 units at height 9, one every 45°.
                arm.localPosition = new Vector3(Mathf.Cos(a) * 5, 9, Mathf.Sin(a) * 5) * u;
                // Each arm is centred 9 units below its root, so it hangs down 18 units and bends
                // about that root.
                EntityModels.Part(arm, "Arm", new Vector3(0, -9, 0), new Vector3(2, 18, 2), 48, 0, u, sharedMat);
            }
        }
    }
}
