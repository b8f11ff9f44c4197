using LethalMinecraft;
using Xunit;

/// <summary>Brewing potions at a stand.</summary>
public class JobsB_Brewing
{
    [Fact]
    public void StandBrewsTheBottleWithTheIngredient()
    {
        var p = Session.Start();
        try
        {
            var stand = B.Put("brewing_stand");
            B.Give("potion_water", 1);
            B.Give("nether_wart", 1);
            B.Give("blaze_powder", 1);
            B.Use(p, stand);
            B.Click(0, 0); B.Click(11, 0);          // the water bottle into the first bottle slot
            B.Click(0, 1); B.Click(11, 3);          // the wart into the ingredient slot
            B.Click(0, 2); B.Click(11, 4);          // the powder into the fuel slot
            Session.Steps((int)(Brewing.BrewSeconds * 60) + 10);
            B.Click(11, 0);
            B.Close();
            Assert.Equal(1, B.Has(p, Potions.BrewOf("potion_water", "nether_wart")));
            Assert.Equal(0, B.Has(p, "nether_wart"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnIngredientThatMakesNothingOfTheBottleBurnsNoPowder()
    {
        var p = Session.Start();
        try
        {
            var stand = B.Put("brewing_stand");
            B.Give("potion_water", 1);
            B.Give("golden_carrot", 1);             // brews from awkward, not from water
            B.Give("blaze_powder", 1);
            B.Use(p, stand);
            B.Click(0, 1); B.Click(11, 0);          // the carrot is no bottle: refused
            B.Click(11, 3);
            B.Click(0, 0); B.Click(11, 0);
            B.Click(0, 2); B.Click(11, 4);
            Session.Steps((int)(Brewing.BrewSeconds * 60) + 10);
            var s = Brewing.Stands[stand];
            Assert.Equal(("potion_water", "golden_carrot", 1, 0), (s.Bottle[0], s.IngKey, s.Powder, s.FuelLeft));
        }
        finally { Session.Stop(); }
    }
}
