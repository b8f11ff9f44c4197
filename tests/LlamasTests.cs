/*
 * Spawns wandering traders according to a configured chance, tames a llama by riding it, fits a
 * chest and a carpet, and checks that a hit llama spits back. Traders sets WanderingTraderChance,
 * advances time, lands and counts traders, and restores the old chance in finally so other tests
 * keep the configured value.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Llamas: the trader's two on leads, taming by riding, a chest and a carpet, spitting back.
public class LlamasTests
{
    static int Traders(GameNetcodeStuff.PlayerControllerB p, float chance)
    {
        float was = Plugin.WanderingTraderChance.Value;
        try
        {
            Plugin.WanderingTraderChance.Value = chance;
            // Time advances 61 seconds before landing and then 14 one-second steps, and traders
            // are counted only after that.
            UnityEngine.StandIn.Step(61f);
            Session.Land();
            for (int i = 0; i < 14; i++) UnityEngine.StandIn.Step(1f);
            return MobSteps.Count<WanderingTraderAI>();
        }
        finally { Plugin.WanderingTraderChance.Value = was; }
    }

    [Fact]
    public void ATraderComesWhenTheChanceAllowsWithTwoLlamasOnLeadsAndEUnleashesOne()
    {
        var p = MobSteps.Start();
        try
        {
            // With a chance of 0 no trader appears, and the ship then leaves so the next landing
            // can be tried with a chance of 1.
            Assert.Equal(0, Traders(p, 0f));
            StartOfRound.Instance.ShipLeave();
            Assert.Equal(1, Traders(p, 1f));
            var llamas = RoundManager.Instance.SpawnedEnemies.OfType<LlamaAI>().ToList();
            Assert.Equal(2, llamas.Count);
            // Both llamas start leashed to the trader, with a LeashedTo of TraderLeash.
            Assert.All(llamas, l => Assert.Equal(MinecraftMobAI.TraderLeash, l.LeashedTo));
            p.TeleportPlayer(llamas[0].transform.position - p.transform.forward * 2f);
            // Interacting from 2 units away unleashes only the first llama.
            MobSteps.Use(p, llamas[0]);
            Assert.Equal(MinecraftMobAI.NoLeash, llamas[0].LeashedTo);
        }
        finally { MobSteps.Stop(); }
    }

    [Fact]
    public void RidingTamesALlamaWhichThenTakesAChestAndACarpet()
    {
        MobSteps.OnMoon(p =>
        {
            var l = MobSteps.Spawn<LlamaAI>(p, LlamaAI.PlainType, 2f);
            // Taming allows up to 30 tries of 200 frames each, remounting whenever the llama has
            // no rider.
            for (int i = 0; i < 30 && !l.Tamed; i++)
            {
                if (l.Rider == LlamaAI.NoRider) { p.TeleportPlayer(l.transform.position - p.transform.forward * 2f); MobSteps.Use(p, l); }
                Session.Steps(200);
            }
            Assert.True(l.Tamed);
            Session.Action("Crouch");
            Session.Steps(2);
            Assert.Equal(LlamaAI.NoRider, l.Rider);
            p.TeleportPlayer(l.transform.position - p.transform.forward * 2f);
            MobSteps.Hold(p, "chest", 1);
            MobSteps.Use(p, l);
            Assert.True(l.HasChest);
            MobSteps.Hold(p, "white_carpet", 1);
            MobSteps.Use(p, l);
            // Carpet holds the color's index in Dyes.Colors, so white is looked up the same way.
            Assert.Equal(System.Array.IndexOf(Dyes.Colors, "white"), l.Carpet);
        });
    }

    [Fact]
    public void AHitLlamaSpitsAtTheHitter()
    {
        MobSteps.OnMoon(p =>
        {
            var l = MobSteps.Spawn<LlamaAI>(p, LlamaAI.PlainType, 10f);
            // The counters are static, so their values are read before the hit.
            int spits = LlamaAI.Spits;
            int hp = p.health, hits = Snowball.SpitHits;
            MobSteps.Hit(p, l);
            Assert.Equal(spits + 1, LlamaAI.Spits);
            // The spit flies all the way, past the puffs it trails, and hurts the hitter.
            Session.Steps(60);
            // Exactly one spit hit is counted.
            Assert.Equal(hits + 1, Snowball.SpitHits);
            Assert.True(p.health < hp);
        });
    }
}
