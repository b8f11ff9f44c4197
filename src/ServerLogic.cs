using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The host's rules for the block world: breaking blocks and ground, what they drop, what
    /// falls off with them, explosions, lighting TNT, and the small lookups the features share.
    /// </summary>
    public static class ServerLogic
    {
        /// <summary>The level's own geometry, for rays that must not stop at players or mobs.</summary>
        public static int WorldGeometryMask => TerrainCarver.LevelMask;

        public static PlayerControllerB PlayerFor(ulong clientId)
        {
            var sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null) return null;
            foreach (var p in sor.allPlayerScripts)
                if (p != null && p.actualClientId == clientId && (p.isPlayerControlled || p.isPlayerDead)) return p;
            return null;
        }

        /// <summary>Makes a sound the game's enemies can hear.</summary>
        public static void Noise(Vector3 at, float range, float loudness)
        {
            RoundManager.Instance?.PlayAudibleNoise(at, range, loudness, 0, BlockWorld.InShip(at), 0);
        }

        /// <summary>Something other than a block (level geometry, a player, a mob) fills frac of the cell.</summary>
        public static bool Obstructed(BlockKey k, float frac)
        {
            var w = BlockWorld.Instance;
            if (w == null) return false;
            int mask = WorldGeometryMask | (1 << 3) | (1 << 19);
            foreach (var c in Physics.OverlapBox(w.WorldCenter(k), Vector3.one * (BlockWorld.S * frac * 0.5f), w.FrameRotation(k.Frame), mask, QueryTriggerInteraction.Ignore))
                if (c != null && c.GetComponentInParent<BlockRef>() == null) return true;
            return false;
        }

        /// <summary>What breaking a block gives, spawned at a point.</summary>
        public static void SpawnDrop(BlockDef def, Vector3 at)
        {
            if (def == null || def.DropsNothing || def.NeverDrops) return;
            if (def.DropsScrap) { ModItems.ServerSpawnScrapItem("scrap_" + def.Key, at); return; }
            string key = def.DropKey ?? (def.DropAs ?? def).Key;
            int n = def.DropKey != null ? Random.Range(def.DropMin, def.DropMax + 1) : 1;
            if (def.ChanceDropKey != null && Random.value < def.ChanceDrop) { key = def.ChanceDropKey; n = 1; }
            if (n <= 0 || (def.NoItem && def.DropKey == null) || !ModItems.ByKey.TryGetValue(key, out var it)) return;
            if (it.spawnPrefab.GetComponent<StackItem>() != null) ModItems.ServerSpawnStack(it, n, at);
            else for (int i = 0; i < n; i++) ModItems.ServerSpawnPlainKeyed(key, at);
        }

        /// <summary>Whether the breaker's hand gets the block's drop: the right tool of a high enough tier.</summary>
        static bool Harvests(BlockDef def, PlayerControllerB breaker)
        {
            if (breaker != null && GameModes.IsCreative(breaker)) return false;
            if (def.HarvestTier <= 0 || breaker == null) return true;
            return breaker.currentlyHeldObjectServer is ToolItem t && t.Kind == def.Tool && t.Tier >= def.HarvestTier;
        }

        /// <summary>
        /// Breaks the block in a cell (or digs the ground there), with its drops when drop is
        /// set, and everything that only held on by it.
        /// </summary>
        public static void BreakBlock(BlockKey k, bool drop, PlayerControllerB breaker = null)
        {
            var w = BlockWorld.Instance;
            if (w == null) return;
            var b = w.Get(k);
            var ops = new List<Op>();
            if (b == null)
            {
                if (!Ground.IsUndugGround(k) || Ground.IsBoundary(k.Pos) || TerrainCarver.AtCompany) return;
                var m = Ground.MaterialOf(k.Pos);
                ops.Add(Op.Remove(k, true));
                Supported(w, k, ops, drop);
                BlockNet.ServerBroadcastOps(ops);
                if (drop && m != null && Harvests(m, breaker)) SpawnDrop(m, Ground.Center(k.Pos));
                Exposed(w, k);
                Redstone.MarkDirty(); Gravity.MarkDirty();
                return;
            }
            var d = b.Data; var def = d.Def;
            if (def.Unbreakable) return;
            var at = w.WorldCenter(k);
            bool ground = Ground.IsUndugGround(k);
            ops.Add(Op.Remove(k, true));
            Supported(w, k, ops, drop);
            BlockNet.ServerBroadcastOps(ops);
            Removed(k, d, at, drop && Harvests(def, breaker), breaker);
            if (ground) Exposed(w, k);
            if (breaker != null) PiglinAI.ServerGuarded(breaker.actualClientId, def, at, false);
            Redstone.MarkDirty(); Gravity.MarkDirty();
        }

        /// <summary>A block that lost its support comes off, its item dropped when asked.</summary>
        public static void PopOff(BlockKey k, BlockData d, List<Op> ops, bool dropItem)
        {
            var w = BlockWorld.Instance;
            ops.Add(Op.Remove(k, true));
            Removed(k, d, w.WorldCenter(k), dropItem, null);
        }

        /// <summary>The host's side of a block going away: what it held, what it drops, what it set off.</summary>
        static void Removed(BlockKey k, BlockData d, Vector3 at, bool drop, PlayerControllerB breaker)
        {
            var def = d.Def;
            Chests.ServerDropContents(k, at);
            if (def == Blocks.Furnace) Crafting.ServerDropContents(k, at);
            if (def == Blocks.BrewingStand) Brewing.ServerDropContents(k, at);
            if (def == Blocks.Jukebox) Jukebox.ServerDrop(k, at);
            if (def.Shape == BlockShape.Sign || def.Shape == BlockShape.HangingSign) Signs.ServerRemoved(k);
            bool handled = BannerDesigns.ServerBroken(k, at, drop);
            if (drop && !handled && !Amethyst.DropsNothing(def) && !Amethyst.ServerClusterDrop(d, at, breaker)
                && !Dyes.ServerGrassDrop(d, at, breaker) && !Saplings.ServerLeafDrop(def, at, breaker))
                SpawnDrop(def, at);
            Saplings.ServerBlockRemoved(k, def);
            if (Rails.IsRail(def)) Rails.ServerReshape(k);
        }

        /// <summary>Queues the removal of whatever rests on the cell or hangs from it.</summary>
        static void Supported(BlockWorld w, BlockKey k, List<Op> ops, bool drop)
        {
            for (int f = 0; f < 6; f++)
            {
                var n = k.Offset(f);
                var nb = w.Get(n);
                if (nb == null) continue;
                var nd = nb.Data.Def;
                // A clump loses the face that rested on this cell (the cell is still there until the ops go out).
                if (Resin.ServerFaceGone(n, nb.Data, Faces.Opposite((byte)f), ops, drop)) continue;
                if (nd.StandsAlone || nd.Shape == BlockShape.Water || (nd.Shape == BlockShape.Layer && f != 1)) continue;
                int face = nb.Data.Facing;
                var support = nd.Directional && face <= 5 ? n.Offset(Faces.Opposite((byte)face)) : n.Offset(0);
                if (support.Equals(k)) PopOff(n, nb.Data, ops, drop);
            }
        }

        /// <summary>Ore beside a freshly dug cell shows itself as a block, so it can be mined.</summary>
        static void Exposed(BlockWorld w, BlockKey k)
        {
            var ops = new List<Op>();
            for (int f = 0; f < 6; f++)
            {
                var n = k.Offset(f);
                if (w.Has(n) || !Ground.IsUndugGround(n)) continue;
                var m = Ground.MaterialOf(n.Pos);
                if (m != null && m.OreBase != null) ops.Add(Op.Set(n, new BlockData(m.Id, 1, 64)));
            }
            if (ops.Count > 0) BlockNet.ServerBroadcastOps(ops);
        }

        /// <summary>Lights a TNT block: it becomes a primed charge with this many ticks of fuse.</summary>
        public static void Ignite(BlockKey k, int fuse)
        {
            var w = BlockWorld.Instance;
            if (w == null || w.DefAt(k) != Blocks.TNT) return;
            PrimedTntAI.ServerPrime(k, fuse);
        }

        /// <summary>
        /// Host: an explosion's harm to the mobs in its reach, falling off with distance as a
        /// player's does (BlastDamage), blamed on whoever set it off (PetDeaths.BlastBy).
        /// </summary>
        public static void BlastMobs(Vector3 center, float radius)
        {
            if (RoundManager.Instance == null) return;
            float s = BlockWorld.S, reach = 2f * radius / s;
            string by = PetDeaths.TakeBlastBy();
            foreach (var e in RoundManager.Instance.SpawnedEnemies.ToArray())
            {
                if (e == null || e.isEnemyDead) continue;
                var to = e.transform.position + Vector3.up * (0.5f * s) - center;
                float f = 1f - to.magnitude / s / reach;
                if (f <= 0f) continue;
                PetDeaths.Context = by != null ? "explosion:" + by : "explosion";
                try { e.HitEnemyOnLocalClient(Mathf.RoundToInt((f * f + f) / 2f * 7f * reach + 1f), to.normalized, null, true, -1); }
                finally { PetDeaths.Context = null; }
            }
        }

        /// <summary>
        /// Blows out every block and ground cell within the radius (of one frame, or of all with
        /// frame -1). Blast-proof blocks stay, TNT is set off, and each broken block drops with
        /// a chance that shrinks with the blast's size.
        /// </summary>
        public static void ExplodeBlocks(Vector3 center, float radius, int frame, bool drop)
        {
            var w = BlockWorld.Instance;
            if (w == null) return;
            float blocks = radius / BlockWorld.S, chance = 1f / Mathf.Max(1f, blocks);
            var ops = new List<Op>();
            var gone = new List<(BlockKey, BlockData, Vector3)>();
            var fuses = new List<BlockKey>();
            foreach (var b in w.Blocks.Values)
            {
                if (frame >= 0 && b.Key.Frame != frame) continue;
                var at = w.WorldCenter(b.Key);
                if ((at - center).sqrMagnitude > radius * radius) continue;
                var def = b.Data.Def;
                if (def.ExplosionProof || def.Unbreakable) continue;
                if (def == Blocks.TNT) { fuses.Add(b.Key); continue; }
                ops.Add(Op.Remove(b.Key, true));
                gone.Add((b.Key, b.Data, at));
            }
            var dug = new List<(Vector3Int, BlockDef)>();
            if ((frame <= 0) && w.WorldFrameAvailable && !TerrainCarver.AtCompany)
            {
                var c0 = Ground.CellOf(center);
                int r = Mathf.CeilToInt(blocks);
                for (int x = -r; x <= r; x++)
                for (int y = -r; y <= r; y++)
                for (int z = -r; z <= r; z++)
                {
                    var c = c0 + new Vector3Int(x, y, z);
                    if ((Ground.Center(c) - center).sqrMagnitude > radius * radius || !Ground.IsSolidCell(c) || Ground.IsBoundary(c)) continue;
                    var m = Ground.MaterialOf(c);
                    if (m == null || m.ExplosionProof || w.Has(Ground.KeyOf(c))) continue;
                    ops.Add(Op.Remove(Ground.KeyOf(c), true));
                    dug.Add((c, m));
                }
            }
            if (ops.Count > 0) BlockNet.ServerBroadcastOps(ops);
            foreach (var (k, d, at) in gone)
            {
                bool cluster = Amethyst.ServerClusterExploded(d.Def, at, blocks);
                Removed(k, d, at, drop && !cluster && Random.value < chance, null);
            }
            foreach (var (c, m) in dug)
            {
                if (drop && Random.value < chance) SpawnDrop(m, Ground.Center(c));
                Exposed(w, Ground.KeyOf(c));
            }
            foreach (var k in fuses) Ignite(k, Random.Range(10, 31));
            Redstone.MarkDirty(); Gravity.MarkDirty();
        }
    }
}
