/*
 * Runs the smithing table through StationSteps and checks what the player holds afterwards. Each
 * test gives the three inputs in the order the Smith helper moves them, runs it once, and then
 * counts items by key.
 */
using LethalMinecraft;
using Xunit;

/// <summary>Smithing, the netherite upgrade and armor trims.</summary>
public class SmithingTests
{
    // Template, piece and addition into the three slots, then the result taken.
    static void Smith(GameNetcodeStuff.PlayerControllerB p)
    {
        StationSteps.Use(p, StationSteps.Put("smithing_table"));
        // Each pair of clicks uses index 0 to 2 for one input, so the inputs must be given as
        // template, piece, addition.
        for (int i = 0; i < 3; i++) { StationSteps.Click(0, i); StationSteps.Click(10, i); }
        StationSteps.Click(11, 0);
        StationSteps.Close();
    }

    [Fact]
    public void SmithingUpgradesDiamondGearToNetheriteKeepingItsData()
    {
        var p = Session.Start();
        try
        {
            // A diamond sword with data made by Anvils.Items.Make, so the upgrade has data to
            // keep.
            string sword = Anvils.Items.Make("diamond_sword", 10, 0);
            StationSteps.Give(Smithing.TemplateKey);
            StationSteps.Give(sword);
            StationSteps.Give(Smithing.Addition);
            Smith(p);
            string got = StationSteps.Key(p, "netherite_sword");
            Assert.NotNull(got);
            // The netherite sword's data must equal the original sword's.
            Assert.Equal(ItemData.Of(sword), ItemData.Of(got));
            // The sum of the three counts is 0 only if all the inputs were used up.
            Assert.Equal(0, StationSteps.Has(p, "diamond_sword") + StationSteps.Has(p, Smithing.TemplateKey) + StationSteps.Has(p, Smithing.Addition));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void SmithingTrimsArmorWithThePatternAndMaterial()
    {
        var p = Session.Start();
        try
        {
            StationSteps.Give(ArmorTrims.TemplateKey("ward"));
            StationSteps.Give("iron_chestplate");
            StationSteps.Give("gold_ingot");
            Smith(p);
            var trim = ArmorTrims.Of(StationSteps.Key(p, "iron_chestplate"));
            // The indexes in the trim map back to its pattern and material names.
            Assert.Equal(("ward", "gold"), (ArmorTrims.Patterns[trim.pattern], ArmorTrims.Materials[trim.material]));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void IronGearIsNoUpgradeAndEverythingGoesBack()
    {
        var p = Session.Start();
        try
        {
            StationSteps.Give(Smithing.TemplateKey);
            StationSteps.Give("iron_sword");
            StationSteps.Give(Smithing.Addition);
            Smith(p);
            // Nothing is made, and one of each input comes back.
            Assert.Equal(0, StationSteps.Has(p, "netherite_sword"));
            Assert.Equal(1, StationSteps.Has(p, "iron_sword"));
            Assert.Equal(1, StationSteps.Has(p, Smithing.TemplateKey));
            Assert.Equal(1, StationSteps.Has(p, Smithing.Addition));
        }
        finally { Session.Stop(); }
    }
}
