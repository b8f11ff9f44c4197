using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// What the host sends a client that asks for a sync on joining. The stand-in runs one host,
// so the joiner is the host's own client (id 0): the messages are caught as the host sends them.
public class SyncTests
{
    static readonly List<(string name, ulong? to, object[] args)> sent = new List<(string, ulong?, object[])>();

    static void Caught(string name, ulong? to, object[] args) => sent.Add((name, to, args));

    /// <summary>Asks the host for a sync, as a joining client's runtime does; what it sent back to that client.</summary>
    static List<(string name, ulong? to, object[] args)> Sync()
    {
        var h = new Harmony("tests.e.sync");
        h.Patch(AccessTools.Method(typeof(BlockNet), "Send"), prefix: new HarmonyMethod(typeof(SyncTests), nameof(Caught)));
        sent.Clear();
        try { BlockNet.RequestSync(); }
        finally { h.UnpatchAll("tests.e.sync"); }
        return sent.Where(m => m.to == 0).ToList();
    }

    [Fact]
    public void AJoinerGetsTheBlocksDugGroundChestsModesAndTheHostsBowSetting()
    {
        var p = Session.Start();
        bool bows = Plugin.PlayerBows.Value;
        try
        {
            Ground.IsDug(Vector3Int.zero);
            Session.Land();
            var ship = new BlockKey(1, 0, new Vector3Int(1, 0, 1));
            var moon = Ground.KeyOf(new Vector3Int(5, 2, 5));
            var deep = Ground.KeyOf(new Vector3Int(5, -200, 5));
            BlockNet.ServerBroadcastOp(Op.Set(ship, new BlockData(Blocks.Chest.Id, 2, 0)));
            BlockNet.ServerBroadcastOp(Op.Set(moon, new BlockData(Blocks.Stone.Id, 0, 0)));
            BlockNet.ServerBroadcastOp(Op.Remove(deep));
            Assert.Contains(deep.Pos, Ground.Dug);
            Chests.PutInto(Chests.Ensure(ship), 0, "cobblestone", 7);
            ChatSteps.Say(p, "/spectate");
            ChatSteps.Say(p, "/gamemode creative");

            foreach (bool on in new[] { false, true })
            {
                Plugin.PlayerBows.Value = on;
                var got = Sync();
                var ops = got.Where(m => m.name == "ServerBroadcastOps").SelectMany(m => (List<Op>)m.args[0]).ToList();
                Assert.Contains(ops, o => o.What == Op.Kind.Set && o.Key.Equals(ship) && o.Data.Type == Blocks.Chest.Id && o.Data.Facing == 2);
                Assert.Contains(ops, o => o.What == Op.Kind.Set && o.Key.Equals(moon) && o.Data.Type == Blocks.Stone.Id);
                // The dug cell comes before any block, so a block in a dug cell isn't removed by the dig.
                int dig = ops.FindIndex(o => o.What == Op.Kind.Remove && o.Key.Equals(deep));
                Assert.InRange(dig, 0, ops.FindIndex(o => o.What == Op.Kind.Set) - 1);
                Assert.Contains(got, m => m.name == "ServerChest" && m.args[0].Equals(ship) && ((string)m.args[1]).Contains("cobblestone"));
                Assert.Contains(got, m => m.name == "ServerSpectators" && ((ulong[])m.args[0]).Contains(p.actualClientId));
                Assert.Contains(got, m => m.name == "ServerGameMode" && (ulong)m.args[0] == p.actualClientId && (bool)m.args[1]);
                Assert.Contains(got, m => m.name == "ServerBows" && (bool)m.args[0] == on);
            }
            // Delivered here too, the sync changes nothing the host holds.
            Assert.Equal(Blocks.Stone, BlockWorld.Instance.DefAt(moon));
            Assert.Equal(7, Chests.Of(ship).Count[0]);
        }
        finally { Plugin.PlayerBows.Value = bows; Session.Stop(); }
    }

    [Fact]
    public void AJoinerGetsTheHostsRoofAndParrotSettingsAndEveryoneGetsAPlayersOptOut()
    {
        Session.Start();
        Session.Stop();
        // This player's config keeps parrots from its voice; it says so on starting the game.
        Plugin.ParrotVoiceOptOut.Value = true;
        var p = Session.Start();
        try
        {
            Assert.Contains(p.actualClientId, ParrotVoices.OptOuts);
            Assert.False(ParrotVoices.Allowed(p.actualClientId));
            foreach (bool on in new[] { false, true })
            {
                Plugin.DigShipRoof.Value = Plugin.ParrotMimicVoices.Value = on;
                Sync();
                Assert.Equal(on, ShipRoof.HostAllows);
                Assert.Equal(on, ParrotVoices.HostAllows);
            }
        }
        finally { Plugin.DigShipRoof.Value = Plugin.ParrotVoiceOptOut.Value = false; Plugin.ParrotMimicVoices.Value = true; Session.Stop(); }
    }
}
