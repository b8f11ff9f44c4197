using System.Linq;
using LethalMinecraft;
using Xunit;

// Job 12: a hopper swallows items dropped on it and feeds the chest it points into; a dropper fires on a redstone pulse.
public class JobsA_Hoppers
{
    static int In(BlockKey k, string type) => Chests.Of(k) is { } c ? Enumerable.Range(0, c.Slots).Where(i => ItemData.TypeOf(c.Key[i]) == type).Sum(i => c.Count[i]) : 0;

    [Fact]
    public void AHopperOnAChestFeedsItWhatFallsOnIt()
    {
        var p = WorldA.Moon();
        try
        {
            var chest = WorldA.Place(p, "chest");
            WorldA.Hold(p, "hopper");
            // Set on the chest's top while crouching, so the chest doesn't open.
            p.isCrouching = true;
            WorldA.Use(p, WorldA.Top(chest));
            p.isCrouching = false;
            var hopper = chest.Offset(1);
            Assert.Equal(Blocks.Hopper, WorldA.Def(hopper));
            Assert.Equal(0, BlockWorld.Instance.Get(hopper).Data.Facing);

            // Three cobblestone dropped onto it.
            ModItems.ServerSpawnStack(ModItems.ByKey["cobblestone"], 3, WorldA.At(hopper.Offset(1)));
            Session.Steps(240);
            Assert.Equal(3, In(chest, "cobblestone"));
            Assert.Equal(0, WorldA.Loose("cobblestone"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ADropperFiresOnlyOnAPulse()
    {
        var p = WorldA.Moon();
        try
        {
            var dropper = WorldA.Place(p, "dropper");
            // Two cobblestone put in through its screen's request.
            BlockNet.RequestChestPut(dropper, -1, "cobblestone", 2, false);
            var lever = WorldA.Place(p, "lever", -1);
            Session.Steps(30);
            Assert.Equal(2, In(dropper, "cobblestone"));
            // [E] on the lever: one item comes out of the dropper's front.
            WorldA.E(p, lever);
            Session.Steps(30);
            Assert.Equal(1, In(dropper, "cobblestone"));
            Assert.Equal(1, WorldA.Loose("cobblestone"));
        }
        finally { Session.Stop(); }
    }
}
