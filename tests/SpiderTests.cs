/*
 * Checks the spider's targeting against the time of day, and its climbing. Outdoors sets the clock
 * as a fraction of totalTime before spawning, then waits 30 steps so the spider has chosen a
 * target or not. In these tests 0.1 stands for day and 0.9 for night.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// The spider: neutral outdoors by day until hit, hostile at night, climbs up to a player on blocks.
public class SpiderTests
{
    static SpiderAI Outdoors(GameNetcodeStuff.PlayerControllerB p, float time)
    {
        TimeOfDay.Instance.currentDayTime = time * TimeOfDay.Instance.totalTime;
        var s = MobSteps.Spawn<SpiderAI>(p, SpiderAI.Type, 5f);
        Session.Steps(30);
        return s;
    }

    [Fact]
    public void ByDayASpiderLeavesThePlayerAloneUntilHitAtNightItHunts()
    {
        MobSteps.OnMoon(p =>
        {
            var s = Outdoors(p, 0.1f);
            Assert.True(s.isOutside);
            Assert.Null(s.targetPlayer);
            MobSteps.Hit(p, s);
            Session.Steps(30);
            Assert.Same(p, s.targetPlayer);
            // A second spider spawned at 0.9 must target the player without being hit.
            Assert.Same(p, Outdoors(p, 0.9f).targetPlayer);
        });
    }

    [Fact]
    public void ASpiderClimbsToAPlayerStandingOnBlocks()
    {
        MobSteps.OnMoon(p =>
        {
            MobSteps.Ground();
            TimeOfDay.Instance.currentDayTime = 0.9f * TimeOfDay.Instance.totalTime;
            var c = Ground.CellOf(p.transform.position + p.transform.forward * 2f);
            var stone = new BlockData(Blocks.Get("stone").Id, 0, 0);
            // Two stones are stacked in the cell two units ahead, and the player is set half a
            // block above the upper stone's centre, standing on top.
            BlockNet.ServerBroadcastOp(Op.Set(Ground.KeyOf(c), stone));
            BlockNet.ServerBroadcastOp(Op.Set(Ground.KeyOf(c + Vector3Int.up), stone));
            p.transform.position = Ground.Center(c + Vector3Int.up) + Vector3.up * (0.5f * BlockWorld.S);
            var s = MobSteps.Spawn<SpiderAI>(p, SpiderAI.Type, 0.6f);
            // The spider goes one cell back from the column, half a block below that cell's
            // centre.
            s.transform.position = Ground.Center(c + Vector3Int.back) + Vector3.down * (0.5f * BlockWorld.S);
            int climbs = SpiderAI.Climbs;
            float top = float.MinValue;
            // Keeps the highest y over 60 single steps, since the spider may climb and then drop
            // again.
            for (int i = 0; i < 60; i++) { Session.Steps(1); top = Mathf.Max(top, s.transform.position.y); }
            Assert.True(SpiderAI.Climbs > climbs);
            // The peak must reach the lower stone's top face, which is its centre plus half a
            // block.
            Assert.True(top >= Ground.Center(c).y + 0.5f * BlockWorld.S);
        });
    }
}
