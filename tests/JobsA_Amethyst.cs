using LethalMinecraft;
using UnityEngine;
using Xunit;

// Job 3: budding amethyst grows buds into clusters; a pickaxed cluster gives four shards.
// (A geode opening as it is dug into needs a tunnel 24 blocks down; the stand-in's box colliders can't be tunnelled.)
public class JobsA_Amethyst
{
    [Fact]
    public void BuddingAmethystGrowsBudsOverTime()
    {
        var p = WorldA.Moon();
        try
        {
            var bud = WorldA.Place(p, "budding_amethyst");
            Assert.Equal(Blocks.BuddingAmethyst, WorldA.Def(bud));
            // About one growth per budding block every 341 s; an hour leaves none only by a freak of chance.
            for (int i = 0; i < 3600; i++) StandIn.Step(1f);
            int grown = 0;
            for (int f = 1; f < 6; f++) if (Amethyst.StageOf(WorldA.Def(bud.Offset(f))) >= 0) grown++;
            Assert.True(grown > 0);
            // Never into the undug ground below it.
            Assert.Null(WorldA.Def(bud.Offset(0)));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ClusterGivesFourShardsToAPickaxeAndNothingByHand()
    {
        var p = WorldA.Moon();
        try
        {
            var a = WorldA.Place(p, "amethyst_cluster");
            var b = WorldA.Place(p, "amethyst_cluster", -1);
            Assert.Equal(Blocks.AmethystCluster, WorldA.Def(b));
            WorldA.Break(p, WorldA.At(b), Blocks.AmethystCluster.HandTime);
            Assert.Null(WorldA.Def(b));
            Assert.Equal(0, WorldA.Loose(Amethyst.ShardKey));

            WorldA.Hold(p, "iron_pickaxe");
            WorldA.Break(p, WorldA.At(a), Blocks.AmethystCluster.HandTime);
            Assert.Null(WorldA.Def(a));
            Assert.Equal(4, WorldA.Loose(Amethyst.ShardKey));
        }
        finally { Session.Stop(); }
    }
}
