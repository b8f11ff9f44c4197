/*
 * Decides which block fills each Nether world cell. Material first asks the placed fortress tiles
 * for the layout label at the cell centre, or for the wall block if the centre lies in a wall
 * bound. Cells with no label fall back to random-walk veins of quartz, lava, ancient debris and
 * soul sand, which are seeded per 4×4×4 region from NetherFortress.Seed and cached. Any other cell
 * is netherrack, so results repeat for the same seed and tiles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Блоки Незера: материал клетки берётся из плана уложенных тайлов, их стенок или жилок
    /// в породе. Всё детерминировано (от сида крепости) и держится в памяти.
    /// </summary>
    public static class NetherGround
    {
        /// <summary>
        /// World size of one block; dividing tile-local positions by it gives block units.
        /// </summary>
        static float S => BlockWorld.S;

        // --- где мир уже построен --------------------------------------------

        public static bool InRegion(Vector3 p) => NetherFortress.Root != null
            && NetherFortress.Region.Contains(p);

        /// <summary>Точка у самого края построенной области.</summary>
        public static bool AtEdge(Vector3 p)
        {
            // The margin is just over one block, so any cell touching a face of the region counts
            // as edge.
            var b = NetherFortress.Region; float m = S * 1.05f;
            return p.x < b.min.x + m || p.x > b.max.x - m || p.y < b.min.y + m
                || p.y > b.max.y - m || p.z < b.min.z + m || p.z > b.max.z - m;
        }

        // --- что за точка мира --------------------------------------------------

        /// <summary>Метка клетки плана, в которую попало место (null — вне всех тайлов, "" — пустая клетка).</summary>
        public static string LayoutAt(Vector3 p)
        {
            foreach (var pl in NetherFortress.Placed)
            {
                if (pl.Tr == null) continue;
                // Tiles are tried in Placed order, and the first whose block-unit bounds contain
                // the point decides; later overlapping tiles are not consulted.
                var l = pl.Tr.InverseTransformPoint(p) / S;
                if (l.x < pl.Min.x || l.y < pl.Min.y || l.z < pl.Min.z
                    || l.x > pl.Max.x || l.y > pl.Max.y || l.z > pl.Max.z) continue;
                // Subtracting Origin turns block units into layout indices; e.g. l=(3.5,0.2,7.9)
                // with Origin (0,0,0) reads Layout[3,0,7].
                var c = l - pl.Origin;
                var lay = pl.Layout[Mathf.FloorToInt(c.x), Mathf.FloorToInt(c.y), Mathf.FloorToInt(c.z)];
                if (lay != null) return lay;
                // Walls are checked only when the layout cell has no label.
                foreach (var w in pl.Walls) if (w.Contains(p)) return NetherFortress.WallBlock;
                return "";
            }
            return null;
        }

        /// <summary>Расстояние от точки до ближайшего тайла (в блоках), не больше 99.</summary>
        public static float DepthAt(Vector3 p)
        {
            // Stays 99 when nothing is placed or every tile is farther away.
            float best = 99f;
            foreach (var pl in NetherFortress.Placed)
            {
                if (pl.Tr == null) continue;
                var l = pl.Tr.InverseTransformPoint(p) / S;
                // Clamping gives the nearest point of the tile box, so the distance is 0 inside
                // it; e.g. l.x=10 with a box spanning x 0..8, and y, z inside, gives 2.
                var d = new Vector3(
                    Mathf.Clamp(l.x, pl.Min.x, pl.Max.x),
                    Mathf.Clamp(l.y, pl.Min.y, pl.Max.y),
                    Mathf.Clamp(l.z, pl.Min.z, pl.Max.z)) - l;
                best = Mathf.Min(best, d.magnitude);
            }
            return best;
        }

        /// <summary>Блок для метки клетки плана.</summary>
        public static BlockDef BlockFor(string tile) => tile switch
        {
            "nether_bricks" or "cracked_nether_bricks" or "spawner" => Blocks.NetherBricks,
            "netherrack" => Blocks.Netherrack,
            "polished_blackstone_bricks" or "cracked_polished_blackstone_bricks" => Blocks.PolishedBlackstoneBricks,
            "blackstone" => Blocks.Blackstone,
            "gilded_blackstone" => Blocks.GildedBlackstone,
            "gold_block" => Blocks.GoldBlock,
            "soul_sand" => Blocks.SoulSand,
            "soul_soil" => Blocks.SoulSoil,
            "basalt" => Blocks.Basalt,
            "bone_block" => Blocks.BoneBlock,
            "crimson_nylium" => Blocks.CrimsonNylium,
            "warped_nylium" => Blocks.WarpedNylium,
            "crimson_stem" => Blocks.CrimsonStem,
            "warped_stem" => Blocks.WarpedStem,
            "nether_wart_block" => Blocks.NetherWartBlock,
            "warped_wart_block" => Blocks.WarpedWartBlock,
            "shroomlight" => Blocks.Shroomlight,
            "magma" => Blocks.Magma,
            "glowstone" => Blocks.Glowstone,
            "lava" => Blocks.Lava,
            "obsidian" => Blocks.Obsidian,
            _ => Blocks.Netherrack
        };

        /// <summary>Чем мостить эту клетку мира: пол плана, стенка комнаты, жилка или сама порода.</summary>
        public static BlockDef Material(Vector3Int c, Vector3 center)
        {
            // Sampled at the cell centre; an empty label (inside a tile but unlabelled) is treated
            // like no tile.
            var tile = LayoutAt(center);
            if (!string.IsNullOrEmpty(tile)) return BlockFor(tile);
            float depth = DepthAt(center);
            return VeinAt(c, depth) ?? Blocks.Netherrack;
        }

        // --- жилки в породе -------------------------------------------------------
        // Кварц, лава, древние обломки и песок душ: чистая функция от клетки мира,
        // жилки каждой ячейки 4×4×4 кэшируются.
        static readonly Dictionary<Vector3Int, Dictionary<Vector3Int, BlockDef>> cache
            = new Dictionary<Vector3Int, Dictionary<Vector3Int, BlockDef>>();
        /// <summary>
        /// Cached maps keep the seed they were built with until they are cleared here.
        /// </summary>
        public static void Reset() { cache.Clear(); }

        static BlockDef VeinAt(Vector3Int c, float depth)
        {
            // Жилка может выйти за свою ячейку 4×4×4, поэтому смотрим и соседние ячейки.
            // Древние обломки ближе 4 блоков к тайлам заменяются породой.
            var r = new Vector3Int(Mathf.FloorToInt(c.x / 4f), Mathf.FloorToInt(c.y / 4f), Mathf.FloorToInt(c.z / 4f));
            BlockDef hit = null;
            // The 27 regions are searched in loop order, and the first region holding the cell
            // wins; each region map is built once and then cached.
            for (int i = -1; i <= 1 && hit == null; i++)
                for (int j = -1; j <= 1 && hit == null; j++)
                    for (int k = -1; k <= 1 && hit == null; k++)
                    {
                        var o = r + new Vector3Int(i, j, k);
                        if (!cache.TryGetValue(o, out var veins)) cache[o] = veins = Veins(o);
                        if (veins.TryGetValue(c, out var b)) hit = b;
                    }
            // depth is measured in blocks by DepthAt, so ancient debris never appears within four
            // blocks of a tile.
            if (ReferenceEquals(hit, Blocks.AncientDebris) && depth < 4f) return Blocks.Netherrack;
            return hit;
        }

        static Dictionary<Vector3Int, BlockDef> Veins(Vector3Int r)
        {
            // Seeding by region and fortress seed makes each map reproducible; reordering any rng
            // call below changes every world for that seed.
            var rng = new System.Random(r.x * 73856093 ^ r.y * 19349663 ^ r.z * 83492791 ^ NetherFortress.Seed);
            var cells = new Dictionary<Vector3Int, BlockDef>();
            void Vein(BlockDef d, int size)
            {
                // The walk starts inside this region and takes size unit steps along one of six
                // axes; revisited cells count once, so a vein can cover fewer cells than size.
                var c = new Vector3Int(r.x * 4 + rng.Next(4), r.y * 4 + rng.Next(4), r.z * 4 + rng.Next(4));
                for (int p = 0; p < size; p++)
                {
                    cells[c] = d;
                    int a = rng.Next(6);
                    c += a == 0 ? Vector3Int.right : a == 1 ? Vector3Int.left : a == 2 ? Vector3Int.up
                        : a == 3 ? Vector3Int.down : a == 4 ? new Vector3Int(0, 0, 1) : new Vector3Int(0, 0, -1);
                }
            }
            // One roll per region: 30% quartz of 4–10 steps, 8% lava of 3–7, 3% ancient debris of
            // 1–2, 9% soul sand of 6–13, and 50% no vein.
            double t = rng.NextDouble();
            if (t < 0.30) Vein(Blocks.NetherQuartzOre, 4 + rng.Next(7));
            else if (t < 0.38) Vein(Blocks.Lava, 3 + rng.Next(5));
            else if (t < 0.41) Vein(Blocks.AncientDebris, 1 + rng.Next(2));
            else if (t < 0.50) Vein(Blocks.SoulSand, 6 + rng.Next(8));
            return cells;
        }
    }
}
