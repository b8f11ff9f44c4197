using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// A geode dug into opens with its budding shell and buds; budding amethyst grows buds into clusters;
// a pickaxed cluster gives four shards.
public class AmethystTests
{
    [Fact]
    public void ADugIntoGeodeOpensItsBuddingShellWithItsBudsToGrow()
    {
        var p = MoonSteps.Moon();
        var rock = new GameObject("Rock") { layer = 11 };
        try
        {
            // A geode 37 blocks down in the level's rock, whose side is met at its hollow cell furthest to -x.
            float S = MoonSteps.S;
            var g = Enumerable.Range(0, 9).Select(i => GeodeGen.InRegion(i % 3, -2, i / 3, Geodes.Salt)).First(x => x != null && x.Buds.Count > 0);
            var h = g.Hollow.Select(c => new Vector3Int(c.Item1, c.Item2, c.Item3)).OrderBy(c => c.x).First();
            rock.AddComponent<MeshCollider>().sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
            rock.transform.localScale = new Vector3(40f, 60f * S, 40f);
            rock.transform.position = new Vector3(h.x * S + 20f, (g.CY + 5) * S, g.CZ * S);
            p.transform.position = new Vector3((h.x - 2.5f) * S, (h.y - 1) * S, (h.z + 0.5f) * S);
            MoonSteps.Hold(p, "iron_pickaxe");
            MoonSteps.Break(p, new Vector3(h.x * S, (h.y + 0.5f) * S, (h.z + 0.5f) * S), 8f);
            Session.Steps(2);
            Assert.True(Ground.IsDug(h));
            Assert.Contains(BlockWorld.Instance.Blocks.Values, b => b.Data.Def == Blocks.BuddingAmethyst);
            Assert.All(g.Buds, b => Assert.True(Amethyst.StageOf(MoonSteps.Def(Ground.KeyOf(new Vector3Int(b.X, b.Y, b.Z)))) >= 0));
            // Twenty minutes on, the shell has grown more.
            int Grown() => BlockWorld.Instance.Blocks.Values.Sum(b => Amethyst.StageOf(b.Data.Def) + 1);
            int before = Grown();
            for (int i = 0; i < 1200; i++) StandIn.Step(1f);
            Assert.True(Grown() > before);
        }
        finally { Object.Destroy(rock); Session.Stop(); }
    }

    [Fact]
    public void BuddingAmethystGrowsBudsOverTime()
    {
        var p = MoonSteps.Moon();
        // An hour outdoors brings the night's mobs, which would chew the block away to reach the player.
        bool chew = Plugin.EnemiesBreakBlocks.Value;
        Plugin.EnemiesBreakBlocks.Value = false;
        try
        {
            var bud = MoonSteps.Place(p, "budding_amethyst");
            Assert.Equal(Blocks.BuddingAmethyst, MoonSteps.Def(bud));
            // About one growth per budding block every 341 s; an hour leaves none only by a freak of chance.
            for (int i = 0; i < 3600; i++) StandIn.Step(1f);
            int grown = 0;
            for (int f = 1; f < 6; f++) if (Amethyst.StageOf(MoonSteps.Def(bud.Offset(f))) >= 0) grown++;
            Assert.True(grown > 0);
            // Never into the undug ground below it.
            Assert.Null(MoonSteps.Def(bud.Offset(0)));
        }
        finally { Session.Stop(); Plugin.EnemiesBreakBlocks.Value = chew; }
    }

    [Fact]
    public void ClusterGivesFourShardsToAPickaxeAndNothingByHand()
    {
        var p = MoonSteps.Moon();
        try
        {
            var a = MoonSteps.Place(p, "amethyst_cluster");
            var b = MoonSteps.Place(p, "amethyst_cluster", -1);
            Assert.Equal(Blocks.AmethystCluster, MoonSteps.Def(b));
            MoonSteps.Break(p, MoonSteps.At(b), Blocks.AmethystCluster.HandTime);
            Assert.Null(MoonSteps.Def(b));
            Assert.Equal(0, MoonSteps.Loose(Amethyst.ShardKey));

            MoonSteps.Hold(p, "iron_pickaxe");
            MoonSteps.Break(p, MoonSteps.At(a), Blocks.AmethystCluster.HandTime);
            Assert.Null(MoonSteps.Def(a));
            Assert.Equal(4, MoonSteps.Loose(Amethyst.ShardKey));
        }
        finally { Session.Stop(); }
    }
}
