using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft
{
    public static class Rails
    {
        /// <summary>
        /// Shape ids fill the low four bits of a rail's state byte; Powered is the bit above them,
        /// so every shape read masks with 15.
        /// </summary>
        public const int NS = 0;
        public const int EW = 1;
        public const int AscE = 2;
        public const int AscW = 3;
        public const int AscN = 4;
        public const int AscS = 5;
        public const int SE = 6;
        public const int SW = 7;
        public const int NW = 8;
        public const int NE = 9;
        public const int Powered = 16;

        public static bool IsRail(BlockDef d) { return d != null && d.Shape == BlockShape.Rail; }
        /// <summary>
        /// Only the plain rail bends into corners; other rail kinds stay straight or sloped.
        /// </summary>
        public static bool Curves(BlockDef d) { return d == Blocks.Rail; }

        static readonly Vector3Int N = new Vector3Int(0, 0, 1), S = new Vector3Int(0, 0, -1), E = new Vector3Int(1, 0, 0), W = new Vector3Int(-1, 0, 0);

        // Each end of a shape: its direction and whether it rises a level.
        public static (Vector3Int dir, int up)[] Exits(int shape)
        {
            switch (shape)
            {
                case EW: return new[] { (E, 0), (W, 0) };
                case AscE: return new[] { (E, 1), (W, 0) };
                case AscW: return new[] { (W, 1), (E, 0) };
                case AscN: return new[] { (N, 1), (S, 0) };
                case AscS: return new[] { (S, 1), (N, 0) };
                case SE: return new[] { (S, 0), (E, 0) };
                case SW: return new[] { (S, 0), (W, 0) };
                case NW: return new[] { (N, 0), (W, 0) };
                case NE: return new[] { (N, 0), (E, 0) };
                default: return new[] { (N, 0), (S, 0) };
            }
        }

        static BlockKey At(BlockKey k, Vector3Int d) { return new BlockKey(k.Frame, k.YOff, k.Pos + d); }

        // The rail of the same kind a link in dir leads onto (one level up for a rising end, else level or
        // one down) and its shape, if one of its ends faces back at us; otherwise null.
        public static BlockKey? NextAlong(BlockWorld w, BlockKey from, Vector3Int dir, int up, BlockDef def, out int shape)
        {
            shape = NS;
            // A rising end can only join a rail one level up; a level end joins a rail at the same
            // level or one below.
            int[] levels = up > 0 ? new[] { 1 } : new[] { 0, -1 };
            for (int i = 0; i < levels.Length; i++)
            {
                int dy = levels[i];
                BlockKey to = At(from, dir + new Vector3Int(0, dy, 0));
                BlockInstance n = w.Get(to);
                if (n == null || n.Data.Def != def) continue;
                int sh = n.Data.State & 15;
                // Follow it only if it really joins here: one of its exits faces back along us.
                if (Exits(sh).Any(e => e.dir == -dir && e.up == (dy < 0 ? 1 : 0))) { shape = sh; return to; }
            }
            return null;
        }

        // Shape of a rail from what touches it: a slope toward a rail one level up, else a straight or (plain
        // rail only) a corner; a tie keeps an east-west straight, and with no links only a straight is kept.
        public static int ShapeFor(BlockWorld w, BlockKey k, BlockDef def, int current)
        {
            Vector3Int[] dirs = { N, S, E, W };
            List<(Vector3Int d, bool up)> links = new List<(Vector3Int, bool)>();
            foreach (Vector3Int dir in dirs)
            {
                // A rail beside us or one level down counts as a level link; only when neither
                // exists does a rail one level up make this end a slope.
                if (IsRail(w.DefAt(At(k, dir))) || IsRail(w.DefAt(At(k, dir + Vector3Int.down)))) links.Add((dir, false));
                else if (IsRail(w.DefAt(At(k, dir + Vector3Int.up)))) links.Add((dir, true));
            }
            bool Has(Vector3Int h) { return links.Any(l => l.d == h); }
            bool Up(Vector3Int i) { return links.Any(l => l.d == i && l.up); }
            // Slopes win over straights and corners, checked in the order N, S, E, W, so a rail
            // with two raised neighbours rises toward the first one found.
            if (Up(N)) return AscN;
            if (Up(S)) return AscS;
            if (Up(E)) return AscE;
            if (Up(W)) return AscW;
            bool ns = Has(N) || Has(S), ew = Has(E) || Has(W);
            if (ns && !ew) return NS;
            if (ew && !ns) return EW;
            if (ns && ew && Curves(def))
            {
                if (Has(S) && Has(E)) return SE;
                if (Has(S) && Has(W)) return SW;
                if (Has(N) && Has(W)) return NW;
                if (Has(N) && Has(E)) return NE;
            }
            // A crossing with no corner allowed keeps an existing east-west straight and otherwise
            // falls back to north-south.
            if (ns && ew) return current == EW ? EW : NS;
            // With no links, a straight shape is kept and any slope or corner becomes NS.
            return current > EW ? NS : current;
        }

        // Re-fits the shapes of the rails at and around a cell (not diagonally) to what now touches them.
        public static void ServerReshape(BlockKey k)
        {
            BlockWorld w = BlockWorld.Instance;
            if (w == null) return;
            List<Op> ops = new List<Op>();
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        // Diagonal columns are skipped, since rails only link along N, S, E and W,
                        // but all three levels are checked so sloped neighbours above and below
                        // are re-fitted too.
                        if (dx != 0 && dz != 0) continue;
                        BlockKey n = At(k, new Vector3Int(dx, dy, dz));
                        BlockInstance c = w.Get(n);
                        if (c == null || !IsRail(c.Data.Def)) continue;
                        int s = ShapeFor(w, n, c.Data.Def, c.Data.State & 15);
                        if (s != (c.Data.State & 15))
                        {
                            BlockData d = c.Data;
                            // Only the shape bits are replaced; the powered bit and anything above
                            // it carry over.
                            d.State = (byte)((d.State & ~15) | s);
                            ops.Add(Op.State(n, d));
                        }
                    }
            // All changes go out as one broadcast, and nothing is sent when no shape changed.
            if (ops.Count > 0) BlockNet.ServerBroadcastOps(ops);
        }

        // Point along a rail's path at 0..1 (frame-local, resting height): from its first end through the
        // middle (the block centre, or halfway up an ascent) to its second end.
        public static Vector3 PathPoint(BlockWorld w, BlockKey k, int shape, float t)
        {
            // Resting height is the block floor plus 0.02, just above the rail surface.
            Vector3 c = w.LocalCenter(k) - Vector3.up * (BlockWorld.S * 0.5f - 0.02f);
            var ex = Exits(shape);
            Vector3 End(int i) { return c + new Vector3(ex[i].dir.x, 0, ex[i].dir.z) * (BlockWorld.S * 0.5f) + Vector3.up * (ex[i].up * BlockWorld.S); }
            // On a slope the middle is the average of the low and high ends, halfway up; on
            // straights and corners it is the block centre. For example, on AscE with S = 1 the
            // middle sits 0.5 above the floor.
            Vector3 corner = shape >= AscE && shape <= AscS ? (End(0) + End(1)) * 0.5f : c;
            // Each half of t covers one straight leg, so a corner is traced as two segments
            // meeting at the centre.
            return t < 0.5f ? Vector3.Lerp(End(0), corner, t * 2f) : Vector3.Lerp(corner, End(1), (t - 0.5f) * 2f);
        }
    }
}
