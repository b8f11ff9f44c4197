using LethalMinecraft;
using UnityEngine;
using Xunit;

// Copper ages over time; honeycomb waxes it (and stops the ageing); an axe scrapes a stage or the wax off;
// lightning goes to a rod that sees the sky and cleans the copper it stands on.
public class JobsA_Copper
{
    [Fact]
    public void CopperAgesButWaxedCopperDoesNot()
    {
        var p = WorldA.Moon();
        try
        {
            var bare = WorldA.Place(p, "copper_block");
            var waxed = WorldA.Place(p, "copper_block", -1);
            var comb = WorldA.Hold(p, "honeycomb", 2);
            WorldA.Use(p, WorldA.At(waxed));
            Assert.Equal("waxed_copper_block", WorldA.Def(waxed).Key);
            Assert.Equal(1, comb.Count);
            WorldA.Hold(p, "lightning_rod");
            WorldA.Use(p, WorldA.Top(bare));
            // A stage every 13 minutes or so: 100 minutes leave it clean only by a freak of chance.
            for (int i = 0; i < 6000; i++) StandIn.Step(1f);
            Assert.True(Copper.StageOf(WorldA.Def(bare)) > 0);
            Assert.Equal("waxed_copper_block", WorldA.Def(waxed).Key);
            // The rod on the aged copper is still a rod and still draws the strike.
            Assert.Equal(Blocks.LightningRod, WorldA.Def(bare.Offset(1)));
            p.transform.position += new Vector3(-8f, 0f, 0f);
            int strikes = Copper.RodStrikes;
            Object.FindObjectOfType<StormyWeather>().LightningStrike(WorldA.At(bare) + new Vector3(40f, 0f, 30f), true);
            Assert.Equal(strikes + 1, Copper.RodStrikes);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnAxeScrapesAStageOffButNotOffCleanCopper()
    {
        var p = WorldA.Moon();
        try
        {
            var old = WorldA.Place(p, "weathered_copper");
            var clean = WorldA.Place(p, "copper_block", -1);
            WorldA.Hold(p, "iron_axe");
            WorldA.Use(p, WorldA.At(old));
            Assert.Equal("exposed_copper", WorldA.Def(old).Key);
            WorldA.Use(p, WorldA.At(clean));
            Assert.Equal("copper_block", WorldA.Def(clean).Key);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void LightningGoesToARodThatSeesTheSkyAndCleansItsCopper()
    {
        var p = WorldA.Moon();
        var roof = new GameObject("Roof") { layer = 8 };
        try
        {
            var copper = WorldA.Place(p, "oxidized_copper");
            WorldA.Hold(p, "lightning_rod");
            WorldA.Use(p, WorldA.Top(copper));
            var rod = copper.Offset(1);
            Assert.Equal(Blocks.LightningRod, WorldA.Def(rod));
            p.transform.position += new Vector3(-8f, 0f, 0f);
            var storm = Object.FindObjectOfType<StormyWeather>();
            var far = WorldA.At(rod) + new Vector3(40f, 0f, 30f);
            storm.LightningStrike(far, true);
            Assert.Equal("copper_block", WorldA.Def(copper).Key);
            Assert.Equal(1, BlockWorld.Instance.Get(rod).Data.State);

            // A roof over the rod: the strike stays where it fell.
            Session.Steps(30);
            roof.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
            roof.transform.position = WorldA.At(rod) + Vector3.up * 3f;
            int strikes = Copper.RodStrikes;
            storm.LightningStrike(far, true);
            Assert.Equal(strikes, Copper.RodStrikes);
            Assert.Equal(0, BlockWorld.Instance.Get(rod).Data.State);
        }
        finally { Object.Destroy(roof); Session.Stop(); }
    }
}
