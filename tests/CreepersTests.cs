using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Creepers: lit with flint and steel through [E], closing in on a player, kept off by a cat,
// charged by lightning so what their blast kills drops its head, and their blast kills mobs beside them.
public class CreepersTests
{
    [Fact]
    public void CreepersComeWithTheLevelsOwnSpawning()
    {
        MobSteps.OnMoon(p =>
        {
            int i = RoundManager.Instance.currentLevel.Enemies.FindIndex(e => e.enemyType == CreeperAI.Type);
            RoundManager.Instance.SpawnEnemyGameObject(p.transform.position + p.transform.forward * 8f, 0f, i);
            Session.Steps(2);
            Assert.Equal(1, MobSteps.Count<CreeperAI>());
        });
    }

    [Fact]
    public void FlintAndSteelThroughELightsACreeperThatBlowsUp()
    {
        MobSteps.OnMoon(p =>
        {
            var c = MobSteps.Spawn<CreeperAI>(p, CreeperAI.Type, 3f);
            int exploded = CreeperAI.Exploded;
            MobSteps.Hold(p, "flint_and_steel");
            MobSteps.Use(p, c);
            Assert.Equal(exploded, CreeperAI.Exploded);
            Session.Steps(Mathf.CeilToInt(CreeperAI.FuseSeconds * 60f) + 30);
            Assert.Equal(exploded + 1, CreeperAI.Exploded);
            Assert.True(c == null || c.isEnemyDead);
        });
    }

    [Fact]
    public void ACreeperClosesInAndBlowsUpButASittingCatKeepsItOff()
    {
        MobSteps.OnMoon(p =>
        {
            TimeOfDay.Instance.currentDayTime = 0.9f * TimeOfDay.Instance.totalTime;
            var cat = MobSteps.Tamed<CatAI>(p, CatAI.Type, "raw_cod", sit: true);
            int exploded = CreeperAI.Exploded;
            MobSteps.Spawn<CreeperAI>(p, CreeperAI.Type, 5f);
            Session.Steps(600);
            Assert.Equal(exploded, CreeperAI.Exploded);
            cat.KillEnemyOnOwnerClient(true);
            for (int i = 0; i < 1200 && CreeperAI.Exploded == exploded; i++) Session.Steps(1);
            Assert.Equal(exploded + 1, CreeperAI.Exploded);
        });
    }

    // Blasts hurt players and blocks, not mobs: a mob the player finishes inside a charged blast's
    // reach while it lasts counts as its kill.
    static bool HeadAfterBlast(GameNetcodeStuff.PlayerControllerB p, bool strike)
    {
        var c = MobSteps.Spawn<CreeperAI>(p, CreeperAI.Type, 4f, 8f);
        var z = MobSteps.Spawn<ZombieAI>(p, ZombieAI.Type, 4f, 9f);
        if (strike) MobSteps.Make<StormyWeather>("Storm", Vector3.zero).LightningStrike(c.transform.position, true);
        Assert.Equal(strike, c.Charged);
        z.transform.position = c.transform.position + Vector3.right;
        p.TeleportPlayer(c.transform.position - Vector3.forward * 2f);
        MobSteps.Hold(p, "flint_and_steel");
        MobSteps.Use(p, c);
        int exploded = CreeperAI.Exploded;
        for (int i = 0; i < 300 && CreeperAI.Exploded == exploded; i++) Session.Steps(1);
        Session.Steps(1);
        // The blast itself kills the zombie beside the creeper.
        Assert.True(z.isEnemyDead);
        return Object.FindObjectsOfType<GrabbableObject>().Any(g => !g.isHeld && ItemData.Is(Crafting.KeyOf(g), "zombie_head"));
    }

    [Fact]
    public void LightningChargesACreeperAndAMobKilledInItsBlastDropsItsHead()
    {
        MobSteps.OnMoon(p =>
        {
            Assert.True(HeadAfterBlast(p, true));
        });
    }

    [Fact]
    public void AnUnchargedCreepersBlastLeavesNoHead()
    {
        MobSteps.OnMoon(p =>
        {
            Assert.False(HeadAfterBlast(p, false));
        });
    }
}
