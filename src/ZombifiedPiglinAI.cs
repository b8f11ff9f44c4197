/*
 * Sets up a neutral mob that chases only players it is angry at. Each instance maps a client id to
 * the time its anger at that player ends, and Wants reads that map. When one is struck, every live
 * zombified piglin within AlertRange, the struck one included, gets anger at the hitter for
 * AngerSeconds. Those owned on this machine that are still in state 0 switch to chasing at once.
 * Register adds the mob only when its setting is on.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft {

    // Neutral until one of them is struck. Then every one nearby turns on the player who struck, for a while,
    // each player's anger kept and timed on its own.
    public class ZombifiedPiglinAI : MinecraftMobAI {
        public static new EnemyType Type;
        public const float AngerSeconds = 30;
        public const float AlertRange = 32;
        static Material sharedMat;

        protected override string Sound => "zpiglin";
        protected override float ChaseSpeed => 4.8f;
        protected override float RoamSpeed => 1.6f;
        protected override int Damage => 30;
        protected override bool HatesLight => false;

        /// <summary>
        /// Entries are never removed. An expired time simply fails the check against Time.time.
        /// </summary>
        readonly Dictionary<ulong, float> angry = new Dictionary<ulong, float>();

        /// <summary>
        /// A player with no entry, or whose time has passed, is not wanted.
        /// </summary>
        protected override bool Wants(PlayerControllerB p) => p != null && angry.TryGetValue(p.actualClientId, out float until) && until > Time.time;

        // Whether it is angry at any player right now.
        public bool AngryAtAnyone {
            // It is true if any stored time is still in the future.
            get { foreach (float until in angry.Values) if (until > Time.time) return true; return false; }
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
            // With no known hitter, no anger spreads and only the base hit runs.
            if (playerWhoHit != null)
                foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
                    if (e is ZombifiedPiglinAI pig && !pig.isEnemyDead && Vector3.Distance(pig.transform.position, transform.position) < AlertRange) {
                        // Each hit resets the timer rather than adding to it. A hit at 100 s gives
                        // anger until 130 s, and another at 120 s moves it to 150 s.
                        pig.angry[playerWhoHit.actualClientId] = Time.time + AngerSeconds;
                        // The others owned here that are still roaming give chase at once.
                        if (pig != this && pig.IsOwner && pig.currentBehaviourStateIndex == 0) { pig.targetPlayer = playerWhoHit; pig.agent.speed = ChaseSpeed; pig.SwitchToBehaviourState(1); }
                    }
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }

        protected override void ServerDrops(Vector3 at) {
            // Each drop is rolled on its own: 50% rotten flesh, 50% a gold nugget, 2.5% an ingot,
            // 8.5% the sword.
            if (Random.value < 0.5f && ModItems.ByKey.TryGetValue("rotten_flesh", out Item flesh)) ModItems.ServerSpawnStack(flesh, 1, at);
            if (Random.value < 0.5f && ModItems.ByKey.TryGetValue("gold_nugget", out Item nugget)) ModItems.ServerSpawnStack(nugget, 1, at);
            if (Random.value < 0.025f && ModItems.ByKey.TryGetValue("gold_ingot", out Item gold)) ModItems.ServerSpawnStack(gold, 1, at);
            // The sword is spawned with ServerSpawnPlain, not as a stack.
            if (Random.value < 0.085f && ModItems.ByKey.TryGetValue("golden_sword", out Item sword)) ModItems.ServerSpawnPlain(sword, at);
        }

        public static void Register() {
            if (!Plugin.NetherZombifiedPiglins.Value) return;
            // Type is assigned only when NetherZombifiedPiglins is on.
            Type = Register<ZombifiedPiglinAI>("ZombifiedPiglin", "Zombified Piglin", "Neutral, until you hit one of them", 0, 4, 2.5f, 4, 1.6f, BuildModel, health: 0.8f);
        }

        static void BuildModel(Transform parent) {
            // The material is created once and shared by all instances.
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_ZombifiedPiglin", "entity/piglin/zombified_piglin", new Color(0.75f, 0.55f, 0.5f));
            // The body comes from PiglinAI.BuildPiglin, which is given this material and the
            // golden sword item.
            PiglinAI.BuildPiglin(parent, sharedMat, "item_golden_sword");
        }
    }
}
