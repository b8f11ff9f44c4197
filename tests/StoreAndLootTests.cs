/*
 * Covers how dye packs open and what ore blocks drop. Each test snapshots the existing objects of
 * a type before acting, then passes that snapshot to ItemSteps.Since to get only the new objects,
 * so objects left from setup aren't counted. Every test stops the session in finally.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// A dye pack left lying opens into two belt bags of dyes; mining an ore block drops ore scrap
// worth a roll in its range, and Q throws it.
public class StoreAndLootTests
{
    [Fact]
    public void ADroppedDyePackOpensIntoTwoBagsOfDyes()
    {
        var p = ItemSteps.Start();
        try
        {
            var old = Object.FindObjectsOfType<BeltBagItem>();
            ItemSteps.Give(p, DyePack.Key);
            Session.Action("Discard");
            Session.Steps(60 * 2);
            var bags = ItemSteps.Since(old);
            Assert.Equal(2, bags.Length);
            var dyes = bags.SelectMany(b => b.objectsInBag).Cast<StackItem>().ToList();
            // The sorted keys of the dyes in both bags must equal every colour's key, sorted, so
            // each colour appears once across the two bags, in any order.
            Assert.Equal(Dyes.Colors.Select(Dyes.Key).OrderBy(k => k), dyes.Select(d => d.ItemKey).OrderBy(k => k));
            Assert.All(dyes, d => Assert.Equal(DyePack.PerColor, d.Count));
            // Any dye pack still lying loose must already be despawning.
            Assert.DoesNotContain(ItemSteps.Loose(DyePack.Key), g => !((StackItem)g).Despawning);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ABoughtDyePackOpensIntoTwoBags()
    {
        ItemSteps.Start();
        try
        {
            var old = Object.FindObjectsOfType<BeltBagItem>();
            // Single proves the pack is listed exactly once among the terminal's buyable items.
            var pack = Assert.Single(Object.FindObjectOfType<Terminal>().buyableItemsList, i => i == ModItems.ByKey[DyePack.Key]);
            // Delivered as the dropship leaves a bought item: its prefab spawned in the ship.
            var ship = StartOfRound.Instance.elevatorTransform;
            Object.Instantiate(pack.spawnPrefab, ship.position, Quaternion.identity, ship).GetComponent<Unity.Netcode.NetworkObject>().Spawn();
            Session.Steps(60 * 2);
            Assert.Equal(2, ItemSteps.Since(old).Length);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ADyePackInHandStaysShut()
    {
        var p = ItemSteps.Start();
        try
        {
            int opened = DyePack.Opened;
            ItemSteps.Give(p, DyePack.Key);
            Session.Steps(60 * 3);
            // The Opened counter must stay unchanged and the player must still hold the one pack.
            Assert.Equal(opened, DyePack.Opened);
            Assert.Equal(1, ItemSteps.Count(p, DyePack.Key));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void MiningAnOreBlockDropsOreScrap()
    {
        var p = ItemSteps.Start();
        try
        {
            // Takes the first non-null block definition that drops scrap.
            var ore = Blocks.All.First(b => b != null && b.DropsScrap);
            ItemSteps.Give(p, "pickaxe");
            var k = ItemSteps.WallAhead(p, ore.Key, 2);
            var old = Object.FindObjectsOfType<OreScrapItem>();
            Mouse.current.leftButton.Press();
            // Holds the button until the block is gone, for at most 600 steps.
            for (int i = 0; i < 60 * 10 && BlockWorld.Instance.Has(k); i++) Session.Steps(1);
            Mouse.current.leftButton.Release();
            Session.Steps(3);
            var scrap = Assert.Single(ItemSteps.Since(old));
            // The item key's base must be scrap_ plus the block key; an ore keyed X gives scrap_X.
            Assert.Equal("scrap_" + ore.Key, ItemData.Base(Crafting.KeyOf(scrap)));
            // The value must fall within the block's range, both ends included.
            Assert.InRange(scrap.scrapValue, ore.ScrapValueMin, ore.ScrapValueMax);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void QThrowsOreScrapInHand()
    {
        var p = ItemSteps.Start();
        try
        {
            var ore = Blocks.All.First(b => b != null && b.DropsScrap);
            var scrap = ItemSteps.Give(p, "scrap_" + ore.Key);
            // Before the throw, the scrap must count as an item used with Q/E.
            Assert.True(p.equippedUsableItemQE);
            // Performs ItemInteract with -1, the value the test uses for Q.
            IngamePlayerSettings.Instance.playerInput.actions.FindAction("ItemInteract").Perform(-1f);
            Session.Steps(2);
            Assert.False(scrap.isHeld);
            Assert.DoesNotContain(scrap, p.ItemSlots);
        }
        finally { Session.Stop(); }
    }
}
