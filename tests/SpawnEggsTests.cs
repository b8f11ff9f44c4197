/*
 * Uses spawn eggs through ItemSteps and MobSteps and checks which creatures appear. An egg's
 * creature is the SpawnEggs.HashOf value stored as the item's data. A new creature is found by
 * listing the objects of its type before use and passing that list to ItemSteps.Since afterwards.
 * A stone wall 3 ahead gives the use a block face to land on, and the egg count shows whether the
 * egg was used up.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// A spawn egg used on a block hatches its creature against the face aimed at, and is used up.
public class SpawnEggsTests
{
    [Fact]
    public void AnEggUsedOnABlockHatchesItsCreature()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, ItemData.With("spawn_egg", SpawnEggs.HashOf(CowAI.Type)));
            var k = ItemSteps.WallAhead(p, "stone", 3);
            var old = Object.FindObjectsOfType<CowAI>();
            ItemSteps.Use(2);
            var cow = Assert.Single(ItemSteps.Since(old));
            // The expected hatch point is the centre of the cell at z minus 1 from the wall block.
            var face = BlockWorld.Instance.WorldCenter(k.Offset(new Vector3Int(0, 0, -1)));
            // The creature must be within 0.1 of that centre.
            Assert.True(Vector3.Distance(face, cow.transform.position) < 0.1f);
            Assert.Equal(0, ItemSteps.Count(p, "spawn_egg"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void EggsOfMobsKeptOutOfTheLevelsListsHatchToo()
    {
        var p = ItemSteps.Start();
        try
        {
            // The enemy list is taken fresh in each pass, so each check sees only that pass's
            // hatch.
            foreach (var type in new[] { CreeperAI.Type, HuskAI.Type, PhantomAI.Type })
            {
                ItemSteps.Give(p, ItemData.With("spawn_egg", SpawnEggs.HashOf(type)));
                ItemSteps.WallAhead(p, "stone", 3);
                var old = Object.FindObjectsOfType<EnemyAI>();
                ItemSteps.Use(2);
                // The creature must have the very type object the egg was made from.
                Assert.Same(type, Assert.Single(ItemSteps.Since(old)).enemyType);
            }
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AZombieEggHatchesAZombieEvenBesideATorch()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, ItemData.With("spawn_egg", SpawnEggs.HashOf(ZombieAI.Type)));
            var k = ItemSteps.WallAhead(p, "stone", 3);
            // A torch in the neighbouring cell; the egg must hatch a zombie anyway.
            BlockWorld.Instance.Apply(Op.Set(k.Offset(1), new BlockData(Blocks.Torch.Id, 1, 0)));
            // Aims again at the wall's centre after the torch is placed.
            Session.LookAt(p, BlockWorld.Instance.WorldCenter(k));
            var old = Object.FindObjectsOfType<ZombieAI>();
            ItemSteps.Use(2);
            // Five more steps, so a zombie that hatched and then disappeared would fail Single.
            Session.Steps(5);
            Assert.Single(ItemSteps.Since(old));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnEggOfNoKnownCreatureHatchesNothingAndIsKept()
    {
        var p = ItemSteps.Start();
        try
        {
            // No creature's hash matches this value, so using the egg must change nothing.
            ItemSteps.Give(p, ItemData.With("spawn_egg", 12345));
            ItemSteps.WallAhead(p, "stone", 3);
            int mobs = RoundManager.Instance.SpawnedEnemies.Count;
            ItemSteps.Use(2);
            Assert.Equal(mobs, RoundManager.Instance.SpawnedEnemies.Count);
            Assert.Equal(1, ItemSteps.Count(p, "spawn_egg"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void InCreativeTheEggIsKept()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, ItemData.With("spawn_egg", SpawnEggs.HashOf(PigAI.Type)));
            // Creative mode is set before use; the count staying at 1 shows the egg is kept.
            ItemSteps.GameMode(p, "creative");
            ItemSteps.WallAhead(p, "stone", 3);
            var old = Object.FindObjectsOfType<PigAI>();
            ItemSteps.Use(2);
            Assert.Single(ItemSteps.Since(old));
            Assert.Equal(1, ItemSteps.Count(p, "spawn_egg"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ItsOwnKindsEggOnAMobBringsOutItsYoungAndAnotherKindsDoesNothing()
    {
        MobSteps.OnMoon(p =>
        {
            var cow = MobSteps.Spawn<CowAI>(p, CowAI.Type, 2f);
            MobSteps.Hold(p, ItemData.With("spawn_egg", SpawnEggs.HashOf(PigAI.Type)));
            int mobs = RoundManager.Instance.SpawnedEnemies.Count;
            // A pig egg used on a cow adds no mob, and the egg stays.
            MobSteps.Use(p, cow);
            Assert.Equal(mobs, RoundManager.Instance.SpawnedEnemies.Count);
            Assert.Equal(1, ItemSteps.Count(p, "spawn_egg"));

            // The pig egg is removed, with a step so the slot clears before the cow egg is held.
            p.DestroyItemInSlotAndSync(p.currentItemSlot);
            Session.Steps(1);
            MobSteps.Hold(p, ItemData.With("spawn_egg", SpawnEggs.HashOf(CowAI.Type)));
            MobSteps.Use(p, cow);
            Session.Steps(2);
            // The newest spawned enemy is taken to be the calf.
            var calf = RoundManager.Instance.SpawnedEnemies.Last();
            // Its type must be the cow's young from AnimalCare.BabyOf.
            Assert.Same(AnimalCare.BabyOf[CowAI.Type], calf.enemyType);
            Assert.Equal(0, ItemSteps.Count(p, "spawn_egg"));
        });
    }
}
