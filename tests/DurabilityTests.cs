/*
 * Wears items through real play: a pickaxe breaking stone while the mouse is held, and damage
 * dealt to a player in armour, set either through BlockNet or put on from the hand. Item keys
 * carry the wear, which is read back through Durability, Armor, ArmorWear and ItemData.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Tools wear with each block broken and break at their last use; worn armour softens hits and
// wears with them.
public class DurabilityTests
{
    // Holds the break button on a stone block ahead until it goes.
    static void BreakStone(GameNetcodeStuff.PlayerControllerB p)
    {
        var k = ItemSteps.WallAhead(p, "stone", 2);
        Mouse.current.leftButton.Press();
        // Holds the button for at most 600 frames (ten seconds) and stops as soon as the block is
        // gone.
        for (int i = 0; i < 60 * 10 && BlockWorld.Instance.Has(k); i++) Session.Steps(1);
        Mouse.current.leftButton.Release();
        Session.Steps(2);
        Assert.False(BlockWorld.Instance.Has(k));
    }

    [Fact]
    public void BreakingABlockWearsThePickaxeOneUse()
    {
        var p = ItemSteps.Start();
        try
        {
            var pick = (ToolItem)ItemSteps.Give(p, "wooden_pickaxe");
            BreakStone(p);
            Assert.Equal(1, pick.Used);
            // The item key records the use as well: Durability.Of reports one use out of the
            // tool's maximum.
            Assert.Equal((1, pick.MaxUses), Durability.Of(Crafting.KeyOf(pick)));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void APickaxeBreaksAtItsLastUse()
    {
        var p = ItemSteps.Start();
        try
        {
            int max = ModItems.ByKey["wooden_pickaxe"].spawnPrefab.GetComponent<ToolItem>().MaxUses;
            // The pickaxe starts one use short of its maximum, so the next block broken is its
            // last.
            ItemSteps.Give(p, ItemData.With("wooden_pickaxe", Enchants.Data(max - 1, 0)));
            Assert.Equal(1, ItemSteps.Count(p, "wooden_pickaxe"));
            BreakStone(p);
            Assert.Equal(0, ItemSteps.Count(p, "wooden_pickaxe"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void WornArmourSoftensHitsAndWears()
    {
        var p = ItemSteps.Start();
        try
        {
            var worn = new string[] { null, null, null, "leather_boots" };
            // The array runs from head to feet, and only the last slot holds boots.
            BlockNet.RequestArmor(worn);
            Session.Steps(1);
            Assert.Equal("leather_boots", Armor.Of(p.actualClientId)[3]);
            int hp = p.health;
            p.DamagePlayer(50);
            // The damage is scaled by the protection factor for the boots' points and then
            // rounded; a factor of 0.9, for instance, turns 50 into 45.
            Assert.Equal(hp - Mathf.RoundToInt(50 * Enchants.ProtectionFactor(Armor.PointsOf(worn))), p.health);
            // Each 50-point hit wears the boots by 2.5 / 65ths of their life, a sixteenth at a time.
            for (int i = 0; i < 10; i++) { p.health = 100; p.DamagePlayer(50); }
            Assert.True(ArmorWear.Damage(Armor.Of(p.actualClientId)[3]) > 0);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void UsingAPieceInHandPutsItOnAndSwapsThePieceWornThere()
    {
        var p = ItemSteps.Start();
        try
        {
            Session.LookAt(p, p.gameplayCamera.transform.position + Vector3.up);
            ItemSteps.Give(p, "carved_pumpkin");
            ItemSteps.Use(1);
            Assert.True(PumpkinBlur.Showing);
            ItemSteps.Give(p, "iron_chestplate");
            ItemSteps.Use(1);
            // The pumpkin went to the head slot and the chestplate to the chest slot, and both
            // left the inventory.
            Assert.Equal(new[] { "carved_pumpkin", "iron_chestplate", null, null }, Armor.Local.Select(ItemData.Base));
            Assert.Equal(0, ItemSteps.Count(p, "carved_pumpkin") + ItemSteps.Count(p, "iron_chestplate"));
            int hp = p.health;
            p.DamagePlayer(50);
            Assert.Equal(hp - Mathf.RoundToInt(50 * Enchants.ProtectionFactor(Armor.Defs["iron_chestplate"].Points)), p.health);
            ItemSteps.Give(p, "diamond_chestplate");
            // Using a piece for a slot that is already filled puts it on and hands back the piece
            // it replaced.
            ItemSteps.Use(1);
            Assert.Equal("diamond_chestplate", ItemData.Base(Armor.Local[1]));
            Assert.Equal("iron_chestplate", ItemData.Base(Crafting.KeyOf(p.currentlyHeldObjectServer)));
        }
        finally { Session.Stop(); }
    }
}
