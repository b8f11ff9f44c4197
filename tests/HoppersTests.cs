using System.Linq;
using LethalMinecraft;
using Xunit;

// A hopper swallows items dropped on it and feeds the chest it points into; a dropper fires on a redstone pulse.
public class HoppersTests
{
    static int In(BlockKey k, string type) => Chests.Of(k) is { } c ? Enumerable.Range(0, c.Slots).Where(i => ItemData.TypeOf(c.Key[i]) == type).Sum(i => c.Count[i]) : 0;

    [Fact]
    public void AHopperOnAChestFeedsItWhatFallsOnIt()
    {
        var p = MoonSteps.Moon();
        try
        {
            var chest = MoonSteps.Place(p, "chest");
            MoonSteps.Hold(p, "hopper");
            // Set on the chest's top while crouching, so the chest doesn't open.
            p.isCrouching = true;
            MoonSteps.Use(p, MoonSteps.Top(chest));
            p.isCrouching = false;
            var hopper = chest.Offset(1);
            Assert.Equal(Blocks.Hopper, MoonSteps.Def(hopper));
            Assert.Equal(0, BlockWorld.Instance.Get(hopper).Data.Facing);

            // Three cobblestone dropped onto it.
            ModItems.ServerSpawnStack(ModItems.ByKey["cobblestone"], 3, MoonSteps.At(hopper.Offset(1)));
            Session.Steps(240);
            Assert.Equal(3, In(chest, "cobblestone"));
            Assert.Equal(0, MoonSteps.Loose("cobblestone"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ADropperFiresOnlyOnAPulse()
    {
        var p = MoonSteps.Moon();
        try
        {
            var dropper = MoonSteps.Place(p, "dropper");
            // Two cobblestone put in through its screen's request.
            BlockNet.RequestChestPut(dropper, -1, "cobblestone", 2, false);
            var lever = MoonSteps.Place(p, "lever", -1);
            Session.Steps(30);
            Assert.Equal(2, In(dropper, "cobblestone"));
            // [E] on the lever: one item comes out of the dropper's front.
            MoonSteps.E(p, lever);
            Session.Steps(30);
            Assert.Equal(1, In(dropper, "cobblestone"));
            Assert.Equal(1, MoonSteps.Loose("cobblestone"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AFullHopperUnderARipeComposterLeavesTheBoneMealOnIt()
    {
        var p = MoonSteps.Moon();
        try
        {
            var hopper = MoonSteps.Place(p, "hopper");
            BlockNet.RequestChestPut(hopper, -1, "cobblestone", 64 * Chests.Ensure(hopper).Slots, false);
            MoonSteps.Hold(p, "composter");
            p.isCrouching = true;
            MoonSteps.Use(p, MoonSteps.Top(hopper));
            p.isCrouching = false;
            var composter = hopper.Offset(1);
            MoonSteps.Hold(p, "pumpkin_pie", 7);
            for (int i = 0; i < 7; i++) MoonSteps.E(p, composter);
            Session.Steps(120);
            // The full hopper takes the bone meal out but cannot hold it, and the composter takes
            // nothing back: it lands there rather than being lost.
            Assert.Equal(0, BlockWorld.Instance.Get(composter).Data.State & 15);
            Assert.Equal(1, MoonSteps.Loose("bone_meal"));
        }
        finally { Session.Stop(); }
    }
}
