using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Tree growers in normalized coordinates: the trunk's bottom log sits at
    /// the origin and everything grows upward. Every grower draws from the
    /// given random source in a fixed order. A grown tree is returned as a
    /// whole or not at all.
    /// </summary>
    public static class TreeGen
    {
        // `Grow` returns null for "no tree here" instead of a half-grown one.

        /// <summary>The blocks a grown tree places, or null if the spot was taken.</summary>
        public static List<Placed> Grow(string wood, Vector3Int origin,
            System.Random rnd, Func<Vector3Int, Cell> at)
        {
            var cx = new Ctx { At = at, R = rnd };
            bool grown;
            switch (wood)
            {
                // Oak draws Next(10) before its grower, which shifts every later draw.
                case "oak":
                    // One oak in ten is a fancy oak; the rest are the
                    // standard blob.
                    grown = rnd.Next(10) != 0
                        ? StraightBlob(cx, origin, 4, 2, 0) : Fancy(cx, origin);
                    break;
                case "birch": grown = StraightBlob(cx, origin, 5, 2, 0); break;
                case "dark_oak": grown = DarkOak(cx, origin); break;
                case "mangrove":
                    // 85% tall mangroves, otherwise a low one.
                    grown = rnd.Next(100) < 85 ? Mangrove(cx, origin, true)
                        : Mangrove(cx, origin, false);
                    break;
                // Unknown wood returns null without drawing.
                default: grown = false; break;
            }
            // A failed grower may have written partial blocks; they are discarded with the
            // context.
            return grown ? new List<Placed>(cx.Out.Values) : null;
        }

        // A base height plus two independent random additions.

        private static int Height(Ctx c, int b, int a1, int a2)
        {
            return b + c.Next(a1 + 1) + c.Next(a2 + 1);
        }

        /// <summary>How many blocks of height the tree can actually grow: an
        /// obstruction inside the foliage box no longer cuts the whole tree off,
        /// it starts the crown lower. sizeAt is the crown's half-width at a given
        /// height above the base.</summary>
        private static int MaxFree(Ctx c, int treeHeight, Vector3Int pos,
            Func<int, int> sizeAt, bool doubleTrunk = false)
        {
            // The scan runs two layers past the top. The first blocked layer h gives h - 2.
            // Example: treeHeight 5 blocked at layer 3 gives 1, and blocked at layer 0 gives -2.
            for (int height = 0; height <= treeHeight + 1; height++)
            {
                int half = sizeAt(height);
                // With a double trunk the box widens by one on the positive side to cover the 2x2
                // footprint.
                for (int dx = -half; dx <= half + (doubleTrunk ? 1 : 0); dx++)
                    for (int dz = -half; dz <= half + (doubleTrunk ? 1 : 0); dz++)
                        if (!c.IsFree(pos + new Vector3Int(dx, height, dz)))
                            return height - 2;
            }
            return treeHeight;
        }

        /// <summary>The straight-trunk crown: birch (5/2/0) and the common
        /// oak (4/2/0).</summary>
        private static bool StraightBlob(Ctx c, Vector3Int o, int b, int a1, int a2)
        {
            int treeHeight = Height(c, b, a1, a2);
            if (MaxFree(c, treeHeight, o, y => y >= 1 ? 1 : 0) < treeHeight) return false;
            for (int dy = 0; dy < treeHeight; dy++) c.Log(o + new Vector3Int(0, dy, 0));
            Blob(c, new Attachment(o + new Vector3Int(0, treeHeight, 0), 0, false),
                 leafRadius: 2, foliageHeight: 3, offset: 0);
            return true;
        }

        /// <summary>
        /// The crown shared by birch and oak, from the top layer down: radius
        /// (leafRadius + radiusOffset - 1 - y/2) with the corners dropped at
        /// random, and always on the top layer.
        /// </summary>
        private static void Blob(Ctx c, Attachment a, int leafRadius, int foliageHeight, int offset)
        {
            for (int y = offset; y >= offset - foliageHeight; y--)
            {
                // C# integer division truncates toward zero, so with leafRadius 2 the layers y =
                // 0, -1, -2, -3 get radii 1, 1, 2, 2.
                int r = Math.Max(leafRadius + a.RadiusOffset - 1 - y / 2, 0);
                Row(c, a.Pos, r, y, a.DoubleTrunk, (dx, _, dz, cr) =>
                    dx == cr && dz == cr && (c.Next(2) == 0 || y == 0));
            }
        }

        /// <summary>
        /// A horizontal slice of the crown: leaves at every cell the origin's
        /// per-layer predicate keeps, sweeping the double trunk's 1-wide seam.
        /// `skipSigned` short-circuits (no draw at all) for cells only some
        /// origins keep.
        /// </summary>
        private static void Row(Ctx c, Vector3Int origin, int r, int y, bool doubleTrunk,
            Func<int, int, int, int, bool> skip, Func<int, int, bool> skipSigned = null)
        {
            int hi = doubleTrunk ? 1 : 0;
            for (int signedX = -r; signedX <= r + hi; signedX++)
                for (int signedZ = -r; signedZ <= r + hi; signedZ++)
                {
                    // This test sees signed coordinates before folding and draws nothing.
                    if (skipSigned != null && skipSigned(signedX, signedZ)) continue;
                    // With a double trunk, dx is the distance to the nearer of columns 0 and 1, so
                    // signed 2 folds to 1.
                    int dx = doubleTrunk ? Math.Min(Math.Abs(signedX), Math.Abs(signedX - 1))
                                         : Math.Abs(signedX);
                    int dz = doubleTrunk ? Math.Min(Math.Abs(signedZ), Math.Abs(signedZ - 1))
                                         : Math.Abs(signedZ);
                    if (!skip(dx, y, dz, r)) c.Leaf(origin + new Vector3Int(signedX, y, signedZ));
                }
        }

        // ----- Fancy oak: trunk, spherical crown, branches ---------------------

        private static bool Fancy(Ctx c, Vector3Int o)
        {
            int height = Height(c, 3, 11, 0);
            // A partly clear column shortens the tree; with fewer than 4 free
            // blocks there is no tree.
            int maxFree = MaxFree(c, height, o, _ => 0);
            // An unobstructed column passes whatever its height. A blocked one needs at least 4
            // free blocks.
            if (maxFree < height && maxFree < 4) return false;
            height = maxFree;

            // Crown proportions.
            int heightSize = height + 2;
            // Example: height 10 gives heightSize 12, heightLimit 7, so leaves start from layer 7.
            int heightLimit = (int)Math.Floor(heightSize * 0.618);
            int numBranches = Math.Max(1, (int)Math.Floor(1.382 + Math.Pow(heightSize / 13.0, 2)));
            int trunkEnd = o.y + heightLimit;
            int leafSpaceBottom = heightSize - 5;

            var limbs = new List<(Vector3Int toPos, int baseY)>
                { (o + new Vector3Int(0, leafSpaceBottom, 0), trunkEnd) };
            for (; leafSpaceBottom >= 0; leafSpaceBottom--)
            {
                // Layers below 30% are skipped, so for heightSize 12 only layers 7 down to 4
                // branch.
                float size = FancyShape(heightSize, leafSpaceBottom);
                if (size < 0) continue;
                for (int i = 0; i < numBranches; i++)
                {
                    // The reach is 0.328 to 1.328 times the layer's size. Adding 0.5 before Floor
                    // rounds to the nearest cell.
                    double dist = size * (c.F() + 0.328);
                    double angle = c.F() * 2 * Math.PI;
                    var toPos = o + new Vector3Int(
                        (int)Math.Floor(dist * Math.Sin(angle) + 0.5),
                        leafSpaceBottom - 1,
                        (int)Math.Floor(dist * Math.Cos(angle) + 0.5));
                    var topPos = toPos + new Vector3Int(0, 5, 0);
                    // A branch whose tip column is blocked is dropped, but its two draws are
                    // already spent.
                    if (!Limb(c, toPos, topPos, false)) continue;

                    int dx = o.x - toPos.x, dz = o.z - toPos.z;
                    // The branch base sits 0.381 per block of horizontal reach below the tip,
                    // capped at trunkEnd. Example: o at 0, tip y 6, reach 3 gives (int)4.857 = 4.
                    int baseY = Math.Min((int)(toPos.y - Math.Sqrt(dx * dx +
                        dz * dz) * 0.381), trunkEnd);
                    var branchBase = new Vector3Int(o.x, baseY, o.z);
                    if (Limb(c, branchBase, toPos, false)) limbs.Add((toPos, baseY));
                }
            }

            // The trunk is placed before the branches so that shared cells keep the vertical Log
            // part.
            Limb(c, o, o + new Vector3Int(0, heightLimit, 0), place: true);
            foreach (var (toPos, baseY) in limbs)
            {
                var branchBase = new Vector3Int(o.x, baseY, o.z);
                // The test is made on the absolute base y less o.y, so branches whose base stays
                // below 20% of heightSize get no log.
                if (branchBase != toPos && baseY - o.y >= heightSize * 0.2)
                    Limb(c, branchBase, toPos, place: true);
            }

            // A leaf cluster around each branch end.
            foreach (var (toPos, baseY) in limbs)
            {
                // Branches starting below 20% of the height get no cluster.
                if (baseY - o.y < heightSize * 0.2) continue;
                for (int y = 4; y >= 0; y--)
                {
                    // Radius 2 on layers 0 and 4, otherwise 3, clipped to the
                    // x*x + z*z > r*r circle.
                    int r = (y == 4 || y == 0) ? 2 : 3;
                    // The +0.5 offsets give a radius-2 layer of five cells (a plus) and a radius-3
                    // layer of 3x3 plus the edge midpoints.
                    Row(c, toPos, r, y, false, (dx, _, dz, cr) =>
                        (dx + 0.5f) * (dx + 0.5f) + (dz + 0.5f) * (dz + 0.5f) > cr * cr);
                }
            }
            return true;
        }

        // No foliage below 30% of the height; above it, half the radius of a
        // sphere whose diameter is the height.
        private static float FancyShape(int height, int y)
        {
            if (y < height * 0.3f) return -1;
            // Above the sphere r*r - dy*dy goes negative and Sqrt gives NaN. The next lines
            // replace that with 0. Example: height 12, y 7 gives r 6, dy -1, so sqrt(35) * 0.5 ≈
            // 2.96.
            float r = height / 2f, dy = r - y, r2 = (float)Math.Sqrt(r * r - dy * dy);
            if (dy == 0) r2 = r;
            else if (Math.Abs(dy) >= r) r2 = 0;
            return r2 * 0.5f;
        }

        /// <summary>Walks the cells on the line from a to b: places logs turned
        /// along the line's main horizontal axis, or only checks the cells are
        /// free.</summary>
        private static bool Limb(Ctx c, Vector3Int a, Vector3Int b, bool place)
        {
            // In placing mode a == b still places one log at a.
            if (!place && a == b) return true;
            var pos = b - a;
            // Stepping by the largest axis moves at most one cell per axis per step, so the line
            // has no gaps.
            int dist = Math.Max(Math.Abs(pos.x), Math.Max(Math.Abs(pos.y), Math.Abs(pos.z)));
            float sx = dist == 0 ? 0 : (float)pos.x / dist;
            float sy = dist == 0 ? 0 : (float)pos.y / dist;
            float sz = dist == 0 ? 0 : (float)pos.z / dist;
            for (int i = 0; i <= dist; i++)
            {
                var p = a + new Vector3Int(
                    (int)Math.Floor(0.5f + i * sx),
                    (int)Math.Floor(0.5f + i * sy),
                    (int)Math.Floor(0.5f + i * sz));
                if (place)
                {
                    // The axis comes from the offset from the start. Ties pick LogX, and no
                    // horizontal offset gives an upright Log.
                    int rx = Math.Abs(p.x - a.x), rz = Math.Abs(p.z - a.z);
                    int rm = Math.Max(rx, rz);
                    c.Log(p, rm > 0 ? (rx == rm ? Part.LogX : Part.LogZ) : Part.Log);
                }
                else
                {
                    if (!c.IsFree(p)) return false;
                }
            }
            return true;
        }

        // ----- Dark oak: a 2x2 trunk with short hanging side logs --------------

        private static bool DarkOak(Ctx c, Vector3Int o)
        {
            int height = Height(c, 6, 2, 1);
            int maxFree = MaxFree(c, height, o,
                y => y < 1 ? 0 : (y < height - 1 ? 1 : 2), doubleTrunk: true);
            if (maxFree < height) return false;
            var dirs = new[]
            {
                new Vector3Int(0, 0, -1), new Vector3Int(0, 0, 1),
                new Vector3Int(-1, 0, 0), new Vector3Int(1, 0, 0),
            };
            var dir = dirs[c.Next(4)];
            // The trunk shifts one block in dir on each of the first splitsLeft (0..2) layers at
            // or above splitHeight. Example: height 8, split 6, two splits moves the top two
            // layers.
            int splitHeight = height - c.Next(4);
            int splitsLeft = 2 - c.Next(3);
            int x = o.x, z = o.z;
            int topy = o.y + height - 1;

            for (int dy = 0; dy < height; dy++)
            {
                if (dy >= splitHeight && splitsLeft > 0)
                {
                    x += dir.x;
                    z += dir.z;
                    splitsLeft--;
                }
                Vector3Int cell = new Vector3Int(x, o.y + dy, z);
                var cellAt = c.Get(cell);
                // The whole 2x2 layer is skipped when its corner cell is taken. The other three
                // cells are still checked one by one.
                if (cellAt == Cell.Air || cellAt == Cell.Replaceable)
                {
                    foreach (var off in new[]
                    {
                        cell,
                        cell + new Vector3Int(1, 0, 0),
                        cell + new Vector3Int(0, 0, 1),
                        cell + new Vector3Int(1, 0, 1)
                    })
                        c.Log(off);
                }
            }

            var limbs = new List<Attachment> { new Attachment(new Vector3Int(x, topy, z), 0, true) };
            for (int dx = -1; dx <= 2; dx++)
                for (int dz = -1; dz <= 2; dz++)
                {
                    // This leaves the 12 ring cells around the 2x2 footprint. Each gets a hanging
                    // log of 2..4 blocks one time in three.
                    if (dx >= 0 && dx <= 1 && dz >= 0 && dz <= 1) continue;
                    if (c.Next(3) > 0) continue;
                    int length = c.Next(3) + 2;
                    for (int i = 0; i < length; i++)
                        c.Log(new Vector3Int(o.x + dx, topy - i - 1, o.z + dz));
                    limbs.Add(new Attachment(new Vector3Int(o.x + dx, topy, o.z + dz), 0, false));
                }

            foreach (var att in limbs)
            {
                if (att.DoubleTrunk)
                {
                    Row(c, att.Pos, 2, -1, true, DarkSkip(true));
                    // Radius 3 with the four corner cells cut.
                    Row(c, att.Pos, 3, 0, true, DarkSkip(true),
                        (dx, dz) => (dx == -3 || dx >= 3) && (dz == -3 || dz >= 3));
                    Row(c, att.Pos, 2, 1, true, DarkSkip(true));
                    // A radius of 0 with the seam makes a 2x2 cap.
                    if (c.Next(2) == 0) Row(c, att.Pos, 0, 2, true, DarkSkip(true));
                }
                else
                {
                    Row(c, att.Pos, 2, -1, false, DarkSkip(false));
                    Row(c, att.Pos, 1, 0, false, DarkSkip(false));
                }
            }
            return true;
        }

        // Layer cuts for the dark oak crown.
        private static Func<int, int, int, int, bool> DarkSkip(bool doubleTrunk)
        {
            return (dx, y, dz, r) => y == -1 && !doubleTrunk
                ? dx == r && dz == r              // corner cut
                : y == 1 && dx + dz > r * 2 - 2;  // tip cut (dx/dz include the seam)
        }

        // ----- Mangrove: roots, a branching trunk, vines and propagules --------

        private static bool Mangrove(Ctx c, Vector3Int o, bool tall)
        {
            // Tall trunks reach 4..14 and low ones 2..7. The roots fill 3..7 or 1..3 blocks below.
            int treeHeight = tall ? Height(c, 4, 1, 9) : Height(c, 2, 1, 4);
            int baseHeight = tall ? 3 + c.Next(5) : 1 + c.Next(3);  // roots, then trunk
            var origin = o + new Vector3Int(0, baseHeight, 0);
            // A clear trunk column, then a 5-wide crown box.
            if (MaxFree(c, treeHeight, origin, y => y < (tall ? 3 : 2) ? 0 : 2) < treeHeight)
                return false;
            // Roots are written first, so the trunk and leaves see them as logs.
            if (!MangroveRoots(c, o, origin)) return false;

            var limbs = new List<Attachment>();

            int verticalMax = tall ? 6 : 4;
            for (int i = 0; i < treeHeight; i++)
            {
                var cell = origin + new Vector3Int(0, i, 0);

                // Mud counts as trunk for branching, though no log replaces it.
                bool isTrunk = c.ValidTreePos(cell) || c.Get(cell) == Cell.Mud;
                if (isTrunk) c.Log(cell);

                // The F draw happens only on layers that pass the first two tests.
                if (isTrunk && i < treeHeight - 1 && c.F() < 0.5f)
                {
                    var dir = new[]
                    {
                        new Vector3Int(0, 0, -1), new Vector3Int(0, 0, 1),
                        new Vector3Int(-1, 0, 0), new Vector3Int(1, 0, 0),
                    }[c.Next(4)];

                    int extraLength = c.Next(2);
                    // extraLength - Next(2) - 1 lies in -2..0, so start comes out 0. Both draws still
                    // advance the random sequence.
                    int start = Math.Max(0, extraLength - c.Next(2) - 1);
                    int horizontalDepth = 1 + c.Next(verticalMax);
                    int heightPos = origin.y + i + start;
                    int posX = cell.x, posZ = cell.z;

                    for (int j = start; j < treeHeight && horizontalDepth > 0;
                        horizontalDepth--, j++)
                    {
                        // The j = 0 pass makes no step but still spends one unit of depth, so a
                        // depth of 3 gives two steps. Each step moves one block sideways and one
                        // up.
                        if (j < 1) continue;
                        int y = origin.y + i + j;
                        posX += dir.x;
                        posZ += dir.z;
                        heightPos = y;
                        var cellp = new Vector3Int(posX, y, posZ);
                        if (c.ValidTreePos(cellp))
                        {
                            c.Log(cellp);
                            heightPos = y + 1;
                        }
                        limbs.Add(new Attachment(cellp, 0, false));
                    }
                    // Tip leaves are added only when the branch ends more than one block above its
                    // trunk cell.
                    if (heightPos - (origin.y + i) > 1)
                    {
                        var tip = new Vector3Int(posX, heightPos, posZ);
                        limbs.Add(new Attachment(tip, 0, false));
                        limbs.Add(new Attachment(tip - new Vector3Int(0, 2, 0), 0, false));
                    }
                }

                if (i == treeHeight - 1)
                    limbs.Add(new Attachment(origin + new Vector3Int(0, treeHeight, 0), 0, false));
            }

            // Each offset uses six draws. Next(3) - Next(3) spans -2..2 and leans toward 0.
            foreach (var limb in limbs)
                for (int i = 0; i < 70; i++)
                    c.Leaf(limb.Pos + new Vector3Int(
                        c.Next(3) - c.Next(3),
                        c.Next(2) - c.Next(2),
                        c.Next(3) - c.Next(3)));

            // Each leaf may hang a vine of up to five blocks off each free
            // side, at 12.5% a side.
            var faces = new[]
            {
                (new Vector3Int(-1, 0, 0), (byte)4), (new Vector3Int(1, 0, 0), (byte)5),
                (new Vector3Int(0, 0, -1), (byte)3), (new Vector3Int(0, 0, 1), (byte)2),
            };
            // The snapshot keeps new vines from being treated as leaves. F is drawn for all four
            // sides before the air test.
            foreach (var leaf in c.Leaves.ToArray())
                foreach (var (offset, facing) in faces)
                    if (c.F() < 0.125f && c.Get(leaf + offset) == Cell.Air)
                    {
                        var at = leaf + offset;
                        // A vine stops at five blocks or at the first cell that is not air,
                        // including another vine.
                        for (int len = 0; len <= 4 && c.Get(at) == Cell.Air; len++, at += Vector3Int.down)
                            c.Out[at] = new Placed { Pos = at, Part = Part.Vine, Facing = facing };
                    }

            // Leaves in random order hang a propagule into two free blocks
            // below; the cells around a propagule take no other.
            var claimed = new HashSet<Vector3Int>();
            // This is a Fisher-Yates shuffle using Length - 1 draws from the same source, so the
            // order repeats for a given seed.
            var candidates = c.Leaves.ToArray();
            for (int i = candidates.Length - 1; i > 0; i--)
            {
                int j = c.Next(i + 1);
                (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
            }
            foreach (var leaf in candidates)
            {
                var at = leaf + Vector3Int.down;
                // Claimed cells are skipped before F is drawn, so they use no draw.
                if (claimed.Contains(at)) continue;
                // A vine below a leaf reads as Replaceable, which blocks a propagule there.
                if (c.F() >= 0.14f || c.Get(at) != Cell.Air
                    || c.Get(at + Vector3Int.down) != Cell.Air) continue;
                // Claiming the 3x3 at this level keeps propagules from sitting side by side.
                for (int sx = -1; sx <= 1; sx++)
                    for (int sz = -1; sz <= 1; sz++)
                        claimed.Add(at + new Vector3Int(sx, 0, sz));
                c.Out[at] = new Placed { Pos = at, Part = Part.Propagule };
            }
            return true;
        }

        /// <summary>Checks the column below the trunk is free, then grows roots
        /// from the trunk's base and its four sides downward and outward.</summary>
        private static bool MangroveRoots(Ctx c, Vector3Int origin, Vector3Int trunk)
        {
            bool CanRoot(Vector3Int p)
            {
                var cell = c.Get(p);
                return cell == Cell.Air || cell == Cell.Replaceable || cell == Cell.Mud;
            }

            bool Simulate(Vector3Int pos, Vector3Int dir, List<Vector3Int> found, int layer)
            {
                // Gives up at 15 layers deep or past 15 roots.
                if (layer == 15 || found.Count > 15) return false;
                var down = pos + Vector3Int.down;
                var side = pos + dir;
                // This is the Manhattan distance from the trunk base. Beyond 8 roots go straight
                // down. From 6 to 8 they fork diagonally 20% of the time.
                int dist = Math.Abs(pos.x - trunk.x) + Math.Abs(pos.y - trunk.y)
                    + Math.Abs(pos.z - trunk.z);
                List<Vector3Int> next;
                if (dist > 5 && dist <= 8)
                    next = c.F() < 0.2f ? new List<Vector3Int> { down, side + Vector3Int.down }
                        : new List<Vector3Int> { down };
                else if (dist > 8)
                    next = new List<Vector3Int> { down };
                else if (c.F() < 0.2f)
                    next = new List<Vector3Int> { down };
                else
                    next = new List<Vector3Int> { c.Next(2) == 0 ? side : down };
                foreach (var p in next)
                {
                    // A blocked cell ends only that path. A failure deeper down fails the whole
                    // tree.
                    if (!CanRoot(p)) continue;
                    found.Add(p);
                    if (!Simulate(p, dir, found, layer + 1)) return false;
                }
                return true;
            }

            // The column between the spot and the trunk base must be air, replaceable or mud.
            for (var p = origin; p.y < trunk.y; p += Vector3Int.up)
                if (!CanRoot(p)) return false;

            var roots = new List<Vector3Int> { trunk + Vector3Int.down };
            foreach (var dir in new[]
            {
                new Vector3Int(0, 0, -1), new Vector3Int(0, 0, 1),
                new Vector3Int(-1, 0, 0), new Vector3Int(1, 0, 0),
            })
            {
                var side = trunk + dir;
                var found = new List<Vector3Int>();
                if (!Simulate(side, dir, found, 0)) return false;
                roots.AddRange(found);
                roots.Add(side);
            }

            // A cell already given roots reads as Log, so it is not written twice.
            foreach (var root in roots)
            {
                var cell = c.Get(root);
                if (cell == Cell.Mud) c.Out[root] = new Placed { Pos = root, Part = Part.MuddyRoots };
                else if (CanRoot(root)) c.Out[root] = new Placed { Pos = root, Part = Part.Roots };
            }
            return true;
        }

        // ---------------------------------------------------------------------

        private class Ctx
        {
            public Func<Vector3Int, Cell> At;
            public System.Random R;
            public readonly Dictionary<Vector3Int, Placed> Out = new Dictionary<Vector3Int, Placed>();
            public readonly List<Vector3Int> Leaves = new List<Vector3Int>();

            /// <summary>
            /// Placed leaves, vines and propagules read as Replaceable, so logs may grow over them.
            /// Placed logs and roots read as Log, so nothing else replaces them.
            /// </summary>
            public Cell Get(Vector3Int p) =>
                Out.TryGetValue(p, out var pl)
                    ? (pl.Part == Part.Leaves || pl.Part == Part.Vine || pl.Part == Part.Propagule
                        ? Cell.Replaceable : Cell.Log)
                    : At(p);
            public bool ValidTreePos(Vector3Int p) => Get(p) is Cell.Air or Cell.Replaceable;
            public bool IsFree(Vector3Int p) => Get(p) is Cell.Air or Cell.Replaceable or Cell.Log;
            /// <summary>
            /// A bound of 0 or less returns 0 without touching R, so it does not shift later draws.
            /// </summary>
            public int Next(int n) => n > 0 ? R.Next(n) : 0;
            public float F() => (float)R.NextDouble();

            public void Log(Vector3Int p, Part axis = Part.Log)
            {
                // The first log written to a cell wins, because a placed log no longer passes
                // ValidTreePos.
                if (ValidTreePos(p)) Out[p] = new Placed { Pos = p, Part = axis };
            }
            public void Leaf(Vector3Int p)
            {
                // Leaves never replace anything already placed, so Leaves holds each position
                // once.
                if (!ValidTreePos(p) || Out.ContainsKey(p)) return;
                Out[p] = new Placed { Pos = p, Part = Part.Leaves };
                Leaves.Add(p);
            }
        }

        private struct Attachment
        {
            public Vector3Int Pos;
            public int RadiusOffset;
            public bool DoubleTrunk;
            public Attachment(Vector3Int p, int r, bool d) { Pos = p; RadiusOffset = r; DoubleTrunk = d; }
        }

        /// <summary>What occupies a cell: logs and leaves grow into air and
        /// replaceable cells; logs also count as free for the space checks.</summary>
        public enum Cell : byte { Air, Replaceable, Log, Mud, Solid }

        /// <summary>What kind of block grew at a normalized position.</summary>
        public enum Part : byte { Log, LogX, LogZ, Leaves, Roots, MuddyRoots, Vine, Propagule }

        /// <summary>A placed tree block; Facing is the side a vine hangs from.</summary>
        public struct Placed { public Vector3Int Pos; public Part Part; public byte Facing; }
    }
}
