using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Pillager patrols (a captain with 2-4 followers, the captain's banner) and outposts.
public class PillagersTests
{
    [Fact]
    public void ALevelPillagerOutdoorsLeadsAPatrolAndOnlyTheCaptainDropsTheBanner()
    {
        MobSteps.OnMoon(p =>
        {
            var lvl = RoundManager.Instance.currentLevel;
            RoundManager.Instance.SpawnEnemyGameObject(p.transform.position + new Vector3(0f, 0f, 20f), 0f,
                lvl.Enemies.FindIndex(e => e.enemyType == PillagerAI.Type));
            Session.Steps(2);
            var all = RoundManager.Instance.SpawnedEnemies.OfType<PillagerAI>().ToList();
            var captain = all.Single(a => a.Captain);
            Assert.InRange(all.Count - 1, 2, 4);
            var follower = all.First(a => !a.Captain);
            while (!follower.isEnemyDead) MobSteps.Hit(p, follower);
            Session.Steps(1);
            Assert.Equal(0, MobSteps.Loose("ominous_banner"));
            while (!captain.isEnemyDead) MobSteps.Hit(p, captain);
            Session.Steps(1);
            Assert.Equal(1, MobSteps.Loose("ominous_banner"));
        });
    }

    // The watchtower's plan is read from the block game's own jar, which the stand-in host lacks:
    // the landing tries the build when the chance allows, and reports the missing plan.
    [Fact]
    public void ALandingTriesAnOutpostOnlyWhenTheChanceAllows()
    {
        var p = MobSteps.Start();
        float chance = Plugin.OutpostChance.Value;
        try
        {
            Outposts.LastWhy = "-";
            Plugin.OutpostChance.Value = 0f;
            UnityEngine.StandIn.Step(61f);
            Session.Land();
            for (int i = 0; i < 15; i++) UnityEngine.StandIn.Step(1f);
            Assert.Equal("-", Outposts.LastWhy);
            StartOfRound.Instance.ShipLeave();
            Plugin.OutpostChance.Value = 1f;
            UnityEngine.StandIn.Step(61f);
            Session.Land();
            for (int i = 0; i < 15; i++) UnityEngine.StandIn.Step(1f);
            Assert.Contains("watchtower", Outposts.LastWhy);
        }
        finally { Plugin.OutpostChance.Value = chance; MobSteps.Stop(); }
    }
}
