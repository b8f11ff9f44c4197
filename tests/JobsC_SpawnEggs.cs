using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// A spawn egg used on a block hatches its creature against the face aimed at, and is used up.
public class JobsC_SpawnEggs
{
    [Fact]
    public void AnEggUsedOnABlockHatchesItsCreature()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, ItemData.With("spawn_egg", SpawnEggs.HashOf(CowAI.Type)));
            var k = JobsC.WallAhead(p, "stone", 3);
            var old = Object.FindObjectsOfType<CowAI>();
            JobsC.Use(2);
            var cow = Assert.Single(JobsC.Since(old));
            var face = BlockWorld.Instance.WorldCenter(k.Offset(new Vector3Int(0, 0, -1)));
            Assert.True(Vector3.Distance(face, cow.transform.position) < 0.1f);
            Assert.Equal(0, JobsC.Count(p, "spawn_egg"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void EggsOfMobsKeptOutOfTheLevelsListsHatchToo()
    {
        var p = JobsC.Start();
        try
        {
            foreach (var type in new[] { CreeperAI.Type, HuskAI.Type, PhantomAI.Type })
            {
                JobsC.Give(p, ItemData.With("spawn_egg", SpawnEggs.HashOf(type)));
                JobsC.WallAhead(p, "stone", 3);
                var old = Object.FindObjectsOfType<EnemyAI>();
                JobsC.Use(2);
                Assert.Same(type, Assert.Single(JobsC.Since(old)).enemyType);
            }
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AZombieEggHatchesAZombieEvenBesideATorch()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, ItemData.With("spawn_egg", SpawnEggs.HashOf(ZombieAI.Type)));
            var k = JobsC.WallAhead(p, "stone", 3);
            BlockWorld.Instance.Apply(Op.Set(k.Offset(1), new BlockData(Blocks.Torch.Id, 1, 0)));
            Session.LookAt(p, BlockWorld.Instance.WorldCenter(k));
            var old = Object.FindObjectsOfType<ZombieAI>();
            JobsC.Use(2);
            Session.Steps(5);
            Assert.Single(JobsC.Since(old));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnEggOfNoKnownCreatureHatchesNothingAndIsKept()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, ItemData.With("spawn_egg", 12345));
            JobsC.WallAhead(p, "stone", 3);
            int mobs = RoundManager.Instance.SpawnedEnemies.Count;
            JobsC.Use(2);
            Assert.Equal(mobs, RoundManager.Instance.SpawnedEnemies.Count);
            Assert.Equal(1, JobsC.Count(p, "spawn_egg"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void InCreativeTheEggIsKept()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, ItemData.With("spawn_egg", SpawnEggs.HashOf(PigAI.Type)));
            JobsC.GameMode(p, "creative");
            JobsC.WallAhead(p, "stone", 3);
            var old = Object.FindObjectsOfType<PigAI>();
            JobsC.Use(2);
            Assert.Single(JobsC.Since(old));
            Assert.Equal(1, JobsC.Count(p, "spawn_egg"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ItsOwnKindsEggOnAMobBringsOutItsYoungAndAnotherKindsDoesNothing()
    {
        DMobs.OnMoon(p =>
        {
            var cow = DMobs.Spawn<CowAI>(p, CowAI.Type, 2f);
            DMobs.Hold(p, ItemData.With("spawn_egg", SpawnEggs.HashOf(PigAI.Type)));
            int mobs = RoundManager.Instance.SpawnedEnemies.Count;
            DMobs.Use(p, cow);
            Assert.Equal(mobs, RoundManager.Instance.SpawnedEnemies.Count);
            Assert.Equal(1, JobsC.Count(p, "spawn_egg"));

            p.DestroyItemInSlotAndSync(p.currentItemSlot);
            Session.Steps(1);
            DMobs.Hold(p, ItemData.With("spawn_egg", SpawnEggs.HashOf(CowAI.Type)));
            DMobs.Use(p, cow);
            Session.Steps(2);
            var calf = RoundManager.Instance.SpawnedEnemies.Last();
            Assert.Same(AnimalCare.BabyOf[CowAI.Type], calf.enemyType);
            Assert.Equal(0, JobsC.Count(p, "spawn_egg"));
        });
    }
}
