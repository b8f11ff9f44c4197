using LethalMinecraft;
using Xunit;

/// <summary>Dyeing leather in the crafting grid and washing it in a cauldron.</summary>
public class JobsB_Leather
{
    [Fact]
    public void LeatherAndADyeCraftIntoDyedLeather()
    {
        var p = Session.Start();
        try
        {
            var table = B.Put("crafting_table");
            B.Give("leather_chestplate");
            B.Give("red_dye");
            B.Use(p, table);
            B.Click(0, 0); B.Click(10, 0);
            B.Click(0, 1); B.Click(10, 4);
            B.Click(11, 0);
            B.Close();
            Assert.Equal(LeatherDye.Mix(-1, new[] { Dyes.IndexOf("red_dye") }), LeatherDye.ColorOf(B.Key(p, "leather_chestplate")));
            Assert.Equal(0, B.Has(p, "red_dye"));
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
            var cauldron = B.Put("cauldron", state: 3);
            B.Give(dyed ? LeatherDye.With("leather_chestplate", 0x3366CC) : "leather_chestplate");
            B.Use(p, cauldron);
            Session.Steps(2);
            Assert.Equal(-1, LeatherDye.ColorOf(B.Key(p, "leather_chestplate")));
            Assert.Equal(dyed ? 2 : 3, BlockWorld.Instance.Get(cauldron).Data.State);
        }
        finally { Session.Stop(); }
    }
}
