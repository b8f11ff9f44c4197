using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Pets: taming with food, [E] to sit and stand, fighting what the owner hits, riding with the ship.
public class JobsD_Pets
{
    static WolfAI TamedWolf(GameNetcodeStuff.PlayerControllerB p) => DMobs.Tamed<WolfAI>(p, WolfAI.Type, "bone");

    [Fact]
    public void BonesTameAWolfThenEMakesItSitAndStand()
    {
        DMobs.OnMoon(p =>
        {
            var wolf = TamedWolf(p);
            Assert.True(wolf.Tamed);
            Assert.Equal(p.actualClientId, wolf.Owner);
            DMobs.Use(p, wolf);
            Assert.True(wolf.Sitting);
            DMobs.Use(p, wolf);
            Assert.False(wolf.Sitting);
        });
    }

    [Fact]
    public void TheWrongFoodNeitherTamesNorIsEaten()
    {
        DMobs.OnMoon(p =>
        {
            var wolf = DMobs.Spawn<WolfAI>(p, WolfAI.Type, 2f);
            var seeds = (StackItem)DMobs.Hold(p, "wheat_seeds", 5);
            for (int i = 0; i < 5; i++) DMobs.Use(p, wolf);
            Assert.False(wolf.Tamed);
            Assert.Equal(5, seeds.Count);
        });
    }

    [Fact]
    public void ATamedWolfFightsWhatItsOwnerHit()
    {
        DMobs.OnMoon(p =>
        {
            var wolf = TamedWolf(p);
            var cow = DMobs.Spawn<CowAI>(p, CowAI.Type, 3f, 2f);
            DMobs.Hit(p, cow);
            for (int i = 0; i < 600 && !cow.isEnemyDead; i++) Session.Steps(1);
            Assert.True(cow.isEnemyDead);
        });
    }

    [Fact]
    public void ATamedWolfInTheShipFliesWithItAndOneLeftOutsideIsReported()
    {
        DMobs.OnMoon(p =>
        {
            var wolf = TamedWolf(p);
            Assert.True(BlockWorld.InShip(wolf.transform.position));
            var stray = DMobs.Spawn<WolfAI>(p, WolfAI.Type, 2f);
            stray.ServerTame(p.actualClientId);
            stray.transform.position = new Vector3(0f, 0.5f, 40f);
            int told = PetDeaths.Told;
            StartOfRound.Instance.ShipLeave();
            Session.Steps(5);
            Assert.Equal(told + 1, PetDeaths.Told);
            Assert.True(stray == null || !stray.isActiveAndEnabled || stray.isEnemyDead);
            Session.Land();
            Session.Steps(5);
            Assert.False(wolf == null || wolf.isEnemyDead);
            Assert.True(wolf.enabled && wolf.Tamed && wolf.Owner == p.actualClientId);
            Assert.Contains(wolf, RoundManager.Instance.SpawnedEnemies);
            // The ship's animals are saved as it leaves: leave with none, so later sessions start bare.
            wolf.KillEnemyOnOwnerClient(true);
            StartOfRound.Instance.ShipLeave();
        });
    }

    [Fact]
    public void ASeedTamedParrotToldToSitRidesTheShoulderAndAJumpDropsIt()
    {
        DMobs.OnMoon(p =>
        {
            var parrot = DMobs.Tamed<ParrotAI>(p, ParrotAI.Type, "wheat_seeds", sit: true);
            Session.Steps(2);
            Assert.True(parrot.Perched);
            Assert.True(Vector3.Distance(parrot.transform.position, p.transform.position + Vector3.up * 1.95f) < 0.6f);
            Session.Action("Jump");
            Session.Steps(2);
            Assert.False(parrot.Perched);
        });
    }

    [Fact]
    public void ATamedCatByItsOwnerBringsAGiftAfterTheLandingButAWildOneDoesNot()
    {
        var p = DMobs.Start();
        float chance = CatGifts.DevChance;
        try
        {
            UnityEngine.StandIn.Step(61f);
            CatGifts.DevChance = 1f;
            Session.Land();
            DMobs.Tamed<CatAI>(p, CatAI.Type, "raw_cod", sit: true);
            DMobs.Spawn<CatAI>(p, CatAI.Type, 3f, 2f);
            int gifts = CatAI.Gifts;
            for (int i = 0; i < 22; i++) UnityEngine.StandIn.Step(1f);
            Assert.Equal(gifts + 1, CatAI.Gifts);
        }
        finally { CatGifts.DevChance = chance; DMobs.Stop(); }
    }
}
