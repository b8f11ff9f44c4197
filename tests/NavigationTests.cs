/*
 * Watches MoonNav's status string Last and its DevLinks while blocks are placed and the ship
 * leaves. It also watches the OffMeshAgents.Kept counter when the horse a player rides is handed
 * to that player.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Navigation over player-built blocks: the bake with its step links, mobs given the block
// areas, the bake dropped as the ship leaves, and agents kept off for a mob off the mesh.
public class NavigationTests
{
    [Fact]
    public void BlocksPlacedOnTheMoonAreBakedWithStepLinksOntoThemAndDroppedAsTheShipLeaves()
    {
        MobSteps.OnMoon(p =>
        {
            MobSteps.Ground();
            // Last is reset so that an earlier bake can't satisfy the wait below.
            MoonNav.Last = "none";
            var c = Ground.CellOf(p.transform.position + p.transform.forward * 2.5f);
            MobSteps.Place(p, "stone", Ground.KeyOf(c));
            MobSteps.Place(p, "stone", Ground.KeyOf(c + Vector3Int.right));
            // The links are cleared so that only those from the new bake are checked.
            MoonNav.DevLinks.Clear();
            // The loop waits up to 20 half-second steps, 10 seconds in all, for the bake.
            for (int i = 0; i < 20 && !MoonNav.Last.StartsWith("baked"); i++) UnityEngine.StandIn.Step(0.5f);
            Assert.StartsWith("baked", MoonNav.Last);
            float top = Ground.Center(c).y + 0.5f * BlockWorld.S;
            // A step link must end on the block top, within 0.1 of it, and start at least 0.4
            // lower.
            Assert.Contains(MoonNav.DevLinks, l => l.Tag == "step" && Mathf.Abs(l.To.y - top) < 0.1f && l.From.y < top - 0.4f);
            var zombie = MobSteps.Spawn<ZombieAI>(p, ZombieAI.Type, 6f);
            Assert.NotEqual(0, zombie.agent.areaMask & (1 << 29));
            StartOfRound.Instance.ShipLeave();
            UnityEngine.StandIn.Step(1f);
            Assert.Equal("cleared (not landed)", MoonNav.Last);
        });
    }

    [Fact]
    public void AnOwnerHandedTheAiOfTheHorseTheyRideKeepsItsAgentOff()
    {
        MobSteps.OnMoon(p =>
        {
            var h = MobSteps.Spawn<HorseAI>(p, HorseAI.Type, 2f);
            // Before riding, handing over ownership leaves the agent on.
            h.ChangeOwnershipOfEnemy(p.actualClientId);
            Assert.True(h.agent.enabled);
            h.Tamed = true;
            MobSteps.Use(p, h);
            Assert.Same(h, Riding.Horse);
            int kept = OffMeshAgents.Kept;
            // The same handover while the horse is ridden raises Kept by one and turns the agent
            // off, while the client still runs the AI.
            h.ChangeOwnershipOfEnemy(p.actualClientId);
            Assert.Equal(kept + 1, OffMeshAgents.Kept);
            Assert.False(h.agent.enabled);
            Assert.True(h.isClientCalculatingAI);
        });
    }
}
