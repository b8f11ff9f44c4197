using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The moon's own ground seen as block cells of frame 0 on the ground grid: which cells the
    /// level's geometry fills, which have been dug out, and what each one is made of.
    /// </summary>
    public static class Ground
    {
        /// <summary>Height of the ground grid above the whole cell, in thousandths of a block.</summary>
        public static short GridYOff = 0;
        public static float GridYOffMetres => GridYOff / 1000f * BlockWorld.S;
        /// <summary>Nothing this far down is ground any more: the world's floor.</summary>
        public const float FloorY = -120f;

        /// <summary>Cells dug out of the ground, on every peer.</summary>
        public static readonly HashSet<Vector3Int> Dug = new HashSet<Vector3Int>();
        static readonly Dictionary<Vector3Int, bool> solid = new Dictionary<Vector3Int, bool>();
        static readonly Dictionary<Vector3Int, float> fill = new Dictionary<Vector3Int, float>();
        static readonly Dictionary<Vector3Int, BlockDef> material = new Dictionary<Vector3Int, BlockDef>();
        static int level = -1;

        public static BlockKey KeyOf(Vector3Int cell) => new BlockKey(0, GridYOff, cell);

        public static Vector3Int CellOf(Vector3 world)
        {
            var p = (world - Vector3.up * GridYOffMetres) / BlockWorld.S;
            return new Vector3Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z));
        }

        public static Vector3 Center(Vector3Int c) =>
            new Vector3(c.x + 0.5f, c.y + 0.5f, c.z + 0.5f) * BlockWorld.S + Vector3.up * GridYOffMetres;

        public static bool IsDug(Vector3Int c) { Check(); return Dug.Contains(c); }
        public static bool IsBoundary(Vector3Int c) => Center(c).y < FloorY && !InNether(c);
        /// <summary>Inside the Nether's region, short of its edge: its own ground, dug like the moon's.</summary>
        static bool InNether(Vector3Int c) => NetherGround.InRegion(Center(c)) && !NetherGround.AtEdge(Center(c));
        public static bool IsSolidCell(Vector3Int c) => !IsDug(c) && Original(c);
        public static bool IsAirCell(Vector3Int c) => !IsSolidCell(c);
        public static bool IsUndugGround(BlockKey k) => k.Frame == 0 && k.YOff == GridYOff && IsSolidCell(k.Pos);

        /// <summary>The level's ground right under a block, or null where there is none.</summary>
        public static BlockDef MaterialUnder(BlockKey k)
        {
            if (k.Frame != 0 || BlockWorld.Instance == null) return null;
            var c = k.YOff == GridYOff ? k.Pos + Vector3Int.down
                : CellOf(BlockWorld.Instance.WorldCenter(k) - Vector3.up * BlockWorld.S);
            return IsSolidCell(c) ? MaterialOf(c) : null;
        }

        /// <summary>How much of the cell the level's geometry fills, 0 to 1 (eight sample points).</summary>
        public static float FillOf(Vector3Int c)
        {
            Check();
            if (fill.TryGetValue(c, out var f)) return f;
            int n = 0;
            var o = Center(c);
            float q = BlockWorld.S * 0.25f;
            for (int i = 0; i < 8; i++)
                if (Inside(o + new Vector3((i & 1) == 0 ? -q : q, (i & 2) == 0 ? -q : q, (i & 4) == 0 ? -q : q), out _)) n++;
            return fill[c] = n / 8f;
        }

        /// <summary>What an undug cell is made of: a geode's shell, the ship's plating, an ore vein, or the layer its depth gives.</summary>
        public static BlockDef MaterialOf(Vector3Int c)
        {
            Check();
            if (NetherGround.InRegion(Center(c))) return NetherGround.Material(c, Center(c));
            if (material.TryGetValue(c, out var m)) return m;
            m = Geodes.MaterialAt(c);
            // The ship's own hull (or the hidden copy of it that TerrainCarver keeps once it is cut) is plating through and through.
            if (m == null && Inside(Center(c), out _, out var over) && over.collider != null
                && (ShipRoof.IsPart(over.collider.gameObject) || over.collider.name.EndsWith("ShipInside"))) m = Blocks.ShipPlating;
            if (m == null)
            {
                Inside(Center(c), out var depthM);
                float depth = depthM / BlockWorld.S;
                var top = TopOf(c);
                var layer = GroundRules.LayerFor(FillOf(c) < 1f, depth, top == Blocks.Stone, top == Blocks.Snow, top == Blocks.Planks);
                m = layer switch
                {
                    GroundRules.Layer.Top => top,
                    GroundRules.Layer.Soil => Blocks.Dirt,
                    GroundRules.Layer.Snow => Blocks.Snow,
                    GroundRules.Layer.Planks => Blocks.Planks,
                    _ => Blocks.Stone,
                };
                if (layer == GroundRules.Layer.Stone) m = OreBlock(GroundRules.OreFor(c.x, c.y, c.z)) ?? m;
            }
            return material[c] = m;
        }

        static BlockDef OreBlock(GroundRules.Ore o) => o switch
        {
            GroundRules.Ore.Coal => Blocks.Get("coal_ore"),
            GroundRules.Ore.Iron => Blocks.Get("iron_ore"),
            GroundRules.Ore.Gold => Blocks.Get("gold_ore"),
            GroundRules.Ore.Diamond => Blocks.Get("diamond_ore"),
            GroundRules.Ore.Emerald => Blocks.Get("emerald_ore"),
            GroundRules.Ore.Redstone => Blocks.Get("redstone_ore"),
            GroundRules.Ore.Lava => Blocks.Lava,
            GroundRules.Ore.Lapis => Blocks.Get("lapis_ore"),
            GroundRules.Ore.Gravel => Blocks.Gravel,
            GroundRules.Ore.Granite => Blocks.Get("granite"),
            GroundRules.Ore.Diorite => Blocks.Get("diorite"),
            GroundRules.Ore.Andesite => Blocks.Get("andesite"),
            GroundRules.Ore.Copper => Blocks.CopperOre,
            _ => null,
        };

        /// <summary>The moon's surface material: what the surface is named for, else snow or sand on the moons the config calls snowy or desert, else grass.</summary>
        static BlockDef TopOf(Vector3Int c)
        {
            if (!Inside(Center(c), out _, out var hit) || hit.collider == null) return Blocks.Grass;
            string n = hit.collider.name.ToLowerInvariant();
            if (n.Contains("snow")) return Blocks.Snow;
            if (n.Contains("sand") || n.Contains("desert")) return Blocks.Sand;
            if (n.Contains("wood") || n.Contains("plank")) return Blocks.Planks;
            if (n.Contains("rock") || n.Contains("stone") || n.Contains("cliff") || n.Contains("concrete")) return Blocks.Stone;
            return Variants.Snowy ? Blocks.Snow : Variants.Desert ? Blocks.Sand : Blocks.Grass;
        }

        /// <summary>Marks cells dug and carves the level's geometry out of them; the same on every peer.</summary>
        public static void Dig(IEnumerable<Vector3Int> cells)
        {
            Check();
            var boxes = new List<Bounds>();
            foreach (var c in cells)
                if (Dug.Add(c)) { boxes.Add(CutBox(c)); Geodes.Met(c); }
            if (boxes.Count > 0) TerrainCarver.CarveBoxes(boxes);
        }

        /// <summary>The box dug out of a cell; a Nether cell's reaches a little past it, to meet the faces on its sides.</summary>
        public static Bounds CutBox(Vector3Int c) => new Bounds(Center(c), Vector3.one * (BlockWorld.S * (InNether(c) ? 1.05f : 1f)));

        /// <summary>Whether the original level fills the cell (GroundRules over six probes).</summary>
        static bool Original(Vector3Int c)
        {
            Check();
            // The Nether's plan: its open cells are air, the rest rock or the plan's blocks.
            if (InNether(c)) return NetherGround.LayoutAt(Center(c)) != "";
            if (IsBoundary(c)) return true;
            if (solid.TryGetValue(c, out var s)) return s;
            var o = Center(c);
            float h = BlockWorld.S * 0.45f;
            var probes = new[] { o + Vector3.up * h, o, o + Vector3.right * h, o + Vector3.left * h, o + Vector3.forward * h, o + Vector3.back * h };
            var hits = new GroundRules.Hit[probes.Length];
            for (int i = 0; i < probes.Length; i++)
                hits[i] = !TerrainCarver.RayOriginal(probes[i], Vector3.up, 600f, out _, out var outside, out _) ? GroundRules.Hit.None
                    : outside ? GroundRules.Hit.Front : GroundRules.Hit.Back;
            return solid[c] = GroundRules.IsSolid(hits);
        }

        static bool Inside(Vector3 p, out float depth) => Inside(p, out depth, out _);

        static bool Inside(Vector3 p, out float depth, out RaycastHit hit)
        {
            bool any = TerrainCarver.RayOriginal(p, Vector3.up, 600f, out depth, out var outside, out hit);
            return any && !outside;
        }

        /// <summary>Everything known about the ground belongs to one landing; a new one starts over.</summary>
        static void Check()
        {
            var lv = StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase ? StartOfRound.Instance.currentLevel : null;
            // Each landing loads the level afresh, so the map seed tells landings on the same moon apart.
            int id = lv != null ? lv.levelID * 7919 + StartOfRound.Instance.randomMapSeed : -1;
            if (id == level) return;
            level = id;
            Dug.Clear(); solid.Clear(); fill.Clear(); material.Clear();
            TerrainCarver.Reset();
            Geodes.Reset();
            // The holes dug in the ship's roof travel with it: on a moon they are dug cells again (ShipRoof carves them).
            var ship = lv != null ? StartOfRound.Instance.elevatorTransform : null;
            if (ship != null)
                foreach (var boxes in ShipRoof.LocalCuts.Values)
                    foreach (var (a, b) in boxes) Dug.Add(CellOf(ship.TransformPoint((a + b) * 0.5f)));
        }
    }
}
