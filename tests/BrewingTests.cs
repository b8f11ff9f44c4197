/*
 * Brews at a stand through its slot screen, then reads either the inventory or Brewing.Stands,
 * which holds a stand's state by its block. Stacks are moved from the inventory into the stand
 * with StationSteps clicks, and the test waits out the brew time turned into steps.
 */
using LethalMinecraft;
using Xunit;

/// <summary>Brewing potions at a stand.</summary>
public class BrewingTests
{
    [Fact]
    public void StandBrewsTheBottleWithTheIngredient()
    {
        var p = Session.Start();
        try
        {
            var stand = StationSteps.Put("brewing_stand");
            StationSteps.Give("potion_water", 1);
            StationSteps.Give("nether_wart", 1);
            StationSteps.Give("blaze_powder", 1);
            StationSteps.Use(p, stand);
            StationSteps.Click(0, 0); StationSteps.Click(11, 0);          // the water bottle into the first bottle slot
            StationSteps.Click(0, 1); StationSteps.Click(11, 3);          // the wart into the ingredient slot
            StationSteps.Click(0, 2); StationSteps.Click(11, 4);          // the powder into the fuel slot
            // BrewSeconds times sixty, plus ten steps of margin, lets the brew finish before the
            // first bottle slot is taken and the screen closed.
            Session.Steps((int)(Brewing.BrewSeconds * 60) + 10);
            StationSteps.Click(11, 0);
            StationSteps.Close();
            // The expected potion is whatever Potions.BrewOf gives for water and wart, and the
            // wart is used up.
            Assert.Equal(1, StationSteps.Has(p, Potions.BrewOf("potion_water", "nether_wart")));
            Assert.Equal(0, StationSteps.Has(p, "nether_wart"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnIngredientThatMakesNothingOfTheBottleBurnsNoPowder()
    {
        var p = Session.Start();
        try
        {
            var stand = StationSteps.Put("brewing_stand");
            StationSteps.Give("potion_water", 1);
            StationSteps.Give("golden_carrot", 1);             // brews from awkward, not from water
            StationSteps.Give("blaze_powder", 1);
            StationSteps.Use(p, stand);
            // The refused carrot stays on the cursor, so the next click puts it in the ingredient
            // slot.
            StationSteps.Click(0, 1); StationSteps.Click(11, 0);          // the carrot is no bottle: refused
            StationSteps.Click(11, 3);
            StationSteps.Click(0, 0); StationSteps.Click(11, 0);
            StationSteps.Click(0, 2); StationSteps.Click(11, 4);
            Session.Steps((int)(Brewing.BrewSeconds * 60) + 10);
            // After the full brew time nothing has changed: the bottle is still water, the carrot
            // is still in, one powder is left and no fuel was burnt.
            var s = Brewing.Stands[stand];
            Assert.Equal(("potion_water", "golden_carrot", 1, 0), (s.Bottle[0], s.IngKey, s.Powder, s.FuelLeft));
        }
        finally { Session.Stop(); }
    }
}
