using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>What lives in the Nether: its mobs, by kind, and the gold lying in a bastion's rooms.</summary>
    public static class NetherLife
    {
        /// <summary>Network ids of the gold placed as Nether loot; piglins don't barter it.</summary>
        public static readonly HashSet<ulong> LootGold = new HashSet<ulong>();

        /// <summary>On the host, once the Nether is made: a mob in every room but the first, gold in a bastion's.</summary>
        public static void ServerStock()
        {
            var nodes = NetherFortress.Nodes;
            var rm = RoundManager.Instance;
            if (nodes == null || rm == null) return;
            bool bastion = NetherFortress.Kind == NetherFortress.NetherKind.Bastion;
            // A type switched off in the config was never registered and stays null.
            var kinds = bastion
                ? new[] { PiglinAI.Type, PiglinAI.Type, PiglinBruteAI.Type, HoglinAI.Type, ZombifiedPiglinAI.Type, MagmaCubeAI.Big }
                : new[] { BlazeAI.Type, WitherSkeletonAI.Type, ZombifiedPiglinAI.Type, ZombifiedPiglinAI.Type, MagmaCubeAI.Big, GhastAI.Type };
            var rng = new System.Random(NetherFortress.Seed);
            float s = BlockWorld.S;
            for (int i = 0; i < nodes.Length; i++)
            {
                var at = nodes[i].transform.position;
                var type = kinds[rng.Next(kinds.Length)];
                if (i > 0 && type != null) rm.SpawnEnemyGameObject(at, rng.Next(360), -1, type);
                if (!bastion) continue;
                for (int n = 1 + rng.Next(3); n > 0; n--)
                {
                    bool ingot = rng.Next(3) == 0;
                    if (!ModItems.ByKey.TryGetValue(ingot ? "gold_ingot" : "gold_nugget", out var item)) continue;
                    var spot = at + new Vector3(rng.Next(-3, 4), 0.5f, rng.Next(-3, 4)) * s;
                    var g = ModItems.ServerSpawnStack(item, ingot ? 1 : 2 + rng.Next(5), spot);
                    if (g != null) LootGold.Add(g.NetworkObjectId);
                }
            }
        }
    }
}
