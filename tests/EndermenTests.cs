/*
 * Spawns endermen and endermites on a moon and drives them with the camera, the ground and thrown
 * pearls. The tests read the static Provoked counter, the carried block id, block counts and mob
 * counts. Dev switches on the mob types are saved or set before each test and restored in finally,
 * so a failed assert cannot carry them into the next test.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The enderman (provoked by a stare, carries a block and drops it) and the endermite left by a pearl.
public class EndermenTests
{
    static Vector3 Head(EndermanAI e) => e.eye.position;

    [Fact]
    public void StaringAtAnEndermanProvokesItButLookingAwayDoesNot()
    {
        MobSteps.OnMoon(p =>
        {
            // Sets the clock to nine tenths of the day's length before spawning.
            TimeOfDay.Instance.currentDayTime = 0.9f * TimeOfDay.Instance.totalTime;
            var e = MobSteps.Spawn<EndermanAI>(p, EndermanAI.Type, 10f, 8f);
            int provoked = EndermanAI.Provoked;
            // Aiming three units above the eye for five frames must not provoke it.
            Session.LookAt(p, Head(e) + Vector3.up * 3f);
            Session.Steps(5);
            Assert.Equal(provoked, EndermanAI.Provoked);
            Assert.Null(e.targetPlayer);
            // Looks at the eye again each frame, for up to ten frames, until the counter rises
            // exactly once.
            for (int i = 0; i < 10 && EndermanAI.Provoked == provoked; i++) { Session.LookAt(p, Head(e)); Session.Steps(1); }
            Assert.Equal(provoked + 1, EndermanAI.Provoked);
            Assert.Same(p, e.targetPlayer);
        });
    }

    [Fact]
    public void AnEndermanPicksUpAHoldableBlockAndDropsItWhenKilled()
    {
        var p = MobSteps.Start();
        try
        {
            Session.Land();
            MobSteps.Ground();
            TimeOfDay.Instance.currentDayTime = 0.9f * TimeOfDay.Instance.totalTime;
            EndermanAI.DevBlockHaste = true;
            var e = MobSteps.Spawn<EndermanAI>(p, EndermanAI.Type, 4f, 8f);
            // A patch of dirt under and around it, wherever it strolls.
            var c = Ground.CellOf(e.transform.position + Vector3.down * 0.5f);
            // Sets an 11 by 11 patch of dirt on the layer under its feet, through the server
            // broadcast.
            for (int x = -5; x <= 5; x++)
                for (int z = -5; z <= 5; z++)
                    BlockNet.ServerBroadcastOp(Op.Set(Ground.KeyOf(c + new Vector3Int(x, 0, z)), new BlockData(Blocks.Get("dirt").Id, 0, 0)));
            int blocks = BlockWorld.Instance.Blocks.Count;
            // Waits at most 600 frames for a pick-up; the world's block count then falls by the
            // one block it took.
            for (int i = 0; i < 600 && e.Carrying == 0; i++) Session.Steps(1);
            Assert.Equal(Blocks.Get("dirt").Id, e.Carrying);
            Assert.Equal(blocks - 1, BlockWorld.Instance.Blocks.Count);
            while (!e.isEnemyDead) MobSteps.Hit(p, e, 2);
            Session.Steps(1);
            // Once killed, it drops exactly the one dirt block it carried.
            Assert.Equal(1, MobSteps.Loose("dirt"));
        }
        finally { EndermanAI.DevBlockHaste = false; MobSteps.Stop(); }
    }

    static void Throw(GameNetcodeStuff.PlayerControllerB p)
    {
        MobSteps.Ground();
        MobSteps.Hold(p, "ender_pearl", 1);
        // Aims six units ahead, presses for two frames, then waits 120 frames for the flight and
        // the landing.
        Session.LookAt(p, p.transform.position + p.transform.forward * 6f);
        Mouse.current.rightButton.Press();
        Session.Steps(2);
        Mouse.current.rightButton.Release();
        Session.Steps(120);
    }

    [Fact]
    public void ALandedPearlTeleportsTheThrowerAndMayLeaveAnEndermite()
    {
        var p = MobSteps.Start();
        float chance = EndermiteAI.DevChance;
        try
        {
            Session.Land();
            // A chance of 1 makes the endermite certain once the pearl lands.
            EndermiteAI.DevChance = 1f;
            var from = p.transform.position;
            Throw(p);
            Assert.True(Vector3.Distance(from, p.transform.position) > 1f);
            Assert.Equal(1, MobSteps.Count<EndermiteAI>());
        }
        finally { EndermiteAI.DevChance = chance; MobSteps.Stop(); }
    }

    [Fact]
    public void WithEndermitesOffAPearlLeavesNone()
    {
        var p = MobSteps.Start();
        float chance = EndermiteAI.DevChance;
        try
        {
            Session.Land();
            EndermiteAI.DevChance = 1f;
            // With the config entry off, no endermite appears even at chance 1.
            Plugin.Endermites.Value = false;
            Throw(p);
            Assert.Equal(0, MobSteps.Count<EndermiteAI>());
        }
        finally { Plugin.Endermites.Value = true; EndermiteAI.DevChance = chance; MobSteps.Stop(); }
    }
}
