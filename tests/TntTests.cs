using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Lit TNT blows a crater after its fuse and hurts players by how much of them the blast sees.
public class TntTests
{
    static BlockKey LightTnt(GameNetcodeStuff.PlayerControllerB p)
    {
        var tnt = MoonSteps.Place(p, "tnt");
        Assert.Equal(Blocks.TNT, MoonSteps.Def(tnt));
        MoonSteps.Hold(p, "flint_and_steel");
        MoonSteps.Use(p, MoonSteps.At(tnt));
        Assert.Null(MoonSteps.Def(tnt));
        return tnt;
    }

    [Fact]
    public void LitTntBlowsACraterAfterItsFuseAndHurtsAnOpenPlayer()
    {
        var p = MoonSteps.Moon();
        try
        {
            var under = MoonSteps.Spot(0, 0).Pos;
            p.transform.position = MoonSteps.At(LightTnt(p)) + new Vector3(-4f * MoonSteps.S, -MoonSteps.S * 0.5f, 0f);
            // Not before the 80-tick (4 s) fuse runs out.
            Session.Steps(200);
            Assert.True(Ground.IsSolidCell(under));
            int hp = p.health;
            Session.Steps(60);
            Assert.False(Ground.IsSolidCell(under));
            Assert.False(Ground.IsSolidCell(under + new Vector3Int(2, 0, 0)));
            // Cells beyond the blast's 3.6 blocks stay.
            Assert.True(Ground.IsSolidCell(under + new Vector3Int(5, 0, 0)));
            Assert.True(p.health < hp || p.isPlayerDead);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void APlayerBehindAWallTakesNothing()
    {
        var p = MoonSteps.Moon();
        try
        {
            var tnt = LightTnt(p);
            // A three-high wall five blocks out, the player right behind it.
            BlockNet.ServerBroadcastOps(Enumerable.Range(-1, 3).Select(y => Op.Set(tnt.Offset(new Vector3Int(-5, y, 0)), new BlockData(Blocks.Stone.Id, 0, 0))).ToList());
            p.transform.position = MoonSteps.At(tnt) + new Vector3(-6f * MoonSteps.S, -MoonSteps.S * 0.5f, 0f);
            int hp = p.health;
            Session.Steps(300);
            Assert.False(Ground.IsSolidCell(MoonSteps.Spot(0, 0).Pos));
            Assert.Equal(hp, p.health);
        }
        finally { Session.Stop(); }
    }
}
