using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Horses: mounting until tamed, saddle via [E], crouch to get off, foals from golden carrots.
public class JobsD_Horses
{
    static HorseAI Tame(GameNetcodeStuff.PlayerControllerB p, HorseAI h)
    {
        for (int i = 0; i < 30 && !h.Tamed; i++)
        {
            if (Riding.Horse == null)
            {
                // The player walks back up to the horse after each throw.
                p.TeleportPlayer(h.transform.position - p.transform.forward * 2f);
                DMobs.Use(p, h);
            }
            Session.Steps(180);
        }
        return h;
    }

    [Fact]
    public void AWildHorseRefusesASaddleThrowsItsRiderUntilTamedThenTakesOne()
    {
        DMobs.OnMoon(p =>
        {
            var h = DMobs.Spawn<HorseAI>(p, HorseAI.Type, 2f);
            var saddle = (StackItem)DMobs.Hold(p, "saddle", 1);
            DMobs.Use(p, h);
            Assert.False(h.Saddled || Riding.Horse != null);
            p.DestroyItemInSlotAndSync(p.currentItemSlot);
            int rears = HorseAI.Rears;
            Tame(p, h);
            Assert.True(h.Tamed);
            Assert.True(HorseAI.Rears > rears);
            Assert.Same(h, Riding.Horse);
            Assert.Equal(p.actualClientId, h.Rider);
            Session.Action("Crouch");
            Session.Steps(2);
            Assert.Null(Riding.Horse);
            Assert.Equal(HorseAI.NoRider, h.Rider);
            DMobs.Hold(p, "saddle", 1);
            DMobs.Use(p, h);
            Assert.True(h.Saddled);
        });
    }

    [Fact]
    public void TwoTamedHorsesFedGoldenCarrotsHaveAFoalWithinTheStatRange()
    {
        DMobs.OnMoon(p =>
        {
            var a = DMobs.Spawn<HorseAI>(p, HorseAI.Type, 2.5f, -0.8f);
            var b = DMobs.Spawn<HorseAI>(p, HorseAI.Type, 2.5f, 0.8f);
            a.Tamed = b.Tamed = true;
            int inherited = HorseAI.Inherited;
            DMobs.Hold(p, "golden_carrot", 2);
            DMobs.Use(p, a);
            DMobs.Use(p, b);
            var foal = RoundManager.Instance.SpawnedEnemies.OfType<HorseAI>().Single(x => x.IsBaby);
            Assert.Equal(inherited + 1, HorseAI.Inherited);
            Assert.InRange(foal.HealthStat, (int)HorseAI.MinHealth, (int)HorseAI.MaxHealth);
            Assert.InRange(foal.JumpStrength, HorseAI.MinJump, HorseAI.MaxJump);
        });
    }
}
