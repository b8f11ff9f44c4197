/*
 * Covers the zombie variants. HusksOf spawns n zombies from the current level's list, one unit
 * apart in x and 8 ahead in z, and counts the living HuskAI in SpawnedEnemies, so husks only come
 * from zombie spawns turning into husks. The desert list is saved and put back in finally.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// The zombie family: husks on desert moons, the husk's hungry bite, the chicken jockey.
public class ZombiesTests
{
    static void LandOn(string level)
    {
        // Picks the level by name; First throws if no level has that name.
        StartOfRound.Instance.currentLevel = StartOfRound.Instance.levels.First(l => l.name == level);
        Session.Land();
    }

    static int HusksOf(GameNetcodeStuff.PlayerControllerB p, int n)
    {
        var lvl = RoundManager.Instance.currentLevel;
        int i = lvl.Enemies.FindIndex(e => e.enemyType == ZombieAI.Type);
        for (int k = 0; k < n; k++)
            RoundManager.Instance.SpawnEnemyGameObject(p.transform.position + new Vector3(k, 0f, 8f), 0f, i);
        Session.Steps(2);
        return RoundManager.Instance.SpawnedEnemies.Count(e => e is HuskAI && !e.isEnemyDead);
    }

    [Fact]
    public void ZombiesOnAMoonOfTheDesertListComeMostlyAsHusksAndOffItStayZombies()
    {
        var p = MobSteps.Start();
        string list = Plugin.DesertMoons.Value;
        try
        {
            LandOn("AssuranceLevel");
            // At least 8 of the 20 spawns must come as husks.
            Assert.InRange(HusksOf(p, 20), 8, 20);
            // Clearing first keeps the earlier husks out of the next count.
            MobSteps.Clear();
            // With an empty desert list, none of 10 zombies may become a husk.
            Plugin.DesertMoons.Value = "";
            Assert.Equal(0, HusksOf(p, 10));
        }
        finally { Plugin.DesertMoons.Value = list; MobSteps.Stop(); }
    }

    [Fact]
    public void AHuskBiteHurtsAndMakesThePlayerHungry()
    {
        MobSteps.OnMoon(p =>
        {
            var husk = MobSteps.Spawn<HuskAI>(p, HuskAI.Type, 1f);
            int hp = p.health;
            MobSteps.Touch(p, husk);
            Assert.True(p.health < hp);
            Assert.Contains(Potions.Active(), a => a.effect == Potions.Effect.Hunger);
        });
    }

    [Fact]
    public void AChickenJockeyKilledByThePlayerDropsTheDiscAndLeavesItsChicken()
    {
        MobSteps.OnMoon(p =>
        {
            var jockey = MobSteps.Spawn<ChickenJockeyAI>(p, ChickenJockeyAI.Type, 2f);
            int chickens = MobSteps.Count<ChickenAI>();
            while (!jockey.isEnemyDead) MobSteps.Hit(p, jockey);
            Session.Steps(2);
            // The chicken count must rise by one, because the mount is left behind.
            Assert.Equal(chickens + 1, MobSteps.Count<ChickenAI>());
            // A loose item whose key is the lava chicken disc must lie in the world.
            Assert.Contains(Object.FindObjectsOfType<GrabbableObject>(), g => !g.isHeld && ItemData.Is(Crafting.KeyOf(g), "music_disc_lava_chicken"));
        });
    }
}
