/*
 * Exercises the loom and banners on a moon. A loom request sent straight to BlockNet stands in for
 * the loom screen, and a couple of steps let the host answer before the inventory is read. The
 * woven item carries a design id. BannerDesigns.Designs maps that id back to its spec text, and
 * BannerDesigns.Placed maps a standing banner's block key to the id, so the design can be followed
 * through placing and breaking.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// The loom weaves a patterned banner (at most six layers); it stands with its design and gives it back when broken.
public class BannersTests
{
    [Fact]
    public void AWovenBannerStandsWithItsDesignAndDropsItBack()
    {
        var p = MoonSteps.Moon();
        try
        {
            // The spec is built from a base of 14 and two layers, each a pattern name with a
            // number, and it must come back unchanged from the design table.
            string spec = BannerDesigns.Spec(14, new[] { ("stripe_center", 0), ("border", 4) });
            // What the loom screen asks for when its result is taken.
            BlockNet.RequestLoom(spec, 0);
            Session.Steps(2);
            var item = p.ItemSlots.OfType<BannerItem>().Single();
            Assert.Equal(spec, BannerDesigns.Designs[item.DesignId]);
            // The banner is switched into the hand and given a step, so the use below places it.
            p.SwitchToItemSlot(System.Array.IndexOf(p.ItemSlots, item));
            Session.Steps(1);

            MoonSteps.Use(p, MoonSteps.Top(MoonSteps.Spot(0, 0)));
            // The banner stands on the block it was used against, in the cell that Offset(1)
            // gives.
            var k = MoonSteps.Spot(0, 0).Offset(1);
            Assert.Equal(BannerDesigns.BlockKeyFor(14), MoonSteps.Def(k)?.Key);
            Assert.Equal(item.DesignId, BannerDesigns.Placed[k]);
            Assert.Equal(1, BlockWorld.Instance.Get(k).Data.Facing);

            // Breaking takes the block's HandTime. The dropped BannerItem is then the only one not
            // held, and it must keep the same design id.
            MoonSteps.Break(p, MoonSteps.At(k), MoonSteps.Def(k).HandTime);
            Assert.Null(MoonSteps.Def(k));
            Assert.Equal(item.DesignId, Object.FindObjectsOfType<BannerItem>().Single(b => !b.isHeld).DesignId);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void SevenLayersOrAnUnknownPatternWeaveNothing()
    {
        var p = MoonSteps.Moon();
        try
        {
            // Seven layers, one past the six allowed, and a pattern the designs do not know are
            // both refused, so after the steps no banner is in the inventory.
            BlockNet.RequestLoom(BannerDesigns.Spec(0, Enumerable.Repeat(("border", 1), 7)), 0);
            BlockNet.RequestLoom(BannerDesigns.Spec(0, new[] { ("creeper_face_of_doom", 1) }), 0);
            Session.Steps(2);
            Assert.Empty(p.ItemSlots.OfType<BannerItem>());
        }
        finally { Session.Stop(); }
    }
}
