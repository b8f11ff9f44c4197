/*
 * Each test gives a bucket, sets a block a few units ahead with WallAhead, uses the item for two
 * steps and counts the bucket kinds in the inventory. The block world is then checked for the
 * water that was taken up or poured.
 */
using LethalMinecraft;
using UnityEngine;
using Xunit;

// An empty bucket takes up a water source, a full one pours it against a block, and [E] with
// an empty bucket on a cow milks it.
public class BucketsTests
{
    [Fact]
    public void AnEmptyBucketTakesUpAWaterSource()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "bucket");
            var k = ItemSteps.WallAhead(p, "water", 2);
            ItemSteps.Use(2);
            // The source block is gone, and the empty bucket was swapped for a water bucket rather
            // than added to.
            Assert.False(BlockWorld.Instance.Has(k));
            Assert.Equal(1, ItemSteps.Count(p, "water_bucket"));
            Assert.Equal(0, ItemSteps.Count(p, "bucket"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void FlowingWaterIsNotTakenUp()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "bucket");
            var k = ItemSteps.WallAhead(p, "water", 2);
            // The water is set again with a third field of 3. The test treats this as flowing
            // water, which must stay in place and leave the bucket empty.
            BlockWorld.Instance.Apply(Op.Set(k, new BlockData(Blocks.Water.Id, 0, 3)));
            ItemSteps.Use(2);
            Assert.True(BlockWorld.Instance.Has(k));
            Assert.Equal(1, ItemSteps.Count(p, "bucket"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AFullBucketPoursAgainstTheFaceAimedAt()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "water_bucket");
            var k = ItemSteps.WallAhead(p, "stone", 3);
            ItemSteps.Use(2);
            // The face toward the player is -z.
            Assert.Equal(Blocks.Water, BlockWorld.Instance.DefAt(k.Offset(new Vector3Int(0, 0, -1))));
            // Pouring turns the water bucket back into an empty one.
            Assert.Equal(1, ItemSteps.Count(p, "bucket"));
            Assert.Equal(0, ItemSteps.Count(p, "water_bucket"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void InteractingWithACowHoldingAnEmptyBucketMilksIt()
    {
        var p = ItemSteps.Start();
        try
        {
            var cow = ItemSteps.Mob(p, CowAI.Type, 2);
            ItemSteps.Give(p, "bucket");
            // Looking half a unit above the cow's position puts the cow under the aim for
            // Interact.
            Session.LookAt(p, cow.transform.position + Vector3.up * 0.5f);
            Session.Action("Interact");
            Session.Steps(2);
            Assert.Equal(1, ItemSteps.Count(p, "milk_bucket"));
            Assert.Equal(0, ItemSteps.Count(p, "bucket"));
        }
        finally { Session.Stop(); }
    }
}
