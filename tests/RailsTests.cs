using LethalMinecraft;
using UnityEngine;
using Xunit;

// Rails join up and curve at corners; a cart goes on a rail, [E] gets in, crouching gets out, the rider pushes it along.
public class RailsTests
{
    [Fact]
    public void RailsCurveAtACorner()
    {
        var p = MoonSteps.Moon();
        try
        {
            var a = MoonSteps.Place(p, "rail");
            MoonSteps.Place(p, "rail", -1);
            Assert.Equal(Rails.EW, BlockWorld.Instance.Get(a).Data.State & 15);
            MoonSteps.Place(p, "rail", 0, -1);
            // Links west and south: the corner rail bends from one to the other.
            Assert.Equal(Rails.SW, BlockWorld.Instance.Get(a).Data.State & 15);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ACartGoesOnARailOnlyAndCanBeRidden()
    {
        var p = MoonSteps.Moon();
        try
        {
            var cart = MoonSteps.Hold(p, "minecart");
            MoonSteps.Use(p, MoonSteps.Top(MoonSteps.Spot(0, 0)));
            Assert.Null(Object.FindObjectOfType<MinecartAI>());
            Assert.Same(cart, p.currentlyHeldObjectServer);

            var rail = MoonSteps.Place(p, "rail");
            MoonSteps.Hold(p, "minecart");
            MoonSteps.Use(p, MoonSteps.At(rail));
            var mc = Object.FindObjectOfType<MinecartAI>();
            Assert.NotNull(mc);
            Session.Steps(5);

            Session.LookAt(p, mc.transform.position + Vector3.up * 0.2f);
            Session.Action("Interact");
            Session.Steps(2);
            Assert.Same(mc, CartRiding.Cart);
            Assert.Equal(p.actualClientId, mc.Rider);
            Session.Action("Crouch");
            Session.Steps(2);
            Assert.Null(CartRiding.Cart);
            Assert.Equal(MinecartAI.NoRider, mc.Rider);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ARiddenCartRollsRoundACurveAsTheRiderPushesAndStopsAtTheEnd()
    {
        var p = MoonSteps.Moon();
        try
        {
            // A line running east that bends south at its end, toward the player.
            for (int x = -2; x <= 1; x++) MoonSteps.Place(p, "rail", x);
            MoonSteps.Place(p, "rail", 1, -1);
            var end = MoonSteps.Place(p, "rail", 1, -2);
            MoonSteps.Hold(p, "minecart");
            MoonSteps.Use(p, MoonSteps.At(MoonSteps.Spot(-1, 0).Offset(1)));
            var mc = Object.FindObjectOfType<MinecartAI>();
            Session.LookAt(p, mc.transform.position + Vector3.up * 0.2f);
            Session.Action("Interact");
            Session.Steps(2);

            // W held for 1.5 s while looking east along the track, then let go.
            Session.LookAt(p, p.gameplayCamera.transform.position + Vector3.right);
            var move = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move");
            move.Perform(new Vector2(0f, 1f));
            Session.Steps(90);
            move.Cancel();
            Session.Steps(240);
            Assert.Equal(end, mc.cell);
            Assert.Equal(0f, mc.Speed);
            Assert.True(Vector3.Distance(mc.transform.position + Vector3.up * 0.25f, p.transform.position) < 0.01f);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void APoweredRailKicksACartOffAwayFromTheBlockBesideIt()
    {
        var p = MoonSteps.Moon();
        try
        {
            MoonSteps.Place(p, "stone", -3);
            var powered = MoonSteps.Place(p, "powered_rail", -2);
            for (int x = -1; x <= 1; x++) MoonSteps.Place(p, "rail", x);
            MoonSteps.Hold(p, "minecart");
            MoonSteps.Use(p, MoonSteps.At(powered));
            var mc = Object.FindObjectOfType<MinecartAI>();
            Session.Steps(30);
            Assert.Equal(powered, mc.cell);
            // A redstone block beside it powers the rail: the cart goes off east, away from the stone.
            MoonSteps.Place(p, "redstone_block", -2, -1);
            Session.Steps(30);
            Assert.True(mc.cell.Pos.x > powered.Pos.x);
        }
        finally { Session.Stop(); }
    }
}
