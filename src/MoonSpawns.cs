using System.Collections.Generic;
using DunGen;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalMinecraft {

    // Multiplies a mob's spawn weight on moons whose name contains a given word, always from the weight it had when
    // first seen, so the boosts do not stack across landings.
    [HarmonyPatch]
    public static class MoonSpawns {
        /// <summary>
        /// Rules for the same mob whose words all match one moon multiply together, so 2 and 1.5
        /// give 3.
        /// </summary>
        static readonly List<(EnemyType type, string moon, float mult)> rules = new List<(EnemyType, string, float)>();
        static readonly Dictionary<(SelectableLevel, int, EnemyType), int> baseRarity = new Dictionary<(SelectableLevel, int, EnemyType), int>();

        public static void Boost(EnemyType type, string moon, float mult) {
            // A negative multiplier is dropped; zero is kept and takes the mob off matching moons.
            if (type != null && mult >= 0) rules.Add((type, moon, mult));
        }

        public static float MultiplierFor(EnemyType type, SelectableLevel level) {
            float mult = 1;
            if (level == null) return mult;
            foreach (var r in rules)
                if (r.type == type && level.PlanetName != null && level.PlanetName.IndexOf(r.moon, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    mult *= r.mult;
            return mult;
        }

        /// <summary>
        /// A prefix, so the weights are set before the game's own level load runs.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel"), HarmonyPrefix]
        static void Apply(SelectableLevel newLevel) => ApplyTo(newLevel);

        // Scales each boosted mob's rarity on all three spawn lists of the level.
        public static void ApplyTo(SelectableLevel level) {
            if (level == null || rules.Count == 0) return;
            var lists = new[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies };
            for (int li = 0; li < lists.Length; li++) if (lists[li] != null) foreach (var spawn in lists[li]) {
                if (spawn?.enemyType == null || !rules.Exists(r => r.type == spawn.enemyType)) continue;
                // The list index is part of the key because one mob can sit on several lists with
                // different rarities.
                var key = (level, li, spawn.enemyType);
                // The first rarity seen is the base for good, so base 10 with 2.5 gives 25 on
                // every landing, not 25 and then 63.
                if (!baseRarity.TryGetValue(key, out int basis)) baseRarity[key] = basis = spawn.rarity;
                spawn.rarity = Mathf.RoundToInt(basis * MultiplierFor(spawn.enemyType, level));
            }
        }

    }
}
