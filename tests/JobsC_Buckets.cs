using LethalMinecraft;
using UnityEngine;
using Xunit;

// An empty bucket takes up a water source, a full one pours it against a block, and [E] with
// an empty bucket on a cow milks it.
public class JobsC_Buckets
{
    [Fact]
    public void AnEmptyBucketTakesUpAWaterSource()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, "bucket");
            var k = JobsC.WallAhead(p, "water", 2);
            JobsC.Use(2);
            Assert.False(BlockWorld.Instance.Has(k));
            Assert.Equal(1, JobsC.Count(p, "water_bucket"));
            Assert.Equal(0, JobsC.Count(p, "bucket"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void FlowingWaterIsNotTakenUp()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, "bucket");
            var k = JobsC.WallAhead(p, "water", 2);
            BlockWorld.Instance.Apply(Op.Set(k, new BlockData(Blocks.Water.Id, 0, 3)));
            JobsC.Use(2);
            Assert.True(BlockWorld.Instance.Has(k));
            Assert.Equal(1, JobsC.Count(p, "bucket"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AFullBucketPoursAgainstTheFaceAimedAt()
    {
        var p = JobsC.Start();
        try
        {
            JobsC.Give(p, "water_bucket");
            var k = JobsC.WallAhead(p, "stone", 3);
            JobsC.Use(2);
            // The face toward the player is -z.
            Assert.Equal(Blocks.Water, BlockWorld.Instance.DefAt(k.Offset(new Vector3Int(0, 0, -1))));
            Assert.Equal(1, JobsC.Count(p, "bucket"));
            Assert.Equal(0, JobsC.Count(p, "water_bucket"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void InteractingWithACowHoldingAnEmptyBucketMilksIt()
    {
        var p = JobsC.Start();
        try
        {
            var cow = JobsC.Mob(p, CowAI.Type, 2);
            JobsC.Give(p, "bucket");
            Session.LookAt(p, cow.transform.position + Vector3.up * 0.5f);
            Session.Action("Interact");
            Session.Steps(2);
            Assert.Equal(1, JobsC.Count(p, "milk_bucket"));
            Assert.Equal(0, JobsC.Count(p, "bucket"));
        }
        finally { Session.Stop(); }
    }
}
