using LethalMinecraft;
using Xunit;

// A composter fills from plant matter to 7, ripens and gives bone meal; a cauldron trades water with bottles.
public class JobsA_Composter
{
    static int State(BlockKey k) => BlockWorld.Instance.Get(k).Data.State;

    [Fact]
    public void SevenPiesMakeBoneMealAndStoneIsRefused()
    {
        var p = WorldA.Moon();
        try
        {
            var k = WorldA.Place(p, "composter");
            var stone = WorldA.Hold(p, "stone", 2);
            WorldA.E(p, k);
            Assert.Equal(0, State(k) & 15);
            Assert.Equal(2, stone.Count);

            var pies = WorldA.Hold(p, "pumpkin_pie", 9);
            for (int i = 0; i < 9; i++) WorldA.E(p, k);
            // Pies always take: seven fill it, and no more go in while it is full.
            Assert.Equal(7, State(k) & 15);
            Assert.Equal(2, pies.Count);
            Session.Steps(60);
            Assert.Equal(8, State(k) & 15);
            WorldA.E(p, k);
            Assert.Equal(0, State(k) & 15);
            Assert.Equal(1, WorldA.Loose("bone_meal"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ACauldronTakesAndGivesWaterByTheBottle()
    {
        var p = WorldA.Moon();
        try
        {
            var k = WorldA.Place(p, "cauldron");
            WorldA.Hold(p, "potion_water");
            WorldA.E(p, k);
            Assert.Equal(1, State(k));
            WorldA.Hold(p, "glass_bottle");
            WorldA.E(p, k);
            Assert.Equal(0, State(k));
            Assert.Contains(p.ItemSlots, g => WorldA.Type(g) == "potion_water");
            // An empty cauldron gives nothing to a bottle.
            WorldA.Hold(p, "glass_bottle");
            WorldA.E(p, k);
            Assert.Equal(0, State(k));
            Assert.Single(p.ItemSlots, g => WorldA.Type(g) == "potion_water");
        }
        finally { Session.Stop(); }
    }
}
