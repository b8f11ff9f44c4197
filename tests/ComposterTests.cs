using LethalMinecraft;
using Xunit;

// A composter fills from plant matter to 7, ripens and gives bone meal; a cauldron trades water with bottles.
public class ComposterTests
{
    static int State(BlockKey k) => BlockWorld.Instance.Get(k).Data.State;

    [Fact]
    public void SevenPiesMakeBoneMealAndStoneIsRefused()
    {
        var p = MoonSteps.Moon();
        try
        {
            var k = MoonSteps.Place(p, "composter");
            var stone = MoonSteps.Hold(p, "stone", 2);
            MoonSteps.E(p, k);
            Assert.Equal(0, State(k) & 15);
            Assert.Equal(2, stone.Count);

            var pies = MoonSteps.Hold(p, "pumpkin_pie", 9);
            for (int i = 0; i < 9; i++) MoonSteps.E(p, k);
            // Pies always take: seven fill it, and no more go in while it is full.
            Assert.Equal(7, State(k) & 15);
            Assert.Equal(2, pies.Count);
            Session.Steps(60);
            Assert.Equal(8, State(k) & 15);
            MoonSteps.E(p, k);
            Assert.Equal(0, State(k) & 15);
            Assert.Equal(1, MoonSteps.Loose("bone_meal"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ACauldronTakesAndGivesWaterByTheBottle()
    {
        var p = MoonSteps.Moon();
        try
        {
            var k = MoonSteps.Place(p, "cauldron");
            MoonSteps.Hold(p, "potion_water");
            MoonSteps.E(p, k);
            Assert.Equal(1, State(k));
            MoonSteps.Hold(p, "glass_bottle");
            MoonSteps.E(p, k);
            Assert.Equal(0, State(k));
            Assert.Contains(p.ItemSlots, g => MoonSteps.Type(g) == "potion_water");
            // An empty cauldron gives nothing to a bottle.
            MoonSteps.Hold(p, "glass_bottle");
            MoonSteps.E(p, k);
            Assert.Equal(0, State(k));
            Assert.Single(p.ItemSlots, g => MoonSteps.Type(g) == "potion_water");
        }
        finally { Session.Stop(); }
    }
}
