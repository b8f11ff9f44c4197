using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// [E] on an aimed animal feeds it, breeds it, puts it on a lead.
public class JobsD_AnimalCare
{
    [Fact]
    public void FeedingTwoCowsWithWheatBreedsACalf()
    {
        DMobs.OnMoon(p =>
        {
            var a = DMobs.Spawn<CowAI>(p, CowAI.Type, 2f, -0.6f);
            var b = DMobs.Spawn<CowAI>(p, CowAI.Type, 2f, 0.6f);
            DMobs.Hold(p, "wheat", 2);
            DMobs.Use(p, a);
            Assert.True(a.InLove);
            DMobs.Use(p, b);
            var calf = RoundManager.Instance.SpawnedEnemies.OfType<CowAI>().SingleOrDefault(c => c.IsBaby);
            Assert.NotNull(calf);
            Assert.Equal(AnimalCare.BabyOf[CowAI.Type], calf.enemyType);
            Assert.Null(p.currentlyHeldObjectServer as StackItem is { Count: > 0 } ? p.currentlyHeldObjectServer : null);
        });
    }

    [Fact]
    public void WrongItemOrOutOfReachLeavesTheAnimalAndTheStack()
    {
        DMobs.OnMoon(p =>
        {
            var near = DMobs.Spawn<CowAI>(p, CowAI.Type, 2f);
            var dirt = (StackItem)DMobs.Hold(p, "dirt", 3);
            DMobs.Use(p, near);
            Assert.False(near.InLove);
            Assert.Equal(3, dirt.Count);
            near.KillEnemyOnOwnerClient(true);
            var far = DMobs.Spawn<CowAI>(p, CowAI.Type, 7f);
            p.DestroyItemInSlotAndSync(p.currentItemSlot);
            var wheat = (StackItem)DMobs.Hold(p, "wheat", 1);
            DMobs.Use(p, far);
            Assert.False(far.InLove);
            Assert.Equal(1, wheat.Count);
        });
    }

    [Fact]
    public void ALeadLeadsThePassiveAnimalToAFenceAndBackButNotAMonster()
    {
        DMobs.OnMoon(p =>
        {
            var sheep = DMobs.Spawn<SheepAI>(p, SheepAI.Type, 2f, 1f);
            DMobs.Hold(p, "lead", 2);
            DMobs.Use(p, sheep);
            Assert.Equal(p.actualClientId, sheep.LeashedTo);
            // The lead's state is the mob's shared one: a sheep does not read it as its wool.
            Assert.False(sheep.Sheared);
            DMobs.Ground();
            var fence = Ground.KeyOf(Ground.CellOf(p.transform.position + p.transform.forward * 2f));
            DMobs.Place(p, "oak_fence", fence);
            Session.LookAt(p, BlockWorld.Instance.WorldCenter(fence));
            Session.Action("Interact");
            Session.Steps(1);
            Assert.NotEqual(p.actualClientId, sheep.LeashedTo);
            Assert.Equal(fence, sheep.TiedFence);
            Session.Action("Interact");
            Session.Steps(1);
            Assert.Equal(p.actualClientId, sheep.LeashedTo);
            sheep.KillEnemyOnOwnerClient(true);
            var zombie = DMobs.Spawn<ZombieAI>(p, ZombieAI.Type, 2f);
            DMobs.Use(p, zombie);
            Assert.Equal(MinecraftMobAI.NoLeash, zombie.LeashedTo);
        });
    }
}
