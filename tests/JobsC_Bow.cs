using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The bow, drawn with the use button and released, shoots an arrow that uses one from the inventory.
public class JobsC_Bow
{
    [Fact]
    public void DrawAndReleaseShootsAnArrowAndSpendsOne()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, "arrow", 5);
            JobsC.Give(p, "bow");
            var old = Object.FindObjectsOfType<Arrow>();
            JobsC.Use(60);
            Assert.Single(JobsC.Since(old));
            Assert.Equal(4, JobsC.Count(p, "arrow"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void DrawingTheBowSlowsWalking()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, "bow");
            float free = JobsC.Walk(p);
            Mouse.current.rightButton.Press();
            float drawing = JobsC.Walk(p);
            Mouse.current.rightButton.Release();
            Assert.Equal(1f - 0.8f, drawing / free, 2);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void WithNoArrowsNothingFlies()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, "bow");
            var old = Object.FindObjectsOfType<Arrow>();
            JobsC.Use(60);
            Assert.Empty(JobsC.Since(old));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void BowsOffInConfigLeaveTheStoreAndDoNotShoot()
    {
        JobsC.Loaded();
        Plugin.PlayerBows.Value = false;
        var p = JobsC.Start();
        try
        {
            Assert.DoesNotContain(Object.FindObjectOfType<Terminal>().buyableItemsList, i => i == ModItems.ByKey["bow"]);
            JobsC.Give(p, "arrow", 5);
            JobsC.Give(p, "bow");
            var old = Object.FindObjectsOfType<Arrow>();
            JobsC.Use(60);
            Assert.Empty(JobsC.Since(old));
            Assert.Equal(5, JobsC.Count(p, "arrow"));
        }
        finally
        {
            Session.Stop();
            Plugin.PlayerBows.Value = true;
            LethalLib.Modules.Items.RegisterShopItem(ModItems.ByKey["bow"], Balance.ShopItems["bow"]);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AStuckArrowDropsBackOnlyWhenRecoverable(bool recoverable)
    {
        var p = JobsC.Start();
        try
        {
            Plugin.ArrowsRecoverable.Value = recoverable;
            JobsC.Give(p, "arrow", 2);
            JobsC.Give(p, "bow");
            JobsC.WallAhead(p, "stone", 4);
            JobsC.Use(60);
            Session.Steps(30);
            Assert.Equal(recoverable ? 1 : 0, JobsC.Loose("arrow").Length);
        }
        finally { Session.Stop(); Plugin.ArrowsRecoverable.Value = true; }
    }
}
