using System.Linq;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// With DigShipRoof, the landed ship's roof digs out as plating, and the hole is kept ship-local when the ship leaves.
public class ShipRoofTests
{
    static (GameNetcodeStuff.PlayerControllerB, Vector3Int) OnTheRoof()
    {
        var p = MoonSteps.Moon();
        var hull = new GameObject("ShipInside") { layer = 8 };
        hull.transform.SetParent(StartOfRound.Instance.elevatorTransform, false);
        hull.AddComponent<MeshCollider>().sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
        // Around the room (top 5.3), its roof at 6.4.
        hull.transform.localPosition = new Vector3(1.4f, 2.9f, -6.7f);
        hull.transform.localScale = new Vector3(14f, 7f, 10f);
        p.transform.position = new Vector3(1.4f, 6.4f, -9f);
        MoonSteps.Hold(p, "iron_pickaxe");
        var cell = Ground.CellOf(new Vector3(1.6f, 6.2f, -7.6f));
        Session.LookAt(p, Ground.Center(cell) + Vector3.up * (MoonSteps.S * 0.45f));
        return (p, cell);
    }

    static void Dig(GameNetcodeStuff.PlayerControllerB p)
    {
        Mouse.current.leftButton.Press();
        Session.Steps(180);
        Mouse.current.leftButton.Release();
        Session.Steps(1);
    }

    [Fact]
    public void TheRoofDigsToPlatingAndTheHoleGoesWithTheShip()
    {
        Plugin.DigShipRoof.Value = true;
        var (p, cell) = OnTheRoof();
        try
        {
            Assert.Equal(Blocks.ShipPlating, Ground.MaterialOf(cell));
            Dig(p);
            Assert.True(Ground.IsDug(cell));
            Assert.Equal(1, MoonSteps.Loose("ship_plating"));
            StartOfRound.Instance.ShipLeave();
            var kept = ShipRoof.LocalCuts.Single(kv => kv.Key.EndsWith("ShipInside")).Value;
            // Kept in the ship's own space: the cell's box, wherever the ship goes.
            var box = kept.Last();
            var local = StartOfRound.Instance.elevatorTransform.InverseTransformPoint(Ground.Center(cell));
            Assert.True(local.x > box.Item1.x && local.x < box.Item2.x && local.y > box.Item1.y && local.y < box.Item2.y);
            // At the next landing the hole is still open.
            for (int i = 0; i < 61; i++) StandIn.Step(1f);
            Session.Land();
            Assert.False(Ground.IsUndugGround(Ground.KeyOf(cell)));
        }
        finally { Plugin.DigShipRoof.Value = false; ShipRoof.Clear(); Session.Stop(); }
    }

    [Fact]
    public void WithoutTheConfigTheRoofHolds()
    {
        var (p, cell) = OnTheRoof();
        try
        {
            Dig(p);
            Assert.False(Ground.IsDug(cell));
        }
        finally { Session.Stop(); }
    }
}
