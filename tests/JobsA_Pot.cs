using LethalMinecraft;
using Xunit;

// [E] puts the held item into a decorated pot, one kind only; breaking it spills the lot and four bricks.
public class JobsA_Pot
{
    [Fact]
    public void APotTakesOneKindAndSpillsItWhenBroken()
    {
        var p = WorldA.Moon();
        try
        {
            var k = WorldA.Place(p, "decorated_pot");
            Assert.Equal(Blocks.DecoratedPot, WorldA.Def(k));
            WorldA.Hold(p, "cobblestone", 3);
            for (int i = 0; i < 3; i++) WorldA.E(p, k);
            Assert.Equal(3, Chests.Of(k).Count[0]);
            var stone = WorldA.Hold(p, "stone", 2);
            WorldA.E(p, k);
            Assert.Equal(2, stone.Count);
            Assert.Equal(3, Chests.Of(k).Count[0]);

            WorldA.Break(p, WorldA.At(k), Blocks.DecoratedPot.HandTime);
            Assert.Null(WorldA.Def(k));
            Assert.Equal(3, WorldA.Loose("cobblestone"));
            Assert.Equal(4, WorldA.Loose("brick"));
        }
        finally { Session.Stop(); }
    }
}
