namespace LethalMinecraft
{
    /// <summary>
    /// Ore veins in the moon's ground: the ground is split into 4-cell regions, each region rolls
    /// whether it holds a vein and of what, and the vein fills a blob of cells around the
    /// region's own seed point. Deterministic per cell, so every peer finds the same ore.
    /// </summary>
    public static class GroundVeins
    {
        const int R = 4;
        // (ore, chance per region, blob radius in cells)
        static readonly (GroundRules.Ore Ore, float Chance, float Radius)[] Table =
        {
            (GroundRules.Ore.Coal, 0.16f, 1.6f), (GroundRules.Ore.Iron, 0.11f, 1.3f), (GroundRules.Ore.Copper, 0.1f, 1.5f),
            (GroundRules.Ore.Gravel, 0.06f, 2f), (GroundRules.Ore.Granite, 0.05f, 2.2f), (GroundRules.Ore.Diorite, 0.05f, 2.2f),
            (GroundRules.Ore.Andesite, 0.05f, 2.2f), (GroundRules.Ore.Redstone, 0.04f, 1.2f), (GroundRules.Ore.Lapis, 0.03f, 1.1f),
            (GroundRules.Ore.Gold, 0.03f, 1.1f), (GroundRules.Ore.Diamond, 0.015f, 0.9f), (GroundRules.Ore.Lava, 0.01f, 1.2f),
            (GroundRules.Ore.Emerald, 0.006f, 0.6f),
        };

        static int Floor(int v) => v >= 0 ? v / R : (v - R + 1) / R;

        public static GroundRules.Ore OreAt(int x, int y, int z)
        {
            int rx = Floor(x), ry = Floor(y), rz = Floor(z);
            // The region's roll picks at most one ore; its seed point sits somewhere inside it.
            float pick = GroundRules.Roll(rx, ry + 7919, rz);
            foreach (var e in Table)
            {
                if (pick >= e.Chance) { pick -= e.Chance; continue; }
                float sx = rx * R + GroundRules.Roll(rx, ry, rz + 1) * R, sy = ry * R + GroundRules.Roll(rx, ry + 1, rz) * R,
                    sz = rz * R + GroundRules.Roll(rx + 1, ry, rz) * R;
                float dx = x + 0.5f - sx, dy = y + 0.5f - sy, dz = z + 0.5f - sz;
                // Ragged edges: each cell near the rim is in by its own roll.
                float r = e.Radius * (0.7f + 0.6f * GroundRules.Roll(x, y, z));
                return dx * dx + dy * dy + dz * dz <= r * r ? e.Ore : GroundRules.Ore.None;
            }
            return GroundRules.Ore.None;
        }
    }
}
