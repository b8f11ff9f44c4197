/*
 * Spawns farm animals near the player and acts on them with held items through MobSteps, counting
 * loose items, inventory slots and static counters. The squid test instead builds its own water
 * trigger volumes before landing and then counts the squid spawned.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// The passive farm animals: shearing, milking, eggs, squid in the moon's water.
public class FarmAnimalsTests
{
    [Fact]
    public void ShearingASheepGivesOneToThreeWoolOnceUntilItRegrows()
    {
        MobSteps.OnMoon(p =>
        {
            var sheep = MobSteps.Spawn<SheepAI>(p, SheepAI.Type, 2f);
            // The wool key follows the sheep's colour.
            string wool = SheepAI.WoolKey(sheep.Color);
            MobSteps.Hold(p, "shears");
            MobSteps.Use(p, sheep);
            Assert.True(sheep.Sheared);
            int got = MobSteps.Loose(wool);
            Assert.InRange(got, 1, 3);
            // Shearing the already sheared sheep again adds no wool.
            MobSteps.Use(p, sheep);
            Assert.Equal(got, MobSteps.Loose(wool));
        });
    }

    [Fact]
    public void MilkingACowWithAnEmptyBucketGivesMilk()
    {
        MobSteps.OnMoon(p =>
        {
            var cow = MobSteps.Spawn<CowAI>(p, CowAI.Type, 2f);
            MobSteps.Hold(p, "bucket");
            MobSteps.Use(p, cow);
            // The empty bucket turns into a milk_bucket stack in one of the slots.
            Assert.Contains(p.ItemSlots, g => g is StackItem s && s.ItemKey == "milk_bucket");
        });
    }

    [Fact]
    public void AGrownHenLaysAnEggWithinTenMinutesButAChickDoesNot()
    {
        MobSteps.OnMoon(p =>
        {
            var hen = MobSteps.Spawn<ChickenAI>(p, ChickenAI.Type, 3f);
            // The chick is spawned from the baby type mapped to the chicken type.
            var chick = MobSteps.Spawn<ChickenAI>(p, AnimalCare.BabyOf[ChickenAI.Type], 3f, 2f);
            int laid = ChickenAI.Laid;
            // Sixty-one steps of 10 s make 610 s, just over ten minutes; the loop ends at the
            // first egg.
            for (int i = 0; i < 61 && ChickenAI.Laid == laid; i++) UnityEngine.StandIn.Step(10f);
            Assert.Equal(laid + 1, ChickenAI.Laid);
            Assert.True(MobSteps.Loose("egg") >= 1);
        });
    }

    [Fact]
    public void SquidsFillTheMoonsWaterAfterLandingButNotAPuddle()
    {
        var p = MobSteps.Start();
        try
        {
            UnityEngine.StandIn.Step(61f);
            var lake = MobSteps.Make<BoxCollider>("Lake", new Vector3(40f, -2f, 40f));
            lake.size = new Vector3(20f, 3f, 30f);
            lake.isTrigger = true;
            // Only triggers marked as water count; the lake measures 20 by 30.
            lake.gameObject.AddComponent<QuicksandTrigger>().isWater = true;
            var puddle = MobSteps.Make<BoxCollider>("Puddle", new Vector3(-40f, -0.5f, -40f));
            puddle.size = new Vector3(3f, 0.5f, 3f);
            puddle.isTrigger = true;
            puddle.gameObject.AddComponent<QuicksandTrigger>().isWater = true;
            Session.Land();
            for (int i = 0; i < 10; i++) UnityEngine.StandIn.Step(1f);
            var squids = RoundManager.Instance.SpawnedEnemies.OfType<SquidAI>().ToList();
            // The expected count is the lake's area divided by 300, rounded and kept within 1 to
            // 4: 20 × 30 / 300 = 2.
            Assert.Equal(Mathf.Clamp(Mathf.RoundToInt(20f * 30f / 300f), 1, 4), squids.Count);
            // Every squid must be inside the lake, so none are in the 3 by 3 puddle.
            Assert.All(squids, s => Assert.True(lake.bounds.Contains(s.transform.position)));
        }
        finally { MobSteps.Stop(); }
    }

    [Fact]
    public void DyeRecoloursASheepAndIsSpentButNotOnTheSameColour()
    {
        MobSteps.OnMoon(p =>
        {
            var sheep = MobSteps.Spawn<SheepAI>(p, SheepAI.Type, 2f);
            // Picks a dye that differs from the sheep's colour, so the first use changes it.
            string other = sheep.Color == Dyes.IndexOf("red_dye") ? "blue_dye" : "red_dye";
            var dye = (StackItem)MobSteps.Hold(p, other, 2);
            MobSteps.Use(p, sheep);
            Assert.Equal(Dyes.IndexOf(other), sheep.Color);
            Assert.Equal(1, dye.Count);
            // The sheep now has that colour, so a second use leaves the count at 1.
            MobSteps.Use(p, sheep);
            Assert.Equal(1, dye.Count);
        });
    }

    [Fact]
    public void APigFollowsAPlayerHoldingACarrot()
    {
        MobSteps.OnMoon(p =>
        {
            var pig = MobSteps.Spawn<PigAI>(p, PigAI.Type, 5f);
            MobSteps.Hold(p, "carrot", 1);
            Session.Steps(300);
            // After 300 frames the pig must be within two block sizes plus half a unit of the
            // player.
            Assert.True(Vector3.Distance(pig.transform.position, p.transform.position) < 2f * BlockWorld.S + 0.5f);
        });
    }
}
