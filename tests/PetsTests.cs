/*
 * Checks pet behaviour by scripted steps on a running session. Each test either runs inside
 * MobSteps.OnMoon with the player it is given, or brackets its own MobSteps.Start and
 * MobSteps.Stop in try/finally. Results are read from static counters such as PetDeaths.Told and
 * CatAI.Gifts, so each test records the counter first and asserts only the difference. A test that
 * changes a static tuning value puts it back in finally, so later tests see the value it had
 * before.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Pets: taming with food, [E] to sit and stand, fighting what the owner hits, riding with the ship.
public class PetsTests
{
    /// <summary>
    /// Feeds bones through MobSteps.Tamed, so every wolf test starts from a pet already owned by p.
    /// </summary>
    static WolfAI TamedWolf(GameNetcodeStuff.PlayerControllerB p) => MobSteps.Tamed<WolfAI>(p, WolfAI.Type, "bone");

    [Fact]
    public void BonesTameAWolfThenEMakesItSitAndStand()
    {
        MobSteps.OnMoon(p =>
        {
            var wolf = TamedWolf(p);
            Assert.True(wolf.Tamed);
            Assert.Equal(p.actualClientId, wolf.Owner);
            // Two uses in a row check that [E] toggles Sitting back and forth, not only sets it.
            MobSteps.Use(p, wolf);
            Assert.True(wolf.Sitting);
            MobSteps.Use(p, wolf);
            Assert.False(wolf.Sitting);
        });
    }

    [Fact]
    public void TheWrongFoodNeitherTamesNorIsEaten()
    {
        MobSteps.OnMoon(p =>
        {
            var wolf = MobSteps.Spawn<WolfAI>(p, WolfAI.Type, 2f);
            // The count must still be 5 after five uses, so refused food is not eaten on any
            // attempt.
            var seeds = (StackItem)MobSteps.Hold(p, "wheat_seeds", 5);
            for (int i = 0; i < 5; i++) MobSteps.Use(p, wolf);
            Assert.False(wolf.Tamed);
            Assert.Equal(5, seeds.Count);
        });
    }

    [Fact]
    public void ATamedWolfFightsWhatItsOwnerHit()
    {
        MobSteps.OnMoon(p =>
        {
            var wolf = TamedWolf(p);
            var cow = MobSteps.Spawn<CowAI>(p, CowAI.Type, 3f, 2f);
            // Only the owner's hit marks the cow; the wolf is never told to attack it.
            MobSteps.Hit(p, cow);
            // Steps up to 600 frames and stops early once the cow dies, so a slow fight still
            // passes but a wolf that never attacks fails.
            for (int i = 0; i < 600 && !cow.isEnemyDead; i++) Session.Steps(1);
            Assert.True(cow.isEnemyDead);
        });
    }

    [Fact]
    public void ATamedWolfInTheShipFliesWithItAndOneLeftOutsideIsReported()
    {
        MobSteps.OnMoon(p =>
        {
            var wolf = TamedWolf(p);
            Assert.True(BlockWorld.InShip(wolf.transform.position));
            var stray = MobSteps.Spawn<WolfAI>(p, WolfAI.Type, 2f);
            // Tamed by a server call instead of feeding, then moved 40 units out along z so it is
            // off the ship when it leaves.
            stray.ServerTame(p.actualClientId);
            stray.transform.position = new Vector3(0f, 0.5f, 40f);
            // Read before the ship leaves: exactly one report is expected, and it is for the stray
            // only.
            int told = PetDeaths.Told;
            StartOfRound.Instance.ShipLeave();
            Session.Steps(5);
            Assert.Equal(told + 1, PetDeaths.Told);
            // Destroyed, disabled or dead all count as left behind.
            Assert.True(stray == null || !stray.isActiveAndEnabled || stray.isEnemyDead);
            Session.Land();
            Session.Steps(5);
            Assert.False(wolf == null || wolf.isEnemyDead);
            Assert.True(wolf.enabled && wolf.Tamed && wolf.Owner == p.actualClientId);
            // Being listed in SpawnedEnemies again shows the wolf rejoined the new round, not just
            // that its object survived.
            Assert.Contains(wolf, RoundManager.Instance.SpawnedEnemies);
            // The ship's animals are saved as it leaves: leave with none, so later sessions start bare.
            wolf.KillEnemyOnOwnerClient(true);
            StartOfRound.Instance.ShipLeave();
        });
    }

    [Fact]
    public void ASeedTamedParrotToldToSitRidesTheShoulderAndAJumpDropsIt()
    {
        MobSteps.OnMoon(p =>
        {
            var parrot = MobSteps.Tamed<ParrotAI>(p, ParrotAI.Type, "wheat_seeds", sit: true);
            Session.Steps(2);
            Assert.True(parrot.Perched);
            // Perched means within 0.6 of a point 1.95 above the player's position.
            Assert.True(Vector3.Distance(parrot.transform.position, p.transform.position + Vector3.up * 1.95f) < 0.6f);
            Session.Action("Jump");
            Session.Steps(2);
            Assert.False(parrot.Perched);
        });
    }

    [Fact]
    public void ATamedCatByItsOwnerBringsAGiftAfterTheLandingButAWildOneDoesNot()
    {
        var p = MobSteps.Start();
        // Kept so the finally block can restore it after it is forced to 1.
        float chance = CatGifts.DevChance;
        try
        {
            UnityEngine.StandIn.Step(61f);
            CatGifts.DevChance = 1f;
            Session.Land();
            MobSteps.Tamed<CatAI>(p, CatAI.Type, "raw_cod", sit: true);
            // A second, wild cat spawned 3 away; with the chance at 1 the count still rises by
            // exactly one, so only the tamed cat brings a gift.
            MobSteps.Spawn<CatAI>(p, CatAI.Type, 3f, 2f);
            int gifts = CatAI.Gifts;
            // 22 one-second steps give the tamed cat time to bring its gift after the landing.
            for (int i = 0; i < 22; i++) UnityEngine.StandIn.Step(1f);
            Assert.Equal(gifts + 1, CatAI.Gifts);
        }
        finally { CatGifts.DevChance = chance; MobSteps.Stop(); }
    }
}
