using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// [E] swaps the held stack with the shelf slot aimed at; a powered shelf swaps its three slots with the hotbar's right end.
public class ShelvesTests
{
    static void E(GameNetcodeStuff.PlayerControllerB p, Vector3 at)
    {
        Session.LookAt(p, at);
        Session.Action("Interact");
        Session.Steps(3);
    }

    // The shelf faces the player: its front is its -z side.
    static Vector3 Front(BlockKey k) => MoonSteps.At(k) + new Vector3(0f, 0f, -MoonSteps.S * 0.5f);

    [Fact]
    public void ESwapsTheHeldStackWithTheSlotAimedAt()
    {
        var p = MoonSteps.Moon();
        try
        {
            var k = MoonSteps.Place(p, "oak_shelf");
            MoonSteps.Hold(p, "cobblestone", 5);
            E(p, Front(k));
            var c = Chests.Of(k);
            Assert.Equal("cobblestone", ItemData.TypeOf(c.Key[1]));
            Assert.Equal(5, c.Count[1]);
            Assert.DoesNotContain(p.ItemSlots, g => MoonSteps.Type(g) == "cobblestone");

            MoonSteps.Hold(p, "stone", 2);
            E(p, Front(k));
            Assert.Equal("stone", ItemData.TypeOf(c.Key[1]));
            Assert.Equal(5, Crafting.CountOf(p.ItemSlots.First(g => MoonSteps.Type(g) == "cobblestone")));

            // The shelf's right-hand third, seen from the front, is another slot.
            MoonSteps.Hold(p, "dirt");
            E(p, Front(k) + new Vector3(MoonSteps.S * 0.4f, 0f, 0f));
            Assert.Equal(2, c.Count.Count(n => n > 0));
            Assert.Equal("stone", ItemData.TypeOf(c.Key[1]));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void APoweredShelfSwapsWithTheHotbarsRightEnd()
    {
        var p = MoonSteps.Moon();
        try
        {
            var k = MoonSteps.Place(p, "oak_shelf");
            MoonSteps.E(p, MoonSteps.Place(p, "lever", -1));
            Session.Steps(10);
            int n = p.ItemSlots.Length;
            for (int i = 0; i < n - 1; i++) MoonSteps.Hold(p, new[] { "dirt", "stone", "sand", "gravel", "glass" }[i], 1 + i);
            MoonSteps.Hold(p, "cobblestone", 4);
            Assert.Equal("cobblestone", MoonSteps.Type(p.ItemSlots[n - 1]));
            var before = p.ItemSlots.Select(MoonSteps.Type).ToList();
            E(p, Front(k));
            // The last hotbar slot trades with the shelf's last slot.
            Assert.Equal("cobblestone", ItemData.TypeOf(Chests.Of(k).Key[2]));
            Assert.DoesNotContain(p.ItemSlots, g => MoonSteps.Type(g) == "cobblestone");
            // Swapped back, each stack goes into the slot it came from.
            E(p, Front(k));
            Assert.Equal(before, p.ItemSlots.Select(MoonSteps.Type));
        }
        finally { Session.Stop(); }
    }
}
