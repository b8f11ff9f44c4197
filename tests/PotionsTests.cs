/*
 * Uses potions through held-use input and reads the results from Potions' static effect state, the
 * player's inventory, and MobEffects for creatures. Each test opens with ItemSteps.Start and stops
 * the session in finally. Where the player's own effects are read, Potions.Clear comes first, so
 * levels and timers from earlier tests don't carry over. Hold times are worked out from
 * Potions.DrinkSeconds times 60, so the tests follow any change to the drink time.
 */
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Effect = LethalMinecraft.Potions.Effect;

// Potions drunk by holding use or thrown as splash potions, their effects on the player,
// and effects on mobs (a splash, a Fire Aspect sword's hit).
public class PotionsTests
{
    [Fact]
    public void HoldingUseDrinksThePotionAndLeavesABottle()
    {
        var p = ItemSteps.Start();
        try
        {
            Potions.Clear();
            ItemSteps.Give(p, "potion_swiftness");
            // Holds use for the drink time in steps plus 5 to spare; for example, a DrinkSeconds
            // of 1.6 gives 96 + 5 = 101 steps.
            ItemSteps.Use(Mathf.CeilToInt(Potions.DrinkSeconds * 60) + 5);
            // The expected level comes from the potion's definition, not from a fixed number.
            Assert.Equal(Potions.Defs["potion_swiftness"].Level, Potions.Level(Effect.Swiftness));
            Assert.Equal(0, ItemSteps.Count(p, "potion_swiftness"));
            Assert.Equal(1, ItemSteps.Count(p, "glass_bottle"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void SwiftnessSpeedsWalkingUp()
    {
        var p = ItemSteps.Start();
        try
        {
            Potions.Clear();
            // Walking speed measured before drinking is the baseline for the ratio.
            float plain = ItemSteps.Walk(p);
            ItemSteps.Give(p, "potion_swiftness");
            ItemSteps.Use(Mathf.CeilToInt(Potions.DrinkSeconds * 60) + 5);
            // Expects 20% more speed per level, to 2 decimal places; at level 1 the ratio is 1.2.
            Assert.Equal(1f + 0.2f * Potions.Level(Effect.Swiftness), ItemSteps.Walk(p) / plain, 2);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void LettingGoMidDrinkGivesNothing()
    {
        var p = ItemSteps.Start();
        try
        {
            Potions.Clear();
            ItemSteps.Give(p, "potion_swiftness");
            // Lets go 10 steps short of the drink time and then waits 10 more, so the full time
            // passes but use was released early.
            ItemSteps.Use(Mathf.FloorToInt(Potions.DrinkSeconds * 60) - 10);
            Session.Steps(10);
            Assert.Equal(0, Potions.Level(Effect.Swiftness));
            Assert.Equal(1, ItemSteps.Count(p, "potion_swiftness"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void FireResistanceStopsBurningButNotOtherHarm()
    {
        var p = ItemSteps.Start();
        try
        {
            Potions.Clear();
            ItemSteps.Give(p, "potion_fire_resistance");
            ItemSteps.Use(Mathf.CeilToInt(Potions.DrinkSeconds * 60) + 5);
            int hp = p.health;
            // The same 10 damage is dealt twice with different causes, and only Burning is
            // blocked.
            p.DamagePlayer(10, causeOfDeath: CauseOfDeath.Burning);
            Assert.Equal(hp, p.health);
            p.DamagePlayer(10, causeOfDeath: CauseOfDeath.Bludgeoning);
            Assert.Equal(hp - 10, p.health);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ASplashNearbyGivesAShareScaledByDistance()
    {
        var p = ItemSteps.Start();
        try
        {
            Potions.Clear();
            ItemSteps.Give(p, "splash_potion_slowness");
            // A stone wall 2 ahead makes the throw break close to the player.
            ItemSteps.WallAhead(p, "stone", 2);
            ItemSteps.Use(30);
            float share = SplashPotion.LastShare;
            // The range 0.05 to 0.95 rules out both a miss and a full dose.
            Assert.InRange(share, 0.05f, 0.95f);
            // The duration scales by the share and is compared to the whole second; for example,
            // 90 seconds times 0.5 gives 45.
            Assert.Equal(Potions.Defs["splash_potion_slowness"].Seconds * share, Potions.SecondsLeft(Effect.Slowness), 0);
            Assert.Equal(0, ItemSteps.Count(p, "splash_potion_slowness"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ASplashOfPoisonTakesOnAPigButNotTheUndead()
    {
        var p = ItemSteps.Start();
        try
        {
            var pig = ItemSteps.Mob(p, PigAI.Type, 4);
            var zombie = ItemSteps.Mob(p, ZombieAI.Type, 4);
            ItemSteps.Give(p, "splash_potion_poison");
            // A wall 5 ahead puts the splash among the mobs spawned 4 away.
            ItemSteps.WallAhead(p, "stone", 5);
            ItemSteps.Use(60);
            Assert.True(MobEffects.Of(pig).Level(Effect.Poison) > 0);
            // The zombie is as close as the pig but must get no poison level.
            Assert.Equal(0, MobEffects.Of(zombie).Level(Effect.Poison));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AFireAspectSwordSetsWhatItHitsBurningButNotTheFireproof()
    {
        var p = ItemSteps.Start();
        try
        {
            var pig = ItemSteps.Mob(p, PigAI.Type, 2);
            var blaze = ItemSteps.Mob(p, BlazeAI.Type, 2);
            // Fire Aspect at level 2, packed into the value handed to Enchants.Data.
            int fire = Enchants.Pack(new[] { (EnchKind.FireAspect, 2) });
            ItemSteps.Give(p, ItemData.With("iron_sword", Enchants.Data(0, fire)));
            // The game's own hit on each, by the player holding the sword.
            pig.HitEnemy(1, p, true);
            blaze.HitEnemy(1, p, true);
            // One step lets the hit's effect take hold before it is read.
            Session.Steps(1);
            Assert.True(MobEffects.Of(pig).Burning);
            Assert.False(MobEffects.Of(blaze).Burning);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ASwordHitsTheMobItAimsAtAPressAUseAndItsEnchantmentsTakeHold()
    {
        var p = ItemSteps.Start();
        try
        {
            var sword = (ToolItem)ItemSteps.Give(p, "iron_sword");
            var zombie = ItemSteps.Mob(p, ZombieAI.Type, 1.5f);
            int hp = zombie.enemyHP, hits = 0;
            // Swings until the zombie dies, capped at 20 so that missed swings can't loop forever.
            for (; hits < 20 && !zombie.isEnemyDead; hits++) Swing(p, zombie);
            // Each swing takes one HP, so the number of swings equals the starting HP.
            Assert.Equal(hp, hits);
            // Used must count one use per swing that landed.
            Assert.Equal(hits, sword.Used);
            // A new sword with Fire Aspect 1; the burning check below shows enchantments also
            // apply through a real swing, not only through a direct HitEnemy call.
            ItemSteps.Give(p, ItemData.With("iron_sword", Enchants.Data(0, Enchants.Pack(new[] { (EnchKind.FireAspect, 1) }))));
            var next = ItemSteps.Mob(p, ZombieAI.Type, 1.5f);
            Swing(p, next);
            Assert.True(MobEffects.Of(next).Burning);
        }
        finally { Session.Stop(); }
    }

    // One press of the break button at the mob's body.
    static void Swing(GameNetcodeStuff.PlayerControllerB p, EnemyAI mob)
    {
        // Aims half a unit above the mob's position so the aim meets its body.
        Session.LookAt(p, mob.transform.position + Vector3.up * 0.5f);
        Mouse.current.leftButton.Press();
        Session.Steps(1);
        // Released on a separate step so that one press counts as one swing.
        Mouse.current.leftButton.Release();
        Session.Steps(1);
    }
}
