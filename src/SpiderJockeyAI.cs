/*
 * Spider enemy that also shoots. On the server, in behaviour state 1 with a target, it fires an
 * arrow from the rider's height when the target is within 16 units and in clear sight, then waits
 * 1.8 to 3 seconds before the next one. On death it adds a standalone skeleton to the spider's
 * drops. It registers only when both spider and skeleton rarities are positive.
 */
using System;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// A skeleton riding a spider, shooting arrows at its target while the spider chases.
    /// </summary>
    public class SpiderJockeyAI : SpiderAI
    {
        public static EnemyType Type;

        protected override EnemyType ReplaceWith() => null;

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (isEnemyDead || !IsServer || targetPlayer == null) return;
            if (currentBehaviourStateIndex != 1) return;
            if (Time.time < nextShot) return;

            Vector3 mouth = transform.position + Vector3.up * 2.1f + transform.forward * 0.3f;
            if (Vector3.Distance(mouth, targetPlayer.transform.position) > 16f) return;
            // The sight line runs to the player's camera and is blocked by level geometry and by
            // placed blocks, so no arrow is fired through a wall.
            if (Physics.Linecast(mouth, targetPlayer.gameplayCamera.transform.position,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer),
                QueryTriggerInteraction.Ignore))
                return;

            nextShot = Time.time + UnityEngine.Random.Range(1.8f, 3f);
            // Aims half a unit below the camera with up to 0.4 units of random scatter, so
            // successive shots spread instead of striking one point.
            Vector3 eye = targetPlayer.gameplayCamera.transform.position
                 + Vector3.down * 0.5f
                 + UnityEngine.Random.insideUnitSphere * 0.4f;
            BlockNet.ServerArrow(mouth, Arrow.Aim(mouth, eye), NoLeash, 0, 0, 0);
        }

        protected override void ServerDrops(Vector3 at)
        {
            base.ServerDrops(at);
            if (SkeletonAI.Type == null) return;
            // Sets MobSpawns.DevSpawnUntil to one second ahead right before the skeleton spawn
            // call.
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            RoundManager.Instance.SpawnEnemyGameObject(at, transform.eulerAngles.y, -1, SkeletonAI.Type);
        }

        public static void Register()
        {
            if (Plugin.SpiderRarity.Value <= 0 || Plugin.SkeletonRarity.Value <= 0) return;
            Type = MinecraftMobAI.Register<SpiderJockeyAI>("SpiderJockey", "Spider Jockey",
                "A skeleton riding a spider",
                rarity: 0, hp: 4, height: 2.4f, maxCount: 2, speed: 2.2f,
                build: BuildJockey);
        }

        /// <summary>
        /// The spider model with a seated skeleton on its back.
        /// </summary>
        static void BuildJockey(Transform parent)
        {
            BuildModel(parent);

            GameObject rider = new GameObject("Rider");
            Transform rt = rider.transform;
            rt.SetParent(parent, false);

            // Model pixel sizes of the spider and of the skeleton.
            float refScale = 0.0625f * BlockWorld.S;
            float scale = refScale * 0.8f;
            float riderScale = refScale * 0.9f;
            // Puts the rider's pixel 12 level with the spider's pixel 13: y = refScale × (13 × 0.8
            // − 12 × 0.9) = −0.4 × refScale, and z = −5.6 × refScale, toward the spider's back.
            rt.localPosition = new Vector3(0f, 13f * scale - 12f * riderScale, -7f * scale);
            SkeletonAI.BuildSkeleton(rt, "entity/skeleton/skeleton", new Color(0.8f, 0.8f, 0.78f), null);
            Variants.Sitting(rt);
        }

        /// <summary>
        /// Earliest Time.time for the next arrow; each shot moves it 1.8 to 3 seconds ahead.
        /// </summary>
        float nextShot = 2f;
    }
}
