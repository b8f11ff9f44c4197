using LethalMinecraft;
using Xunit;

// [E] puts the held item into a decorated pot, one kind only; breaking it spills the lot and four bricks.
public class PotTests
{
    [Fact]
    public void APotTakesOneKindAndSpillsItWhenBroken()
    {
        var p = MoonSteps.Moon();
        try
        {
            var k = MoonSteps.Place(p, "decorated_pot");
            Assert.Equal(Blocks.DecoratedPot, MoonSteps.Def(k));
            MoonSteps.Hold(p, "cobblestone", 3);
            for (int i = 0; i < 3; i++) MoonSteps.E(p, k);
            Assert.Equal(3, Chests.Of(k).Count[0]);
            var stone = MoonSteps.Hold(p, "stone", 2);
            MoonSteps.E(p, k);
            Assert.Equal(2, stone.Count);
            Assert.Equal(3, Chests.Of(k).Count[0]);

            MoonSteps.Break(p, MoonSteps.At(k), Blocks.DecoratedPot.HandTime);
            Assert.Null(MoonSteps.Def(k));
            Assert.Equal(3, MoonSteps.Loose("cobblestone"));
            Assert.Equal(4, MoonSteps.Loose("brick"));
        }
        finally { Session.Stop(); }
    }
}
