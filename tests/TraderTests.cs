/*
 * Tests the wandering trader end to end. LandWithChance sets the trader chance before the session
 * starts, steps the clock, lands and steps again, then returns the first living trader or null.
 * OpenTrade puts the player two units in front of him, facing him, and interacts. Every test
 * resets the chance to its config default in finally, because LandWithChance leaves it changed.
 */
using System.Linq;
using GameNetcodeStuff;
using LethalMinecraft;
using UnityEngine;
using Xunit;

/// <summary>The wandering trader and the trading screen.</summary>
public class TraderTests
{
    // A session whose moon brings a trader at the given chance; landed a while after any
    // earlier landing, and waited out until he would have come.
    static WanderingTraderAI LandWithChance(float chance, out PlayerControllerB p)
    {
        p = StationSteps.StartWith(() => Plugin.WanderingTraderChance.Value = chance);
        for (int i = 0; i < 61; i++) StandIn.Step(1f);
        Session.Land();
        for (int i = 0; i < 13; i++) StandIn.Step(1f);
        // Gives null when no living trader exists, which the zero-chance test expects.
        return Object.FindObjectsOfType<WanderingTraderAI>().FirstOrDefault(t => !t.isEnemyDead);
    }

    // The player walks up to him and presses [E] on him.
    static void OpenTrade(PlayerControllerB p, WanderingTraderAI t)
    {
        p.transform.position = t.transform.position + t.transform.forward * 2f;
        Session.Steps(1);
        Session.LookAt(p, t.transform.position + Vector3.up);
        Session.Action("Interact");
        Session.Steps(2);
    }

    /// <summary>
    /// DefaultValue is an object and is cast back to float.
    /// </summary>
    static void Restore() => Plugin.WanderingTraderChance.Value = (float)Plugin.WanderingTraderChance.DefaultValue;

    [Fact]
    public void HeComesWithTwoLlamasAndTradesTheOfferForItsPrice()
    {
        var t = LandWithChance(1f, out var p);
        try
        {
            Assert.NotNull(t);
            // Exactly two llamas must be leashed to this trader.
            Assert.Equal(2, Object.FindObjectsOfType<LlamaAI>().Count(l => l.LeashMob == t));
            // Picks the first offer that is paid in emeralds.
            var o = t.Offers.First(x => x.Give == WanderingTraderAI.Emerald);
            StationSteps.Give(o.Give, o.GiveN);
            OpenTrade(p, t);
            Assert.True(SlotScreen.AnyOpen);
            int uses = o.Uses;
            StationSteps.Click(10, t.Offers.IndexOf(o));
            StationSteps.Close();
            // After the trade the player must hold GetN of the goods and no payment, and the offer
            // must have one use fewer.
            Assert.Equal(o.GetN, StationSteps.Has(p, o.Get));
            Assert.Equal(0, StationSteps.Has(p, o.Give));
            Assert.Equal(uses - 1, o.Uses);
        }
        finally { Restore(); Session.Stop(); }
    }

    [Fact]
    public void NoTraderComesWhenTheChanceIsZero()
    {
        var t = LandWithChance(0f, out _);
        try { Assert.Null(t); }
        finally { Restore(); Session.Stop(); }
    }

    [Fact]
    public void WithNoEmeraldsNothingIsTraded()
    {
        var t = LandWithChance(1f, out var p);
        try
        {
            var o = t.Offers.First(x => x.Give == WanderingTraderAI.Emerald);
            OpenTrade(p, t);
            int uses = o.Uses;
            StationSteps.Click(10, t.Offers.IndexOf(o));
            StationSteps.Close();
            // Without payment the player gets nothing and the offer's uses don't change.
            Assert.Equal(0, StationSteps.Has(p, o.Get));
            Assert.Equal(uses, o.Uses);
        }
        finally { Restore(); Session.Stop(); }
    }

    [Fact]
    public void TooFarFromHimThePaymentComesBack()
    {
        var t = LandWithChance(1f, out var p);
        try
        {
            var o = t.Offers.First(x => x.Give == WanderingTraderAI.Emerald);
            StationSteps.Give(o.Give, o.GiveN);
            OpenTrade(p, t);
            // A step back: still in sight of the screen (7 units), out of the trade's reach (6).
            p.transform.position = t.transform.position + t.transform.forward * 6.5f;
            Session.Steps(1);
            StationSteps.Click(10, t.Offers.IndexOf(o));
            StationSteps.Close();
            // The full payment must come back to the player, and no goods.
            Assert.Equal(o.GiveN, StationSteps.Has(p, o.Give));
            Assert.Equal(0, StationSteps.Has(p, o.Get));
        }
        finally { Restore(); Session.Stop(); }
    }
}
