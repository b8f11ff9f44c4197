/*
 * Builds layered hollow blobs from region coordinates and a salt, and the same inputs (including
 * chance) give the same layout. Space is cut into 32-cell cubic regions. Generate hashes a region
 * to decide whether it holds a blob, then seeds a private generator that places field centers,
 * optional crack points, shell layers and buds in a 25-cell grid. InRegion and Containing put a
 * shared static cache in front of Generate. FoundIn runs its own uncached simulation along a
 * straight path.
 */
using System;
using System.Collections.Generic;

namespace LethalMinecraft
{
    //所有地心晶洞都是种子的函数：地图上每个位置都对应一个确定的洞。
    public static class GeodeGen
    {
        /// <summary>
        /// Side length of a region in cells; FloorDiv by this maps any cell to its region key.
        /// </summary>
        public const int Region = 32;


        /// <summary>
        /// Half-width of the grid around the center, so with G = 25 the grid spans CX-12..CX+12.
        /// The center always sits 12..19 cells into its region, so the grid stays within region
        /// offsets 0..31 and never crosses into a neighbor region.
        /// </summary>
        public const int Reach = 12;
        

        private const int G = 1 + Reach * 2;

        /// <summary>
        /// Mutable threshold read by InRegion. Regions already cached keep the outcome from the old
        /// value until Reset clears the cache.
        /// </summary>
        public static float Chance = 0.49f;

        public const float PerHalfMoon = 0.25f;
        public const float MinBelow = 24f;
        //三层壳厚
        private const double Filling = 1.7;
        private const double InnerLayer = 2.2;
        private const double MiddleLayer = 3.2;
        private const double OuterLayer = 4.2;
        //碎裂晶洞三个断裂面之一的球半径
        private const double BaseCrackSize = 2.0;
        //碎裂洞的几率，95%几率碎裂
        private const double CrackChance = 0.95;
        //碎裂的面在三个中心不同方向各横跨几格
        private const int CrackPointOffset = 2;
        //紫水晶芽芽几率
        private const double BuddingChance = 0.083;
        //芽芽方块上真的长出芽的几率
        private const double PlacementChance = 0.35;
        private const double NoiseMultiplier = 0.05;
        private const int WallMin = 4;
        private const int WallMax = 6;
        public const float RandomTickSeconds = 68.26667f;
        public const int GrowthChance = 5;
        //方块所属元素
        public enum Layer : byte
        {
            /// <summary>
            /// None is 0, the default byte of a fresh Grid, so unset cells read as None.
            /// </summary>
            None = 0,

            //空洞
            Air = 1,
            Amethyst = 2,
            Budding = 3,
            Calcite = 4,
            Basalt = 5,
        }


        /// <summary>
        /// Keyed by region plus salt. Empty regions are stored as null, so they are not regenerated
        /// on the next lookup.
        /// </summary>
        private static readonly Dictionary<(int, int, int, int), Geode> cache = new Dictionary<(int, int, int, int), Geode>();

        //点阵位置
        private static uint Hash(int x, int y, int z, int salt)
        {
            // Multiplies each coordinate and the salt by a constant, xors them, then runs two
            // xor-shift-multiply rounds and a final xor-shift so neighboring inputs give unrelated
            // bits; unchecked lets products wrap.
            unchecked
            {
                int h = x * 73856093 ^ y * 19349663 ^ z * 83492791 ^ salt * 668265261 ^ 0x2545F491;
                h = (h ^ (int)((uint)h >> 13)) * unchecked((int)0x5BD1E995);
                h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x846CA68B);
                return (uint)(h ^ (int)((uint)h >> 16));
            }
        }

        /// <summary>
        /// Rounds toward negative infinity for positive b, unlike C# division: FloorDiv(-1, 32) =
        /// -((1 + 31) / 32) = -1 and FloorDiv(-33, 32) = -2, so cells -32..-1 share region -1.
        /// </summary>
        private static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

