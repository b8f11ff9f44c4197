using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft
{
    // Links the Nether to the world: for an arrival it finds a portal already standing by one of
    // the fortress's nodes, or room for a new frame there, builds that frame (obsidian box with a
    // portal surface inside), and picks where a portal in the Nether sends someone back.
    public static class NetherLinks
    {
        /// <summary>
        /// Nether distances are overworld distances divided by this; a spot at x = 800 maps to x =
        /// 100 here.
        /// </summary>
        public const float Scale = 8;

        static BlockWorld BW => BlockWorld.Instance;
        public static int Built;

        /// <summary>
        /// Fills a frame four cells across and five high with o as the bottom-left interior cell:
        /// columns -1 and 2 and rows -1 and 3 go to obsidian, the 2 by 3 cells between go to
        /// inside. Axis 0 runs along x, anything else along z.
        /// </summary>
        public static void Frame(Vector3Int o, int axis,
            List<Vector3Int> obsidian, List<Vector3Int> inside)
        {
            var across = axis == 0 ? Vector3Int.right : new Vector3Int(0, 0, 1);
            for (int i = -1; i <= 2; i++)
                for (int y = -1; y <= 3; y++)
                {
                    var c = o + across * i + new Vector3Int(0, y, 0);
                    (i == -1 || i == 2 || y == -1 || y == 3 ? obsidian : inside).Add(c);
                }
        }

        /// <summary>
        /// A cell is free only if no placed block holds it and the generated ground there is air.
        /// </summary>
        static bool Free(Vector3Int c) =>
            !BW.Has(Ground.KeyOf(c)) && Ground.IsAirCell(c);
        /// <summary>
        /// A placed block overrides the generated ground, so it is asked first.
        /// </summary>
        static bool Solid(Vector3Int c)
        {
            var k = Ground.KeyOf(c);
            return BW.Has(k) ? BW.IsSolidAt(k) : Ground.IsSolidCell(c);
        }

        // The whole frame is free, the ground under its bottom row is solid, and one side has
        // room to stand: two cells of air over something solid beside the interior. That side
        // is handed back as the front.
        static bool Fits(Vector3Int o, int axis, out Vector3Int front)
        {
            front = default;
            var box = new List<Vector3Int>();
            var interior = new List<Vector3Int>();
            Frame(o, axis, box, interior);
            if (!box.Concat(interior).All(Free)) return false;
            var across = axis == 0 ? Vector3Int.right : new Vector3Int(0, 0, 1);
            for (int i = -1; i <= 2; i++)
                if (!Solid(o + across * i + new Vector3Int(0, -2, 0))) return false;

            // The sides are the two directions square to the frame.
            var sides = axis == 0
                ? new[] { new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) }
                : new[] { Vector3Int.right, Vector3Int.left };
            foreach (var side in sides)
            {
                bool ok = true;
                for (int i = 0; i <= 1 && ok; i++)
                {
                    // Stand cells sit one row below o, level with the bottom obsidian row, beside
                    // the two interior columns.
                    var c = o + across * i + side + new Vector3Int(0, -1, 0);
                    ok = Free(c) && Free(c + Vector3Int.up) && Solid(c + Vector3Int.down);
                }
                if (ok) { front = side; return true; }
            }
            return false;
        }

        // Where to arrive in the Nether for someone coming from the given spot: among the sixteen
        // fortress nodes nearest its mapped position, a portal already standing by one, or else
        // room for a new frame near one, which the caller then builds.
        public static bool ArrivalFor(Vector3 from, out Vector3 at, out Vector3 facing,
            out Vector3Int frameOrigin, out int frameAxis, out bool build)
        {
            at = facing = Vector3.zero;
            frameOrigin = default; frameAxis = 0; build = false;
            var bw = BW;
            if (bw == null || NetherFortress.Nodes == null || NetherFortress.Nodes.Length == 0) return false;
            // Only x and z are scaled; height is ignored because nodes are compared flat.
            var target = new Vector3(from.x / Scale, 0, from.z / Scale);
            float Dist(Vector3 a) => new Vector2(a.x - target.x, a.z - target.z).magnitude;
            var nodes = NetherFortress.Nodes.Where(n => n != null)
                .OrderBy(n => Dist(n.transform.position)).Take(16).ToList();
            float s = BlockWorld.S;
            foreach (var node in nodes)
            {
                // A portal already standing by the node is used as it is.
                var lit = bw.Blocks.Values.FirstOrDefault(b =>
                    b.Data.Def == Blocks.NetherPortal && b.Go != null
                    && Vector3.Distance(b.Go.transform.position, node.transform.position) < 5 * s);
                if (lit != null && FrontOf(lit, out at, out facing)) return true;

                // The search starts at the node's own cell and is skipped if that cell is filled.
                var cell = Ground.CellOf(node.transform.position);
                if (!Free(cell)) continue;
                // Drops at most four cells through air so the ring search starts near the floor.
                for (int j = 0; j < 4 && Free(cell + Vector3Int.down); j++) cell += Vector3Int.down;
                for (int r = 0; r <= 3; r++)
                    for (int dx = -r; dx <= r; dx++)
                        for (int dz = -r; dz <= r; dz++)
                        {
                            // Only the square ring at distance r is tried, so nearer spots always
                            // win; r = 2 visits 16 cells.
                            if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != r) continue;
                            for (int axis = 0; axis < 2; axis++)
                            {
                                var o = cell + new Vector3Int(dx, 1, dz);
                                if (!Fits(o, axis, out var front)) continue;
                                var plane = axis == 0 ? Vector3.right : Vector3.forward;
                                var ground = o + new Vector3Int(front.x, -1, front.z);
                                // The half-block shift along the frame puts the arrival between
                                // the two interior columns.
                                var center = Ground.Center(ground) + plane * (0.5f * s);
                                at = new Vector3(center.x,
                                    Ground.Center(ground).y - 0.5f * s + 0.05f, center.z);
                                facing = new Vector3(front.x, 0, front.z);
                                frameOrigin = o;
                                frameAxis = axis;
                                build = true;
                                return true;
                            }
                        }
            }
            return false;
        }

        // Where to stand for a portal already there: measured from the bottom block of its
        // column, one block out along its normal, or the other way when that spot is blocked.
        public static bool FrontOf(BlockInstance b, out Vector3 at, out Vector3 facing)
        {
            facing = Vector3.zero; at = Vector3.zero;
            // The lowest portal block in the same vertical column as b, within 0.1 flat, stands
            // for the whole portal; b is used when none is found.
            var post = BW.Blocks.Values.Where(x => x.Data.Def == Blocks.NetherPortal && x.Go != null
                && Vector3.ProjectOnPlane(x.Go.transform.position - b.Go.transform.position, Vector3.up).magnitude < 0.1f)
                .OrderBy(x => x.Go.transform.position.y).FirstOrDefault() ?? b;
            // State bit 0 holds the frame axis written by ServerBuild, choosing which local axis
            // is the normal.
            var n = (post.Data.State & 1) == 0 ? post.Go.transform.forward : post.Go.transform.right;

            // A capsule from knee height up tells whether someone fits on a side.
            float s = BlockWorld.S;
            var floor = post.Go.transform.position - post.Go.transform.up * (0.5f * s);
            var far = floor + n * s;
            var near = floor - n * s;
            bool Blocked(Vector3 p) => Physics.CheckCapsule(
                p + Vector3.up * 0.4f, p + Vector3.up * 1.8f, 0.3f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);
            // The far side is preferred; when something blocks it the near side is used without
            // checking it.
            var spot = Blocked(far) ? near : far;

            at = spot + Vector3.up * 0.05f;
            facing = (spot - floor).normalized;
            return true;
        }

        // Builds the frame inside the fortress: obsidian where the box is empty and a portal
        // surface inside, unless something other than a portal is in the way or the portal is
        // already standing there.
        public static void ServerBuild(Vector3Int o, int axis)
        {
            var bw = BW;
            // Builds only inside the fortress, so portals from here are never picked by
            // ReturnTarget.
            if (bw == null || NetherFortress.Root == null || !NetherFortress.Contains(Ground.Center(o))) return;
            var box = new List<Vector3Int>();
            var interior = new List<Vector3Int>();
            Frame(o, axis, box, interior);
            // A non-portal block in the interior cancels the whole build rather than overwriting
            // it.
            if (interior.Any(c => bw.Has(Ground.KeyOf(c)) && bw.DefAt(Ground.KeyOf(c)) != Blocks.NetherPortal)) return;
            // Already standing.
            if (interior.All(c => bw.DefAt(Ground.KeyOf(c)) == Blocks.NetherPortal)) return;
            var ops = new List<Op>();
            foreach (var c in box)
                if (!bw.Has(Ground.KeyOf(c)))
                    ops.Add(Op.Set(Ground.KeyOf(c), new BlockData(Blocks.Obsidian.Id, 1, 0)));
            foreach (var c in interior)
                ops.Add(Op.Set(Ground.KeyOf(c), new BlockData(Blocks.NetherPortal.Id, 1, (byte)axis)));
            bw.FrameRoot(0, true);
            BlockNet.ServerBroadcastOps(ops);
            BlockNet.ServerSound(Ground.Center(o), "portal.trigger", 1, 0.6f);
            Built++;
            Plugin.Log.LogInfo($"[portal] a portal for an arrival in the Nether at {o} along {(axis == 0 ? "x" : "z")}");
        }

        // Where a portal in the Nether sends someone: among the portals outside the fortress, the
        // one nearest where they came from, or otherwise the one nearest its own position scaled
        // back up.
        public static BlockInstance ReturnTarget(BlockInstance from, bool hasCameFrom, Vector3 cameFrom)
        {
            var all = BW.Blocks.Values.Where(x => x.Data.Def == Blocks.NetherPortal && x.Go != null
                && !NetherFortress.Contains(x.Go.transform.position)).ToList();
            if (all.Count == 0) return null;
            if (hasCameFrom)
                return all.OrderBy(x => Vector3.Distance(x.Go.transform.position, cameFrom)).First();
            // Scaled on all three axes, but only x and z enter the distance below.
            var here = from.Go.transform.position * NetherLinks.Scale;
            return all.OrderBy(x => new Vector2(x.Go.transform.position.x - here.x,
                (x.Go.transform.position.z - here.z)).magnitude).First();
        }
    }
}
