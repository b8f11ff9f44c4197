/*
 * Lets players build golems from blocks and gives those golems their combat behaviour. The server
 * checks a placed head block for a snow or iron body beneath it, removes the body blocks without
 * drops, and spawns the matching enemy type. The spawned mob runs GolemAI, which hunts whatever
 * IsFoe accepts and hands each hit to the subclass's ServerAttack. IronGolemAI fills in stats,
 * attack, drops, registration and its box model, and its Type stays null unless registration ran.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Player-built mobs: a carved pumpkin or jack o'lantern placed on
    /// two snow blocks makes a snow golem; placed on a T of iron blocks it
    /// makes an iron golem.</summary>
    public static class Golems
    {
        /// <summary>
        /// Counts every golem spawned through Spawn; it is never reset here.
        /// </summary>
        public static int Built;

        /// <summary>Server: try build on this pumpkin, the block just used.</summary>
        public static bool ServerTryBuild(BlockKey key, BlockDef top)
        {
            var w = BlockWorld.Instance;
            // Any other head block, or no block world, builds nothing.
            if (w == null || (top != Blocks.CarvedPumpkin && top != Blocks.JackOLantern)) return false;
            var body = key.Offset(0);     // below the head
            var legs = body.Offset(0);
            // Snow is checked before iron, and a null SnowGolemAI.Type skips straight to the iron
            // check.
            if (SnowGolemAI.Type != null && w.DefAt(body) == Blocks.Snow && w.DefAt(legs) == Blocks.Snow)
            {
                // The spawn point is half of BlockWorld.S below the centre of the legs block.
                var at = w.WorldCenter(legs) - Vector3.up * (BlockWorld.S * 0.5f);
                Remove(body, legs);
                Spawn(SnowGolemAI.Type, at);
                return true;
            }
            if (IronGolemAI.Type == null || w.DefAt(body) != Blocks.IronBlock || w.DefAt(legs) != Blocks.IronBlock)
                return false;
            // Arms either side of the body, along either axis.
            foreach (var (a, b) in new[] { (Face.West, Face.East), (Face.North, Face.South) })
            {
                var ka = body.Offset((int)a); var kb = body.Offset((int)b);
                if (w.DefAt(ka) == Blocks.IronBlock && w.DefAt(kb) == Blocks.IronBlock)
                {
                    var at = w.WorldCenter(legs) - Vector3.up * (BlockWorld.S * 0.5f);
                    Remove(body, legs, ka, kb);
                    Spawn(IronGolemAI.Type, at);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each block is removed through a server broadcast with drop set to false, so building a
        /// golem yields no block items.
        /// </summary>
        static void Remove(params BlockKey[] keys)
        {
            foreach (var k in keys)
                BlockNet.ServerBroadcastOp(BlockNet.Op.Remove(k, drop: false));
        }

        static void Spawn(EnemyType t, Vector3 at)
        {
            // Opens a one-second window on MobSpawns before the enemy is spawned.
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            // The yaw is random in 0 to 360 degrees.
            RoundManager.Instance.SpawnEnemyGameObject(at, Random.Range(0f, 360f), -1, t);
            // The sound plays one unit above the spawn point; iron golems get "golem.repair" and
            // every other type gets "snowgolem.idle".
            BlockNet.ServerSound(at + Vector3.up, t == IronGolemAI.Type ? "golem.repair" : "snowgolem.idle", 0.9f);
            Built++;
        }

        /// <summary>Hostiles the golems punish: live, and not builders' mates.</summary>
        public static bool IsFoe(EnemyAI e)
        {
            // Dead enemies, and those without an enemy type, are never targets.
            if (e == null || e.isEnemyDead || e.enemyType == null) return false;
            // Golems, creepers and pets are excluded by type before any other test.
            if (e is GolemAI || e is CreeperAI || e is PetAI) return false;
            if (e is MinecraftMobAI mm && mm.IsPassive) return false;
            // A zombified piglin counts only while AngryAtAnyone is true.
            if (e is ZombifiedPiglinAI z && !z.AngryAtAnyone) return false;
            // Whatever passes the exclusions is a foe only if its type can die.
            return e.enemyType.canDie;
        }
    }

    /// <summary>Shared brain for player-made mobs: chase and attack the nearest
    /// hostile in range, otherwise fall back to the base behaviour.</summary>
    public abstract class GolemAI : MinecraftMobAI
    {
        /// <summary>
        /// Starts at ulong.MaxValue and holds the client id of the last player who hit this golem.
        /// </summary>
        private ulong angryAt = ulong.MaxValue;
        private float angryUntil;
        private float nextAttack;

        public EnemyAI Foe { get; private set; }

        protected override bool HatesLight => false;
        public override bool GnawsBlocks => false;
        protected virtual float Reach => 2.2f;
        protected virtual float AttackEvery => 1.5f;

        /// <summary>
        /// A player is wanted only if they were the last to hit this golem and fewer than 20
        /// seconds have passed since.
        /// </summary>
        protected override bool Wants(PlayerControllerB p)
            => p != null && p.actualClientId == angryAt && Time.time < angryUntil;

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Records the attacker before the base hit is applied; hits with no player leave the
            // grudge unchanged.
            if (playerWhoHit != null) { angryAt = playerWhoHit.actualClientId; angryUntil = Time.time + 20f; }
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }

        protected override bool BusyAI()
        {
            if (!IsServer) return false;
            // Retargeting uses two ranges: a new foe must be under 16 units away, but a current
            // one is kept until it passes 20. A foe at 18 units is kept, while one first seen at
            // 18 is ignored.
            if (Foe == null || !Golems.IsFoe(Foe) || Vector3.Distance(Foe.transform.position, transform.position) > 20f)
            {
                Foe = null;
                float best = 16f;
                foreach (var e in RoundManager.Instance.SpawnedEnemies)
                {
                    if (!Golems.IsFoe(e)) continue;
                    float d = Vector3.Distance(e.transform.position, transform.position);
                    if (d < best) { best = d; Foe = e; }
                }
            }
            // Returns false on clients and whenever no foe is found; otherwise it returns true.
            if (Foe == null) return false;
            float dist = Vector3.Distance(Foe.transform.position, transform.position);
            if (agent != null && agent.isOnNavMesh)
            {
                agent.speed = ChaseSpeed;
                // With the default Reach of 2.2, the golem stops pathing inside 1.76 units but can
                // strike out to 2.2.
                if (dist > Reach * 0.8f) SetDestinationToPosition(Foe.transform.position, checkForPath: false);
                else if (agent.hasPath) agent.ResetPath();
            }
            // Turns only on the horizontal plane and skips near-zero vectors, which LookRotation
            // cannot use.
            var dir = Foe.transform.position - transform.position; dir.y = 0;
            if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(dir);
            if (dist <= Reach && Time.time >= nextAttack)
            {
                // The cooldown is set before the attack, so the default allows one swing every 1.5
                // seconds.
                nextAttack = Time.time + AttackEvery;
                ServerAttack(Foe);
            }
            return true;
        }

        protected abstract void ServerAttack(EnemyAI foe);
    }

    /// <summary>Iron golem: towering guard that punishes anything that picks a
    /// fight with it. Drops iron in the end.</summary>
    public class IronGolemAI : GolemAI
    {
        public static EnemyType Type;
        public static int Swings;
        static Material sharedMat;

        protected override string Sound => "golem";
        protected override float ChaseSpeed => 3.6f;
        protected override float RoamSpeed => 1.2f;
        protected override int Damage => 35;
        protected override int Xp => 0;

        protected override void ServerAttack(EnemyAI foe)
        {
            Swings++;
            BlockNet.ServerSound(transform.position + Vector3.up * 2f, "golem.attack");
            // Strikes with force 3, pushing along the line from the golem to the foe.
            foe.HitEnemyOnLocalClient(3, (foe.transform.position - transform.position).normalized, null, true);
        }

        protected override void ServerDrops(Vector3 at)
        {
            // No ingots drop if "iron_ingot" is not registered; otherwise the integer range gives
            // 3 to 5.
            if (ModItems.ByKey.TryGetValue("iron_ingot", out var iron))
                ModItems.ServerSpawnStack(iron, Random.Range(3, 6), at);
        }

        public static void Register()
        {
            // With the Golems setting off, Type stays null and ServerTryBuild never builds an iron
            // golem.
            if (!Plugin.Golems.Value) return;
            Type = Register<IronGolemAI>("IronGolem", "Iron Golem", "Built from iron and a pumpkin: it fights monsters",
                0, 20, 3.4f, 4, 1.2f, BuildModel, false, 1.6f, true);
        }

        static void BuildModel(Transform parent)
        {
            // Model sizes are in sixteenths, scaled by BlockWorld.S and shrunk by 5 percent.
            float k = 0.0625f * BlockWorld.S * 0.95f;
            // Made on the first build and then shared by every iron golem model.
            if (sharedMat == null)
                sharedMat = EntityModels.Material("LMC_IronGolem", "entity/iron_golem/iron_golem", new Color(0.8f, 0.78f, 0.75f));
            EntityModels.Part(parent, "Head", new Vector3(0f, 38f, 3.5f), new Vector3(8f, 10f, 8f), 0, 0, k, sharedMat);
            EntityModels.Part(parent, "Nose", new Vector3(0f, 34f, 8.5f), new Vector3(2f, 4f, 2f), 24, 0, k, sharedMat);
            EntityModels.Part(parent, "Chest", new Vector3(0f, 27f, 0f), new Vector3(18f, 12f, 11f), 0, 40, k, sharedMat);
            EntityModels.Part(parent, "Waist", new Vector3(0f, 18.5f, 0f), new Vector3(9f, 5f, 6f), 0, 70, k, sharedMat);
            foreach (var (n, x, u) in new[] { ("ArmR", -11f, 60), ("ArmL", 11f, 60) })
            {
                // Each limb gets its own pivot at shoulder or hip height, with the part hanging
                // below it.
                var a = new GameObject(n).transform; a.SetParent(parent, false);
                a.localPosition = new Vector3(x, 31f, 0f) * k;
                EntityModels.Part(a, "Arm", new Vector3(0f, -13f, 0f), new Vector3(4f, 30f, 6f), u, n == "ArmR" ? 21 : 58, k, sharedMat);
            }
            foreach (var (n, x, u) in new[] { ("LegL", 4f, 60), ("LegR", -4f, 37) })
            {
                var l = new GameObject(n).transform; l.SetParent(parent, false);
                l.localPosition = new Vector3(x, 16f, 0f) * k;
                EntityModels.Part(l, "Leg", new Vector3(0f, -8f, 0f), new Vector3(6f, 16f, 5f), u, 0, k, sharedMat);
            }
        }
    }
}
