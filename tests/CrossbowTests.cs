/*
 * Gives the player arrows and a crossbow, holds use for a set number of frames, and checks the
 * loaded state, the arrows left and the Arrow objects in the scene.
 */
using LethalMinecraft;
using UnityEngine;
using Xunit;

// The crossbow charges and loads an arrow while use is held, and a fresh press fires it.
public class CrossbowTests
{
    [Fact]
    public void HoldLoadsAnArrowAndTheNextPressFiresIt()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "arrow", 3);
            var cb = (CrossbowItem)ItemSteps.Give(p, "crossbow");
            // Ninety frames of held use load one arrow, taking it from the three given.
            ItemSteps.Use(90);
            Assert.Equal(CrossbowData.Load.Arrow, cb.Loaded);
            Assert.Equal(2, ItemSteps.Count(p, "arrow"));
            var old = Object.FindObjectsOfType<Arrow>();
            // A fresh two-frame press fires: exactly one new Arrow appears and the crossbow is
            // empty again.
            ItemSteps.Use(2);
            Assert.Single(ItemSteps.Since(old));
            Assert.Equal(CrossbowData.Load.None, cb.Loaded);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void LettingGoBeforeFullChargeLoadsNothing()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "arrow", 3);
            var cb = (CrossbowItem)ItemSteps.Give(p, "crossbow");
            // This stops ten frames short of a full charge; for example, a 25-tick charge is 75
            // frames, so 65 are held.
            ItemSteps.Use(CrossbowData.ChargeTicks(0) * 3 - 10);   // 20 ticks a second, 60 frames
            Assert.Equal(CrossbowData.Load.None, cb.Loaded);
            Assert.Equal(3, ItemSteps.Count(p, "arrow"));
        }
        finally { Session.Stop(); }
    }
}
