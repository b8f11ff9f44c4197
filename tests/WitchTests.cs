/*
 * Spawns a witch 10 units away and waits up to 600 steps for the WitchPotion hit counter to move,
 * then checks the player's active effects. Moving the player to 4 units from her must bring poison
 * after the first slowness. A hit witch must drink until her HP is back to full.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// The witch throws potions from her distance and drinks to heal.
public class WitchTests
{
    [Fact]
    public void AWitchThrowsSlownessAtAFarPlayerThenPoison()
    {
        MobSteps.OnMoon(p =>
        {
            var w = MobSteps.Spawn<WitchAI>(p, WitchAI.Type, 10f);
            int hits = WitchPotion.Hits;
            for (int i = 0; i < 600 && WitchPotion.Hits == hits; i++) Session.Steps(1);
            Assert.Contains(Potions.Active(), a => a.effect == Potions.Effect.Slowness);
            p.transform.position = w.transform.position + (p.transform.position - w.transform.position).normalized * 4f;
            hits = WitchPotion.Hits;
            for (int i = 0; i < 600 && WitchPotion.Hits == hits; i++) Session.Steps(1);
            Assert.Contains(Potions.Active(), a => a.effect == Potions.Effect.Poison);
        });
    }

    [Fact]
    public void AHurtWitchDrinksBackToHealth()
    {
        MobSteps.OnMoon(p =>
        {
            var w = MobSteps.Spawn<WitchAI>(p, WitchAI.Type, 10f);
            MobSteps.Hit(p, w);
            // One hit takes exactly 1 HP from MaxHp.
            Assert.Equal(WitchAI.MaxHp - 1, w.enemyHP);
            int drinks = WitchAI.Drinks;
            // Waits up to 900 steps for the HP to return to MaxHp.
            for (int i = 0; i < 900 && w.enemyHP < WitchAI.MaxHp; i++) Session.Steps(1);
            Assert.Equal(WitchAI.MaxHp, w.enemyHP);
            Assert.True(WitchAI.Drinks > drinks);
        });
    }
}
