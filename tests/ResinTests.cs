using LethalMinecraft;
using UnityEngine;
using Xunit;

// Resin clumps sit on block faces and drop when a face loses its support; a seeded pile is loot on half the maps.
public class ResinTests
{
    [Fact]
    public void AClumpFallsOffWhenItsBlockGoes()
    {
        var p = MoonSteps.Moon();
        try
        {
            var stone = MoonSteps.Place(p, "stone");
            var clumps = MoonSteps.Hold(p, "resin_clump", 3);
            MoonSteps.Use(p, MoonSteps.Top(stone));
            var c = stone.Offset(1);
            Assert.Equal(Blocks.ResinClump, MoonSteps.Def(c));
            // It holds on by the face below it only.
            Assert.Equal(1, BlockWorld.Instance.Get(c).Data.State);
            Assert.Equal(2, clumps.Count);
            // A clump in the open air holds on to nothing.
            MoonSteps.Use(p, MoonSteps.Top(stone) + new Vector3(0f, MoonSteps.S * 2f, 0f));
            Assert.Equal(2, clumps.Count);

            MoonSteps.Break(p, MoonSteps.At(stone), Blocks.Stone.HandTime);
            Assert.Null(MoonSteps.Def(stone));
            Assert.Null(MoonSteps.Def(c));
            Assert.Equal(1, MoonSteps.Loose(Resin.Clump));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AClumpAimedAtTakesTheFaceBehindIt()
    {
        var p = MoonSteps.Moon();
        try
        {
            var wall = MoonSteps.Place(p, "stone", 0, 1);
            MoonSteps.Hold(p, "stone");
            MoonSteps.Use(p, MoonSteps.Top(wall));
            var stone = MoonSteps.Place(p, "stone");
            var clumps = MoonSteps.Hold(p, "resin_clump", 2);
            MoonSteps.Use(p, MoonSteps.Top(stone));
            var c = stone.Offset(1);
            // Aimed through the clump at the stone beside it: the clump takes that face too.
            MoonSteps.Use(p, MoonSteps.At(c) + new Vector3(0f, 0f, MoonSteps.S * 0.5f));
            Assert.Equal(1 | 1 << 2, BlockWorld.Instance.Get(c).Data.State);
            Assert.Equal(0, clumps.Count);
        }
        finally { Session.Stop(); }
    }

    // A clump held by the level's geometry sheds that face when a block that holds nothing is put there.
    [Fact]
    public void AClumpShedsTheFaceABlockIsPutInto()
    {
        var p = MoonSteps.Moon();
        var panel = new GameObject("Panel") { layer = 8 };
        try
        {
            var stone = MoonSteps.Place(p, "stone", 2, -1);
            var n = MoonSteps.Spot(1, -1).Offset(1);
            panel.AddComponent<BoxCollider>();
            panel.transform.localScale = new Vector3(0.8f, 0.4f, 0.08f) * MoonSteps.S;
            panel.transform.position = MoonSteps.At(n) + new Vector3(0f, -0.3f, -0.36f) * MoonSteps.S;
            MoonSteps.Hold(p, "resin_clump");
            MoonSteps.Use(p, panel.transform.position - new Vector3(0f, 0f, 0.04f * MoonSteps.S));
            var c = n.Offset(3);
            Assert.Equal(1 << 2, BlockWorld.Instance.Get(c).Data.State);

            MoonSteps.Hold(p, "oak_slab");
            MoonSteps.Use(p, MoonSteps.At(stone) - new Vector3(MoonSteps.S * 0.5f, 0f, 0f));
            Assert.Equal("oak_slab", MoonSteps.Def(n).Key);
            Assert.Null(MoonSteps.Def(c));
            Assert.Equal(1, MoonSteps.Loose(Resin.Clump));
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
            int n = MoonSteps.Loose(Resin.Clump);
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
