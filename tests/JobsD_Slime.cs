using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Slimes split big to medium to small, and weigh more on March.
public class JobsD_Slime
{
    [Fact]
    public void ABigSlimeSplitsIntoMediumsAndAMediumIntoSmalls()
    {
        DMobs.OnMoon(p =>
        {
            var big = DMobs.Spawn<SlimeAI>(p, SlimeAI.Big, 3f);
            while (!big.isEnemyDead) DMobs.Hit(p, big);
            Session.Steps(1);
            var mediums = RoundManager.Instance.SpawnedEnemies.OfType<SlimeMediumAI>().Where(m => !m.isEnemyDead).ToList();
            Assert.InRange(mediums.Count, 2, 4);
            while (!mediums[0].isEnemyDead) DMobs.Hit(p, mediums[0]);
            Session.Steps(1);
            int smalls = DMobs.Count<SlimeSmallAI>();
            Assert.InRange(smalls, 2, 4);
            var small = RoundManager.Instance.SpawnedEnemies.OfType<SlimeSmallAI>().First(s => !s.isEnemyDead);
            while (!small.isEnemyDead) DMobs.Hit(p, small);
            Session.Steps(1);
            Assert.Equal(smalls - 1, DMobs.Count<SlimeSmallAI>());
        });
    }

    [Fact]
    public void SlimesWeighTheirMultiplierMoreOnMarchOnly()
    {
        DMobs.Start();
        try
        {
            int Weight() => RoundManager.Instance.currentLevel.Enemies.Single(e => e.enemyType == SlimeAI.Big).rarity;
            Session.Land();
            Assert.Equal(Plugin.SlimeRarity.Value, Weight());
            StartOfRound.Instance.ShipLeave();
            Session.Steps(3);
            StartOfRound.Instance.currentLevel = StartOfRound.Instance.levels.First(l => l.name == "MarchLevel");
            Session.Land();
            Assert.Equal(Mathf.RoundToInt(Plugin.SlimeRarity.Value * Plugin.SlimeMarchMultiplier.Value), Weight());
        }
        finally { DMobs.Stop(); }
    }
}
