/*
 * Spawns horses with MobSteps and drives mounting, taming, dismounting and breeding. State is read
 * from HorseAI fields, from its static counters Rears and Inherited, and from Riding.Horse. Tame
 * repeats mounting until the horse is tamed.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Horses: mounting until tamed, saddle via [E], crouch to get off, foals from golden carrots.
public class HorsesTests
{
    /// <summary>
    /// Tame allows up to 30 tries of 180 frames each, and a null Riding.Horse means the rider was
    /// thrown. It returns the horse even if taming never succeeded, so callers assert Tamed
    /// themselves.
    /// </summary>
    static HorseAI Tame(GameNetcodeStuff.PlayerControllerB p, HorseAI h)
    {
        for (int i = 0; i < 30 && !h.Tamed; i++)
        {
            if (Riding.Horse == null)
            {
                // The player walks back up to the horse after each throw.
                p.TeleportPlayer(h.transform.position - p.transform.forward * 2f);
                MobSteps.Use(p, h);
            }
            Session.Steps(180);
        }
        return h;
    }

    [Fact]
    public void AWildHorseRefusesASaddleThrowsItsRiderUntilTamedThenTakesOne()
    {
        MobSteps.OnMoon(p =>
        {
            var h = MobSteps.Spawn<HorseAI>(p, HorseAI.Type, 2f);
            var saddle = (StackItem)MobSteps.Hold(p, "saddle", 1);
            MobSteps.Use(p, h);
            // A wild horse neither takes the saddle nor gets mounted by this use.
            Assert.False(h.Saddled || Riding.Horse != null);
            // The refused saddle is destroyed so that taming is done with an empty hand.
            p.DestroyItemInSlotAndSync(p.currentItemSlot);
            int rears = HorseAI.Rears;
            Tame(p, h);
            Assert.True(h.Tamed);
            // Rears is static, so it is compared with the value it had before taming.
            Assert.True(HorseAI.Rears > rears);
            Assert.Same(h, Riding.Horse);
            Assert.Equal(p.actualClientId, h.Rider);
            // Crouching dismounts the rider within the two frames that follow.
            Session.Action("Crouch");
            Session.Steps(2);
            Assert.Null(Riding.Horse);
            Assert.Equal(HorseAI.NoRider, h.Rider);
            MobSteps.Hold(p, "saddle", 1);
            MobSteps.Use(p, h);
            Assert.True(h.Saddled);
        });
    }

    [Fact]
    public void TwoTamedHorsesFedGoldenCarrotsHaveAFoalWithinTheStatRange()
    {
        MobSteps.OnMoon(p =>
        {
            var a = MobSteps.Spawn<HorseAI>(p, HorseAI.Type, 2.5f, -0.8f);
            var b = MobSteps.Spawn<HorseAI>(p, HorseAI.Type, 2.5f, 0.8f);
            // Both horses are set tamed directly, which skips the riding step.
            a.Tamed = b.Tamed = true;
            int inherited = HorseAI.Inherited;
            MobSteps.Hold(p, "golden_carrot", 2);
            MobSteps.Use(p, a);
            MobSteps.Use(p, b);
            var foal = RoundManager.Instance.SpawnedEnemies.OfType<HorseAI>().Single(x => x.IsBaby);
            // The foal adds exactly one to the Inherited counter.
            Assert.Equal(inherited + 1, HorseAI.Inherited);
            // HealthStat is an int, so the float bounds are cast to int for the range check.
            Assert.InRange(foal.HealthStat, (int)HorseAI.MinHealth, (int)HorseAI.MaxHealth);
            Assert.InRange(foal.JumpStrength, HorseAI.MinJump, HorseAI.MaxJump);
        });
    }
}
