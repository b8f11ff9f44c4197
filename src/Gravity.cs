/*
 * The host scans all gravity blocks only after MarkDirty and moves each free one as far as it can
 * fall. All the moves go out in one broadcast, and the class marks itself dirty again so the next
 * tick repeats the scan until nothing moves.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Blocks that fall (sand, gravel, anvils, ...) drop to the first cell below that holds a
    /// block or solid ground, checked by the host whenever something changed.
    /// </summary>
    public static class Gravity
    {
        const int MaxFall = 64;
        static bool dirty;

        public static void MarkDirty() { dirty = true; }

        public static void ServerTick()
        {
            var w = BlockWorld.Instance;
            if (!dirty || w == null) return;
            dirty = false;
            var ops = new List<Op>();
            var landed = new List<(BlockKey, int)>();
            // Holds the cells claimed by blocks already moved this tick, so two blocks never land
            // in the same cell.
            var taken = new HashSet<BlockKey>();
            var falling = new List<BlockInstance>();
            foreach (var b in w.Blocks.Values) if (b.Data.Def.Gravity && Free(w, b.Key.Offset(0), taken)) falling.Add(b);
            // Lowest first, so a column falls together.
            falling.Sort((a, b) => a.Key.Pos.y.CompareTo(b.Key.Pos.y));
            foreach (var b in falling)
            {
                var to = b.Key; int fell = 0;
                // A block falls at most 64 cells per tick and stops before any cell that lies
                // outside the world.
                while (fell < MaxFall && Free(w, to.Offset(0), taken) && !Redstone.OutOfWorld(to.Offset(0))) { to = to.Offset(0); fell++; }
                if (fell == 0) continue;
                taken.Add(to);
                ops.Add(Op.Remove(b.Key));
                ops.Add(Op.Set(to, b.Data));
                landed.Add((to, fell));
            }
            if (ops.Count == 0) return;
            BlockNet.ServerBroadcastOps(ops);
            // Each anvil is told how many cells it fell.
            foreach (var (k, fell) in landed) if (Blocks.IsAnvil(w.DefAt(k))) Anvils.ServerLanded(k, fell);
            Redstone.MarkDirty();
            dirty = true;
        }

        static bool Free(BlockWorld w, BlockKey k, HashSet<BlockKey> taken)
        {
            if (taken.Contains(k)) return false;
            var b = w.Get(k);
            if (b != null) return false;
            // Solid ground blocks a cell only in frame 0; a cell is also not free when
            // ServerLogic.Obstructed reports something there.
            if (k.Frame == 0 && Ground.IsSolidCell(Ground.CellOf(w.WorldCenter(k)))) return false;
            return !ServerLogic.Obstructed(k, 0.5f);
        }
    }
}
