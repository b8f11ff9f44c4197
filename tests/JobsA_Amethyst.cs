using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// A geode dug into opens with its budding shell and buds; budding amethyst grows buds into clusters;
// a pickaxed cluster gives four shards.
public class JobsA_Amethyst
{
    [Fact]
    public void ADugIntoGeodeOpensItsBuddingShellWithItsBudsToGrow()
    {
        var p = WorldA.Moon();
        var rock = new GameObject("Rock") { layer = 11 };
        try
        {
            // A geode 37 blocks down in the level's rock, whose side is met at its hollow cell furthest to -x.
            float S = WorldA.S;
            var g = Enumerable.Range(0, 9).Select(i => GeodeGen.InRegion(i % 3, -2, i / 3, Geodes.Salt)).First(x => x != null && x.Buds.Count > 0);
            var h = g.Hollow.Select(c => new Vector3Int(c.Item1, c.Item2, c.Item3)).OrderBy(c => c.x).First();
            rock.AddComponent<MeshCollider>().sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
            rock.transform.localScale = new Vector3(40f, 60f * S, 40f);
            rock.transform.position = new Vector3(h.x * S + 20f, (g.CY + 5) * S, g.CZ * S);
            p.transform.position = new Vector3((h.x - 2.5f) * S, (h.y - 1) * S, (h.z + 0.5f) * S);
            WorldA.Hold(p, "iron_pickaxe");
            WorldA.Break(p, new Vector3(h.x * S, (h.y + 0.5f) * S, (h.z + 0.5f) * S), 8f);
            Session.Steps(2);
            Assert.True(Ground.IsDug(h));
            Assert.Contains(BlockWorld.Instance.Blocks.Values, b => b.Data.Def == Blocks.BuddingAmethyst);
            Assert.All(g.Buds, b => Assert.True(Amethyst.StageOf(WorldA.Def(Ground.KeyOf(new Vector3Int(b.X, b.Y, b.Z)))) >= 0));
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
