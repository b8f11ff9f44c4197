/*
 * Checks skeleton-type mobs on the moon by waiting for damage and reading Arrow.Hits and the
 * player's active potion effects. Shot spawns a mob of the given type 10 away and steps until the
 * player's health drops or the time runs out, so callers only check the outcome. Counters are read
 * before the spawn and compared afterwards.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// The skeleton family: arrows at a player in sight, the stray's slowing arrow, the spider jockey's rider.
public class SkeletonsTests
{
    static void Shot(GameNetcodeStuff.PlayerControllerB p, EnemyType type, float seconds)
    {
        MobSteps.Spawn<SkeletonAI>(p, type, 10f);
        int hp = p.health;
        // Two steps per loop and seconds times 30 loops give 60 steps a second, so 20 seconds
        // allows up to 600 loops.
        for (int i = 0; i < seconds * 30 && p.health == hp; i++) Session.Steps(2);
    }

    [Fact]
    public void ASkeletonShootsAPlayerInSightFromItsDistance()
    {
        MobSteps.OnMoon(p =>
        {
            int hp = p.health, hits = Arrow.Hits;
            // Spawned close, it backs off to about its distance and shoots from there.
            var s = MobSteps.Spawn<SkeletonAI>(p, SkeletonAI.Type, 2f);
            Session.Steps(300);
            Assert.True(p.health < hp);
            Assert.True(Arrow.Hits > hits);
            // A plain skeleton's arrow must not slow, which sets it apart from the stray's.
            Assert.DoesNotContain(Potions.Active(), a => a.effect == Potions.Effect.Slowness);
            // After 300 steps it must stand between Keep and Keep plus 3 from the player.
            Assert.InRange(Vector3.Distance(s.transform.position, p.transform.position), SkeletonAI.Keep, SkeletonAI.Keep + 3f);
        });
    }

    [Fact]
    public void AStraysArrowSlows()
    {
        MobSteps.OnMoon(p =>
        {
            Shot(p, StrayAI.Type, 20f);
            Assert.Contains(Potions.Active(), a => a.effect == Potions.Effect.Slowness);
        });
    }

    [Fact]
    public void ASkeletonOutOfSightRangeHoldsItsFire()
    {
        MobSteps.OnMoon(p =>
        {
            int hp = p.health, hits = Arrow.Hits;
            // 30 away is outside its sight, so 180 steps pass with no shot.
            MobSteps.Spawn<SkeletonAI>(p, SkeletonAI.Type, 30f);
            Session.Steps(180);
            Assert.Equal(hp, p.health);
            Assert.Equal(hits, Arrow.Hits);
        });
    }

    [Fact]
    public void KillingASpiderJockeyLeavesItsSkeleton()
    {
        MobSteps.OnMoon(p =>
        {
            var j = MobSteps.Spawn<SpiderJockeyAI>(p, SpiderJockeyAI.Type, 2f);
            int skeletons = MobSteps.Count<SkeletonAI>();
            while (!j.isEnemyDead) MobSteps.Hit(p, j);
            Session.Steps(1);
            // One more skeleton than before shows the rider stays when the spider dies.
            Assert.Equal(skeletons + 1, MobSteps.Count<SkeletonAI>());
        });
    }
}
