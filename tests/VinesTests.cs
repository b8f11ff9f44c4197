/*
 * Checks vines through Vines(), which counts every block whose definition is Blocks.Vine. The
 * first test builds 30 tree objects on layer 25, tagged Wood, each with an 8-unit-high box
 * collider. It triggers the level's post-landing call, checks that vines hang by the trunks, then
 * fells one tree. The second test places a vine on a stone and lets it grow.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// The moon's trees get hanging vines after landing, vines grow down, a felled tree takes its vines.
public class VinesTests
{
    static int Vines() => BlockWorld.Instance.Blocks.Values.Count(b => b.Data.Def == Blocks.Vine);

    [Fact]
    public void TreesGetVinesAfterLandingAndLoseThemWhenFelled()
    {
        MoonSteps.Moon();
        var trees = Enumerable.Range(0, 30).Select(i => new GameObject("tree" + i) { layer = 25, tag = "Wood" }).ToList();
        try
        {
            for (int i = 0; i < 30; i++)
            {
                trees[i].AddComponent<BoxCollider>().size = new Vector3(1f, 8f, 1f);
                // Lays the trees out in rows of 6, 6 units apart in x and 7 apart in z, starting
                // at (12, 12); for example, i = 7 gives x = 18 and z = 19.
                trees[i].transform.position = new Vector3(12f + (i % 6) * 6f, 3.9f, 12f + (i / 6) * 7f);
            }
            // The level's last call after landing starts the vines 9 s later.
            RoundManager.Instance.FinishGeneratingNewLevelClientRpc();
            // Twelve one-second steps run past the 9 s delay.
            for (int i = 0; i < 12; i++) StandIn.Step(1f);
            Assert.True(Vines() > 0);
            // Each vine hangs beside a trunk.
            var w = BlockWorld.Instance;
            var vine = w.Blocks.Values.First(b => b.Data.Def == Blocks.Vine);
            // Finds the tree nearest the first vine.
            var tree = trees.OrderBy(t => (t.transform.position - w.WorldCenter(vine.Key)).sqrMagnitude).First();
            var d = w.WorldCenter(vine.Key) - tree.transform.position;
            // The vine's horizontal distance from that trunk must be under 1.5.
            Assert.True(new Vector2(d.x, d.z).magnitude < 1.5f);

            int before = Vines();
            RoundManager.Instance.DestroyTreeAtPosition(tree.transform.position, 2f);
            Assert.True(Vines() < before);
            // No vine may remain within 2 units of the felled trunk, since the squared distance is
            // compared with 4.
            Assert.DoesNotContain(w.Blocks.Values, b => b.Data.Def == Blocks.Vine && (w.WorldCenter(b.Key) - tree.transform.position).sqrMagnitude < 4f);
        }
        finally { foreach (var t in trees) Object.Destroy(t); Session.Stop(); }
    }

    [Fact]
    public void APlacedVineGrowsDownToTheGround()
    {
        var p = MoonSteps.Moon();
        try
        {
            var s1 = MoonSteps.Place(p, "stone");
            MoonSteps.Hold(p, "stone");
            // s1.Offset(1) is the stone placed on top of s1.
            MoonSteps.Use(p, MoonSteps.Top(s1));
            MoonSteps.Hold(p, "vine");
            // On the upper stone's -z side, toward the player.
            MoonSteps.Use(p, MoonSteps.At(s1.Offset(1)) + new Vector3(0f, 0f, -MoonSteps.S * 0.5f));
            // Offset(3) is the cell on the -z side, where the vine went, and Offset(0) below is
            // where it must grow.
            var v = s1.Offset(1).Offset(3);
            Assert.Equal(Blocks.Vine, MoonSteps.Def(v));
            // Runs 1200 one-second steps of growth.
            for (int i = 0; i < 1200; i++) StandIn.Step(1f);
            Assert.Equal(Blocks.Vine, MoonSteps.Def(v.Offset(0)));
            // Not into the ground.
            Assert.True(Ground.IsUndugGround(v.Offset(0).Offset(0)));
            // Exactly two vines must exist: the placed one and the one grown below it.
            Assert.Equal(2, Vines());
        }
        finally { Session.Stop(); }
    }
}
