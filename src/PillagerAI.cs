/*
 * Drives a crossbow mob that the server runs and each client animates. On the server, Start can
 * make a freshly spawned pillager a captain, which spawns followers whose Leader points back to
 * it. Wander sends patrolling pillagers to PatrolStep, where the captain publishes stepTarget and
 * followers read it. In chase state, DoAIInterval moves or halts the mob by range, while Update
 * runs a 20 Hz bow state machine that fires arrows. Captain and pose changes go out through
 * BlockNet.ServerMobState as kinds 1 and 2, the same kinds ReceiveState applies to Captain, the
 * banner and the arm pose.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// Minecraft Pillager: a crossbow ranger that comes in patrols. An outdoor captain
    /// spawns with 2–4 followers and heads for a far outdoor AI node; the followers
    /// trail the captain's steps with random offsets. Captains carry a banner on their
    /// head and drop it (with an ominous bottle) when killed.
    public class PillagerAI : MinecraftMobAI
    {
        /// <summary>
        /// Hides the base member and is filled by Register. ServerBecomeCaptain passes it when
        /// spawning followers, so followers are of this same registered type.
        /// </summary>
        public new static EnemyType Type;
        public const string Name = "Pillager";
        public const int MaxHp = 5;

        /// Leads a patrol and wears the banner.
        public bool Captain;
        /// The captain a follower walks behind.
        public PillagerAI Leader;
        /// Walking a patrol rather than strolling.
        private bool patrolling;
        /// <summary>
        /// The captain's distant goal. It is null until ServerFindPatrolTarget runs, and it is
        /// re-rolled once the captain comes within 10 blocks of it.
        /// </summary>
        private Vector3? patrolTarget;
        /// The captain's last step; followers head for it.
        private Vector3? stepTarget;
        /// <summary>
        /// A Time.time value before which PatrolStep does nothing. It is pushed 10 s ahead when no
        /// step can be found.
        /// </summary>
        private float patrolCooldown;
        /// Telemetry: patrol captains rolled / shots loosed.
        public static int Patrols, Shots;

        private enum Bow : byte
        {
            Uncharged, // no bolt loaded
            Charging,  // loading, counted in 20Hz ticks
            Charged,   // loaded, waiting out the attack delay
            Ready,     // delay over, fires once the target is seen
        }
        /// <summary>
        /// Only CrossbowTicks advances this, on the server. ResetBow leaves a Charged bow alone, so
        /// a loaded bolt survives losing the target.
        /// </summary>
        private Bow bow = Bow.Uncharged;
        /// <summary>
        /// seeTicks is a signed streak: positive counts ticks in a row with the target seen,
        /// negative counts ticks unseen. attackDelay counts the ticks left in Charged, and
        /// chargeTicks counts the ticks spent in Charging.
        /// </summary>
        private int seeTicks, attackDelay, chargeTicks;
        /// <summary>
        /// Collects frame time so that CrossbowTicks can run whole 0.05 s ticks whatever the frame
        /// rate.
        /// </summary>
        private float tickAcc;

        // ---- shared anim state ----------------------------------------------------
        private byte pose;
        /// <summary>
        /// Set both by SetPose and by ReceiveState, so the charge animation is timed from the pose
        /// change on every peer.
        /// </summary>
        private float poseSince;
        /// <summary>
        /// Found by path in Start; it stays null if the model has no Model/ArmR/Crossbow.
        /// </summary>
        private Transform crossbow;
        private MeshFilter crossbowMesh;
        private GameObject banner;   // captains only
        /// <summary>
        /// Only Start reads this, so it decides captaincy only if NoPatrol sets it before Start
        /// runs.
        /// </summary>
        private bool plain;          // never becomes a patrol captain

        protected override int Equipment => 1;
        protected override string Sound => "pillager";
        protected override float ChaseSpeed => 5f;
        protected override float RoamSpeed => 2f;
        protected override float SightRange => 32f * BlockWorld.S;
        /// <summary>
        /// Damage is 0 here; the attack this class does make is the arrow fired by Shoot.
        /// </summary>
        protected override int Damage => 0;
        protected override string HeadKey => null;
        protected override int Xp => 5 + Random.Range(1, 4);   // 6–8

        /// <summary>
        /// Both DoAIInterval and CrossbowTicks use this radius in their range test.
        /// </summary>
        public static float AttackRadius => 8f * BlockWorld.S;

        public override void Start()
        {
            base.Start();
            crossbow = transform.Find("Model/ArmR/Crossbow");
            crossbowMesh = crossbow != null ? crossbow.GetComponentInChildren<MeshFilter>() : null;
            if (agent != null) agent.stoppingDistance = 0.5f;
            // Clients, dead, removed and restored mobs stop here, so only a fresh pillager on the
            // server can roll a patrol.
            if (!IsServer || isEnemyDead || RemovedAtStart || MobSpawns.IsRestored(this)) return;
            // ServerBecomeCaptain sets Leader right after the spawn call, before Unity runs Start.
            // Followers therefore start patrolling and skip the captain roll.
            if (Leader != null) { patrolling = true; return; }
            // A spawn counts as natural once DevSpawnUntil has passed, or while DevNaturalUntil
            // has not yet passed.
            bool natural = Time.time > MobSpawns.DevSpawnUntil || Time.time <= MobSpawns.DevNaturalUntil;
            // Random.Range with ints excludes the upper bound, so a captain gets 2, 3 or 4
            // followers.
            if (natural && !plain && isOutside && transform.position.y > -100f && !Outposts.Spawning)
                ServerBecomeCaptain(Random.Range(2, 5));
        }

        /// Marks a pillager as plain, so it doesn't start a patrol.
        public static void NoPatrol(NetworkObjectReference r)
        {
            // Does nothing if the reference doesn't resolve or the object has no PillagerAI.
            if (r.TryGet(out var netObject) && netObject.GetComponent<PillagerAI>() is PillagerAI a)
                a.plain = true;
        }

        // ---- patrol captains ------------------------------------------------------

        public void ServerBecomeCaptain(int followers)
        {
            Captain = true;
            patrolling = true;
            ServerFindPatrolTarget();
            // Kind 1 with value 1 is what ReceiveState turns into Captain = true plus a visible
            // banner.
            BlockNet.ServerMobState(NetworkObjectId, 1, 1);
            ShowBanner(true);
            Patrols++;

            // Each axis offset is an int from -4 to 4, scaled by (i + 1) * 0.5 blocks. The first
            // follower lands up to 2 blocks out per axis and the fourth up to 8. A follower is
            // skipped when no navmesh point lies within 3 blocks.
            for (int i = 0; i < followers; i++)
            {
                // Followers spawn around the captain, each one a little farther out.
                if (NavMesh.SamplePosition(transform.position + new Vector3(Random.Range(-4, 5), 0f, Random.Range(-4, 5)) * BlockWorld.S * (i + 1) * 0.5f,
                    out NavMeshHit hit, 3f * BlockWorld.S, NavMesh.AllAreas))
                {
                    // Type must already be set by Register for the follower to be a pillager.
                    var obj = RoundManager.Instance.SpawnEnemyGameObject(hit.position, Random.Range(0f, 360f), -1, Type);
                    if (obj.TryGet(out var netObject)
                        && netObject.GetComponent<PillagerAI>() is PillagerAI follower) follower.Leader = this;
                }
            }

            Plugin.Log.LogInfo($"[mobs] a pillager patrol of {followers + 1} at {transform.position}");
        }

        /// The farthest of six random outdoor AI nodes; failing that, a point 60 units
        /// off in a random direction.
        private void ServerFindPatrolTarget()
        {
            // best stays null when there are no nodes or every sampled node is null; the fallback
            // then applies.
            Vector3? best = null;
            float bestDist = 0f;
            var nodes = RoundManager.Instance != null ? RoundManager.Instance.outsideAINodes : null;
            if (nodes != null && nodes.Length > 0)
                for (int i = 0; i < 6; i++)
                {
                    // Nodes are drawn with replacement, so the six picks may repeat.
                    var node = nodes[Random.Range(0, nodes.Length)];
                    if (node == null) continue;
                    float d = Vector3.Distance(node.transform.position, transform.position);
                    if (d > bestDist) { bestDist = d; best = node.transform.position; }
                }

            // The 60-unit fallback is not scaled by BlockWorld.S, unlike the other distances here.
            patrolTarget = best ?? transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 60f;
        }

        /// <summary>
        /// Kind 1 carries the captain flag and kind 2 the arm pose; other kinds are ignored.
        /// </summary>
        public override void ReceiveState(byte kind, byte value)
        {
            if (kind == 1)
            {
                Captain = value != 0;
                ShowBanner(Captain);
            }
            else if (kind == 2)
            {
                pose = value;
                poseSince = Time.time;
            }
        }

        private void ShowBanner(bool on)
        {
            // The banner is built once, lazily, on the head. Later calls only toggle it on or off.
            if (on && banner == null)
            {
                // bx * 0.9 matches the model unit p = 0.0625 * S * 0.9 in BuildModel.
                float bx = 0.0625f * BlockWorld.S;
                var head = transform.Find("Model/Head");
                if (head != null)
                    banner = Banners.BuildOnHead(head, bx * 0.9f);
            }

            if (banner != null) banner.SetActive(on);
        }

        private void SetPose(byte p)
        {
            // Returning on an unchanged pose means a network message goes out only when the pose
            // changes.
            if (pose == p) return;
            pose = p;
            poseSince = Time.time;
            BlockNet.ServerMobState(NetworkObjectId, 2, p);
        }

        private bool Sees(PlayerControllerB p)
        {
            // True when nothing on the room masks or the block solid layer lies between eye and
            // camera. Trigger colliders are ignored.
            if (p == null) return false;
            // Eye against the player's camera.
            return !Physics.Linecast(eye.position, p.gameplayCamera.transform.position,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer),
                QueryTriggerInteraction.Ignore);
        }

        public override void DoAIInterval()
        {
            // Saved so that AlertOthers fires only when base.DoAIInterval picks a new or different
            // target.
            var before = targetPlayer;
            base.DoAIInterval();
            if (!IsServer || isEnemyDead) return;

            if (targetPlayer != null && targetPlayer != before)
                AlertOthers(targetPlayer);

            // State 1 is the chase; any other state, or losing the target, resets the bow.
            if (currentBehaviourStateIndex != 1 || targetPlayer == null)
            {
                ResetBow();
                return;
            }

            // Same test as in CrossbowTicks. With a player 10 blocks away the mob closes in;
            // within 8 blocks after 5 ticks of sight it halts. A pending attackDelay also holds it
            // in place.
            bool outOfRange = (Vector3.Distance(transform.position, targetPlayer.transform.position) > AttackRadius
                               || seeTicks < 5) && attackDelay == 0;
            movingTowardsTargetPlayer = false;
            if (outOfRange)
            {
                // Half speed while the bow is in use.
                agent.speed = bow == Bow.Uncharged ? ChaseSpeed : ChaseSpeed * 0.5f;
                SetDestinationToPosition(targetPlayer.transform.position);  // nav + server anim
            }
            else if (agent.isOnNavMesh)
            {
                // Stopping clears the path, and Update then turns the mob to face the target.
                agent.ResetPath(); agent.velocity = Vector3.zero;
            }
        }

        protected override void Wander()
        {
            if (patrolling) { PatrolStep(); return; }
            Stroll();
        }

        /// Captains step toward the patrol target along a sideways-bent line; followers
        /// head for the captain's last step with a random offset.
        private void PatrolStep()
        {
            if (agent == null || !agent.isOnNavMesh) return;
            // Only between waypoints.
            if (agent.pathPending || (agent.hasPath && agent.remainingDistance > agent.stoppingDistance + 0.3f)) return;
            if (Time.time < patrolCooldown) return;

            // With RoamSpeed 2 the captain walks at 2 * 0.595 / 0.7 = 1.7, while followers keep 2,
            // letting them catch up.
            agent.speed = Captain ? RoamSpeed * 0.595f / 0.7f : RoamSpeed;   // walk, not a trot

            if (!Captain)
            {
                // Beyond 32 blocks the follower leaves the patrol. No shown code sets patrolling
                // back to true after that.
                if (Leader == null || Leader.isEnemyDead
                    || Vector3.Distance(Leader.transform.position, transform.position) > 32f * BlockWorld.S)
                { patrolling = false; return; }   // leader lost — back to strolling

                // Until the captain has taken a step, or while its stepTarget is null, the
                // follower picks no new goal.
                if (Leader.stepTarget != null)
                    SetDestinationToPosition(Leader.stepTarget.Value + new Vector3(
                        Random.Range(-2f, 2f), 0f, Random.Range(-2f, 2f)) * BlockWorld.S);   // fan out
                return;
            }

            // Re-targeting within 10 blocks keeps the captain from stalling at its goal.
            if (patrolTarget == null || Vector3.Distance(patrolTarget.Value, transform.position) < 10f * BlockWorld.S)
                ServerFindPatrolTarget();

            Vector3 goal = patrolTarget.Value, here = transform.position;
            Vector3 back = here - goal;
            // back is rotated -90° about Y and scaled by 0.4. At here = origin and goal =
            // (0,0,100), back = (0,0,-100) becomes (40,0,0), so strafe = (40,0,100). The side
            // offset shrinks with distance, so the bent path still converges on the goal.
            Vector3 strafe = goal + (Quaternion.Euler(0f, -90f, 0f) * back * 0.4f);
            // The step is 10 blocks toward strafe, snapped within 4 blocks on the agent's own area
            // mask. stepTarget is published only if SetDestinationToPosition returns true.
            if (NavMesh.SamplePosition(here + (strafe - here).normalized * 10f * BlockWorld.S,
                out NavMeshHit hit, 4f * BlockWorld.S, agent.areaMask)
                && SetDestinationToPosition(hit.position, true))
                stepTarget = hit.position;
            else
            {
                // No reachable step: wait a while and stroll meanwhile.
                patrolCooldown = Time.time + 10f;
                // A null stepTarget stops followers from taking new goals during the wait.
                stepTarget = null;
                Stroll();
            }
        }

        private void AlertOthers(PlayerControllerB who)
        {
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
            {
                // Only idle (state 0), living pillagers within 8 blocks are pulled in; they switch
                // straight to chase speed and the same player.
                if (e is PillagerAI o && o != this && !o.isEnemyDead
                    && o.currentBehaviourStateIndex == 0
                    && Vector3.Distance(o.transform.position, transform.position) < 8f * BlockWorld.S)
                {
                    o.targetPlayer = who;
                    o.agent.speed = o.ChaseSpeed;
                    o.SwitchToBehaviourState(1);
                }
            }
        }

        private void ResetBow()
        {
            // Charging and Ready drop to Uncharged, while Charged keeps its bolt. With attackDelay
            // now 0, the next Charged tick decrements to -1 and goes Ready at once.
            if (bow != Bow.Uncharged && bow != Bow.Charged) bow = Bow.Uncharged;
            seeTicks = 0;
            attackDelay = 0;
            // Only the charging pose is cleared.
            if (pose == 1) SetPose(0);
        }

        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;

            // Only the server runs the bow; clients see it through the synced pose.
            if (IsServer) CrossbowTicks();

            // Turning happens only while the agent has no path, meaning it has halted in range; it
            // turns at up to 360° per second.
            if (currentBehaviourStateIndex == 1 && targetPlayer != null
                && (agent == null || !agent.hasPath))
            {
                Vector3 dir = targetPlayer.transform.position - transform.position;
                dir.y = 0f;
                // The y component is flattened so only yaw changes, and the size check skips
                // LookRotation on a near-zero vector.
                if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(dir), 360f * Time.deltaTime);
            }
            Animate();
        }

        private void CrossbowTicks()
        {
            tickAcc += Time.deltaTime;
            // The while loop runs every tick owed, so one long frame catches up several ticks.
            while (tickAcc >= 0.05f)
            {
                tickAcc -= 0.05f;
                // continue still drains the accumulator, so idle time isn't banked for later.
                if (currentBehaviourStateIndex != 1 || targetPlayer == null) continue;

                bool sees = Sees(targetPlayer);
                // A flip in sight restarts the streak. Seen for 3 ticks gives seeTicks 3; an
                // unseen tick resets it to 0, then it becomes -1.
                if (sees != seeTicks > 0) seeTicks = 0;
                seeTicks += sees ? 1 : -1;
                bool outOfRange = (Vector3.Distance(transform.position, targetPlayer.transform.position) > AttackRadius
                                   || seeTicks < 5) && attackDelay == 0;

                switch (bow)
                {
                    case Bow.Uncharged:
                        if (outOfRange) break;
                        bow = Bow.Charging; chargeTicks = 0;
                        SetPose(1);
                        break;
                    case Bow.Charging:
                        // Charging lasts CrossbowData.ChargeTicks(0) ticks.
                        if (++chargeTicks < CrossbowData.ChargeTicks(0)) break;
                        // Random.Range(0, 20) gives 0–19, so the delay is 20–39 ticks, about
                        // 1.0–1.95 s.
                        bow = Bow.Charged; attackDelay = 20 + Random.Range(0, 20);
                        SetPose(2);
                        BlockNet.ServerSound(transform.position + Vector3.up, "crossbow.load_end",
                            1f / (Random.value * 0.5f + 1f) + 0.2f, 0.8f);
                        break;
                    case Bow.Charged:
                        if (--attackDelay > 0) break;
                        // Zeroing this lets the range test treat the bow as free of delay again.
                        attackDelay = 0; bow = Bow.Ready;
                        break;
                    case Bow.Ready:
                        // A Ready bolt waits for sight alone; range no longer matters.
                        if (!sees) break;
                        Shoot(targetPlayer);
                        bow = Bow.Uncharged;
                        SetPose(0);
                        break;
                }
            }
        }

        private void Shoot(PlayerControllerB t)
        {
            // Out of the bow's end, in front of the eye.
            Vector3 from = eye.position + transform.forward * 0.5f - Vector3.up * 0.15f;
            // Aims 0.6 above the player's transform.
            Vector3 aim = t.transform.position + Vector3.up * 0.6f;
            // Arrow.Aim gives the launch velocity. The spread below tilts only its direction, and
            // v.magnitude restores the speed.
            Vector3 v = Arrow.Aim(from, aim);
            // Gaussian spread, radius 0.0172275 * 6.
            Vector3 d = (v.normalized + new Vector3(Gauss(), Gauss(), Gauss()) * 0.0172275f * 6f).normalized;
            BlockNet.ServerArrow(from, d * v.magnitude, NoLeash, 0,
                Arrow.Flags(0, true, true));
            BlockNet.ServerSound(from, "crossbow.shoot", 1f, 1f);   // full volume from the mob
            Shots++;
        }

        private static float Gauss()
        {
            // Box–Muller: two uniform values give one standard normal sample; 6.2831855 is 2π.
            float u = 1f - Random.value, v = Random.value;
            return Mathf.Sqrt(-2 * Mathf.Log(u))
                * Mathf.Cos(6.2831855f * v);
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null,
            bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            // A fatal hit returns here, so only a pillager that survives the hit alerts its
            // neighbours.
            if (!IsServer || isEnemyDead || playerWhoHit == null) return;
            AlertOthers(playerWhoHit);
        }

        /// <summary>
        /// -1 means the standby frame, so -2 makes the first ShowCrossbow call always build a mesh.
        /// </summary>
        private int shownFrame = -2;   // -2 = no frame shown yet

        /// <summary>
        /// Runs on every peer from the synced pose and poseSince, so clients animate without bow
        /// state.
        /// </summary>
        private void Animate()
        {
            if (armR == null || armL == null) return;
            if (pose == 1)
            {
                // Charging: the left arm draws back as the charge builds.
                float t = Mathf.Clamp01((Time.time - poseSince) / (CrossbowData.ChargeTicks(0) / 20f));
                armR.localRotation = McRot(-0.97079635f, -0.8f, 0f);
                armL.localRotation = McRot(Mathf.Lerp(-0.97079635f, -1.5707964f, t),
                    Mathf.Lerp(0.4f, 0.85f, t), 0f);
                ShowCrossbow(t < 0.58f ? 0 : t < 1f ? 1 : 2);
            }
            else
            {
                armR.localRotation = McRot(-1.4707963f, -0.3f, 0f);
                armL.localRotation = McRot(-1.5f, 0.6f, 0f);
                // Loaded = the full "arrow" frame; otherwise plain standby.
                ShowCrossbow(pose == 2 ? 3 : -1);
            }
        }

        /// Minecraft part angles in radians as a Unity rotation: pitch first, then the
        /// negated yaw, then the negated roll.
        public static Quaternion McRot(float x, float y, float z) =>
            Quaternion.AngleAxis(-z * Mathf.Rad2Deg, Vector3.forward)
            * Quaternion.AngleAxis(-y * Mathf.Rad2Deg, Vector3.up)
            * Quaternion.AngleAxis(x * Mathf.Rad2Deg, Vector3.right);

        private void ShowCrossbow(int f)
        {
            // The mesh is rebuilt only when the frame changes. shownFrame is updated even if the
            // tile is missing, so the old mesh stays in place.
            if (crossbowMesh == null || f == shownFrame) return;
            shownFrame = f;
            string tile = f == 3 ? "item_crossbow_arrow"
                : f >= 0 ? "item_crossbow_pulling_" + f : "item_crossbow_standby";
            if (Atlas.Tiles.ContainsKey(tile)) crossbowMesh.sharedMesh = MeshBuilder.ExtrudedSprite(tile);
        }

        protected override void ServerDrops(Vector3 at)
        {
            // An 8.5% chance of a worn crossbow.
            if (Crossbow.On && Random.value < 0.085f
                && ModItems.ByKey.TryGetValue("crossbow", out var item)
                && item.spawnPrefab.GetComponent<CrossbowItem>() is CrossbowItem cb)
            {
                // Wear comes from two random values; the dropped crossbow is unloaded (Load.None).
                int used = CrossbowData.DroppedWear(cb.MaxUses, Random.value, Random.value);
                ModItems.ServerSpawnPlainKeyed(ItemData.With("crossbow",
                    CrossbowData.Data(used, CrossbowData.Load.None)), at);
            }
            if (!Captain) return;   // ominous banners and bottles only drop from captains
            if (ModItems.ByKey.TryGetValue("ominous_banner", out var banner))
                ModItems.ServerSpawnStack(banner, 1, at);
            OminousBottle.ServerDrop(at);
        }

        public static new void Register()
        {
            // With rarity 0 or less the mob isn't registered and Type stays unset.
            if (Plugin.PillagerRarity.Value <= 0) return;
            Type = MinecraftMobAI.Register<PillagerAI>(Name, Name, "Shoots crossbow bolts; comes in patrols",
                Plugin.PillagerRarity.Value, MaxHp, 2.5f, 8, 2f, BuildModel, false, 0.8f, true);
        }

        /// <summary>
        /// Built on the first BuildModel call and shared by every model after it.
        /// </summary>
        private static Material mat;
        private static void BuildModel(Transform parent)
        {
            // Pillager: head with a nose, body, longer robe, two arms (the right one
            // holding a crossbow) and two legs.
            float p = 0.0625f * BlockWorld.S * 0.9f;
            if (mat == null)
                mat = EntityModels.Material("LMC_Pillager", "entity/illager/pillager", new Color(0.35f, 0.38f, 0.40f));
            var head = new GameObject("Head").transform;
            head.SetParent(parent, false);
            head.localPosition = new Vector3(0, 24, 0) * p;
            EntityModels.Part(head, "Skull", new Vector3(0, 5, 0), new Vector3(8, 10, 8), 0, 0, p, mat);
            EntityModels.Part(head, "Nose", new Vector3(0, 1, 5), new Vector3(2, 4, 2), 24, 0, p, mat);
            EntityModels.Part(parent, "Body", new Vector3(0, 18, 0), new Vector3(8, 12, 6), 16, 20, p, mat);
            EntityModels.Part(parent, "Robe", new Vector3(0, 14, 0), new Vector3(8, 20, 6), 0, 38, p, mat)
                .transform.localScale = new Vector3(1.125f, 1.05f, 1.1666666f);
            // The ±1 roll shifts each arm cube one pixel outward from its pivot.
            foreach (var (side, x, roll) in new[] { ("ArmR", -5f, -1f), ("ArmL", 5f, 1f) })
            {
                var arm = new GameObject(side).transform;
                arm.SetParent(parent, false);
                arm.localPosition = new Vector3(x, 22, 0) * p;
                EntityModels.Part(arm, "Arm", new Vector3(roll, -4, 0), new Vector3(4, 12, 4), 40, 46, p, mat);
                if (side == "ArmR") HeldCrossbow(arm, p);
            }
            foreach (var (side, x) in new[] { ("LegL", 2f), ("LegR", -2f) })
            {
                var leg = new GameObject(side).transform;
                leg.SetParent(parent, false);
                leg.localPosition = new Vector3(x, 12, 0) * p;
                EntityModels.Part(leg, "Leg", new Vector3(0, -6, 0), new Vector3(4, 12, 4), 0, 22, p, mat);
            }
        }

        /// The crossbow held in the right hand; falls back to the bow sprite when the
        /// crossbow tile is missing.
        private static void HeldCrossbow(Transform arm, float k)
        {
            var cb = new GameObject("Crossbow") { layer = 19 };
            cb.transform.SetParent(arm, false);
            cb.transform.localPosition = new Vector3(-3f, -13f, 2.1f) * k;
            // This quaternion is a 120° turn about the local Z axis, since cos 60° = 0.5 and sin
            // 60° ≈ 0.866.
            cb.transform.localRotation = new Quaternion(0f, 0f, 0.86603f, 0.5f);
            // Scales the extruded sprite to 14.4 model pixels.
            cb.transform.localScale = Vector3.one * (14.4f * k);
            cb.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.ExtrudedSprite(
                Atlas.Tiles.ContainsKey("item_crossbow_standby") ? "item_crossbow_standby" : "item_bow");
            var r = cb.AddComponent<MeshRenderer>();   // cutout: no decals
            r.sharedMaterial = Atlas.Cutout;
            Atlas.NoDecals(r);
        }
    }
}
