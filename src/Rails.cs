/*
 * Rail layout logic: each rail stores a shape number in the low four bits of its block state, with
 * a Powered flag above them. Exits turns a shape into its two exits, which NextAlong and PathPoint
 * use to move something along the track. ShapeFor chooses a shape from the neighbouring rails.
 * ServerReshape and ServerSignal apply that choice on the server and broadcast the changed states
 * as ops.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft
{
    public static class Rails
    {
        /// <summary>
        /// Shape codes fit in four bits. An Asc shape rises toward its named side, and a curve is
        /// named by the two sides it joins.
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
        /// <summary>
        /// This flag sits above the shape bits, so code reads the shape with State &amp; 15.
        /// </summary>
        public const int Powered = 0x10;

        public static bool IsRail(BlockDef d) => d != null && d.Shape == BlockShape.Rail;
        /// <summary>
        /// Only the plain rail block can curve; other rail blocks stay straight or sloped.
        /// </summary>
        public static bool Curves(BlockDef d) => d == Blocks.Rail;

        static readonly Vector3Int N = new Vector3Int(0, 0, 1), S = new Vector3Int(0, 0, -1),
                                   E = new Vector3Int(1, 0, 0), W = new Vector3Int(-1, 0, 0);

        /// <summary>
        /// Every shape has exactly two exits, and up 1 marks an exit one block higher. For example,
        /// AscE leaves east one block up and west level. NS and any unknown value fall to the
        /// default.
        /// </summary>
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

        static BlockKey At(BlockKey k, Vector3Int d) => new BlockKey(k.Frame, k.YOff, k.Pos + d);

        /// <summary>
        /// Checks one block up for a climbing exit, otherwise level and then one down. The
        /// neighbour must be the same def and have an exit pointing back along -dir. If it was
        /// reached by descending, that exit must be its raised end: leaving east onto a lower rail
        /// needs AscW. Returns null with shape 0 when nothing matches.
        /// </summary>
        public static BlockKey? NextAlong(BlockWorld w, BlockKey from, Vector3Int dir, int up, BlockDef def, out int shape)
        {
            shape = 0;
            foreach (int dy in up > 0 ? new[] { 1 } : new[] { 0, -1 })
            {
                var k = At(from, dir + new Vector3Int(0, dy, 0));
                var inst = w.Get(k);
                if (inst == null || inst.Data.Def != def) continue;
                int s = inst.Data.State & 15;
                if (Exits(s).Any(e => e.dir == -dir && e.up == (dy < 0 ? 1 : 0))) { shape = s; return k; }
            }
            return null;
        }

        /// <summary>
        /// Collects rails of any kind that this rail's exits reach, either at exit height or, for
        /// level exits, one block lower.
        /// </summary>
        static List<BlockKey> Connections(BlockWorld w, BlockKey k, int shape)
        {
            var list = new List<BlockKey>();
            foreach (var (dir, climb) in Exits(shape))
            {
                var k2 = At(k, dir + new Vector3Int(0, climb, 0));
                if (IsRail(w.DefAt(k2))) { list.Add(k2); continue; }
                var k3 = At(k, dir + Vector3Int.down);
                if (climb == 0 && IsRail(w.DefAt(k3))) list.Add(k3);
            }
            return list;
        }

        /// <summary>
        /// A rail with other than two connections accepts any link. A rail with exactly two accepts
        /// a link only if one of them already lies in to's x/z column, whatever its height.
        /// </summary>
        static bool CanJoin(BlockWorld w, BlockKey rail, BlockKey to)
        {
            var inst = w.Get(rail);
            if (inst == null || !IsRail(inst.Data.Def)) return false;
            var conns = Connections(w, rail, inst.Data.State & 15);
            return conns.Count != 2 || conns.Any(x => x.Pos.x == to.Pos.x && x.Pos.z == to.Pos.z);
        }

        /// <summary>
        /// Each horizontal neighbour at the same level or one below gives a level link, and one
        /// above gives a climbing link. Either counts only if CanJoin lets that neighbour link
        /// back.
        /// </summary>
        public static int ShapeFor(BlockWorld w, BlockKey k, BlockDef def, int current, bool signal = false)
        {
            var dirs = new[] { N, S, E, W };
            var links = new List<(Vector3Int dir, bool climb)>();
            foreach (var d in dirs)
            {
                BlockKey? same = IsRail(w.DefAt(At(k, d))) ? At(k, d)
                    : IsRail(w.DefAt(At(k, d + Vector3Int.down))) ? At(k, d + Vector3Int.down) : (BlockKey?)null;
                if (same != null)
                {
                    if (CanJoin(w, same.Value, k)) links.Add((d, false));
                }
                else if (IsRail(w.DefAt(At(k, d + Vector3Int.up))) && CanJoin(w, At(k, d + Vector3Int.up), k))
                    links.Add((d, true));
            }
            bool Has(Vector3Int d) => links.Any(l => l.dir == d);
            bool Up(Vector3Int d) => links.Any(l => l.dir == d && l.climb);

            bool nsConn = Has(N) || Has(S);
            bool ewConn = Has(E) || Has(W);

            // -1 means no shape has been chosen yet.
            int shape = -1;
            if (nsConn && !ewConn) shape = NS;
            if (ewConn && !nsConn) shape = EW;

            // An exact two-sided corner becomes a curve on curving rails.
            if (Curves(def))
            {
                if (Has(S) && Has(E) && !Has(N) && !Has(W)) shape = SE;
                if (Has(S) && Has(W) && !Has(N) && !Has(E)) shape = SW;
                if (Has(N) && Has(W) && !Has(S) && !Has(E)) shape = NW;
                if (Has(N) && Has(E) && !Has(S) && !Has(W)) shape = NE;
            }

            if (shape < 0)
            {
                // fork fallback: a straight rail keeps its orientation
                if (nsConn && ewConn) shape = current <= EW ? current : NS;
                else if (nsConn) shape = NS;
                else if (ewConn) shape = EW;
                // With three or four links, later matches overwrite earlier ones. With a signal NW
                // wins over NE, SW and SE; without one SE wins. For example, links N, S and E give
                // NE when powered and SE when not.
                if (Curves(def))
                {
                    if (signal) { if (Has(S) && Has(E)) shape = SE; if (Has(S) && Has(W)) shape = SW; if (Has(N) && Has(E)) shape = NE; if (Has(N) && Has(W)) shape = NW; }
                    else        { if (Has(N) && Has(W)) shape = NW; if (Has(N) && Has(E)) shape = NE; if (Has(S) && Has(W)) shape = SW; if (Has(S) && Has(E)) shape = SE; }
                }
            }
            // With no links, a straight rail keeps its shape and a slope or curve resets to NS.
            if (shape < 0) return current > EW ? NS : current;

            // climb direction from ascending neighbours
            if (shape == NS)
            {
                // A climbing link turns a straight rail into a slope, checking N before S and E
                // before W. Curves never slope.
                if (Up(N)) return AscN;
                if (Up(S)) return AscS;
            }
            if (shape == EW)
            {
                if (Up(E)) return AscE;
                if (Up(W)) return AscW;
            }
            return shape;
        }

        /// <summary>
        /// Acts only on plain rails. Reshapes using signal priority, sets or clears Powered, and
        /// broadcasts only when the state byte differs.
        /// </summary>
        public static void ServerSignal(BlockKey k, bool on)
        {
            var w = BlockWorld.Instance;
            var inst = w?.Get(k);
            if (inst == null || inst.Data.Def != Blocks.Rail) return;
            var d = inst.Data;
            int shape = ShapeFor(w, k, d.Def, d.State & 15, signal: on);
            d.State = (byte)((on ? Powered : 0) | shape);
            if (d.State != inst.Data.State) BlockNet.ServerBroadcastOp(Op.State(k, d));
        }

        /// <summary>
        /// Revisits the rail at k and its orthogonal neighbours one level below, level and one
        /// above, sending all changes in one batch.
        /// </summary>
        public static void ServerReshape(BlockKey k)
        {
            var w = BlockWorld.Instance;
            if (w == null) return;
            var ops = new List<Op>();
            for (int x = -1; x <= 1; x++)
            for (int dy = -1; dy <= 1; dy++)
            for (int z = -1; z <= 1; z++)
            {
                // Skips diagonal offsets.
                if (x != 0 && z != 0) continue;
                var k2 = At(k, new Vector3Int(x, dy, z));
                var inst = w.Get(k2);
                if (inst == null || !IsRail(inst.Data.Def)) continue;
                // A neighbour already joined to two other rails, neither in k's column, is left
                // unchanged so existing track is not broken.
                if (!k2.Equals(k) && Connections(w, k2, inst.Data.State & 15).Count == 2 &&
                    !Connections(w, k2, inst.Data.State & 15).Any(x2 => x2.Pos.x == k.Pos.x && x2.Pos.z == k.Pos.z)) continue;
                int s = ShapeFor(w, k2, inst.Data.Def, inst.Data.State & 15,
                    signal: inst.Data.Def == Blocks.Rail && (inst.Data.State & Powered) != 0);
                if (s != (inst.Data.State & 15))
                {
                    // Keeps Powered and any upper bits and replaces only the shape bits.
                    var d = inst.Data; d.State = (byte)((d.State & ~15) | s);
                    ops.Add(Op.State(k2, d));
                }
            }
            if (ops.Count > 0) BlockNet.ServerBroadcastOps(ops);
        }

        /// <summary>
        /// Maps t from 0 to 1 onto the path from exit 0 to exit 1, lifted 0.02 above the block
        /// floor. Each end lies on the block edge, raised one block for a climbing exit.
        /// </summary>
        public static Vector3 PathPoint(BlockWorld w, BlockKey k, int shape, float t)
        {
            var c = w.LocalCenter(k) - Vector3.up * (BlockWorld.S * 0.5f - 0.02f);
            var ex = Exits(shape);
            Vector3 End(int i) => c + new Vector3(ex[i].dir.x, 0, ex[i].dir.z) * (BlockWorld.S * 0.5f) +
                                  Vector3.up * (ex[i].up * BlockWorld.S);
            // slopes pass through the midpoint of their ends; other shapes through the centre
            Vector3 mid = shape >= AscE && shape <= AscS ? (End(0) + End(1)) * 0.5f : c;
            // Each half of t covers one segment; for example, t = 0.25 lands halfway between
            // End(0) and mid.
            return t < 0.5f ? Vector3.Lerp(End(0), mid, t * 2) : Vector3.Lerp(mid, End(1), (t - 0.5f) * 2);
        }
    }
}
