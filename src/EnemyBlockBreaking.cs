/*
 * Lets enemies wear down blocks that stand between them and a nearby player, or that hem them in
 * while they chase, and break those blocks once enough time has built up. Each Tick picks at most
 * one block per living, agent-driven enemy. Progress is stored per block across ticks and sent out
 * as a crack stage. Blocks nobody worked on this tick lose progress until it is gone, and Reset
 * clears it all.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft;

/// <summary>Hostiles chewing through blocks in their way. Obsidian takes them a long time;
/// unbreakable blocks keep them out.</summary>
public static class EnemyBlockBreaking
{
    /// <summary>
    /// Seconds of chewing banked per block between ticks; two enemies on the same block each add
    /// their dt in one tick.
    /// </summary>
    private static readonly Dictionary<BlockKey, float> damage = new();

    public static void Reset() => damage.Clear();

    public static void Tick(float dt)
    {
        if (!Plugin.EnemiesBreakBlocks.Value) return;
        var spawner = RoundManager.Instance;
        var world = BlockWorld.Instance;
        if (spawner == null || world == null || world.Blocks.Count == 0) return;
        var round = StartOfRound.Instance;
        // Keys worked on this tick, so the decay pass below leaves them alone.
        var touchedThisTick = new HashSet<BlockKey>();
        foreach (var e in spawner.SpawnedEnemies)
        {
            if (e == null || e.isEnemyDead || e.agent == null || !e.agent.enabled) continue;
            if (e is MinecraftMobAI mca && !mca.GnawsBlocks) continue;
            var origin = e.transform.position + Vector3.up * 1f;
            BlockRef target = null;
            // A player standing behind a wall is what the mob means to get at.
            foreach (var p in round.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                var to = p.transform.position + Vector3.up - origin;
                if (to.magnitude > 7f) continue;
                // Only the first solid block on the line to the player counts, and only within 1.6
                // plus half a block size of the mob; the first player that yields such a block
                // wins.
                if (Physics.Raycast(origin, to.normalized, out var hit, to.magnitude, 1 << BlockWorld.SolidLayer, QueryTriggerInteraction.Ignore)
                    && hit.distance < 1.6f + BlockWorld.S*0.5f
                    && hit.collider.GetComponent<BlockRef>() is var r && r != null) { target = r; break; }
            }
            if (target == null)
            {
                // Pushing through only when the mob is stuck while chasing someone or without a
                // complete path: the nearest block touching it goes.
                if (e.agent.velocity.magnitude < 0.6f
                    && (e.movingTowardsTargetPlayer || e.targetPlayer != null || e.agent.pathStatus != NavMeshPathStatus.PathComplete))
                {
                    float best = float.MaxValue;
                    // The block whose centre is nearest the raised origin wins.
                    foreach (var c in Physics.OverlapSphere(origin, 0.9f + BlockWorld.S*0.5f, 1 << BlockWorld.SolidLayer, QueryTriggerInteraction.Ignore))
                    {
                        var r = c.GetComponent<BlockRef>();
                        if (r == null) continue;
                        float d = Vector3.Distance(c.transform.position, origin);
                        if (d < best) { best = d; target = r; }
                    }
                }
            }
            if (target == null) continue;
            var block = world.Get(target.Key);
            if (block == null) continue;
            var def = block.Data.Def;
            if (Blocks.NaturalVein(block.Data)) continue;
            if (def == Blocks.Stone && block.Data.State == 1) continue;
            if ((block.Data.State & 128) != 0) continue;
            if (def.Unbreakable) continue;
            // Break time is 90 s for obsidian, otherwise 1.2 times hand time clamped to 2–20 s; a
            // hand time of 5 gives 6 s.
            float time = def == Blocks.Obsidian ? 90f : Mathf.Clamp(def.HandTime * 1.2f, 2f, 20f);
            damage.TryGetValue(target.Key, out float acc);
            acc += dt;
            damage[target.Key] = acc;
            touchedThisTick.Add(target.Key);
            // Crack stage runs 0–9 with progress; with a 6 s break time, 3 s banked gives
            // (int)(0.5*10) = 5.
            int stage = Mathf.Clamp((int)(acc / time * 10f), 0, 9);
            BlockNet.ServerCrack(target.Key, (sbyte)stage);
            if (acc >= time)
            {
                damage.Remove(target.Key);
                BlockNet.ServerCrack(target.Key, -1);
                ServerLogic.BreakBlock(target.Key, false);
            }
        }
        // Whatever nothing is chewing right now drains back out.
        foreach (var key in damage.Keys.ToList())
        {
            if (touchedThisTick.Contains(key)) continue;
            // Decay runs at half the chewing rate, so 6 s of progress takes 12 s to fade, and then
            // the crack overlay is cleared.
            damage[key] -= dt * 0.5f;
            if (damage[key] <= 0f) { damage.Remove(key); BlockNet.ServerCrack(key, -1); }
        }
    }
}
