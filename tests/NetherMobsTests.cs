/*
 * Runs a piglin barter, zombified piglin anger and ghast shots. The PiglinAI.Barters and
 * GhastAI.Shots static counters are read before and after each check.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Nether mobs: piglin barter, zombified piglins' shared anger, the ghast's fireballs.
public class NetherMobsTests
{
    [Fact]
    public void APiglinBartersAGoldIngotLyingNearButNotTheBastionsLootGold()
    {
        var p = MobSteps.Start();
        try
        {
            Session.Land();
            // Spawned as the mod's own code spawns one (no baby or crossbow roll): babies never barter.
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            var pig = MobSteps.Spawn<PiglinAI>(p, PiglinAI.Type, 6f);
            var loot = ModItems.ServerSpawnStack(ModItems.ByKey["gold_ingot"], 1, pig.transform.position + Vector3.right);
            // The first ingot is registered as bastion loot by its network id, so the piglin must
            // ignore it.
            NetherLife.LootGold.Add(loot.NetworkObjectId);
            int barters = PiglinAI.Barters;
            // For 600 frames, ten seconds, no barter may happen.
            Session.Steps(600);
            Assert.Equal(barters, PiglinAI.Barters);
            Assert.False(loot.isHeld || loot == null);
            var ingot = ModItems.ServerSpawnStack(ModItems.ByKey["gold_ingot"], 1, pig.transform.position + Vector3.left);
            // The loop waits up to 1200 frames for the counter to move and stops as soon as it
            // does.
            for (int i = 0; i < 1200 && PiglinAI.Barters == barters; i++) Session.Steps(1);
            // Exactly one barter happens.
            Assert.Equal(barters + 1, PiglinAI.Barters);
        }
        finally { NetherLife.LootGold.Clear(); MobSteps.Stop(); }
    }

    [Fact]
    public void HittingOneZombifiedPiglinAngersItsNeighboursButNotOnesFarOff()
    {
        MobSteps.OnMoon(p =>
        {
            var hit = MobSteps.Spawn<ZombifiedPiglinAI>(p, ZombifiedPiglinAI.Type, 3f);
            // One piglin is spawned with an offset of 6, and the far one with an offset of
            // AlertRange + 10.
            var near = MobSteps.Spawn<ZombifiedPiglinAI>(p, ZombifiedPiglinAI.Type, 3f, 6f);
            var far = MobSteps.Spawn<ZombifiedPiglinAI>(p, ZombifiedPiglinAI.Type, 3f, ZombifiedPiglinAI.AlertRange + 10f);
            Session.Steps(20);
            // No piglin has a target before the hit.
            Assert.Null(near.targetPlayer);
            MobSteps.Hit(p, hit);
            Session.Steps(20);
            Assert.Same(p, near.targetPlayer);
            Assert.Null(far.targetPlayer);
        });
    }

    [Fact]
    public void AGhastInRangeShootsAFireballAtThePlayer()
    {
        MobSteps.OnMoon(p =>
        {
            int shots = GhastAI.Shots;
            var g = MobSteps.Spawn<GhastAI>(p, GhastAI.Type, 20f);
            // The loop waits up to 900 frames, 15 seconds, for a shot.
            for (int i = 0; i < 900 && GhastAI.Shots == shots; i++) Session.Steps(1);
            Assert.True(GhastAI.Shots > shots);
        });
    }
}
