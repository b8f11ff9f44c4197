/*
 * Checks thrown items by comparing counters before and after the throw: Snowball.Hits,
 * Knockback.Tosses and ExperienceBottle.Broken. It also checks what is left in the player's
 * inventory. ItemSteps.Use takes a step count, and in creative mode a throw must not reduce the
 * stack.
 */
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Snowballs and eggs, and the bottle o' enchanting, thrown with the use button.
public class ThrowablesTests
{
    [Fact]
    public void ASnowballThrownAtAMobHitsIt()
    {
        var p = ItemSteps.Start();
        try
        {
            var zombie = ItemSteps.Mob(p, ZombieAI.Type, 3);
            ItemSteps.Give(p, "snowball", 4);
            // Aims 0.8 units above the zombie's position.
            Session.LookAt(p, zombie.transform.position + Vector3.up * 0.8f);
            int hits = Snowball.Hits;
            ItemSteps.Use(30);
            Assert.Equal(hits + 1, Snowball.Hits);
            // Four snowballs were given and one thrown, which leaves 3.
            Assert.Equal(3, ItemSteps.Count(p, "snowball"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ASnowballKnocksThePlayerBack()
    {
        var p = MoonSteps.Moon();
        try
        {
            // A dispenser set down facing the player, a snowball in it, and a lever beside it.
            var dispenser = MoonSteps.Place(p, "dispenser");
            // Puts one snowball into the dispenser, at slot -1.
            BlockNet.RequestChestPut(dispenser, -1, "snowball", 1, false);
            var lever = MoonSteps.Place(p, "lever", -1);
            Session.Steps(30);
            int tosses = Knockback.Tosses;
            var at = p.transform.position;
            MoonSteps.E(p, lever);
            Session.Steps(30);
            Assert.Equal(tosses + 1, Knockback.Tosses);
            // The player must end farther from the dispenser's centre than before the lever was
            // pressed.
            Assert.True(Vector3.Distance(p.transform.position, MoonSteps.At(dispenser)) > Vector3.Distance(at, MoonSteps.At(dispenser)));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void CreativeThrowsWithoutSpending()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "egg", 2);
            ItemSteps.GameMode(p, "creative");
            // The egg's thrown object is counted among new Snowball objects.
            var old = Object.FindObjectsOfType<Snowball>();
            ItemSteps.Use(2);
            // Exactly one new projectile must appear, and the egg count must stay 2.
            Assert.Single(ItemSteps.Since(old));
            Assert.Equal(2, ItemSteps.Count(p, "egg"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnXpBottleShattersAndPaysTheNearbyPlayer()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, ExperienceBottle.Key, 2);
            // A stone wall two blocks ahead gives the bottle something to shatter on.
            ItemSteps.WallAhead(p, "stone", 2);
            int xp = Survival.XpTotal, broken = ExperienceBottle.Broken;
            ItemSteps.Use(30);
            Assert.Equal(broken + 1, ExperienceBottle.Broken);
            // The XP gain must be from 3 to 11, both ends included, and one of the two bottles
            // must be left.
            Assert.InRange(Survival.XpTotal - xp, 3, 11);
            Assert.Equal(1, ItemSteps.Count(p, ExperienceBottle.Key));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnXpBottleShatteringFarAwayPaysNoOne()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, ExperienceBottle.Key);
            // With the wall 12 blocks away, the bottle must still break but no XP may be paid.
            ItemSteps.WallAhead(p, "stone", 12);
            int xp = Survival.XpTotal, broken = ExperienceBottle.Broken;
            ItemSteps.Use(60);
            Assert.Equal(broken + 1, ExperienceBottle.Broken);
            Assert.Equal(xp, Survival.XpTotal);
        }
        finally { Session.Stop(); }
    }
}
