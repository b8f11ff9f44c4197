/*
 * Defines the zombified piglin family (adult, baby and the chicken-riding jockey) plus a harmless
 * baby hoglin, all built on MinecraftMobAI overrides. Each piglin keeps its own map of player ids
 * to anger deadlines. A hit on any piglin writes that player's deadline into every live piglin
 * within AlertRange and sends idle, locally owned ones straight into chase. Register creates the
 * enemy types in a fixed order: adult, then baby, then the jockey only if the chicken type already
 * exists. When a mob spawns, ReplaceWith can turn an adult into a baby and a baby into a jockey. A
 * dying jockey leaves a chicken behind.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Zombified Piglin and its baby - neutral until a player hits one, then every one
    /// within range turns on that player for a while. Drops flesh, gold nuggets, now and
    /// then an ingot, and its golden sword.
    /// </summary>
    public class ZombifiedPiglinAI : MinecraftMobAI
    {
        /// <summary>
        /// Filled in by Register; stays null when the config switch turns these mobs off.
        /// </summary>
        public static EnemyType Type;
        public const float AngerSeconds = 30f; // how long a hit keeps them angry
        public const float AlertRange = 32f;   // how far a hit spreads anger
        /// <summary>
        /// Maps player client id to the Time.time at which anger ends. Expired entries are never
        /// removed; they just fail the "until &gt; Time.time" test.
        /// </summary>
        private readonly Dictionary<ulong, float> angry = new Dictionary<ulong, float>();
        private static Material sharedMat;

        protected override string Sound => "zpiglin";
        protected override float ChaseSpeed => 4.8f;
        protected override float RoamSpeed => 1.6f;
        protected override int Damage => 30;
        protected override bool HatesLight => false;
        /// <summary>
        /// Only players whose anger deadline is still in the future count as targets, so an
        /// unprovoked piglin never chases anyone.
        /// </summary>
        protected override bool Wants(PlayerControllerB p)
        {
            return p != null && angry.TryGetValue(p.actualClientId, out float until) && until > Time.time;
        }

        /// <summary>
        /// True while at least one stored deadline has not passed.
        /// </summary>
        public bool AngryAtAnyone
        {
            get
            {
                foreach (float until in angry.Values)
                {
                    if (until > Time.time)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The loop also matches this piglin, so it records the same deadline as its neighbours.
        /// Only other piglins that are idle (state 0) and owned by this client are forced into
        /// chase state 1 here.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null,
            bool playHitSFX = false, int hitID = -1)
        {
            if (playerWhoHit != null)
            {
                foreach (EnemyAI other in RoundManager.Instance.SpawnedEnemies)
                {
                    if (other is ZombifiedPiglinAI z && !z.isEnemyDead
                        && Vector3.Distance(z.transform.position, transform.position) < AlertRange)
                    {
                        // Example: a hit at Time.time 100 makes each piglin within 32 units angry
                        // at that player until 130, and a later hit resets the deadline.
                        z.angry[playerWhoHit.actualClientId] = Time.time + AngerSeconds;
                        if (z != this && z.IsOwner && z.currentBehaviourStateIndex == 0)
                        {
                            z.targetPlayer = playerWhoHit;
                            z.agent.speed = ChaseSpeed;
                            z.SwitchToBehaviourState(1);
                        }
                    }
                }
            }
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }

        /// <summary>
        /// Each drop rolls on its own: 50% rotten flesh, 50% gold nugget, and 2.5% gold ingot only
        /// on a player kill. An item key missing from ModItems.ByKey just skips that drop.
        /// </summary>
        protected override void ServerDrops(Vector3 at)
        {
            if (UnityEngine.Random.value < .5f && ModItems.ByKey.TryGetValue("rotten_flesh", out Item flesh))
            {
                ModItems.ServerSpawnStack(flesh, 1, at);
            }
            if (UnityEngine.Random.value < .5f && ModItems.ByKey.TryGetValue("gold_nugget", out Item nugget))
            {
                ModItems.ServerSpawnStack(nugget, 1, at);
            }
            if (KilledByPlayer && UnityEngine.Random.value < .025f && ModItems.ByKey.TryGetValue("gold_ingot", out Item ingot))
            {
                ModItems.ServerSpawnStack(ingot, 1, at);
            }
            ServerDropEquipment("golden_sword", 32, at);
        }

        protected override int Equipment => 1;

        /// <summary>
        /// The chicken type must be registered before this runs, or the jockey is silently left
        /// out.
        /// </summary>
        public static void Register()
        {
            if (!Plugin.NetherZombifiedPiglins.Value)
            {
                return;
            }
            Type = Register<ZombifiedPiglinAI>("ZombifiedPiglin", "Zombified Piglin", "Neutral, until you hit one of them",
                0, 4, 2.5f, 4, 1.6f, BuildModel, false, 0.8f, false);
            // Same model as the adult, scaled to half size.
            BabyZombifiedPiglinAI.BabyType = Register<BabyZombifiedPiglinAI>("BabyZombifiedPiglin", "Baby Zombified Piglin",
                "A baby zombified piglin: fast",
                0, 4, 1.3f, 4, 1.6f, delegate (Transform b) { BuildModel(b); b.localScale = Vector3.one * .5f; },
                false, 0.8f, false);
            if (ChickenAI.Type != null)
            {
                ZombifiedPiglinJockeyAI.Type = Register<ZombifiedPiglinJockeyAI>("ZombifiedPiglinJockey", "Chicken Jockey",
                    "A baby zombified piglin on a chicken",
                    0, 4, 1.6f, 4, 1.6f, delegate (Transform b)
                    {
                        ChickenAI.BuildModel(b);
                        // The rider sits on the chicken model, with offsets in sixteenths of
                        // BlockWorld.S: 6/16 up and 0.5/16 back.
                        Transform rider = new GameObject("Rider").transform;
                        rider.SetParent(b, false);
                        rider.localPosition = new Vector3(0f, 6f / 16f * BlockWorld.S, -.5f / 16f * BlockWorld.S);
                        BuildModel(rider);
                        rider.localScale = Vector3.one * .5f;
                        Variants.Sitting(rider);
                    }, false, 0.8f, false);
            }
        }

        /// <summary>
        /// A 5% chance that a spawning adult is swapped for a baby.
        /// </summary>
        protected override EnemyType ReplaceWith()
        {
            return UnityEngine.Random.value < .05f ? BabyZombifiedPiglinAI.BabyType : null;
        }

        protected override bool VariesInNether => true;

        internal static void BuildModel(Transform parent)
        {
            if (sharedMat == null)
            {
                sharedMat = EntityModels.Material("LMC_ZombifiedPiglin", "entity/piglin/zombified_piglin", new Color(.75f, .55f, .5f), false);
            }
            PiglinAI.BuildPiglin(parent, sharedMat, "item_golden_sword", false);
        }
    }

    public class BabyZombifiedPiglinAI : ZombifiedPiglinAI
    {
        public static EnemyType BabyType;
        protected override float ChaseSpeed => 6.4f; // 4.8 * 4/3
        protected override int Xp => 12;

        /// <summary>
        /// A 5% chance that a baby becomes a jockey, but only when the jockey type was registered.
        /// </summary>
        protected override EnemyType ReplaceWith()
        {
            return UnityEngine.Random.value < .05f && ZombifiedPiglinJockeyAI.Type != null ? ZombifiedPiglinJockeyAI.Type : null;
        }
    }

    public class ZombifiedPiglinJockeyAI : BabyZombifiedPiglinAI
    {
        /// <summary>
        /// Hides the inherited ZombifiedPiglinAI.Type so the jockey keeps its own registered type.
        /// </summary>
        public static new EnemyType Type;

        /// <summary>
        /// Returning null ends the adult → baby → jockey replacement chain.
        /// </summary>
        protected override EnemyType ReplaceWith()
        {
            return null;
        }

        /// <summary>
        /// Runs the normal piglin drops first. A player kill also drops the disc and bumps a shared
        /// counter, and a chicken is spawned at the death spot with a random yaw.
        /// </summary>
        protected override void ServerDrops(Vector3 at)
        {
            base.ServerDrops(at);
            if (KilledByPlayer)
            {
                ModItems.ServerSpawnPlainKeyedOrStack("music_disc_lava_chicken", at);
                ChickenJockeyAI.LavaChickenDiscs++;
            }
            if (ChickenAI.Type != null)
            {
                // MobSpawns.DevSpawnUntil is pushed one second past now right before the chicken
                // spawn call.
                MobSpawns.DevSpawnUntil = Time.time + 1f;
                RoundManager.Instance.SpawnEnemyGameObject(
                    at, UnityEngine.Random.Range(0f, 360f), -1, ChickenAI.Type);
            }
        }
    }

    /// <summary>
    /// A baby hoglin with lower damage: it never replaces itself, its hits carry no extra effect
    /// and it drops nothing.
    /// </summary>
    public class BabyHoglinAI : HoglinAI
    {
        public static EnemyType BabyType;
        protected override int Damage => 3;
        protected override float ChaseSpeed => 5.2f;
        protected override EnemyType ReplaceWith() { return null; }
        protected override void OnHitPlayer(PlayerControllerB p) { }
        protected override void ServerDrops(Vector3 at) { }
    }
}
