/*
 * Casts a rod into a water pool laid on the ship floor and polls the bobber returned by
 * Fishing.Of. The rod is then used again to reel in, and the tests check the catch counter, the
 * loose catch, XP and whether the line is still out.
 */
using LethalMinecraft;
using UnityEngine;
using Xunit;

// A rod cast into water waits for a bite; reeling in during it lands a catch and XP.
public class FishingTests
{
    // A pool of water on the ship floor three blocks ahead, looked at.
    static void Pool(GameNetcodeStuff.PlayerControllerB p)
    {
        var w = BlockWorld.Instance;
        // Floors the player's local position in frame 1 to a block cell, then moves three cells
        // along z.
        var at = Vector3Int.FloorToInt(w.ToFrameLocal(1, p.transform.position) / BlockWorld.S) + new Vector3Int(0, 0, 3);
        for (int x = -2; x <= 2; x++)
            for (int z = -2; z <= 2; z++)
                w.Apply(Op.Set(new BlockKey(1, 0, at + new Vector3Int(x, 0, z)), new BlockData(Blocks.Water.Id, 0, 0)));
        Session.LookAt(p, w.WorldCenter(new BlockKey(1, 0, at)));
    }

    [Fact]
    public void ReelingInDuringABiteLandsACatchAndXp()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "fishing_rod");
            Pool(p);
            ItemSteps.Use(1);
            var bob = Fishing.Of(p.actualClientId);
            // Polls for up to 2400 frames (40 s), checking that the bobber exists before reading
            // Biting.
            for (int i = 0; i < 60 * 40 && !(bob && bob.Biting); i++) Session.Steps(1);
            Assert.True(bob.Floating && bob.Biting);
            int catches = Fishing.Catches, xp = Survival.XpTotal;
            ItemSteps.Use(1);
            Assert.Equal(catches + 1, Fishing.Catches);
            // An item of the caught type must be lying loose.
            Assert.NotEmpty(ItemSteps.Loose(ItemData.TypeOf(Fishing.LastCatch)));
            Assert.True(Survival.XpTotal > xp);
            Assert.False(Fishing.Out(p.actualClientId));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ReelingInBeforeABiteCatchesNothing()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "fishing_rod");
            Pool(p);
            ItemSteps.Use(1);
            // After one second the bobber is floating, but reeling in catches nothing and brings
            // the line back.
            Session.Steps(60);
            Assert.True(Fishing.Of(p.actualClientId).Floating);
            int catches = Fishing.Catches;
            ItemSteps.Use(1);
            Assert.Equal(catches, Fishing.Catches);
            Assert.False(Fishing.Out(p.actualClientId));
        }
        finally { Session.Stop(); }
    }
}
