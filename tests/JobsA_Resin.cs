using LethalMinecraft;
using UnityEngine;
using Xunit;

// Resin clumps sit on block faces and drop when a face loses its support; a seeded pile is loot on half the maps.
public class JobsA_Resin
{
    [Fact]
    public void AClumpFallsOffWhenItsBlockGoes()
    {
        var p = WorldA.Moon();
        try
        {
            var stone = WorldA.Place(p, "stone");
            var clumps = WorldA.Hold(p, "resin_clump", 3);
            WorldA.Use(p, WorldA.Top(stone));
            var c = stone.Offset(1);
            Assert.Equal(Blocks.ResinClump, WorldA.Def(c));
            // It holds on by the face below it only.
            Assert.Equal(1, BlockWorld.Instance.Get(c).Data.State);
            Assert.Equal(2, clumps.Count);
            // A clump in the open air holds on to nothing.
            WorldA.Use(p, WorldA.Top(stone) + new Vector3(0f, WorldA.S * 2f, 0f));
            Assert.Equal(2, clumps.Count);

            WorldA.Break(p, WorldA.At(stone), Blocks.Stone.HandTime);
            Assert.Null(WorldA.Def(stone));
            Assert.Null(WorldA.Def(c));
            Assert.Equal(1, WorldA.Loose(Resin.Clump));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AClumpAimedAtTakesTheFaceBehindIt()
    {
        var p = WorldA.Moon();
        try
        {
            var wall = WorldA.Place(p, "stone", 0, 1);
            WorldA.Hold(p, "stone");
            WorldA.Use(p, WorldA.Top(wall));
            var stone = WorldA.Place(p, "stone");
            var clumps = WorldA.Hold(p, "resin_clump", 2);
            WorldA.Use(p, WorldA.Top(stone));
            var c = stone.Offset(1);
            // Aimed through the clump at the stone beside it: the clump takes that face too.
            WorldA.Use(p, WorldA.At(c) + new Vector3(0f, 0f, WorldA.S * 0.5f));
            Assert.Equal(1 | 1 << 2, BlockWorld.Instance.Get(c).Data.State);
            Assert.Equal(0, clumps.Count);
        }
        finally { Session.Stop(); }
    }

    // A clump held by the level's geometry sheds that face when a block that holds nothing is put there.
    [Fact]
    public void AClumpShedsTheFaceABlockIsPutInto()
    {
        var p = WorldA.Moon();
        var panel = new GameObject("Panel") { layer = 8 };
        try
        {
            var stone = WorldA.Place(p, "stone", 2, -1);
            var n = WorldA.Spot(1, -1).Offset(1);
            panel.AddComponent<BoxCollider>();
            panel.transform.localScale = new Vector3(0.8f, 0.4f, 0.08f) * WorldA.S;
            panel.transform.position = WorldA.At(n) + new Vector3(0f, -0.3f, -0.36f) * WorldA.S;
            WorldA.Hold(p, "resin_clump");
            WorldA.Use(p, panel.transform.position - new Vector3(0f, 0f, 0.04f * WorldA.S));
            var c = n.Offset(3);
            Assert.Equal(1 << 2, BlockWorld.Instance.Get(c).Data.State);

            WorldA.Hold(p, "oak_slab");
            WorldA.Use(p, WorldA.At(stone) - new Vector3(WorldA.S * 0.5f, 0f, 0f));
            Assert.Equal("oak_slab", WorldA.Def(n).Key);
            Assert.Null(WorldA.Def(c));
            Assert.Equal(1, WorldA.Loose(Resin.Clump));
        }
        finally { Object.Destroy(panel); Session.Stop(); }
    }

    [Fact]
    public void HalfTheMapsHaveASeededPileOfThreeToNine()
    {
        Session.Start();
        try
        {
            for (int i = 0; i < 4; i++) new GameObject("spot" + i).AddComponent<RandomScrapSpawn>().transform.position = new Vector3(i * 3f, 0f, 20f);
            for (int i = 0; i < 61; i++) StandIn.Step(1f);
            Session.Land();
            bool pile = new System.Random(StartOfRound.Instance.randomMapSeed + 230).Next(2) == 0;
            int n = WorldA.Loose(Resin.Clump);
            if (pile) Assert.InRange(n, 3, 9);
            else Assert.Equal(0, n);
        }
        finally
        {
            foreach (var s in Object.FindObjectsOfType<RandomScrapSpawn>()) Object.Destroy(s.gameObject);
            Session.Stop();
        }
    }
}
