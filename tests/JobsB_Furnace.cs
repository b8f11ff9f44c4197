using LethalMinecraft;
using UnityEngine;
using Xunit;

/// <summary>Furnace smelting, and ship furnaces kept in the save.</summary>
public class JobsB_Furnace
{
    [Fact]
    public void FurnaceSmeltsInputWithFuelIntoTheOutputAndGivesXp()
    {
        var p = Session.Start();
        try
        {
            var furnace = B.Put("furnace");
            B.Give("iron_ore", 2);
            B.Give("coal", 1);
            int xp = Survival.XpTotal;
            B.Use(p, furnace);
            B.Click(0, 0);
            B.Click(10, 0);                         // the ore into the input
            B.Click(0, 1, shift: true);             // the coal sorts itself into the fuel slot
            Session.Steps((int)(2 * Crafting.SmeltSeconds * 60) + 10);
            B.Click(10, 2);                         // the ingots onto the cursor
            B.Close();
            Assert.Equal(2, B.Has(p, "iron_ingot"));
            Assert.Equal(0, B.Has(p, "coal"));
            float earned = 2 * Crafting.SmeltXpOf("iron_ingot");
            Assert.InRange(Survival.XpTotal - xp, Mathf.FloorToInt(earned), Mathf.CeilToInt(earned));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void FuelRefusedInTheInputAndNoFuelNoSmelting()
    {
        var p = Session.Start();
        try
        {
            var furnace = B.Put("furnace");
            B.Give("iron_ore", 1);
            B.Give("oak_planks", 1);
            B.Use(p, furnace);
            B.Click(0, 1);
            B.Click(10, 0);                         // planks burn but don't smelt: not taken
            B.Click(0, 1);                          // back to their slot
            B.Click(0, 0);
            B.Click(10, 0);
            Session.Steps((int)(Crafting.SmeltSeconds * 60) + 10);
            var f = Crafting.Furnaces[furnace];
            Assert.Equal(1, f.InCount);
            Assert.Equal(0, f.OutCount);
            B.Close();
            Assert.Equal(1, B.Has(p, "oak_planks"));
            Assert.Equal(0, B.Has(p, "iron_ingot"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ShipFurnacesAndStandsKeepTheirContentsThroughASave()
    {
        var p = Session.Start();
        string file = GameNetworkManager.Instance.currentSaveFileName;
        try
        {
            var furnace = B.Put("furnace");
            var stand = B.Put("brewing_stand", dx: -1);
            B.Give("iron_ore", 3);
            B.Give("potion_water", 1);
            B.Use(p, furnace);
            B.Click(0, 0, shift: true);
            B.Close();
            B.Use(p, stand);
            B.Click(0, 1, shift: true);
            B.Close();
            GameNetworkManager.Instance.SaveGame();
            Session.Stop();
            Session.Start();
            Assert.Equal(Blocks.Furnace, BlockWorld.Instance.DefAt(furnace));
            Assert.Equal(("iron_ore", 3), (Crafting.Furnaces[furnace].In, Crafting.Furnaces[furnace].InCount));
            Assert.Equal("potion_water", Brewing.Stands[stand].Bottle[0]);
        }
        finally { Session.Stop(); ES3.DeleteFile(file); }
    }
}
