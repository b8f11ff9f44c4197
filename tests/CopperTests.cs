using LethalMinecraft;
using UnityEngine;
using Xunit;

// Copper ages over time; honeycomb waxes it (and stops the ageing); an axe scrapes a stage or the wax off;
// lightning goes to a rod that sees the sky and cleans the copper it stands on.
public class CopperTests
{
    [Fact]
    public void CopperAgesButWaxedCopperDoesNot()
    {
        var p = MoonSteps.Moon();
        try
        {
            var bare = MoonSteps.Place(p, "copper_block");
            var waxed = MoonSteps.Place(p, "copper_block", -1);
            var comb = MoonSteps.Hold(p, "honeycomb", 2);
            MoonSteps.Use(p, MoonSteps.At(waxed));
            Assert.Equal("waxed_copper_block", MoonSteps.Def(waxed).Key);
            Assert.Equal(1, comb.Count);
            MoonSteps.Hold(p, "lightning_rod");
            MoonSteps.Use(p, MoonSteps.Top(bare));
            // A stage every 13 minutes or so: 100 minutes leave it clean only by a freak of chance.
            for (int i = 0; i < 6000; i++) StandIn.Step(1f);
            Assert.True(Copper.StageOf(MoonSteps.Def(bare)) > 0);
            Assert.Equal("waxed_copper_block", MoonSteps.Def(waxed).Key);
            // The rod on the aged copper is still a rod and still draws the strike.
            Assert.Equal(Blocks.LightningRod, MoonSteps.Def(bare.Offset(1)));
            p.transform.position += new Vector3(-8f, 0f, 0f);
            int strikes = Copper.RodStrikes;
            Object.FindObjectOfType<StormyWeather>().LightningStrike(MoonSteps.At(bare) + new Vector3(40f, 0f, 30f), true);
            Assert.Equal(strikes + 1, Copper.RodStrikes);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnAxeScrapesAStageOffButNotOffCleanCopper()
    {
        var p = MoonSteps.Moon();
        try
        {
            var old = MoonSteps.Place(p, "weathered_copper");
            var clean = MoonSteps.Place(p, "copper_block", -1);
            MoonSteps.Hold(p, "iron_axe");
            MoonSteps.Use(p, MoonSteps.At(old));
            Assert.Equal("exposed_copper", MoonSteps.Def(old).Key);
            MoonSteps.Use(p, MoonSteps.At(clean));
            Assert.Equal("copper_block", MoonSteps.Def(clean).Key);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void LightningGoesToARodThatSeesTheSkyAndCleansItsCopper()
    {
        var p = MoonSteps.Moon();
        var roof = new GameObject("Roof") { layer = 8 };
        try
        {
            var copper = MoonSteps.Place(p, "oxidized_copper");
            MoonSteps.Hold(p, "lightning_rod");
            MoonSteps.Use(p, MoonSteps.Top(copper));
            var rod = copper.Offset(1);
            Assert.Equal(Blocks.LightningRod, MoonSteps.Def(rod));
            p.transform.position += new Vector3(-8f, 0f, 0f);
            var storm = Object.FindObjectOfType<StormyWeather>();
            var far = MoonSteps.At(rod) + new Vector3(40f, 0f, 30f);
            storm.LightningStrike(far, true);
            Assert.Equal("copper_block", MoonSteps.Def(copper).Key);
            Assert.Equal(1, BlockWorld.Instance.Get(rod).Data.State);

            // A roof over the rod: the strike stays where it fell.
            Session.Steps(30);
            roof.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
            roof.transform.position = MoonSteps.At(rod) + Vector3.up * 3f;
            int strikes = Copper.RodStrikes;
            storm.LightningStrike(far, true);
            Assert.Equal(strikes, Copper.RodStrikes);
            Assert.Equal(0, BlockWorld.Instance.Get(rod).Data.State);
        }
        finally { Object.Destroy(roof); Session.Stop(); }
    }
}
