using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// An obsidian frame lit with flint and steel makes a portal; standing in it takes the player to the Nether and back.
public class NetherPortalTests
{
    const float S = BlockWorld.S;

    /// <summary>Lands and sets an obsidian frame along x in front of the player; its bottom-left inside cell.</summary>
    static Vector3Int Frame(PlayerControllerB p, bool whole = true)
    {
        Session.Land();
        p.transform.position = new Vector3(20f, 0f, 20f);
        p.isInHangarShipRoom = p.isInElevator = false;
        var o = Ground.CellOf(p.transform.position) + new Vector3Int(0, 1, 3);
        var box = new List<Vector3Int>(); var inside = new List<Vector3Int>();
        NetherLinks.Frame(o, 0, box, inside);
        if (!whole) box.RemoveAt(box.Count / 2);
        BlockNet.ServerBroadcastOps(box.Select(c => Op.Set(Ground.KeyOf(c), new BlockData(Blocks.Obsidian.Id, 1, 0))).ToList());
        return o;
    }

    /// <summary>Holds flint and steel and strikes it on the top face of the block under the cell.</summary>
    static void Strike(PlayerControllerB p, Vector3Int inside)
    {
        ChatSteps.Hold(p, "flint_and_steel");
        ChatSteps.Use(p, Ground.Center(inside + Vector3Int.down) + Vector3.up * (0.5f * S));
    }

    static BlockDef At(Vector3Int c) => BlockWorld.Instance.DefAt(Ground.KeyOf(c));

    /// <summary>Stands the player in a portal's bottom cell and waits out the dwell.</summary>
    static void StandIn(PlayerControllerB p, Vector3 feet)
    {
        p.transform.position = feet;
        Session.Steps(120);
    }

    [Fact]
    public void LitFrameTakesThePlayerToTheNetherAndBack()
    {
        var p = Session.Start();
        try
        {
            var o = Frame(p);
            Strike(p, o);
            Assert.Equal(Blocks.NetherPortal, At(o));
            Assert.Equal(Blocks.NetherPortal, At(o + new Vector3Int(1, 2, 0)));
            Assert.NotNull(NetherFortress.Root);

            var feet = Ground.Center(o) - Vector3.up * (0.45f * S);
            // A second in it, a step out and a second in again: the time in it starts over.
            p.transform.position = feet;
            Session.Steps(60);
            p.transform.position = feet + Vector3.back * (2f * S);
            Session.Steps(2);
            p.transform.position = feet;
            Session.Steps(60);
            Assert.False(NetherFortress.Contains(p.transform.position));
            StandIn(p, feet);
            Assert.True(NetherFortress.Contains(p.transform.position));
            Assert.True(p.isInsideFactory);
            // The arrival has its own portal, by a fortress room.
            var there = BlockWorld.Instance.Blocks.Values.Where(b => b.Data.Def == Blocks.NetherPortal && NetherFortress.Contains(b.Go.transform.position)).ToList();
            Assert.Equal(6, there.Count);

            Session.Steps(200);
            // Being there makes the Nether advancement and the one for its kind.
            var said = ChatSteps.Say(p, "/advancements");
            var made = said.Substring(0, said.IndexOf("To go:"));
            Assert.Contains("We Need to Go Deeper", made);
            Assert.Contains(NetherFortress.Kind == NetherFortress.NetherKind.Fortress ? "A Terrible Fortress" : "Those Were the Days", made);
            var low = there.OrderBy(b => b.Go.transform.position.y).First();
            StandIn(p, low.Go.transform.position - Vector3.up * (0.45f * S));
            Assert.False(NetherFortress.Contains(p.transform.position));
            Assert.False(p.isInsideFactory);
            Assert.True(Vector3.Distance(p.transform.position, feet) < 2f * S);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AGapInTheFrameLightsOnlyAFire()
    {
        var p = Session.Start();
        try
        {
            var o = Frame(p, whole: false);
            Strike(p, o);
            Assert.Equal(Blocks.Fire, At(o));
            Assert.Null(NetherFortress.Root);
            Assert.DoesNotContain(BlockWorld.Instance.Blocks.Values, b => b.Data.Def == Blocks.NetherPortal);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void TheVoidBelowTheNetherSendsFallersToTheShipAndTheNetherGoesWithTheMoon()
    {
        var p = Session.Start();
        try
        {
            var o = Frame(p);
            Strike(p, o);
            StandIn(p, Ground.Center(o) - Vector3.up * (0.45f * S));
            // The moon's out-of-bounds trigger leaves a player in the Nether alone.
            var inNether = p.transform.position;
            var trigger = new GameObject("OutOfBounds").AddComponent<OutOfBoundsTrigger>();
            typeof(OutOfBoundsTrigger).GetMethod("OnTriggerEnter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(trigger, new object[] { p.thisController });
            Assert.Equal(inNether, p.transform.position);
            // Far below the void band nothing happens; in it, back to the ship, outside.
            p.transform.position = new Vector3(0f, -1200f, 0f);
            Session.Steps(2);
            Assert.Equal(-1200f, p.transform.position.y);
            p.transform.position = new Vector3(0f, -500f, 0f);
            Session.Steps(2);
            Assert.Equal(StartOfRound.Instance.outsideShipSpawnPosition.position, p.transform.position);
            Assert.False(p.isInsideFactory);

            StartOfRound.Instance.ShipLeave();
            Session.Steps(2);
            Assert.Null(NetherFortress.Root);
            Assert.False(NetherFortress.Contains(inNether));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void APeerThatSeesTheMoonsPortalMakesTheSameNether()
    {
        var p = Session.Start();
        try
        {
            var o = Frame(p);
            Strike(p, o);
            var region = NetherFortress.Region;
            var kind = NetherFortress.Kind;
            var floor = Ground.CellOf(NetherFortress.Nodes[0].transform.position) + Vector3Int.down;
            var rock = Ground.MaterialOf(floor);
            // A peer without the Nether yet, with the lit portal on its moon: its own tick makes it, from the round's seed.
            NetherFortress.Clear();
            Session.Steps(70);
            Assert.NotNull(NetherFortress.Root);
            Assert.Equal(region, NetherFortress.Region);
            Assert.Equal(kind, NetherFortress.Kind);
            Assert.Equal(rock, Ground.MaterialOf(floor));
            Assert.True(Ground.IsSolidCell(floor));
        }
        finally { Session.Stop(); }
    }
}
