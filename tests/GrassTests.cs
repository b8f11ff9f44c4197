/*
 * Exercises bone meal and grass cutting on a moon through MoonSteps, reading block definitions
 * back with MoonSteps.Def and BlockWorld, and counting loose drops with MoonSteps.Loose. Every
 * test stops the session in finally.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Bone meal on grass spreads grass and flowers; short grass grows tall; cut grass drops seeds or, to shears, itself.
public class GrassTests
{
    [Fact]
    public void BoneMealSpreadsAPatchOnGrassAndGrowsShortGrassTall()
    {
        var p = MoonSteps.Moon();
        try
        {
            var grass = MoonSteps.Place(p, "short_grass", -1);
            var meal = MoonSteps.Hold(p, "bone_meal", 8);
            MoonSteps.Use(p, MoonSteps.At(grass));
            // Bone meal turns the short grass into tall grass, which is also expected in a second
            // cell at grass.Offset(1).
            Assert.Equal(Blocks.TallGrass, MoonSteps.Def(grass));
            Assert.Equal(Blocks.TallGrass, MoonSteps.Def(grass.Offset(1)));

            // Using meal on bare grass ground one spot over spreads a patch instead of growing a
            // single plant.
            MoonSteps.Use(p, MoonSteps.Top(MoonSteps.Spot(1, 0)));
            var grown = BlockWorld.Instance.Blocks.Values.Where(b => b.Data.Def == Blocks.ShortGrass || Dyes.Flowers.Contains(b.Data.Def.Key)).ToList();
            Assert.NotEmpty(grown);
            // Each on the grass surface itself, none over open air.
            Assert.All(grown, b => Assert.True(Ground.IsUndugGround(b.Key.Offset(0)) && Ground.MaterialOf(b.Key.Offset(0).Pos) == Blocks.Grass));
            // Each of the two uses costs one meal, so the stack goes from 8 to 6.
            Assert.Equal(6, meal.Count);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void BoneMealOnStoneDoesNothingAndIsKept()
    {
        // The ground here is stone, so nothing can grow from it.
        var p = MoonSteps.Moon("Rock");
        try
        {
            var meal = MoonSteps.Hold(p, "bone_meal", 8);
            MoonSteps.Use(p, MoonSteps.Top(MoonSteps.Spot(0, 0)));
            // Not a single block may have been added.
            Assert.Empty(BlockWorld.Instance.Blocks);
            Assert.Equal(8, meal.Count);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void CutGrassGivesSeedsByHandAndItselfToShears()
    {
        var p = MoonSteps.Moon();
        try
        {
            var a = MoonSteps.Place(p, "short_grass");
            var b = MoonSteps.Place(p, "short_grass", -1);
            // The grass is broken by hand for its full hand break time.
            MoonSteps.Break(p, MoonSteps.At(b), Blocks.ShortGrass.HandTime);
            Assert.Null(MoonSteps.Def(b));
            Assert.Equal(0, MoonSteps.Loose("short_grass"));
            // Seeds drop only by chance, so either zero or one is accepted.
            Assert.True(MoonSteps.Loose("wheat_seeds") <= 1);

            MoonSteps.Hold(p, "shears");
            MoonSteps.Break(p, MoonSteps.At(a), Blocks.ShortGrass.HandTime);
            // With shears, exactly one short grass item drops instead.
            Assert.Equal(1, MoonSteps.Loose("short_grass"));
        }
        finally { Session.Stop(); }
    }
}
