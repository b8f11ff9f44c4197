/*
 * Drives phantom spawning and diving through the session's clock, landing and player position.
 * NightOutside lands, puts the player 30 units out along z and sets the clock to 90% of the day,
 * so every spawn condition holds. Each test then changes one condition at a time. The spawn chance
 * comes from Plugin.PhantomChance and the circling time from PhantomAI.DevCircle, and both are put
 * back in finally. Dives and scares are read from static counters and compared with their values
 * from before.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Phantoms come over a player outdoors at night, circle, screech and dive; a cat scares them off.
public class PhantomTests
{
    static void NightOutside(GameNetcodeStuff.PlayerControllerB p)
    {
        UnityEngine.StandIn.Step(21f);
        Session.Land();
        p.transform.position = new Vector3(0f, 0.5f, 30f);
        // 0.9 of totalTime puts the clock late in the day, which these tests treat as night.
        TimeOfDay.Instance.currentDayTime = 0.9f * TimeOfDay.Instance.totalTime;
    }

    [Fact]
    public void AtNightAPhantomComesOverAnOutdoorPlayerWhenTheChanceAllows()
    {
        var p = MobSteps.Start();
        float chance = Plugin.PhantomChance.Value;
        try
        {
            // With the chance at 0 nothing may spawn, so the one phantom that comes later shows
            // the chance alone decides it.
            Plugin.PhantomChance.Value = 0f;
            NightOutside(p);
            Session.Steps(5);
            Assert.Equal(0, MobSteps.Count<PhantomAI>());
            Plugin.PhantomChance.Value = 1f;
            UnityEngine.StandIn.Step(21f);
            // Single fails on zero or on two, so exactly one phantom must come within these 21
            // seconds.
            var ph = RoundManager.Instance.SpawnedEnemies.OfType<PhantomAI>().Single();
            Assert.True(ph.transform.position.y > p.transform.position.y + 10f);
        }
        finally { Plugin.PhantomChance.Value = chance; MobSteps.Stop(); }
    }

    [Fact]
    public void ByDayOrIndoorsNoPhantomComes()
    {
        var p = MobSteps.Start();
        float chance = Plugin.PhantomChance.Value;
        try
        {
            Plugin.PhantomChance.Value = 1f;
            NightOutside(p);
            // Daytime at 0.2 of totalTime comes first, then night again but indoors; neither may
            // bring a phantom, even with the chance at 1.
            TimeOfDay.Instance.currentDayTime = 0.2f * TimeOfDay.Instance.totalTime;
            Session.Steps(5);
            p.isInsideFactory = true;
            TimeOfDay.Instance.currentDayTime = 0.9f * TimeOfDay.Instance.totalTime;
            UnityEngine.StandIn.Step(21f);
            Assert.Equal(0, MobSteps.Count<PhantomAI>());
        }
        finally { Plugin.PhantomChance.Value = chance; MobSteps.Stop(); }
    }

    [Fact]
    public void APhantomDivesAtItsPreyButACatNearbyScaresItOff()
    {
        var p = MobSteps.Start();
        float circle = PhantomAI.DevCircle;
        try
        {
            NightOutside(p);
            // Zero circling time makes it dive at once, so the 600-step wait is enough.
            PhantomAI.DevCircle = 0f;
            int dives = PhantomAI.Dives, scared = PhantomAI.CatScared;
            PhantomAI.ServerSpawnOver(p);
            for (int i = 0; i < 600 && PhantomAI.Dives == dives; i++) Session.Steps(1);
            Assert.Equal(dives + 1, PhantomAI.Dives);
            // There is no cat yet, so the dive must not count as a scare.
            Assert.Equal(scared, PhantomAI.CatScared);
            // Removed so that the next spawn is the only phantom.
            RoundManager.Instance.SpawnedEnemies.OfType<PhantomAI>().Single().KillEnemyOnOwnerClient(true);
            // A cat tamed with fish and told to sit stays by its owner.
            var cat = MobSteps.Tamed<CatAI>(p, CatAI.Type, "raw_cod", sit: true);
            Assert.True(cat.Sitting);
            PhantomAI.ServerSpawnOver(p);
            // A longer wait of up to 1200 steps, which ends as soon as the scare counter moves.
            for (int i = 0; i < 1200 && PhantomAI.CatScared == scared; i++) Session.Steps(1);
            Assert.True(PhantomAI.CatScared > scared);
        }
        finally { PhantomAI.DevCircle = circle; MobSteps.Stop(); }
    }
}
