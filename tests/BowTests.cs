/*
 * Shoots the bow through ItemSteps. Use holds the use button for a number of steps, and Since
 * lists the Arrow objects missing from a snapshot taken before, so only newly fired arrows count.
 * Config entries on Plugin are changed for a test and set back in finally, so later tests see the
 * defaults.
 */
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The bow, drawn with the use button and released, shoots an arrow that uses one from the inventory.
public class BowTests
{
    [Fact]
    public void DrawAndReleaseShootsAnArrowAndSpendsOne()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "arrow", 5);
            ItemSteps.Give(p, "bow");
            var old = Object.FindObjectsOfType<Arrow>();
            // Sixty steps of holding draw the bow; the release fires exactly one arrow and spends
            // one of the five.
            ItemSteps.Use(60);
            Assert.Single(ItemSteps.Since(old));
            Assert.Equal(4, ItemSteps.Count(p, "arrow"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void DrawingTheBowSlowsWalking()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "bow");
            float free = ItemSteps.Walk(p);
            Mouse.current.rightButton.Press();
            float drawing = ItemSteps.Walk(p);
            Mouse.current.rightButton.Release();
            // Walking while drawing must cover a fifth of the free distance, 1 - 0.8, checked to
            // two decimal places.
            Assert.Equal(1f - 0.8f, drawing / free, 2);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void WithNoArrowsNothingFlies()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "bow");
            var old = Object.FindObjectsOfType<Arrow>();
            ItemSteps.Use(60);
            Assert.Empty(ItemSteps.Since(old));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void BowsOffInConfigLeaveTheStoreAndDoNotShoot()
    {
        // The items are loaded first, and the config is turned off before the session starts.
        ItemSteps.Loaded();
        Plugin.PlayerBows.Value = false;
        var p = ItemSteps.Start();
        try
        {
            Assert.DoesNotContain(Object.FindObjectOfType<Terminal>().buyableItemsList, i => i == ModItems.ByKey["bow"]);
            ItemSteps.Give(p, "arrow", 5);
            ItemSteps.Give(p, "bow");
            var old = Object.FindObjectsOfType<Arrow>();
            ItemSteps.Use(60);
            Assert.Empty(ItemSteps.Since(old));
            // All five arrows are kept, because nothing was fired.
            Assert.Equal(5, ItemSteps.Count(p, "arrow"));
        }
        finally
        {
            Session.Stop();
            Plugin.PlayerBows.Value = true;
            // Turning bows off took the bow out of the store, so it is registered again with its
            // Balance.ShopItems entry.
            LethalLib.Modules.Items.RegisterShopItem(ModItems.ByKey["bow"], Balance.ShopItems["bow"]);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AStuckArrowDropsBackOnlyWhenRecoverable(bool recoverable)
    {
        var p = ItemSteps.Start();
        try
        {
            Plugin.ArrowsRecoverable.Value = recoverable;
            ItemSteps.Give(p, "arrow", 2);
            ItemSteps.Give(p, "bow");
            // A stone wall four ahead catches the arrow, and thirty more steps let it stick and
            // let any drop land.
            ItemSteps.WallAhead(p, "stone", 4);
            ItemSteps.Use(60);
            Session.Steps(30);
            // Only one of the two arrows was fired, so at most one loose arrow can be found.
            Assert.Equal(recoverable ? 1 : 0, ItemSteps.Loose("arrow").Length);
        }
        finally { Session.Stop(); Plugin.ArrowsRecoverable.Value = true; }
    }
}
