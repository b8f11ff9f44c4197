using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// A firework rocket, fired from a crossbow with the rocket in the slot to its right, bursts
// into its stars as a spark cloud that burns out.
public class FireworksTests
{
    // Loads the crossbow with a rocket of the given "F:" text (none: a plain rocket) and fires it.
    static void FireRocket(GameNetcodeStuff.PlayerControllerB p, string stars)
    {
        var cb = ItemSteps.Give(p, "crossbow");
        string rocket = stars == null ? "firework_rocket" : ItemData.With("firework_rocket", EnchSetsNet.ServerRegister(stars));
        ItemSteps.Give(p, rocket, 1);
        p.SwitchToItemSlot(System.Array.IndexOf(p.ItemSlots, cb));
        ItemSteps.Use(CrossbowData.ChargeTicks(0) * 3 + 10);
        Assert.Equal(CrossbowData.Load.Rocket, ((CrossbowItem)cb).Loaded);
        Assert.Equal(0, ItemSteps.Count(p, "firework_rocket"));
        ItemSteps.Use(2);
    }

    [Fact]
    public void ARocketWithAStarBurstsIntoSparksThatBurnOut()
    {
        var p = ItemSteps.Start();
        try
        {
            var old = Object.FindObjectsOfType<SparkCloud>();
            FireRocket(p, "F:1;0,FF0000,00FF00,0,0");
            SparkCloud cloud = null;
            for (int i = 0; i < 120 && cloud == null; i++) { Session.Steps(1); cloud = ItemSteps.Since(old).FirstOrDefault(); }
            Assert.NotNull(cloud);
            Session.Steps(3);
            Assert.True(cloud.Count > 0);
            Session.Steps(60 * 5);
            Assert.True(cloud == null);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ARocketWithNoStarsMakesNoSparks()
    {
        var p = ItemSteps.Start();
        try
        {
            var old = Object.FindObjectsOfType<SparkCloud>();
            FireRocket(p, null);
            Session.Steps(120);
            Assert.Empty(ItemSteps.Since(old));
        }
        finally { Session.Stop(); }
    }
}
