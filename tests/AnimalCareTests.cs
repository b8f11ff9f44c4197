/*
 * Each test runs inside MobSteps.OnMoon with a player, spawns mobs, puts a stack in the player's
 * hand and uses it on an aimed mob, then checks the mob's state and what is left of the stack.
 * Feeding checks both breeding and stack use, the second test checks that a wrong item or a mob
 * out of reach changes nothing, and the lead test also routes a second Interact through a placed
 * fence via Session input.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// [E] on an aimed animal feeds it, breeds it, puts it on a lead.
public class AnimalCareTests
{
    [Fact]
    public void FeedingTwoCowsWithWheatBreedsACalf()
    {
        MobSteps.OnMoon(p =>
        {
            var a = MobSteps.Spawn<CowAI>(p, CowAI.Type, 2f, -0.6f);
            var b = MobSteps.Spawn<CowAI>(p, CowAI.Type, 2f, 0.6f);
            MobSteps.Hold(p, "wheat", 2);
            MobSteps.Use(p, a);
            Assert.True(a.InLove);
            MobSteps.Use(p, b);
            // SingleOrDefault requires exactly one baby cow among the spawned enemies; a second
            // baby would make it throw.
            var calf = RoundManager.Instance.SpawnedEnemies.OfType<CowAI>().SingleOrDefault(c => c.IsBaby);
            Assert.NotNull(calf);
            Assert.Equal(AnimalCare.BabyOf[CowAI.Type], calf.enemyType);
            // This passes unless the held object is a StackItem with a Count above zero, so both
            // wheat must have been eaten, one per cow.
            Assert.Null(p.currentlyHeldObjectServer as StackItem is { Count: > 0 } ? p.currentlyHeldObjectServer : null);
        });
    }

    [Fact]
    public void WrongItemOrOutOfReachLeavesTheAnimalAndTheStack()
    {
        MobSteps.OnMoon(p =>
        {
            var near = MobSteps.Spawn<CowAI>(p, CowAI.Type, 2f);
            var dirt = (StackItem)MobSteps.Hold(p, "dirt", 3);
            MobSteps.Use(p, near);
            Assert.False(near.InLove);
            Assert.Equal(3, dirt.Count);
            near.KillEnemyOnOwnerClient(true);
            // The first cow is killed and this one spawns at 7 units, so wheat, the right food,
            // still fails only by reach.
            var far = MobSteps.Spawn<CowAI>(p, CowAI.Type, 7f);
            // The dirt stack is destroyed so that the wheat fills the current slot.
            p.DestroyItemInSlotAndSync(p.currentItemSlot);
            var wheat = (StackItem)MobSteps.Hold(p, "wheat", 1);
            MobSteps.Use(p, far);
            Assert.False(far.InLove);
            Assert.Equal(1, wheat.Count);
        });
    }

    [Fact]
    public void ALeadLeadsThePassiveAnimalToAFenceAndBackButNotAMonster()
    {
        MobSteps.OnMoon(p =>
        {
            var sheep = MobSteps.Spawn<SheepAI>(p, SheepAI.Type, 2f, 1f);
            MobSteps.Hold(p, "lead", 2);
            MobSteps.Use(p, sheep);
            Assert.Equal(p.actualClientId, sheep.LeashedTo);
            // The lead's state is the mob's shared one: a sheep does not read it as its wool.
            Assert.False(sheep.Sheared);
            MobSteps.Ground();
            // The fence cell is the one two units ahead of the player.
            var fence = Ground.KeyOf(Ground.CellOf(p.transform.position + p.transform.forward * 2f));
            MobSteps.Place(p, "oak_fence", fence);
            Session.LookAt(p, BlockWorld.Instance.WorldCenter(fence));
            // With the sheep on the lead, interacting with the fence ties it there; the next
            // interact takes the lead back to the player.
            Session.Action("Interact");
            Session.Steps(1);
            Assert.NotEqual(p.actualClientId, sheep.LeashedTo);
            Assert.Equal(fence, sheep.TiedFence);
            Session.Action("Interact");
            Session.Steps(1);
            Assert.Equal(p.actualClientId, sheep.LeashedTo);
            sheep.KillEnemyOnOwnerClient(true);
            var zombie = MobSteps.Spawn<ZombieAI>(p, ZombieAI.Type, 2f);
            MobSteps.Use(p, zombie);
            // NoLeash shows the lead took no hold on the zombie.
            Assert.Equal(MinecraftMobAI.NoLeash, zombie.LeashedTo);
        });
    }
}
