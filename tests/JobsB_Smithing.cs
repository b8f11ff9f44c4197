using LethalMinecraft;
using Xunit;

/// <summary>Smithing, the netherite upgrade and armor trims.</summary>
public class JobsB_Smithing
{
    // Template, piece and addition into the three slots, then the result taken.
    static void Smith(GameNetcodeStuff.PlayerControllerB p)
    {
        B.Use(p, B.Put("smithing_table"));
        for (int i = 0; i < 3; i++) { B.Click(0, i); B.Click(10, i); }
        B.Click(11, 0);
        B.Close();
    }

    [Fact]
    public void SmithingUpgradesDiamondGearToNetheriteKeepingItsData()
    {
        var p = Session.Start();
        try
        {
            string sword = Anvils.Items.Make("diamond_sword", 10, 0);
            B.Give(Smithing.TemplateKey);
            B.Give(sword);
            B.Give(Smithing.Addition);
            Smith(p);
            string got = B.Key(p, "netherite_sword");
            Assert.NotNull(got);
            Assert.Equal(ItemData.Of(sword), ItemData.Of(got));
            Assert.Equal(0, B.Has(p, "diamond_sword") + B.Has(p, Smithing.TemplateKey) + B.Has(p, Smithing.Addition));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void SmithingTrimsArmorWithThePatternAndMaterial()
    {
        var p = Session.Start();
        try
        {
            B.Give(ArmorTrims.TemplateKey("ward"));
            B.Give("iron_chestplate");
            B.Give("gold_ingot");
            Smith(p);
            var trim = ArmorTrims.Of(B.Key(p, "iron_chestplate"));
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
            B.Give(Smithing.TemplateKey);
            B.Give("iron_sword");
            B.Give(Smithing.Addition);
            Smith(p);
            Assert.Equal(0, B.Has(p, "netherite_sword"));
            Assert.Equal(1, B.Has(p, "iron_sword"));
            Assert.Equal(1, B.Has(p, Smithing.TemplateKey));
            Assert.Equal(1, B.Has(p, Smithing.Addition));
        }
        finally { Session.Stop(); }
    }
}