        /// <summary>三线性值噪声，让洞的边界不会太圆</summary>
        public static float Noise(int x, int y, int z, int salt)
        {
            // Lattice spacing in cells: x = 24 gives fx = 1.5, x0 = 1 and a fraction of 0.5.
            const int period = 16;
            float fx = x / (float)period, fy = y / (float)period, fz = z / (float)period;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy), z0 = (int)Math.Floor(fz);

            // Corner value: the low 24 hash bits divided by 2^23 give [0, 2), shifted down to [-1,
            // 1).
            float L(int i, int j, int k) => (Hash(x0 + i, y0 + j, z0 + k, salt * 31 + 7) & 0xFFFFFF) / (float)0x800000 - 1f;

            float u = fx - x0, v = fy - y0, w = fz - z0;
            // Smoothstep easing gives the blend zero slope at lattice corners, so cell boundaries
            // don't show creases.
            u = u * u * (3 - 2 * u);
            v = v * v * (3 - 2 * v);
            w = w * w * (3 - 2 * w);
            float c00 = Lerp(L(0, 0, 0), L(1, 0, 0), u), c10 = Lerp(L(0, 1, 0), L(1, 1, 0), u);
            float c01 = Lerp(L(0, 0, 1), L(1, 0, 1), u), c11 = Lerp(L(0, 1, 1), L(1, 1, 1), u);
            // Blends along x, then y, then z; each blend is convex, so the result stays within the
            // corner range [-1, 1).
            return Lerp(Lerp(c00, c10, v), Lerp(c01, c11, v), w);
        }

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        
        //生成每一格晶洞（位于RX * 32 + 7——RX * 32 + 14）（缓存，超过400个就清空）
        public static Geode InRegion(int rx, int ry, int rz, int salt)
        {
            var key = (rx, ry, rz, salt);
            // A hit holding null means the region was already judged empty.
            if (cache.TryGetValue(key, out var g)) return g;
            if (cache.Count > 400) cache.Clear();   
            return cache[key] = Generate(rx, ry, rz, salt, Chance);
        }

        //返回当前位置晶洞对象，如果没有晶洞，就返回null
        public static Geode Containing(int x, int y, int z, int salt)
        {
            // Checking only the cell's own region is enough because a grid never leaves its
            // region.
            var g = InRegion(FloorDiv(x, Region), FloorDiv(y, Region), FloorDiv(z, Region), salt);
            return g != null && g.At(x, y, z) != Layer.None ? g : null;
        }

        public static Layer LayerAt(int x, int y, int z, int salt) => Containing(x, y, z, salt)?.At(x, y, z) ?? Layer.None;

        public static void Reset() => cache.Clear();

        //尝试生成，先算方块和方块生成几率判断这一格有没有区域；再使用Hash函数生成
        //ChildPRNG堆区域随机化，使每个位置的方块随机化
        public static Geode Generate(int rx, int ry, int rz, int salt, float chance)
        {
            // Existence roll: the low 24 hash bits over 2^24 give a value in [0, 1), and the
            // region holds a blob only when it is below chance, so about 49% of regions at 0.49.
            // The salt offsets 101, 202 and 303 give this roll and the two seed halves separate
            // hashes.
            if ((Hash(rx, ry, rz, salt * 977 + 101) & 0xFFFFFF) / (float)0x1000000 >= chance) return null;

            // Every rng draw below happens in a fixed order, so reordering loops or draws changes
            // the result for the same seed.
            var rng = new Rng(((ulong)Hash(rx, ry, rz, salt * 977 + 202) << 32) | Hash(rx, ry, rz, salt * 977 + 303));
            // Next(8) gives 0..7, so cx sits 7..14 cells into the region and the grid center 5
            // cells further.
            int cx = rx * Region + 7 + rng.Next(8), cy = ry * Region + 7 + rng.Next(8), cz = rz * Region + 7 + rng.Next(8);
            var geo = new Geode { RX = rx, RY = ry, RZ = rz, CX = cx + 5, CY = cy + 5, CZ = cz + 5 };
            geo.MinX = geo.CX - Reach;
            geo.MinY = geo.CY - Reach;
            geo.MinZ = geo.CZ - Reach;

            //生成球空腔
            int points = rng.Uniform(3, 4);
            geo.Points = points;
            // Three or four centers. Augment (0.5 or about 0.667) lowers the shell thresholds so
            // four-center blobs get thicker walls.
            double augment = points / 6.0;
            // Descending thresholds on the summed field: at least inv2 is air, inv3 amethyst or
            // budding, inv4 calcite, inv5 basalt, and below inv5 stays None. For three centers
            // these are about 0.77, 0.61, 0.52 and 0.46.
            double inv2 = 1.0 / Math.Sqrt(Filling);
            double inv3 = 1.0 / Math.Sqrt(InnerLayer + augment);
            double inv4 = 1.0 / Math.Sqrt(MiddleLayer + augment);
            double inv5 = 1.0 / Math.Sqrt(OuterLayer + augment);
            //空腔之外的冲刷量的封顶数值
            double invBase = 1.0 / Math.Sqrt(BaseCrackSize + rng.NextDouble() / 2.0 + (points > 3 ? augment : 0));

            bool cracked = rng.NextFloat() < CrackChance;
            geo.Cracked = cracked;
            var pts = new (int x, int y, int z, int r)[points];
            // Each center lies 4..6 cells from cx, within one cell of CX. Its r of 1 or 2 caps
            // that center's term at 1 or about 0.71, so a cell on a center is always air.
            for (int i = 0; i < points; i++)
                pts[i] = (cx + rng.Uniform(4, 6), cy + rng.Uniform(4, 6), cz + rng.Uniform(4, 6), rng.Uniform(1, 2));

            //碎裂洞朝一个方向开裂
            var cracks = new List<(int x, int y, int z)>();
            if (cracked)
            {
                // Four layouts; the default arm covers 3.
                int axis = rng.Next(4);
                // far is 7 or 9, so arms 0..2 put crack points 2 or 4 cells past CX and/or CZ, and
                // the default arm 5 cells before both; heights are CY+2, CY and CY-4.
                int far = points * 2 + 1;
                foreach (int d in new[] { 7, 5, 1 })
                    cracks.Add(axis switch
                    {
                        0 => (cx + far, cy + d, cz),
                        1 => (cx, cy + d, cz + far),
                        2 => (cx + far, cy + d, cz + far),
                        _ => (cx, cy + d, cz),
                    });
            }

            var budding = new List<(int x, int y, int z)>();
            // Scans the whole 25³ grid in z, y, x order, which also fixes the order of rng draws
            // for amethyst-band cells.
            for (int z = geo.MinZ; z < geo.MinZ + G; z++)
                for (int y = geo.MinY; y < geo.MinY + G; y++)
                    for (int x = geo.MinX; x < geo.MinX + G; x++)
                    {
                        // Sampled once per cell but added once per center, so three centers shift
                        // the sum by up to 3 × 0.05.
                        double nz = Noise(x, y, z, salt) * NoiseMultiplier;
                        double ballBefore = 0;
                        foreach (var p in pts)
                            ballBefore += 1.0 / Math.Sqrt(Sq(x - p.x) + Sq(y - p.y) + Sq(z - p.z) + p.r) + nz;


                        // Cells outside the outer shell stay None and cracks never reach them.
                        if (ballBefore < inv5) continue;
                        // Air is settled before cracks, so cracks only carve into shell cells.
                        if (ballBefore >= inv2)
                        {
                            geo.Set(x, y, z, Layer.Air);
                            continue;
                        }

                        double fissureBefore = 0;
                        if (cracked)
                            foreach (var f in cracks)
                                fissureBefore += 1.0 / Math.Sqrt(Sq(x - f.x) + Sq(y - f.y) + Sq(z - f.z) + 2.0) + nz;
                        // Shell cells whose crack-field sum reaches invBase become air, opening
                        // the shell toward the crack points.
                        if (cracked && fissureBefore >= invBase) { geo.Set(x, y, z, Layer.Air); continue; }

                        if (ballBefore >= inv3)
                        {
                            // About 8.3% of amethyst-band cells become budding, and 35% of those
                            // are queued for a bud.
                            bool isBudding = rng.NextFloat() < BuddingChance;
                            geo.Set(x, y, z, isBudding ? Layer.Budding : Layer.Amethyst);
                            if (isBudding && rng.NextFloat() < PlacementChance)
                                budding.Add((x, y, z));
                        }
                        else if (ballBefore >= inv4)
                            geo.Set(x, y, z, Layer.Calcite);
                        else
                            geo.Set(x, y, z, Layer.Basalt);
                    }

            var occupied = new HashSet<(int, int, int)>();
            foreach (var b in budding)
            {
                var (x, y, z) = b;
                //按方向顺序找第一个空的相邻格放芽
                byte stage = (byte)rng.Next(4);
                // Tries below, above, -z, +z, -x, +x in turn. The occupied set keeps two budding
                // cells from putting buds in the same air cell.
                foreach (byte f in DirectionOrder)
                {
                    int tx = x + FaceDir[f, 0], ty = y + FaceDir[f, 1], tz = z + FaceDir[f, 2];
                    if (geo.At(tx, ty, tz) == Layer.Air && occupied.Add((tx, ty, tz)))
                    {
                        geo.Buds.Add(new Bud { X = tx, Y = ty, Z = tz, Face = f, Stage = stage });
                        break;
                    }
                }
            }


            // Runs after every Set so Hollow lists the final air cells, in z, y, x order.
            for (int z = geo.MinZ; z < geo.MinZ + G; z++)
                for (int y = geo.MinY; y < geo.MinY + G; y++)
                    for (int x = geo.MinX; x < geo.MinX + G; x++)
                        if (geo.At(x, y, z) == Layer.Air) geo.Hollow.Add((x, y, z));

            return geo;
        }

        private static double Sq(int d) => d * d;

        /// <summary>
        /// Indices into FaceDir, in the order buds try faces; Bud.Face stores the chosen index.
        /// </summary>
        public static readonly byte[] DirectionOrder = new byte[] { 0, 1, 3, 2, 4, 5 };
        /// <summary>
        /// Rows are unit offsets: 0 is -y, 1 +y, 2 +z, 3 -z, 4 -x, 5 +x.
        /// </summary>
        private static readonly int[,] FaceDir = { { 0, -1, 0 }, { 0, 1, 0 }, { 0, 0, 1 }, { 0, 0, -1 }, { -1, 0, 0 }, { 1, 0, 0 } };

        //空位放新芽（阶段0）；朝向相同且未满3阶段的芽长一级；否则返回-1
        public static int Grow(bool open, int stageThere, bool facesThisWay)
            => open ? 0 : (stageThere >= 0 && stageThere < 3 && facesThisWay) ? stageThere + 1 : -1;



        //模拟沿一条路线挖掘，估计平均遇到几个不同的晶洞
        public static float FoundIn(float seconds, float stoneSeconds, float chance, int runs = 300, int seed = 0)
        {
            // Own region map with salt 12345 + seed and the given chance, bypassing the shared
            // cache and Chance. One region maps to one Geode instance, so the HashSet counts each
            // blob once.
            var regions = new Dictionary<(int, int, int), Geode>();
            Geode Get(int x, int y, int z)
            {
                var k = (FloorDiv(x, Region), FloorDiv(y, Region), FloorDiv(z, Region));
                if (!regions.TryGetValue(k, out var g)) regions[k] = g = Generate(k.Item1, k.Item2, k.Item3, 12345 + seed, chance);
                return g != null && g.At(x, y, z) != Layer.None ? g : null;
            }
            var found = new HashSet<Geode>();
            long hits = 0;
            for (int r = 0; r < runs; r++)
            {
                found.Clear();
                // Each run starts at a different x and z, and ry steps down from -40 by 7 per r %
                // 13, to -124 at most.
                int rx = r * 977 + 13 + seed * 100003;
                int ry = -40 - r % 13 * 7;
                int rz = r * 389 - 7000 + seed * 7919;
                float t = 0;
                while (t < seconds)
                {
                    // The first tuple item offsets y (-1..2) and the second z, sampling a
                    // cross-section around the path.
                    foreach (var (dx, dz) in new[] { (0, 0), (1, 0), (-1, 0), (2, 0), (0, 1), (0, -1), (1, 1), (1, -1) })
                    {
                        var g = Get(rx, ry + dx, rz + dz);
                        // found is cleared per run, so hits adds the distinct blobs of each run.
                        if (g != null && found.Add(g)) hits++;
                    }
                    // Each step costs two stone breaks and moves one cell along x. For seconds =
                    // 60 and stoneSeconds = 1.5 that is 20 steps.
                    t += 2f * stoneSeconds;
                    rx = rx + 1;
                }
            }
            return hits / (float)runs;
        }

        //一个洞的占位
        public sealed class Geode
        {
            public int RX, RY, RZ, CX, CY, CZ, Points;
            public bool Cracked;
            /// <summary>
            /// Grid origin, center minus Reach on each axis.
            /// </summary>
            internal int MinX, MinY, MinZ;
            /// <summary>
            /// One byte per cell holding a Layer value.
            /// </summary>
            internal byte[] Grid = new byte[G * G * G];
            public readonly List<(int, int, int)> Hollow = new();
            public readonly List<Bud> Buds = new();

            public Layer At(int x, int y, int z)
            {
                int x0 = x - MinX, y0 = y - MinY, z0 = z - MinZ;
                // Cells outside the grid read as None, so neighbor probes near the edge need no
                // extra checks.
                if (x0 < 0 || y0 < 0 || z0 < 0 || x0 >= G || y0 >= G || z0 >= G) return Layer.None;
                // x varies fastest: index (z0 * 25 + y0) * 25 + x0.
                return (Layer)Grid[(z0 * G + y0) * G + x0];
            }
            /// <summary>
            /// No bounds check here; Generate only passes cells inside the grid.
            /// </summary>
            internal void Set(int x, int y, int z, Layer l) => Grid[((z - MinZ) * G + (y - MinY)) * G + (x - MinX)] = (byte)l;
            /// <summary>
            /// Scans all 15,625 cells on each call.
            /// </summary>
            public int Count(Layer l) { int n = 0; foreach (var v in Grid) if (v == (byte)l) n++; return n; }
        }
        //芽芽信息
        public struct Bud { public int X, Y, Z; public byte Face, Stage; }

        /// <summary>
        /// Seeded generator whose draws depend only on the seed and call order.
        /// </summary>
        private sealed class Rng
        {
            private ulong s;
            public Rng(ulong seed) { s = seed; }
            private ulong Next64()
            {
                unchecked
                {
                    // Advances the state by a fixed step and scrambles it with xor-shift-multiply
                    // rounds, giving a fresh 64-bit value per call.
                    ulong z = (s += 0x9E3779B97F4A7C15UL);
                    z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                    z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                    return z ^ (z >> 31);
                }
            }
            /// <summary>
            /// Modulo of the 64-bit output; n must be positive.
            /// </summary>
            public int Next(int n) => (int)(Next64() % (ulong)n);
            /// <summary>
            /// Top 24 bits over 2^24 give [0, 1).
            /// </summary>
            public float NextFloat() => (float)(Next64() >> 40) / 0x1000000u;
            /// <summary>
            /// Top 53 bits scaled by 2^-53 give [0, 1).
            /// </summary>
            public double NextDouble() => (Next64() >> 11) * (1.0 / (1UL << 53));
            /// <summary>
            /// Inclusive on both ends: Uniform(4, 6) returns 4, 5 or 6.
            /// </summary>
            public int Uniform(int min, int max) => min + Next(max - min + 1);
        }
    }
}
