/*
 * Kills slimes of each size on the moon and counts the live slimes of the next size down. It then
 * checks the big slime's spawn weight in the level against the plugin settings, on an ordinary
 * moon and on March.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Slimes split big to medium to small, and weigh more on March.
public class SlimeTests
{
    [Fact]
    public void ABigSlimeSplitsIntoMediumsAndAMediumIntoSmalls()
    {
        MobSteps.OnMoon(p =>
        {
            var big = MobSteps.Spawn<SlimeAI>(p, SlimeAI.Big, 3f);
            while (!big.isEnemyDead) MobSteps.Hit(p, big);
            // One step lets the split spawn before counting.
            Session.Steps(1);
            var mediums = RoundManager.Instance.SpawnedEnemies.OfType<SlimeMediumAI>().Where(m => !m.isEnemyDead).ToList();
            // A big slime leaves 2 to 4 mediums.
            Assert.InRange(mediums.Count, 2, 4);
            while (!mediums[0].isEnemyDead) MobSteps.Hit(p, mediums[0]);
            Session.Steps(1);
            int smalls = MobSteps.Count<SlimeSmallAI>();
            Assert.InRange(smalls, 2, 4);
            var small = RoundManager.Instance.SpawnedEnemies.OfType<SlimeSmallAI>().First(s => !s.isEnemyDead);
            while (!small.isEnemyDead) MobSteps.Hit(p, small);
            Session.Steps(1);
            // A small slime leaves nothing, so the count drops by exactly one.
            Assert.Equal(smalls - 1, MobSteps.Count<SlimeSmallAI>());
        });
    }

    [Fact]
    public void SlimesWeighTheirMultiplierMoreOnMarchOnly()
    {
        MobSteps.Start();
        try
        {
            // Reads the rarity given to the big slime in the current level's enemy list.
            int Weight() => RoundManager.Instance.currentLevel.Enemies.Single(e => e.enemyType == SlimeAI.Big).rarity;
            Session.Land();
            Assert.Equal(Plugin.SlimeRarity.Value, Weight());
            StartOfRound.Instance.ShipLeave();
            Session.Steps(3);
            StartOfRound.Instance.currentLevel = StartOfRound.Instance.levels.First(l => l.name == "MarchLevel");
            Session.Land();
            // The product is rounded; for example, 20 times 1.5 gives 30.
            Assert.Equal(Mathf.RoundToInt(Plugin.SlimeRarity.Value * Plugin.SlimeMarchMultiplier.Value), Weight());
        }
        finally { MobSteps.Stop(); }
    }
}
