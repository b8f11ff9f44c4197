using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// A planted sapling grows into a tree with bone meal; only a tree's own leaves decay.
public class JobsA_Trees
{
    [Fact]
    public void BoneMealGrowsAnOakSaplingIntoATree()
    {
        var p = WorldA.Moon();
        try
        {
            var at = WorldA.Place(p, "oak_sapling");
            Assert.Equal(Blocks.Oak.Sapling, WorldA.Def(at));
            var meal = WorldA.Hold(p, "bone_meal", 64);
            // Each use is a 45 % step and a tree takes two: 40 uses fail only by a freak of chance.
            for (int i = 0; i < 40 && WorldA.Def(at) == Blocks.Oak.Sapling; i++) WorldA.Use(p, WorldA.At(at));
            Assert.Equal(Blocks.Log, WorldA.Def(at));
            Assert.True(BlockWorld.Instance.Blocks.Values.Count(b => b.Data.Def == Blocks.Log) >= 3);
            Assert.Contains(BlockWorld.Instance.Blocks.Values, b => b.Data.Def == Blocks.Oak.Leaves && (b.Data.State & 1) != 0);
            Assert.True(meal == null || meal.Count < 64);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void SaplingWontStandOnRock()
    {
        var p = WorldA.Moon("Rock");
        try
        {
            var stack = WorldA.Hold(p, "oak_sapling", 2);
            WorldA.Use(p, WorldA.Top(WorldA.Spot(0, 0)));
            Assert.Null(WorldA.Def(WorldA.Spot(0, 0).Offset(1)));
            Assert.Equal(2, stack.Count);
        }
        finally { Session.Stop(); }
    }

    // Leaves the player put down stay when the log beside them goes.
    [Fact]
    public void PlacedLeavesDontDecay()
    {
        var p = WorldA.Moon();
        try
        {
            var log = WorldA.Place(p, "oak_log");
            var leaves = WorldA.Place(p, "leaves", -1);
            Assert.Equal(Blocks.Oak.Leaves, WorldA.Def(leaves));
            WorldA.Break(p, WorldA.At(log), Blocks.Log.HandTime);
            Assert.Null(WorldA.Def(log));
            Session.Steps(600);
            Assert.Equal(Blocks.Oak.Leaves, WorldA.Def(leaves));
        }
        finally { Session.Stop(); }
    }
}
