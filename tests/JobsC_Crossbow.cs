using LethalMinecraft;
using UnityEngine;
using Xunit;

// The crossbow charges and loads an arrow while use is held, and a fresh press fires it.
public class JobsC_Crossbow
{
    [Fact]
    public void HoldLoadsAnArrowAndTheNextPressFiresIt()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, "arrow", 3);
            var cb = (CrossbowItem)JobsC.Give(p, "crossbow");
            JobsC.Use(90);
            Assert.Equal(CrossbowData.Load.Arrow, cb.Loaded);
            Assert.Equal(2, JobsC.Count(p, "arrow"));
            var old = Object.FindObjectsOfType<Arrow>();
            JobsC.Use(2);
            Assert.Single(JobsC.Since(old));
            Assert.Equal(CrossbowData.Load.None, cb.Loaded);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void LettingGoBeforeFullChargeLoadsNothing()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, "arrow", 3);
            var cb = (CrossbowItem)JobsC.Give(p, "crossbow");
            JobsC.Use(CrossbowData.ChargeTicks(0) * 3 - 10);   // 20 ticks a second, 60 frames
            Assert.Equal(CrossbowData.Load.None, cb.Loaded);
            Assert.Equal(3, JobsC.Count(p, "arrow"));
        }
        finally { Session.Stop(); }
    }
}
