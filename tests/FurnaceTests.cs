/*
 * Drives a furnace and a brewing stand through StationSteps: place the station, give items, open
 * it with Use, move stacks with Click and run frames with Session.Steps. Each test wraps its work
 * in try/finally so Session.Stop always runs, and the save test also deletes its save file.
 * Results are read back from the player's inventory, from the Crafting.Furnaces and Brewing.Stands
 * tables keyed by block position, and from Survival.XpTotal.
 */
using LethalMinecraft;
using UnityEngine;
using Xunit;

/// <summary>Furnace smelting, and ship furnaces kept in the save.</summary>
public class FurnaceTests
{
    [Fact]
    public void FurnaceSmeltsInputWithFuelIntoTheOutputAndGivesXp()
    {
        var p = Session.Start();
        try
        {
            var furnace = StationSteps.Put("furnace");
            StationSteps.Give("iron_ore", 2);
            StationSteps.Give("coal", 1);
            // The XP total is read before smelting so that only the gain from these two ingots is
            // measured.
            int xp = Survival.XpTotal;
            StationSteps.Use(p, furnace);
            StationSteps.Click(0, 0);
            StationSteps.Click(10, 0);                         // the ore into the input
            StationSteps.Click(0, 1, shift: true);             // the coal sorts itself into the fuel slot
            // Steps are frames at 60 per second, so two smelts take 2 * SmeltSeconds * 60 frames,
            // and the extra 10 give slack for the last item to finish.
            Session.Steps((int)(2 * Crafting.SmeltSeconds * 60) + 10);
            StationSteps.Click(10, 2);                         // the ingots onto the cursor
            StationSteps.Close();
            Assert.Equal(2, StationSteps.Has(p, "iron_ingot"));
            Assert.Equal(0, StationSteps.Has(p, "coal"));
            float earned = 2 * Crafting.SmeltXpOf("iron_ingot");
            // The XP gain is accepted anywhere between the floor and the ceiling of the fractional
            // total. For example, 0.7 per ingot gives 1.4, which passes as either 1 or 2.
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
            var furnace = StationSteps.Put("furnace");
            StationSteps.Give("iron_ore", 1);
            StationSteps.Give("oak_planks", 1);
            StationSteps.Use(p, furnace);
            // The planks go onto the cursor first, and the next click tries to drop them into the
            // input, which must refuse them.
            StationSteps.Click(0, 1);
            StationSteps.Click(10, 0);                         // planks burn but don't smelt: not taken
            StationSteps.Click(0, 1);                          // back to their slot
            StationSteps.Click(0, 0);
            StationSteps.Click(10, 0);
            // One smelt's worth of frames plus slack pass, and with no fuel the ore must still be
            // sitting in the input.
            Session.Steps((int)(Crafting.SmeltSeconds * 60) + 10);
            var f = Crafting.Furnaces[furnace];
            Assert.Equal(1, f.InCount);
            Assert.Equal(0, f.OutCount);
            StationSteps.Close();
            Assert.Equal(1, StationSteps.Has(p, "oak_planks"));
            Assert.Equal(0, StationSteps.Has(p, "iron_ingot"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ShipFurnacesAndStandsKeepTheirContentsThroughASave()
    {
        var p = Session.Start();
        // The save file name is captured up front so the finally block can delete that same file.
        string file = GameNetworkManager.Instance.currentSaveFileName;
        try
        {
            var furnace = StationSteps.Put("furnace");
            var stand = StationSteps.Put("brewing_stand", dx: -1);
            StationSteps.Give("iron_ore", 3);
            StationSteps.Give("potion_water", 1);
            StationSteps.Use(p, furnace);
            StationSteps.Click(0, 0, shift: true);
            StationSteps.Close();
            StationSteps.Use(p, stand);
            StationSteps.Click(0, 1, shift: true);
            StationSteps.Close();
            GameNetworkManager.Instance.SaveGame();
            // Stopping and then starting again reloads the ship from the save, so the checks below
            // read restored state rather than the live objects.
            Session.Stop();
            Session.Start();
            Assert.Equal(Blocks.Furnace, BlockWorld.Instance.DefAt(furnace));
            Assert.Equal(("iron_ore", 3), (Crafting.Furnaces[furnace].In, Crafting.Furnaces[furnace].InCount));
            Assert.Equal("potion_water", Brewing.Stands[stand].Bottle[0]);
        }
        finally { Session.Stop(); ES3.DeleteFile(file); }
    }
}
