/*
 * Checks how items fill and move in the player's slots: giving stacks, hotbar keys, the scroll
 * wheel, loose stacks on the ground, picking up with Interact, and a stack's data surviving a
 * save. Counts collects the size of every stack holding the key, so assertions compare whole sets
 * of stacks. Tests start with ItemSteps.Start and always stop the session in finally.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Items given fill stacks before slots; number keys and the wheel pick the slot; loose stacks
// merge on the ground and are scooped up by a player standing by.
public class InventoryTests
{
    /// <summary>
    /// The counts are sorted ascending so slot order doesn't matter; for example, stacks of 64 and
    /// 6 compare as {6, 64}.
    /// </summary>
    static int[] Counts(GameNetcodeStuff.PlayerControllerB p, string key) =>
        p.ItemSlots.Where(x => x != null && ItemData.Is(Crafting.KeyOf(x), key)).Select(Crafting.CountOf).OrderBy(n => n).ToArray();

    [Fact]
    public void GivenItemsTopUpTheirStackBeforeTakingASlot()
    {
        var p = ItemSteps.Start();
        try
        {
            int max = Inventory.MaxStackOf("cobblestone");
            ItemSteps.Give(p, "cobblestone", max + 6);
            // Giving max + 6 fills one full stack and leaves 6 in a second; with a max of 64 that
            // gives {6, 64}.
            Assert.Equal(new[] { 6, max }, Counts(p, "cobblestone"));
            ItemSteps.Give(p, "cobblestone", 10);
            // The next 10 top up the partial stack to 16 instead of taking a new slot.
            Assert.Equal(new[] { 16, max }, Counts(p, "cobblestone"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ANumberKeyHoldsThatSlotButNotWithShift()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "stick");
            ItemSteps.Give(p, "torch");
            ItemSteps.Give(p, "bone");
            p.SwitchToItemSlot(0);
            Session.Steps(5);
            // Shift is held while the hotbar key for index 2 fires, and the held slot must stay
            // unchanged.
            Keyboard.current.shiftKey.Press();
            ModKeys.Hotbar[2].Perform();
            Session.Steps(2);
            Keyboard.current.shiftKey.Release();
            Assert.Equal(0, p.currentItemSlot);
            // Without shift the same key selects index 2, the third item given.
            ModKeys.Hotbar[2].Perform();
            Session.Steps(2);
            Assert.Equal(2, p.currentItemSlot);
            Assert.Equal("bone", Crafting.KeyOf(p.currentlyHeldObjectServer));
        }
        finally { Session.Stop(); }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheWheelMovesASlotPerNotchTheWayTheConfigSays(bool minecraftScroll)
    {
        var p = ItemSteps.Start();
        try
        {
            Plugin.MinecraftScroll.Value = minecraftScroll;
            p.SwitchToItemSlot(0);
            Session.Steps(5);
            Mouse.current.scroll.y.Set(240f);   // two notches up
            Session.Action("SwitchItem");
            // The scroll is reset so later frames read no further movement.
            Mouse.current.scroll.y.Set(0f);
            int n = p.ItemSlots.Length;
            // Starting from slot 0, the default moves forward to slot 2, while the Minecraft
            // setting moves back and wraps around to n - 2; with 8 slots that is slot 6.
            Assert.Equal(minecraftScroll ? n - 2 : 2, p.currentItemSlot);
        }
        finally { Session.Stop(); Plugin.MinecraftScroll.Value = false; }
    }

    [Fact]
    public void LooseStacksMergeAndAPlayerNearbyScoopsThemUp()
    {
        var p = ItemSteps.Start();
        try
        {
            var bone = ModItems.ByKey["bone"];
            // Both stacks spawn 6 units ahead of the player and half a unit apart, so they can
            // merge with each other before the player is involved.
            var far = p.transform.position + Vector3.forward * 6f;
            var a = (StackItem)ModItems.ServerSpawnStack(bone, 3, far);
            var b = (StackItem)ModItems.ServerSpawnStack(bone, 4, far + Vector3.right * 0.5f);
            Session.Steps(60);
            // A stack that merged away is either gone or Despawning, so both cases are filtered
            // out, leaving one survivor holding 3 + 4 = 7.
            var left = new[] { a, b }.Where(s => s != null && !s.Despawning).ToList();
            Assert.Equal(7, Assert.Single(left).Count);

            ItemSteps.Give(p, "bone", 2);
            // This stack spawns half a unit above the player and is scooped up, so the 2 already
            // held plus 5 make one slot of 7.
            ModItems.ServerSpawnStack(bone, 5, p.transform.position + Vector3.up * 0.5f);
            Session.Steps(60);
            Assert.Equal(new[] { 7 }, Counts(p, "bone"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ADroppedStackIsPickedUpAgainWithE()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, "cobblestone", 5);
            // Discard drops the held stack, and the 60 frames let it land before the player looks
            // at it.
            Session.Action("Discard");
            Session.Steps(60);
            var dropped = Assert.Single(ItemSteps.Loose("cobblestone"));
            Session.LookAt(p, dropped.transform.position);
            Session.Action("Interact");
            Session.Steps(2);
            Assert.Empty(ItemSteps.Loose("cobblestone"));
            Assert.Equal(new[] { 5 }, Counts(p, "cobblestone"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AStacksDataOutlivesTheSessionOnTheShip()
    {
        var p = ItemSteps.Start();
        string key;
        try
        {
            // The key combines the rocket with data registered on the server, so the round trip
            // through the save also checks that data.
            key = ItemData.With("firework_rocket", EnchSetsNet.ServerRegister("F:2;1,FF0000,,1,0"));
            ItemSteps.Give(p, key, 3);
            Session.Action("Discard");
            Session.Steps(2);
            // Saving after the drop writes the loose stack into the save.
            GameNetworkManager.Instance.SaveGame();
        }
        finally { Session.Stop(); }
        // Starting again loads that save.
        Session.Start();
        try
        {
            var back = Assert.Single(Object.FindObjectsOfType<StackItem>(), s => s.ItemKey == "firework_rocket");
            // The comparison uses Fireworks.Describe rather than raw key equality, so what must
            // survive is the described rocket.
            Assert.Equal(Fireworks.Describe(key), Fireworks.Describe(Crafting.KeyOf(back)));
            Assert.Equal(3, back.Count);
        }
        finally { Session.Stop(); }
    }
}
