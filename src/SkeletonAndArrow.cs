/*
 * Runs skeleton-type mobs and the arrows they and other shooters fire. On the server, SkeletonAI
 * first runs from any living wolf nearby. Otherwise, in behaviour state 1, it strafes around its
 * target player, backs away when the player is inside Keep, and shoots on a random cooldown once
 * it has line of sight within ShootRange; ShootAtMob does the same against other mobs. Each shot
 * goes through BlockNet.ServerArrow with the static Arrow.NextMobShooter set just around the call,
 * so Arrow.Launch can record which mob fired. Launch unpacks the effect, flag and enchantment
 * bytes built by Flags and EnchByte, and Arrow.Update then moves the arrow every frame, testing in
 * turn for player-shot hits, mob-on-mob hits, the local player and world geometry. BuildSkeleton
 * builds the shared body mesh for the whole family and caches one material per texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Newtonsoft.Json.Linq;
using TMPro;
using DunGen.Adapters;
using Unity.Netcode;
using UnityEngine.AI;
using DunGen.Graph;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using DunGen;
using System.Linq;
using Object = UnityEngine.Object;
using BepInEx;
using HarmonyLib;
using BepInEx.Logging;

namespace LethalMinecraft
{
    /// <summary>
    /// Bow mob: targeting, strafing and shooting run only on the server in DoAIInterval and
    /// ShootAtMob, while Update turns the body and raises the arms on whatever instance is
    /// updating.
    /// </summary>
    public class SkeletonAI : MinecraftMobAI
    {
        public const string Name = "Skeleton";
        /// <summary>
        /// Stays null until Register runs with a rarity above zero.
        /// </summary>
        public static EnemyType Type;
        public const float ShootRange = 16f;
        /// <summary>
        /// Distance the agent halts at while the target is visible; DoAIInterval also adds a
        /// retreat whenever the target is closer than this.
        /// </summary>
        public const float Keep = 7f;

        /// <summary>
        /// Time.time before which no arrow is fired; the starting value of 2 blocks any shot during
        /// the first 2 s of game time, and ShootAtMob and DoAIInterval share this single cooldown.
        /// </summary>
        private float nextShot = 2f;
        /// <summary>
        /// Sign of the sideways strafe, either 1 or -1.
        /// </summary>
        private float strafeDir = 1f;
        /// <summary>
        /// Blend from 0 to 1 between the animated arms and the fixed bow-aiming pose.
        /// </summary>
        private float aim;
        /// <summary>
        /// Countdown, in seconds of AI interval time, to the next roll that may flip strafeDir.
        /// </summary>
        private float strafeSwitch;
        /// <summary>
        /// Running totals of strafe moves started and successful flee moves.
        /// </summary>
        public static int Strafes, Fled;

        public override int ArmorRule => 1;

        protected override string Sound => "skeleton";
        protected override float ChaseSpeed => 4.6f;
        protected override float RoamSpeed => 1.8f;
        protected override int Damage => 10;
        protected virtual Potions.Effect ArrowEffect => Potions.Effect.None;
        protected override string HeadKey => "skeleton_skull";

        /// <summary>
        /// Snowy is checked before Swampy, so when both hold, a Bogged replaces the skeleton only
        /// after the stray roll fails: 0.2 × 0.8 = 16% of spawns. A null return keeps the plain
        /// skeleton.
        /// </summary>
        protected override EnemyType ReplaceWith()
        {
            if (Variants.Snowy && UnityEngine.Random.value < 0.8f) return StrayAI.Type;
            if (Variants.Swampy && UnityEngine.Random.value < 0.8f) return BoggedAI.Type;
            return null;
        }

        public override void Start()
        {
            base.Start();
            // The agent can be null, so stoppingDistance is set only when one exists.
            if (this.agent != null)
                this.agent.stoppingDistance = Keep;
        }

        // bow shot discipline: fire when in range & seen, else close in
        protected override bool ShootAtMob(EnemyAI foe, float dist)
        {
            // Aims 0.8 × BlockWorld.S above the foe's feet; sight needs both range and a clear
            // line on the room and solid-block layers.
            Vector3 to = foe.transform.position + Vector3.up * 0.8f * BlockWorld.S;
            bool sees = (dist <= ShootRange && !Physics.Linecast(this.eye.position, to, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore));
            if (this.agent != null)
            {
                // With sight it holds at Keep; without it the stop shrinks to 1 so the skeleton
                // keeps walking in until it regains a clear line.
                this.agent.stoppingDistance = (sees ? Keep : 1f);
                this.agent.speed = this.ChaseSpeed;
                base.SetDestinationToPosition(foe.transform.position, false);
            }
            // Yaw only; the sqrMagnitude guard keeps LookRotation from getting a near-zero vector
            // when the two positions coincide.
            Vector3 dir = foe.transform.position - base.transform.position; dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f) base.transform.rotation = Quaternion.LookRotation(dir);
            // Returns true whether or not an arrow left the bow this call.
            if (!sees || Time.time < this.nextShot) { return true; }
            this.nextShot = Time.time + UnityEngine.Random.Range(1.8f, 3f);
            // Launch point sits 0.4 in front of the eye, along the facing just set.
            Vector3 launch = this.eye.position + base.transform.forward * 0.4f;
            // Arrow.Launch copies NextMobShooter into the new arrow, so it is set only around this
            // call and cleared right after; an arrow launched while it was still set would be
            // credited to this skeleton.
            Arrow.NextMobShooter = this;
            // The target gets up to 0.3 of random scatter, and the effect byte comes from the
            // virtual ArrowEffect, which is None for the plain skeleton.
            BlockNet.ServerArrow(launch, Arrow.Aim(launch, to + UnityEngine.Random.insideUnitSphere * 0.3f), NoLeash, (byte)this.ArrowEffect);
            Arrow.NextMobShooter = null;
            return true;
        }

        /// <summary>
        /// Line of sight from the eye to the player's camera; a null player counts as unseen, and
        /// range is left for callers to check.
        /// </summary>
        private bool Sees(PlayerControllerB p)
            => p != null && !Physics.Linecast(this.eye.position, p.gameplayCamera.transform.position,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore);

        // bow skeletons flee wolves
        private bool FleeWolves()
        {
            // Looks for the nearest living wolf within 6 × BlockWorld.S. It returns true whenever
            // one is found, even if no navmesh point is reachable, so DoAIInterval skips combat
            // for that interval.
            WolfAI foe = null;
            float best = 6f * BlockWorld.S;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
                if (e is WolfAI w && !w.isEnemyDead)
                {
                    float d = Vector3.Distance(w.transform.position, base.transform.position);
                    if (d < best) { best = d; foe = w; }
                }
            if (foe == null) return false;
            Vector3 away = base.transform.position - foe.transform.position; away.y = 0f;
            // Target is 6 × BlockWorld.S straight away from the wolf on the horizontal plane,
            // snapped to the navmesh within 4 units.
            if (NavMesh.SamplePosition(base.transform.position + away.normalized * (6f * BlockWorld.S), out NavMeshHit nh, 4f, this.agent.areaMask))
            {
                this.movingTowardsTargetPlayer = false;
                this.agent.speed = this.ChaseSpeed;
                // A small stop distance lets the agent reach the flee point instead of halting at
                // Keep.
                this.agent.stoppingDistance = 0.5f;
                base.SetDestinationToPosition(nh.position);
                Fled++;
            }
            return true;
        }

        // keeps its distance, circles and shoots; backs off when the target is closer than Keep
        public override void DoAIInterval()
        {
            // The base interval runs on every instance; everything after it is server-only.
            base.DoAIInterval();
            if (this.isEnemyDead || !base.IsServer) { return; }
            if (FleeWolves()) return;
            // Acts only with a target player and in behaviour state 1, the same state Update
            // treats as aiming.
            if (this.targetPlayer == null || this.currentBehaviourStateIndex != 1) return;
            float dist = Vector3.Distance(base.transform.position, this.targetPlayer.transform.position);
            bool sees = (dist <= ShootRange && Sees(this.targetPlayer));
            // Same hold-or-close rule as ShootAtMob, measured to the player's camera.
            if (this.agent != null) this.agent.stoppingDistance = (sees ? Keep : 1f);
            if (sees && this.agent != null && this.agent.isOnNavMesh)
            {
                // strafeSwitch drops by AIIntervalTime each interval and resets to 1 when it
                // reaches zero, giving a 30% flip chance about once a second; with a 0.2 s
                // interval that is one roll every five intervals.
                if ((this.strafeSwitch -= this.AIIntervalTime) <= 0f)
                {
                    this.strafeSwitch = 1f;
                    if (UnityEngine.Random.value < 0.3f) this.strafeDir = -this.strafeDir;
                }
                Vector3 to = this.targetPlayer.transform.position - base.transform.position; to.y = 0f;
                // Cross(up, to) is horizontal and perpendicular to the line to the target, and
                // strafeDir chooses its side.
                Vector3 side = Vector3.Cross(Vector3.up, to.normalized) * this.strafeDir;
                // Within Keep the retreat is added to the sidestep, giving a diagonal.
                // Example: side (1,0,0) plus back (0,0,-1) moves at 45° away.
                Vector3 back = (dist < Keep ? -to.normalized : Vector3.zero);
                // Steps 2 × BlockWorld.S along the combined direction, snapped within 2. If no
                // navmesh point is found, the side flips so the next interval tries the other way.
                if (NavMesh.SamplePosition(base.transform.position + (side + back).normalized * (2f * BlockWorld.S), out NavMeshHit nh, 2f, this.agent.areaMask))
                {
                    this.movingTowardsTargetPlayer = false;
                    // Overrides the Keep stop set above so the agent actually reaches the strafe
                    // point.
                    this.agent.stoppingDistance = 0.2f;
                    base.SetDestinationToPosition(nh.position);
                    Strafes++;
                }
                else this.strafeDir = -this.strafeDir;
            }
            // Shots are checked once per AI interval rather than per frame, using the same 1.8–3 s
            // random cooldown.
            if (!sees || Time.time < this.nextShot) { return; }
            this.nextShot = Time.time + UnityEngine.Random.Range(1.8f, 3f);
            Vector3 launch = this.eye.position + base.transform.forward * 0.4f;
            // aim at the player's torso
            Vector3 aimAt = this.targetPlayer.gameplayCamera.transform.position + Vector3.down * 0.5f + UnityEngine.Random.insideUnitSphere * 0.4f;
            Arrow.NextMobShooter = this;
            BlockNet.ServerArrow(launch, Arrow.Aim(launch, aimAt), NoLeash, (byte)this.ArrowEffect);
            Arrow.NextMobShooter = null;
        }

        /// <summary>
        /// Runs on every instance, so the turning and the arm pose show wherever the mob is drawn.
        /// </summary>
        public override void Update()
        {
            base.Update();
            if (this.isEnemyDead) return;
            // turns toward its target while aiming
            bool aiming = this.currentBehaviourStateIndex == 1;
            if (aiming && this.targetPlayer != null)
            {
                Vector3 to = this.targetPlayer.transform.position - base.transform.position; to.y = 0f;
                // Turns at most 360° per second toward the target's horizontal direction.
                if (to.sqrMagnitude > 0.01f) base.transform.rotation = Quaternion.RotateTowards(base.transform.rotation, Quaternion.LookRotation(to), 360f * Time.deltaTime);
            }
            // holds both arms horizontal aiming the bow (arm pitch -90° + yaw offsets)
            this.aim = Mathf.MoveTowards(this.aim, aiming ? 1f : 0f, Time.deltaTime * 3f);
            // When aim is zero the arms are left alone; the pose reaches full strength about 1/3 s
            // after aiming starts, because aim moves at 3 per second.
            if (this.aim > 0f && this.armR != null && this.armL != null)
            {
                this.armR.localRotation = Quaternion.Slerp(this.armR.localRotation, Quaternion.Euler(-90f, 10f, 0f), this.aim);
                this.armL.localRotation = Quaternion.Slerp(this.armL.localRotation, Quaternion.Euler(-90f, -25f, 0f), this.aim);
            }
        }

        protected override void ServerDrops(Vector3 at)
        {
            // Range(0, 3) gives 0, 1 or 2 bones. There is an 8% chance of 1–2 arrows, and any item
            // key missing from ModItems.ByKey is skipped.
            int b = UnityEngine.Random.Range(0, 3);
            if (b > 0 && ModItems.ByKey.TryGetValue("bone", out Item bone)) ModItems.ServerSpawnStack(bone, b, at);
            if (UnityEngine.Random.value < 0.08f && ModItems.ByKey.TryGetValue("arrow", out Item arrow)) ModItems.ServerSpawnStack(arrow, UnityEngine.Random.Range(1, 3), at);
            ServerDropEquipment("bow", 384, at);
        }

        protected override int Equipment => 1;

        public static void Register()
        {
            // A rarity of zero or less also skips registering Stray and Bogged, since their
            // Register calls come after this return.
            if (Plugin.SkeletonRarity.Value <= 0) return;
            // The body builder passes a near-white fallback colour for use when the skeleton
            // texture can't be used.
            Type = Register<SkeletonAI>(Name, Name, "Shoots arrows; drops bones", Plugin.SkeletonRarity.Value, 4, 2.5f, 3, 1.8f, b => BuildSkeleton(b, "entity/skeleton/skeleton", new Color(0.8f, 0.8f, 0.78f)));
            StrayAI.Register();
            BoggedAI.Register();
        }

        /// <summary>
        /// One material per texture or overlay path, kept for the life of the process and shared by
        /// every body built from it.
        /// </summary>
        private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

        /// Skeleton-family body (Skeleton / Stray / Bogged differ only by skin).
        public static void BuildSkeleton(Transform parent, string texture, Color fallback, string overlay = null)
        {
            // px is 1/16 of BlockWorld.S, times 0.9.
            float px = (0.0625f * BlockWorld.S) * 0.9f;
            // The material name replaces slashes in the path, so "entity/skeleton/skeleton"
            // becomes "LMC_entity_skeleton_skeleton".
            if (!mats.TryGetValue(texture, out Material m)) mats[texture] = m = EntityModels.Material("LMC_" + texture.Replace('/', '_'), texture, fallback);
            // The Bow callback puts the bow sprite on the arm that Biped passes to it.
            Biped(parent, px, m, 2, (0, 0), (16, 16), (40, 16), (40, 16), (0, 16), (0, 16), arm => Bow(arm, px));
            // wool hat (Bogged) or stray hat overlay
            if (overlay != null && McAssets.LoadTexture(overlay) != null)
            {
                if (!mats.TryGetValue(overlay, out Material mo)) mats[overlay] = mo = EntityModels.Material("LMC_" + overlay.Replace('/', '_'), overlay, new Color(0, 0, 0, 0));
                // Uses the same part layout as the body so the overlay lines up with it.
                Variants.Overlay(parent, px, mo, 2, (0, 0), (16, 16), (40, 16), (40, 16), (0, 16), (0, 16));
            }
        }

        // bow held in the aiming arm as an extruded item sprite
        private static void Bow(Transform arm, float k)
        {
            Transform hold = new GameObject("Bow").transform;
            hold.SetParent(arm, false);
            // The offset is scaled by k, so the bow follows the body scale passed in.
            hold.localPosition = new Vector3(0f, -11f, 1f) * k;
            hold.localRotation = Quaternion.Euler(0f, 90f, 135f);
            hold.localScale = Vector3.one * (0.9f * k / 0.0805f);
            hold.gameObject.layer = 19;
            var go = new GameObject("Sprite"); go.transform.SetParent(hold, false); go.layer = 19;
            go.transform.localPosition = new Vector3(3.5f, -1.5f, 0f) / 16f;
            // Falls back to the pickaxe sprite when the atlas has no item_bow tile.
            MeshFilter mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = MeshBuilder.ExtrudedSprite(Atlas.Tiles.ContainsKey("item_bow") ? "item_bow" : "item_pickaxe");
            Renderer r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = Atlas.Cutout; Atlas.NoDecals(r);
        }
    }

    // arrows leave a flame trail when Flame is enchanted
    public class ArrowFlame : MonoBehaviour
    {
        /// <summary>
        /// Countdown to the next spark.
        /// </summary>
        private float t;
        private void Update()
        {
            // Emits at most one spark per frame, about 25 per second when frames are shorter than
            // 0.04 s, randomly orange or yellow, drifting upward.
            if ((t -= UnityEngine.Time.deltaTime) > 0f) return;
            t = 0.04f;
            Totem.SwirlSpark(transform.position + UnityEngine.Random.insideUnitSphere * 0.08f,
                UnityEngine.Random.value < 0.5f ? new Color(1f, 0.55f, 0.1f) : new Color(1f, 0.85f, 0.2f),
                Vector3.up * 0.6f, 0.08f, 0.35f);
        }
    }

    // despawns after 4 s; player or dispenser shots stuck in a block drop back as an item
    public class Arrow : MonoBehaviour
    {
        /// <summary>
        /// Speed feeds Aim's flight-time estimate, Life caps flight at 4 s, and StuckFor is how
        /// long an arrow stuck in a block lasts before it is destroyed.
        /// </summary>
        public const float Speed = 26f;
        public const float Gravity = 6f;
        public const float Life = 4f;
        public const float StuckFor = 3f;
        public const int Hurt = 15;
        /// <summary>
        /// Marks arrows with no player owner (mob or dispenser); any other value is a client id,
        /// which makes PlayerShot true.
        /// </summary>
        public const ulong NoShooter = ulong.MaxValue;
        private Vector3 vel;
        private float age;
        public static int PlayerHits;
        public static int Recovered;
        public static int Hits;
        public static MinecraftMobAI NextMobShooter; // set by the shooter right before launching a mob arrow
        private MinecraftMobAI mobShooter;           // taken from NextMobShooter at launch
        public static int MobHits;
        public static int CreeperDiscs;
        /// <summary>
        /// Negative while flying; from zero upward it counts seconds spent stuck.
        /// </summary>
        private float stuck = -1f;
        private Potions.Effect effect;
        /// <summary>
        /// Extra targets the arrow may pass through, taken from the low three bits of the flags, so
        /// 0–7.
        /// </summary>
        private int pierceLeft;
        private bool noPickup;
        private bool dispensed;
        /// <summary>
        /// Flag bit read by Launch; Flags never sets it, so callers must OR it in themselves.
        /// </summary>
        public const byte Dispensed = 32;
        private int power, punch;
        private bool flame;
        private ulong shooter = NoShooter;
        /// <summary>
        /// Targets already passed through, so a piercing arrow doesn't hit or re-trigger the same
        /// player or mob in later frames.
        /// </summary>
        private readonly HashSet<Object> pierced = new HashSet<Object>();

        /// <summary>
        /// Bits 0–2 hold pierce, bit 3 no pickup and bit 4 crossbow. Example: pierce 9, noPickup
        /// and crossbow give 7 | 8 | 16 = 31.
        /// </summary>
        public static byte Flags(int pierce, bool noPickup, bool crossbow) => (byte)(
            Mathf.Clamp(pierce, 0, 7) | (noPickup ? 8 : 0) | (crossbow ? 16 : 0));

        /// <summary>
        /// Bits 0–2 hold power, 3–4 punch and 5 flame. Example: power 5, punch 2 and flame give 5 |
        /// 16 | 32 = 53, which Launch decodes back as 53 &amp; 7 = 5, (53 &gt;&gt; 3) &amp; 3 = 2
        /// and flame set.
        /// </summary>
        public static byte EnchByte(int power, int punch, bool flame) => (byte)(
            Mathf.Clamp(power, 0, 7) | (Mathf.Clamp(punch, 0, 3) << 3) | (flame ? 32 : 0));

        public static int ForceFor(int power)
        {   // 1 + 25% per level above the base; the remainder is a chance for one more point
            // Power 0 gives exactly 1, power 2 gives m = 1.75 (1 plus a 75% chance of 2), and
            // power 3 gives exactly 2.
            float m = power > 0 ? 1.25f + 0.25f * power : 1f;
            int c = Mathf.FloorToInt(m);
            return c + (UnityEngine.Random.value < m - c ? 1 : 0);
        }

        private bool PlayerShot => this.shooter != NoShooter;

        // launch velocity toward a point, lifted to make up for the mob arrow's drop
        public static Vector3 Aim(Vector3 from, Vector3 to)
        {
            // t is the straight-line flight time at Speed. Mob arrows fall at 6 units/s², dropping
            // 3t² over time t, so adding 3t to the vertical speed cancels that drop exactly: at 13
            // units, t = 0.5 and the lift is 1.5. Max keeps t above zero when from equals to.
            float t = Vector3.Distance(from, to) / Speed;
            Vector3 v = (to - from) / Mathf.Max(t, 0.01f);
            v.y += 3f * t;
            return v;
        }

        public static void Launch(Vector3 from, Vector3 vel, ulong shooter = ulong.MaxValue, byte effect = 0, byte flags = 0, byte ench = 0)
        {
            // Creates a plain object with no collider; Update moves it and does all hit testing.
            GameObject go = new GameObject("LMC_Arrow");
            go.transform.position = from;
            Arrow a = go.AddComponent<Arrow>();
            a.vel = vel; a.shooter = shooter; a.effect = (Potions.Effect)effect;
            // Captures the mob shooter that the caller set just before this call.
            a.mobShooter = NextMobShooter;
            // Bit 4 (crossbow) isn't stored; it only silences the launch sound below.
            a.pierceLeft = flags & 7; a.noPickup = (flags & 8) != 0; a.dispensed = (flags & 32) != 0;
            a.power = ench & 7; a.punch = (ench >> 3) & 3; a.flame = (ench & 32) != 0;
            if (a.flame) go.AddComponent<ArrowFlame>();
            // arrow mesh: the extruded item sprite
            GameObject model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.transform.localRotation = Quaternion.Euler(0f, -90f, -45f);
            model.transform.localScale = Vector3.one * 0.6f;
            MeshFilter mf = model.AddComponent<MeshFilter>();
            mf.sharedMesh = MeshBuilder.ExtrudedSprite(Atlas.Tiles.ContainsKey("item_arrow") ? "item_arrow" : "item_pickaxe");
            MeshRenderer r = model.AddComponent<MeshRenderer>(); r.sharedMaterial = Atlas.Cutout;
            Atlas.NoDecals(r);
            // The root faces along the velocity, and the model's local rotation lines the sprite
            // up with that facing.
            go.transform.rotation = Quaternion.LookRotation(vel);
            if ((flags & 16) == 0) Sounds.Play("bow", from, 0.8f, UnityEngine.Random.Range(0.9f, 1.15f), 24f);
        }

        private void Update()
        {
            // Age keeps counting while the arrow is stuck, but the stuck branch returns before the
            // Life check, so a stuck arrow lasts StuckFor seconds from the moment it stuck.
            this.age += Time.deltaTime;
            if (this.stuck >= 0f)
            {
                this.stuck += Time.deltaTime;
                if (this.stuck > StuckFor) Destroy(this.gameObject);
                return;
            }
            if (this.age > Life) { Destroy(this.gameObject); return; }

            // player arrows fall faster than mob arrows
            this.vel += Vector3.down * (this.PlayerShot ? 12f : 6f) * Time.deltaTime;
            Vector3 p = base.transform.position;
            Vector3 step = this.vel * Time.deltaTime;

            // only the shooter's own arrows are hitter-authoritative for mobs
            if (this.PlayerShot && this.HitsSomeone(p, step)) return;

            // mob arrows hit other mobs on the server
            if (!this.PlayerShot && this.mobShooter != null && BlockNet.IsServer && this.HitsAMob(p, step)) return;

            // mob arrows against the local player: 15 damage
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (!this.PlayerShot && local != null && !local.isPlayerDead)
            {
                // The player is treated as a segment from 0.3 to 2 above the feet, hit when the
                // arrow's step comes within 0.5 of it.
                Vector3 a = local.transform.position + Vector3.up * 0.3f, b = local.transform.position + Vector3.up * 2f;
                if (SegmentDistance(p, p + step, a, b) < 0.5f)
                {
                    local.DamagePlayer((int)Arrow.Hurt, true, true, CauseOfDeath.Stabbing, 0, false, this.vel.normalized * 2f);
                    // Mob-arrow hits use the longer mob durations in Affect.
                    this.Affect(fromBow: false);
                    Sounds.Play("bowhit", p, 0.8f, 1f, 16f);
                    Hits++;
                    Destroy(this.gameObject);
                    return;
                }
            }

            // enemies don't stop the arrow here
            if (Physics.Raycast(p, step.normalized, out RaycastHit hit, step.magnitude, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<EnemyAI>() == null)
            {
                // Backs 0.15 along the path so the arrow rests at the surface instead of inside
                // the block.
                base.transform.position = hit.point - step.normalized * 0.15f;
                this.stuck = 0f;
                // let redstone parts react to the arrow
                Redstone.ServerProjectileHit(hit, true);
                if (this.PlayerShot && Plugin.DevMode.Value)
                    Plugin.Log.LogInfo($"[dev] arrow stuck in {hit.collider.name} (layer {hit.collider.gameObject.layer}) at {hit.point} after {this.age:F2} s");
                Sounds.Play("bowhit", hit.point, 0.5f, 1.2f, 14f);
                // Picks the item key by effect; any other effect falls back to a plain arrow.
                string stickK = this.effect == Potions.Effect.Slowness ? "arrow_slowness"
                    : this.effect == Potions.Effect.Poison ? "arrow_poison" : "arrow";
                // shot by a player (not in creative) or a dispenser → drops back as an item (server)
                if ((this.PlayerShot || this.dispensed) && !this.noPickup && BlockNet.IsServer && Bow.Recover
                    && (this.dispensed || !GameModes.IsCreative(this.shooter))
                    && ModItems.ByKey.TryGetValue(stickK, out Item arr))
                {
                    ModItems.ServerSpawnStack(arr, 1, hit.point + hit.normal * 0.25f);
                    Recovered++;
                    Destroy(this.gameObject);
                }
                return;
            }
            base.transform.position = p + step;
            // The rotation update is skipped at near-zero velocity so LookRotation never gets a
            // zero vector.
            if (this.vel.sqrMagnitude > 0.01f) base.transform.rotation = Quaternion.LookRotation(this.vel);
        }

        // sphere sweep against enemies (layer 19) for mob-shot arrows
        private bool HitsAMob(Vector3 p, Vector3 step)
        {
            // Sweeps a 0.2 sphere along this frame's step and takes the first qualifying entry,
            // skipping non-enemies, dead mobs and the shooter itself. A zero hit point (a collider
            // overlapping at the start of the sweep) falls back to the collider's position, and a
            // wall in between blocks the hit.
            float len = step.magnitude;
            if (len < 0.0001f) return false;
            var hits = Physics.SphereCastAll(p, 0.2f, step / len, len, 524288, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                EnemyAICollisionDetect det = hits[i].transform.GetComponent<EnemyAICollisionDetect>();
                if (det == null || det.mainScript == null || det.mainScript.isEnemyDead || det.mainScript == this.mobShooter) continue;
                Vector3 hp = hits[i].point != Vector3.zero ? hits[i].point : hits[i].transform.position;
                if (Physics.Linecast(p, hp, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore)) continue;
                EnemyAI foe = det.mainScript;
                Sounds.Play("bowhit", hp, 0.8f, 1f, 16f);
                bool skele = this.mobShooter is SkeletonAI;
                // Deals 1 damage; any exception is swallowed so the arrow is still counted and
                // destroyed.
                try { foe.HitEnemyOnLocalClient(1, this.vel.normalized, null, true, -1); } catch { }
                MobHits++;
                // the hit mob turns on the shooter
                if (foe is MinecraftMobAI owner && this.mobShooter != null && !this.mobShooter.isEnemyDead)
                    owner.ServerAngerAt(this.mobShooter);
                // a creeper killed by a skeleton arrow drops a music disc
                if (skele && foe is CreeperAI cr && (cr.isEnemyDead || cr.enemyHP <= 0) && cr.ServerDiscOnce())
                {
                    string[] discs = { "13", "cat", "blocks", "chirp", "far", "mall", "mellohi", "stal", "strad", "ward", "11", "wait" };
                    ModItems.ServerSpawnPlainKeyedOrStack("music_disc_" + discs[UnityEngine.Random.Range(0, discs.Length)], cr.transform.position + Vector3.up * 0.5f);
                    CreeperDiscs++;
                }
                Destroy(this.gameObject);
                return true;
            }
            return false;
        }

        // tipped arrow effect on the local player; bow hits use their own durations
        private void Affect(bool fromBow)
        {
            // Slowness lasts 11 s from a bow and 30 s from a mob, Poison lasts 5.6 s and 4 s, and
            // any other effect lasts 5 s, all at level 1 on the local player.
            if (this.effect == Potions.Effect.None) return;
            float d = this.effect == Potions.Effect.Slowness ? (fromBow ? 11f : 30f) : (this.effect == Potions.Effect.Poison ? (fromBow ? 5.6f : 4f) : 5f);
            Potions.GiveEffect(this.effect, 1, d);
        }

        /// <summary>
        /// Runs on every client for player-shot arrows. It skips objects on layers 8 and 11,
        /// objects without IHittable, the shooter, dead players, dead mobs and hittables that are
        /// neither a player nor a mob.
        /// </summary>
        private bool HitsSomeone(Vector3 p, Vector3 step)
        {
            float len = step.magnitude;
            if (len < 0.0001f) return false;
            var hits = Physics.SphereCastAll(p, 0.2f, step / len, len, 1084754248, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].transform.gameObject.layer == 8 || hits[i].transform.gameObject.layer == 11) continue;
                if (!hits[i].transform.TryGetComponent(out IHittable hit)) continue;

                var pp = hits[i].transform.GetComponent<PlayerControllerB>();
                if (pp != null && (pp.actualClientId == this.shooter || pp.isPlayerDead)) continue;
                var mob = hits[i].transform.GetComponent<EnemyAICollisionDetect>();
                if (mob != null && (mob.mainScript == null || mob.mainScript.isEnemyDead)) continue;
                if (pp == null && mob == null) continue;

                // Several colliders of one mob map to its single main script, so they count as one
                // target.
                Object hitKey = pp != null ? (Object)pp : mob.mainScript;
                if (this.pierced.Contains(hitKey)) continue;

                // endermen dodge arrows: the arrow passes through
                if (mob != null && mob.mainScript is EndermanAI em)
                {
                    if (BlockNet.IsServer) em.ServerDodge();
                    this.pierced.Add(hitKey);
                    continue;
                }
                // Same zero-point fallback and wall check as HitsAMob.
                Vector3 hp = hits[i].point != Vector3.zero ? hits[i].point : hits[i].transform.position;
                if (Physics.Linecast(p, hp, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore)) continue;

                Sounds.Play("bowhit", hp, 0.8f, 1f, 16f);
                var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                // Bow durations go to the local player; on the server, tipped arrows give mobs 11
                // s of slowness or 5.6 s of any other effect, credited to the shooter's player.
                if (pp != null && pp == local) Affect(fromBow: true);
                // tipped arrows affect mobs too (server only)
                if (mob != null && this.effect != Potions.Effect.None && BlockNet.IsServer)
                    MobEffects.Apply(mob.mainScript, new Potions.Def
                    {
                        Effect = this.effect, Level = 1,
                        Seconds = this.effect == Potions.Effect.Slowness ? 11f : 5.6f
                    }, 1f, ServerLogic.PlayerFor(this.shooter));
                // enchantments on mobs: flame sets on fire, punch knocks back (server only)
                if (mob != null && BlockNet.IsServer)
                {
                    // Flame sets the mob on fire for 5 s, and punch passes its level to the
                    // knockback.
                    if (this.flame) MobEffects.Ignite(mob.mainScript, 5f);
                    if (this.punch > 0) MobEffects.Knock(mob.mainScript, this.vel, this.punch);
                }
                // only the shooting client applies the hit
                if (local != null && local.actualClientId == this.shooter)
                {
                    // Damage is ForceFor(power); a failing Hit is logged so the pierce and destroy
                    // steps below still run.
                    try { hit.Hit(Arrow.ForceFor(this.power), this.vel.normalized, local, true, 1); }
                    catch (Exception ex) { Plugin.Log.LogWarning("arrow hit: " + ex.Message); }
                    PlayerHits++;
                }
                // With pierce 2, the first two distinct targets are passed through and the third
                // stops the arrow.
                if (this.pierceLeft > 0) { this.pierceLeft--; this.pierced.Add(hitKey); continue; }
                Destroy(this.gameObject);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Samples five points (0, ¼, ½, ¾ and the end) along the arrow's step, projects each onto
        /// segment a–b clamped to its ends, and returns the smallest distance. The only caller's a
        /// and b are 1.7 apart, so ab is never zero.
        /// </summary>
        private static float SegmentDistance(Vector3 p0, Vector3 p1, Vector3 a, Vector3 b)
        {
            // approximate: min distance between sampled points of p's segment and segment a-b
            float best = float.MaxValue;
            for (int i = 0; i <= 4; i++)
            {
                Vector3 s = Vector3.Lerp(p0, p1, i / 4f);
                Vector3 ab = b - a; float t = Mathf.Clamp01(Vector3.Dot(s - a, ab) / ab.sqrMagnitude);
                best = Mathf.Min(best, Vector3.Distance(s, a + ab * t));
            }
            return best;
        }
    }
}
