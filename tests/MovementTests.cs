/*
 * Checks movement helpers on a moon: the controller's stepOffset near stairs, freeing a player
 * buried in stone, and MoonWater depth from a water QuicksandTrigger, which decides whether a
 * bucket fills.
 */
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Stairs and slabs ahead raise the step height; a player stuck in blocks is set free; the moon's water has depth (a bucket fills there).
public class MovementTests
{
    [Fact]
    public void StairsAheadRaiseTheStepAndItComesBackDown()
    {
        var p = MoonSteps.Moon();
        try
        {
            // The normal step offset is saved so the test can check that it comes back.
            float normal = p.thisController.stepOffset;
            Assert.Equal(BlockShape.Stairs, MoonSteps.Def(MoonSteps.Place(p, "oak_stairs", 0, -1))?.Shape);
            // The player is turned to face +Z, toward the stairs.
            p.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            Session.Steps(10);
            // The raised step is half a block plus 0.08.
            Assert.Equal(MoonSteps.S * 0.5f + 0.08f, p.thisController.stepOffset, 3);
            // Moving 6 units sideways leaves the stairs behind.
            p.transform.position += new Vector3(-6f, 0f, 0f);
            Session.Steps(10);
            Assert.Equal(normal, p.thisController.stepOffset, 3);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void APlayerStuckInABlockIsSetFree()
    {
        var p = MoonSteps.Moon();
        try
        {
            var cell = Ground.KeyOf(MoonSteps.Cell(p.transform.position + Vector3.up * 0.2f));
            // Stone is set in the cell holding the player's body, 0.2 above the feet.
            BlockNet.ServerBroadcastOp(Op.Set(cell, new BlockData(Blocks.Stone.Id, 0, 0)));
            var at = p.transform.position;
            // Pushing forward without getting anywhere (the engine would hold the body in the stone).
            p.disableMoveInput = true;
            var move = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move");
            move.SetValue(Vector2.up);
            Session.Steps(60);
            // After the first 60 frames the player has not moved.
            Assert.Equal(at, p.transform.position);
            // After another 60 frames the stuck player has been moved out.
            Session.Steps(60);
            move.SetValue(Vector2.zero);
            Assert.NotEqual(at, p.transform.position);
            // The new position must fit the body with a 0.03 margin.
            Assert.True(Commands.BodyFits(p.transform.position, p, 0.03f));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ABucketFillsInTheMoonsWaterButNotOnDryGround()
    {
        var p = MoonSteps.Moon();
        var pond = new GameObject("Pond");
        try
        {
            var bucket = MoonSteps.Hold(p, "bucket");
            // On dry ground the bucket stays the held item, unchanged.
            MoonSteps.Use(p, MoonSteps.Top(MoonSteps.Spot(0, 0)));
            Assert.Same(bucket, p.currentlyHeldObjectServer);

            var box = pond.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // The trigger is 3 by 3 and 1 high, placed 0.4 above the top of the spot.
            box.size = new Vector3(3f, 1f, 3f);
            pond.AddComponent<QuicksandTrigger>().isWater = true;
            pond.transform.position = MoonSteps.Top(MoonSteps.Spot(0, 0)) + new Vector3(0f, 0.4f, 0f);
            // Six one-second steps pass so the pond registers before its depth is read.
            for (int i = 0; i < 6; i++) StandIn.Step(1f);
            Assert.True(MoonWater.Depth(pond.transform.position) > 0f);
            MoonSteps.Use(p, MoonSteps.Top(MoonSteps.Spot(0, 0)));
            // The water bucket is looked for in every slot, not only as the held item.
            Assert.Contains(p.ItemSlots, g => MoonSteps.Type(g) == "water_bucket");
        }
        finally { Object.Destroy(pond); Session.Stop(); }
    }
}
