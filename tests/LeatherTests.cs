/*
 * Crafts dyed leather on a crafting table and washes it in a cauldron through StationSteps,
 * checking the resulting color with LeatherDye.ColorOf. Both tests treat a color of -1 as undyed.
 */
using LethalMinecraft;
using Xunit;

/// <summary>Dyeing leather in the crafting grid and washing it in a cauldron.</summary>
public class LeatherTests
{
    [Fact]
    public void LeatherAndADyeCraftIntoDyedLeather()
    {
        var p = Session.Start();
        try
        {
            var table = StationSteps.Put("crafting_table");
            StationSteps.Give("leather_chestplate");
            StationSteps.Give("red_dye");
            StationSteps.Use(p, table);
            // The chestplate goes into grid slot 0 and the dye into slot 4, and the click on (11,
            // 0) then takes the result.
            StationSteps.Click(0, 0); StationSteps.Click(10, 0);
            StationSteps.Click(0, 1); StationSteps.Click(10, 4);
            StationSteps.Click(11, 0);
            StationSteps.Close();
            // The expected color is mixed from undyed (-1) and the red dye's index.
            Assert.Equal(LeatherDye.Mix(-1, new[] { Dyes.IndexOf("red_dye") }), LeatherDye.ColorOf(StationSteps.Key(p, "leather_chestplate")));
            Assert.Equal(0, StationSteps.Has(p, "red_dye"));
        }
        finally { Session.Stop(); }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ACauldronWashesOnlyDyedLeatherAndLosesALevel(bool dyed)
    {
        var p = Session.Start();
        try
        {
            // The cauldron starts at state 3, which a wash is expected to lower to 2.
            var cauldron = StationSteps.Put("cauldron", state: 3);
            StationSteps.Give(dyed ? LeatherDye.With("leather_chestplate", 0x3366CC) : "leather_chestplate");
            StationSteps.Use(p, cauldron);
            Session.Steps(2);
            // The leather ends up undyed either way, so only the cauldron's level shows whether a
            // wash actually happened.
            Assert.Equal(-1, LeatherDye.ColorOf(StationSteps.Key(p, "leather_chestplate")));
            Assert.Equal(dyed ? 2 : 3, BlockWorld.Instance.Get(cauldron).Data.State);
        }
        finally { Session.Stop(); }
    }
}
