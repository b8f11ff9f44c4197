using LethalMinecraft;
using UnityEngine;
using Xunit;

// The moon's ground in layers: the surface's own top, soil under it, stone (and ore) deeper.
public class TerrainTests
{
    static BlockDef At(int y) => Ground.MaterialOf(MoonSteps.Spot(0, 0).Pos + new Vector3Int(0, y + 1, 0));

    [Fact]
    public void GroundIsGrassOverSoilOverStoneAndOre()
    {
        MoonSteps.Moon();
        try
        {
            // The surface is 0.1 under the grid, so cell -1's centre is under half a block of ground.
            Assert.Equal(Blocks.Grass, At(-1));
            Assert.Equal(Blocks.Dirt, At(-2));
            Assert.Equal(Blocks.Dirt, At(-3));
            for (int y = -5; y > -12; y--)
            {
                var c = MoonSteps.Spot(0, 0).Pos + new Vector3Int(0, y + 1, 0);
                if (GroundRules.OreFor(c.x, c.y, c.z) == GroundRules.Ore.None) Assert.Equal(Blocks.Stone, At(y));
                else Assert.NotEqual(Blocks.Stone, At(y));
            }
            // Above the surface is open air.
            Assert.False(Ground.IsSolidCell(MoonSteps.Spot(0, 0).Offset(1).Pos));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void RockHasNoSoilAndDigsByHandWithoutADrop()
    {
        var p = MoonSteps.Moon("CliffRock");
        try
        {
            Assert.Equal(Blocks.Stone, At(-1));
            Assert.Equal(Blocks.Stone, At(-2));
            // Stone wants a pickaxe: by hand it digs out but drops nothing.
            MoonSteps.Break(p, MoonSteps.Top(MoonSteps.Spot(0, 0)), Blocks.Stone.HandTime);
            Assert.True(Ground.IsDug(MoonSteps.Spot(0, 0).Pos));
            Assert.DoesNotContain(Object.FindObjectsOfType<GrabbableObject>(), g => !g.isHeld);
        }
        finally { Session.Stop(); }
    }

    // SnowyMoons: a plain surface on a moon the config names is snow.
    [Fact]
    public void SnowyMoonsConfigTurnsThePlainTopToSnow()
    {
        string was = Plugin.SnowyMoons.Value;
        Plugin.SnowyMoons.Value = "Experimentation";
        MoonSteps.Moon();
        try { Assert.Equal(Blocks.Snow, At(-1)); }
        finally { Session.Stop(); Plugin.SnowyMoons.Value = was; }
    }

    // A list ending in a separator and a space names no other moon.
    [Fact]
    public void AMoonListWithATrailingSeparatorLeavesOtherMoonsAlone()
    {
        string was = Plugin.SnowyMoons.Value;
        Plugin.SnowyMoons.Value = "Rend, ";
        MoonSteps.Moon();
        try { Assert.Equal(Blocks.Grass, At(-1)); }
        finally { Session.Stop(); Plugin.SnowyMoons.Value = was; }
    }
}
