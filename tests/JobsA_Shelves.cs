using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// [E] swaps the held stack with the shelf slot aimed at; a powered shelf swaps its three slots with the hotbar's right end.
public class JobsA_Shelves
{
    static void E(GameNetcodeStuff.PlayerControllerB p, Vector3 at)
    {
        Session.LookAt(p, at);
        Session.Action("Interact");
        Session.Steps(3);
    }

    // The shelf faces the player: its front is its -z side.
    static Vector3 Front(BlockKey k) => WorldA.At(k) + new Vector3(0f, 0f, -WorldA.S * 0.5f);

    [Fact]
    public void ESwapsTheHeldStackWithTheSlotAimedAt()
    {
        var p = WorldA.Moon();
        try
        {
            var k = WorldA.Place(p, "oak_shelf");
            WorldA.Hold(p, "cobblestone", 5);
            E(p, Front(k));
            var c = Chests.Of(k);
            Assert.Equal("cobblestone", ItemData.TypeOf(c.Key[1]));
            Assert.Equal(5, c.Count[1]);
            Assert.DoesNotContain(p.ItemSlots, g => WorldA.Type(g) == "cobblestone");

            WorldA.Hold(p, "stone", 2);
            E(p, Front(k));
            Assert.Equal("stone", ItemData.TypeOf(c.Key[1]));
            Assert.Equal(5, Crafting.CountOf(p.ItemSlots.First(g => WorldA.Type(g) == "cobblestone")));

            // The shelf's right-hand third, seen from the front, is another slot.
            WorldA.Hold(p, "dirt");
            E(p, Front(k) + new Vector3(WorldA.S * 0.4f, 0f, 0f));
            Assert.Equal(2, c.Count.Count(n => n > 0));
            Assert.Equal("stone", ItemData.TypeOf(c.Key[1]));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void APoweredShelfSwapsWithTheHotbarsRightEnd()
    {
        var p = WorldA.Moon();
        try
        {
            var k = WorldA.Place(p, "oak_shelf");
            WorldA.E(p, WorldA.Place(p, "lever", -1));
            Session.Steps(10);
            int n = p.ItemSlots.Length;
            for (int i = 0; i < n - 1; i++) WorldA.Hold(p, new[] { "dirt", "stone", "sand", "gravel", "glass" }[i], 1 + i);
            WorldA.Hold(p, "cobblestone", 4);
            Assert.Equal("cobblestone", WorldA.Type(p.ItemSlots[n - 1]));
            var before = p.ItemSlots.Select(WorldA.Type).ToList();
            E(p, Front(k));
            // The last hotbar slot trades with the shelf's last slot.
            Assert.Equal("cobblestone", ItemData.TypeOf(Chests.Of(k).Key[2]));
            Assert.DoesNotContain(p.ItemSlots, g => WorldA.Type(g) == "cobblestone");
            // Swapped back, each stack goes into the slot it came from.
            E(p, Front(k));
            Assert.Equal(before, p.ItemSlots.Select(WorldA.Type));
        }
        finally { Session.Stop(); }
    }
}
