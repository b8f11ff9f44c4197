using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Spawn eggs: one item whose data is the creature's hash, a stable hash of its name, so an
    /// egg keeps its creature across saves and machines.
    /// </summary>
    public static class SpawnEggs
    {
        private static readonly Dictionary<int, EnemyType> byHash = new Dictionary<int, EnemyType>();

        public static int HashOf(EnemyType e)
        {
            // FNV-1a, kept positive so it packs as item data.
            uint h = 2166136261;
            foreach (char c in e.enemyName) { h ^= c; h *= 16777619; }
            return (int)(h & 0x7FFFFFFF);
        }

        public static EnemyType ByHash(int hash)
        {
            if (hash == 0) return null;
            if (byHash.TryGetValue(hash, out var e) && e != null) return e;
            var levels = StartOfRound.Instance?.levels;
            if (levels == null) return null;
            foreach (var t in levels.Where(l => l != null)
                         .SelectMany(l => l.Enemies.Concat(l.OutsideEnemies).Concat(l.DaytimeEnemies))
                         .Select(s => s.enemyType).Where(t => t != null))
                byHash[HashOf(t)] = t;
            return byHash.TryGetValue(hash, out e) ? e : null;
        }

        /// <summary>A type made is known by its hash (a name's first type keeps it), and its egg takes
        /// the creative tab's place of its id there, as chicken_spawn_egg.</summary>
        public static void Know(EnemyType e)
        {
            if (byHash.TryAdd(HashOf(e), e)) CreativeAliases.Map[ItemData.With("spawn_egg", HashOf(e))] = TileFor(e).Substring(5);
        }

        public static string TileFor(EnemyType e)
            => "item_" + (e == null ? "" : e.enemyName.ToLowerInvariant().Replace(' ', '_') + "_") + "spawn_egg";

        public static Sprite IconFor(EnemyType e) => Atlas.IconFor(TileFor(e)) ?? Atlas.IconFor(TileFor(null));

        public static string NameOf(EnemyType e) => e.enemyName + " Spawn Egg";

        /// <summary>Server: the egg's creature comes out at the point; false when the egg names none.</summary>
        public static bool ServerHatch(string key, Vector3 at)
        {
            var t = ByHash(ItemData.Of(key));
            if (t == null || RoundManager.Instance == null) return false;
            // A hatched mob is the one asked for: no light rule, no variant.
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            RoundManager.Instance.SpawnEnemyGameObject(at, Random.Range(0f, 360f), -1, t);
            return true;
        }
    }
}
