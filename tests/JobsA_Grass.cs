using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Bone meal on grass spreads grass and flowers; short grass grows tall; cut grass drops seeds or, to shears, itself.
public class JobsA_Grass
{
    [Fact]
    public void BoneMealSpreadsAPatchOnGrassAndGrowsShortGrassTall()
    {
        var p = WorldA.Moon();
        try
        {
            var grass = WorldA.Place(p, "short_grass", -1);
            var meal = WorldA.Hold(p, "bone_meal", 8);
            WorldA.Use(p, WorldA.At(grass));
            Assert.Equal(Blocks.TallGrass, WorldA.Def(grass));
            Assert.Equal(Blocks.TallGrass, WorldA.Def(grass.Offset(1)));

            WorldA.Use(p, WorldA.Top(WorldA.Spot(1, 0)));
            var grown = BlockWorld.Instance.Blocks.Values.Where(b => b.Data.Def == Blocks.ShortGrass || Dyes.Flowers.Contains(b.Data.Def.Key)).ToList();
            Assert.NotEmpty(grown);
            // Each on the grass surface itself, none over open air.
            Assert.All(grown, b => Assert.True(Ground.IsUndugGround(b.Key.Offset(0)) && Ground.MaterialOf(b.Key.Offset(0).Pos) == Blocks.Grass));
            Assert.Equal(6, meal.Count);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void BoneMealOnStoneDoesNothingAndIsKept()
    {
        var p = WorldA.Moon("Rock");
        try
        {
            var meal = WorldA.Hold(p, "bone_meal", 8);
            WorldA.Use(p, WorldA.Top(WorldA.Spot(0, 0)));
            Assert.Empty(BlockWorld.Instance.Blocks);
            Assert.Equal(8, meal.Count);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void CutGrassGivesSeedsByHandAndItselfToShears()
    {
        var p = WorldA.Moon();
        try
        {
            var a = WorldA.Place(p, "short_grass");
            var b = WorldA.Place(p, "short_grass", -1);
            WorldA.Break(p, WorldA.At(b), Blocks.ShortGrass.HandTime);
            Assert.Null(WorldA.Def(b));
            Assert.Equal(0, WorldA.Loose("short_grass"));
            Assert.True(WorldA.Loose("wheat_seeds") <= 1);

            WorldA.Hold(p, "shears");
            WorldA.Break(p, WorldA.At(a), Blocks.ShortGrass.HandTime);
            Assert.Equal(1, WorldA.Loose("short_grass"));
        }
        finally { Session.Stop(); }
    }
}
