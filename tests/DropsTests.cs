/*
 * Spawns mobs on a moon through MobSteps and checks what their deaths leave behind: loose item
 * counts, the change in Survival.XpTotal, the DeathPoof counter and its object, and the armour and
 * health a zombie gets when the level's armour roll always hits.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Armor rolled at a level spawn, the death fall and puff, the drops and XP.
public class DropsTests
{
    [Fact]
    public void ACowKilledByThePlayerDropsBeefGivesXpAndTipsOver()
    {
        MobSteps.OnMoon(p =>
        {
            var cow = MobSteps.Spawn<CowAI>(p, CowAI.Type, 2f);
            int xp = Survival.XpTotal, poofs = DeathPoof.Played;
            var earlier = Object.FindObjectsOfType<DeathPoof>();
            while (!cow.isEnemyDead) MobSteps.Hit(p, cow);
            // The kill finishes within a frame; one more step lets the drops and the poof appear.
            Session.Steps(1);
            Assert.InRange(MobSteps.Loose("raw_beef"), 1, 3);
            Assert.InRange(Survival.XpTotal - xp, 1, 3);
            Assert.Equal(poofs + 1, DeathPoof.Played);
            var fall = Object.FindObjectsOfType<DeathPoof>().Except(earlier).Single();
            var start = fall.transform.rotation;
            // Forty steps of FallTime / 30 add up to 4/3 of the fall time, enough for the body to
            // finish tipped over by about 90 degrees.
            for (int i = 0; i < 40; i++) UnityEngine.StandIn.Step(DeathPoof.FallTime / 30f);
            Assert.InRange(Quaternion.Angle(start, fall.transform.rotation), 89f, 91f);
            // This is the frame count at 60 per second for the whole poof; for example, PoofAt 1
            // and PuffLife 0.5 give 90 frames. After that the object is destroyed, which Unity's
            // == null reports.
            Session.Steps(Mathf.CeilToInt((DeathPoof.PoofAt + DeathPoof.PuffLife) * 60f));
            Assert.True(fall == null);
        });
    }

    [Fact]
    public void ARemovalOrAKillWithoutAPlayerGivesNoXpAndARemovalNoLoot()
    {
        MobSteps.OnMoon(p =>
        {
            int xp = Survival.XpTotal;
            var gone = MobSteps.Spawn<CowAI>(p, CowAI.Type, 2f);
            // A cow removed with true drops no beef.
            gone.KillEnemyOnOwnerClient(true);
            Session.Steps(1);
            Assert.Equal(0, MobSteps.Loose("raw_beef"));
            // Hits with no player behind them still drop beef but add no XP.
            var fallen = MobSteps.Spawn<CowAI>(p, CowAI.Type, 2f);
            while (!fallen.isEnemyDead) fallen.HitEnemy(1, null, false, -1);
            Session.Steps(1);
            Assert.InRange(MobSteps.Loose("raw_beef"), 1, 3);
            Assert.Equal(xp, Survival.XpTotal);
        });
    }

    [Fact]
    public void AnArmoredLevelZombieWearsFromTheHeadDownWithHealthScaledButACowNever()
    {
        var p = MobSteps.Start();
        float scale = MobArmor.DevChanceScale;
        try
        {
            Session.Land();
            // Scaling by 1 / 0.15 makes the head piece certain, as the first assert needs.
            MobArmor.DevChanceScale = 1f / 0.15f;
            var z = MobSteps.Spawn<ZombieAI>(p, ZombieAI.Type, 6f);
            Assert.True(z.WornArmor[0] >= 0);
            // Each worn piece needs the slot above it filled, so armour fills from the head down.
            for (int s = 1; s < 4; s++) Assert.True(z.WornArmor[s] < 0 || z.WornArmor[s - 1] >= 0);
            int pts = Mathf.Min(20, MobArmor.PointsOf(z));
            // Health is the base divided by 1 - 0.04 per armour point, with points capped at 20
            // and the result never below the base. For example, base 20 with 5 points gives 20 /
            // 0.8 = 25.
            Assert.Equal(Mathf.Max(z.ArmorBaseHP, Mathf.RoundToInt(z.ArmorBaseHP / (1f - pts * 0.04f))), z.enemyHP);
            Assert.Contains(z.GetComponentsInChildren<Transform>(true), t => t.name == "LMC_MobArmor");
            var cow = MobSteps.Spawn<CowAI>(p, CowAI.Type, 2f);
            Assert.All(cow.WornArmor, w => Assert.True(w < 0));
        }
        finally { MobArmor.DevChanceScale = scale; MobSteps.Stop(); }
    }
}
