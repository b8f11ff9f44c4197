using LethalMinecraft;
using UnityEngine;
using Xunit;

// Job 8: resin clumps sit on block faces and drop when a face loses its support; a seeded pile is loot on half the maps.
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
