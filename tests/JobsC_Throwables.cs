using LethalMinecraft;
using UnityEngine;
using Xunit;

// Jobs 35 and 38: snowballs and eggs, and the bottle o' enchanting, thrown with the use button.
public class JobsC_Throwables
{
    [Fact]
    public void ASnowballThrownAtAMobHitsIt()
    {
        var p = JobsC.Start();
        try
        {
            var zombie = JobsC.Mob(p, ZombieAI.Type, 3);
            JobsC.Give(p, "snowball", 4);
            Session.LookAt(p, zombie.transform.position + Vector3.up * 0.8f);
            int hits = Snowball.Hits;
            JobsC.Use(30);
            Assert.Equal(hits + 1, Snowball.Hits);
            Assert.Equal(3, JobsC.Count(p, "snowball"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ASnowballKnocksThePlayerBack()
    {
        var p = WorldA.Moon();
        try
        {
            // A dispenser set down facing the player, a snowball in it, and a lever beside it.
            var dispenser = WorldA.Place(p, "dispenser");
            BlockNet.RequestChestPut(dispenser, -1, "snowball", 1, false);
            var lever = WorldA.Place(p, "lever", -1);
            Session.Steps(30);
            int tosses = Knockback.Tosses;
            var at = p.transform.position;
            WorldA.E(p, lever);
            Session.Steps(30);
            Assert.Equal(tosses + 1, Knockback.Tosses);
            Assert.True(Vector3.Distance(p.transform.position, WorldA.At(dispenser)) > Vector3.Distance(at, WorldA.At(dispenser)));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void CreativeThrowsWithoutSpending()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, "egg", 2);
            JobsC.GameMode(p, "creative");
            var old = Object.FindObjectsOfType<Snowball>();
            JobsC.Use(2);
            Assert.Single(JobsC.Since(old));
            Assert.Equal(2, JobsC.Count(p, "egg"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnXpBottleShattersAndPaysTheNearbyPlayer()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, ExperienceBottle.Key, 2);
            JobsC.WallAhead(p, "stone", 2);
            int xp = Survival.XpTotal, broken = ExperienceBottle.Broken;
            JobsC.Use(30);
            Assert.Equal(broken + 1, ExperienceBottle.Broken);
            Assert.InRange(Survival.XpTotal - xp, 3, 11);
            Assert.Equal(1, JobsC.Count(p, ExperienceBottle.Key));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnXpBottleShatteringFarAwayPaysNoOne()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, ExperienceBottle.Key);
            JobsC.WallAhead(p, "stone", 12);
            int xp = Survival.XpTotal, broken = ExperienceBottle.Broken;
            JobsC.Use(60);
            Assert.Equal(broken + 1, ExperienceBottle.Broken);
            Assert.Equal(xp, Survival.XpTotal);
        }
        finally { Session.Stop(); }
    }
}
