using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// <summary>
    /// Server-side wearing down of blocks by enemies: each tick an enemy presses on at most one
    /// block, and the time it spends there builds up until the block breaks.
    /// </summary>
    public static class EnemyBlockBreaking
    {
        // key -> seconds accumulated since last hit. Server-side.
        private static readonly Dictionary<BlockKey, float> damage = new Dictionary<BlockKey, float>();

        public static void Tick(float dt)
        {
            if (!Plugin.EnemiesBreakBlocks.Value) return;
            var rm = RoundManager.Instance;
            var bw = BlockWorld.Instance;
            if (rm == null || bw == null || bw.Blocks.Count == 0) return;
            // Blocks pressed this tick; any other block with damage recovers at the end.
            var struck = new HashSet<BlockKey>();
            StartOfRound s = StartOfRound.Instance;
            foreach (EnemyAI e in rm.SpawnedEnemies)
            {
                if (e == null || e.isEnemyDead || e.agent == null || !e.agent.enabled) continue;
                // Mod mobs only break blocks when they are marked for it.
                if (e is MinecraftMobAI pack && !pack.GnawsBlocks) continue;
                var origin = e.transform.position + Vector3.up * 1f;
                BlockRef target = null;

                // First, feeling along the line from the enemy to a nearby player, so that it breaks the wall in between.
                foreach (PlayerControllerB p in s.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                    Vector3 to = p.transform.position + Vector3.up * 1f - origin;
                    // Only players within 7 units draw the enemy through a wall.
                    if (to.magnitude > 7f) continue;
                    // The ray only hits the solid block layer and ignores triggers, so the first
                    // hit is the nearest block between them.
                    if (Physics.Raycast(origin, to.normalized, out RaycastHit h, to.magnitude,
                            1 << BlockWorld.SolidLayer, QueryTriggerInteraction.Ignore)
                        // Only a block right in front of the enemy counts.
                        && h.distance < 1.6f + BlockWorld.S * 0.5f
                        && h.collider.GetComponent<BlockRef>() is BlockRef hitRef)
                    {
                        target = hitRef;
                        break;
                    }
                }

                // Otherwise, the nearest block in contact, but only when the enemy is barely moving while trying to get somewhere.
                if (target == null && e.agent.velocity.magnitude < 0.6f &&
                    (e.movingTowardsTargetPlayer || e.targetPlayer != null || e.agent.pathStatus != NavMeshPathStatus.PathComplete))
                {
                    float best = float.MaxValue;
                    foreach (Collider c in Physics.OverlapSphere(origin, 0.9f + BlockWorld.S * 0.5f,
                                 1 << BlockWorld.SolidLayer, QueryTriggerInteraction.Ignore))
                    {
                        BlockRef r = c.GetComponent<BlockRef>();
                        if (r == null) continue;
                        float d = Vector3.Distance(c.transform.position, origin);
                        if (d < best) { best = d; target = r; }
                    }
                }

                if (target == null) continue;
                BlockInstance bi = bw.Get(target.Key);
                if (bi == null) continue;
                // Scrap-dropping blocks, stone in state 1, blocks with state flag 128 and unbreakable blocks are left alone.
                BlockDef bd = bi.Data.Def;
                if (bd.DropsScrap
                    || (bd == Blocks.Stone && bi.Data.State == 1)
                    || (bi.Data.State & 128) != 0
                    || bd.Unbreakable) continue;
                // Obsidian takes 90 seconds; other blocks take 1.2 times their hand time within 2
                // to 20 seconds, so a 5-second block takes 6.
                float time = bd == Blocks.Obsidian ? 90f
                    : Mathf.Clamp(bd.HandTime * 1.2f, 2f, 20f);
                damage.TryGetValue(target.Key, out float d0);
                d0 += dt;
                damage[target.Key] = d0;
                struck.Add(target.Key);
                // Crack stage runs 0 to 9 across the break time, e.g. 3 seconds into 6 gives stage
                // 5.
                int stage = Mathf.Clamp((int)(d0 / time * 10f), 0, 9);
                BlockNet.ServerCrack(target.Key, (sbyte)stage);
                if (d0 >= time)
                {
                    // The entry goes before breaking, so a block later placed at the same key
                    // starts with no damage.
                    damage.Remove(target.Key);
                    BlockNet.ServerCrack(target.Key, -1);
                    ServerLogic.BreakBlock(target.Key, false, null, null);
                }
            }
            // The cracks that weren't struck fade.
            foreach (BlockKey key in damage.Keys.ToList())
                if (!struck.Contains(key))
                {
                    // Unpressed blocks heal at half the rate they were damaged, so 4 seconds of
                    // damage fades in 8.
                    damage[key] -= dt * 0.5f;
                    if (damage[key] <= 0f)
                    {
                        damage.Remove(key);
                        BlockNet.ServerCrack(key, -1);
                    }
                }
        }
    }
}
