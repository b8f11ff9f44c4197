using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// A planted sapling grows into a tree with bone meal; only a tree's own leaves decay.
public class TreesTests
{
    [Fact]
    public void BoneMealGrowsAnOakSaplingIntoATree()
    {
        var p = MoonSteps.Moon();
        try
        {
            var at = MoonSteps.Place(p, "oak_sapling");
            Assert.Equal(Blocks.Oak.Sapling, MoonSteps.Def(at));
            var meal = MoonSteps.Hold(p, "bone_meal", 64);
            // Each use is a 45 % step and a tree takes two: 40 uses fail only by a freak of chance.
            for (int i = 0; i < 40 && MoonSteps.Def(at) == Blocks.Oak.Sapling; i++) MoonSteps.Use(p, MoonSteps.At(at));
            Assert.Equal(Blocks.Log, MoonSteps.Def(at));
            Assert.True(BlockWorld.Instance.Blocks.Values.Count(b => b.Data.Def == Blocks.Log) >= 3);
            Assert.Contains(BlockWorld.Instance.Blocks.Values, b => b.Data.Def == Blocks.Oak.Leaves && (b.Data.State & 1) != 0);
            Assert.True(meal == null || meal.Count < 64);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void SaplingWontStandOnRock()
    {
        var p = MoonSteps.Moon("Rock");
        try
        {
            var stack = MoonSteps.Hold(p, "oak_sapling", 2);
            MoonSteps.Use(p, MoonSteps.Top(MoonSteps.Spot(0, 0)));
            Assert.Null(MoonSteps.Def(MoonSteps.Spot(0, 0).Offset(1)));
            Assert.Equal(2, stack.Count);
        }
        finally { Session.Stop(); }
    }

    // Leaves the player put down stay when the log beside them goes.
    [Fact]
    public void PlacedLeavesDontDecay()
    {
        var p = MoonSteps.Moon();
        try
        {
            var log = MoonSteps.Place(p, "oak_log");
            var leaves = MoonSteps.Place(p, "leaves", -1);
            Assert.Equal(Blocks.Oak.Leaves, MoonSteps.Def(leaves));
            MoonSteps.Break(p, MoonSteps.At(log), Blocks.Log.HandTime);
            Assert.Null(MoonSteps.Def(log));
            Session.Steps(600);
            Assert.Equal(Blocks.Oak.Leaves, MoonSteps.Def(leaves));
        }
        finally { Session.Stop(); }
    }
}
