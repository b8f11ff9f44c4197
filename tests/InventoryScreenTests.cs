/*
 * Opens the inventory screen with ModKeys.Inventory in survival and crafts in its 2x2 grid through
 * StationSteps clicks. It then switches to creative with a chat command and checks CreativeUI's
 * private open field by reflection.
 */
using LethalMinecraft;
using Xunit;

// The inventory key opens the player's own 2x2 crafting grid, or the creative tabs in creative.
public class InventoryScreenTests
{
    [Fact]
    public void InventoryKeyCraftsInTheTwoByTwoGridAndOpensTheTabsInCreative()
    {
        var p = Session.Start();
        try
        {
            StationSteps.Give("oak_planks", 4);
            Session.Steps(15);
            ModKeys.Inventory.Perform();
            Session.Steps(1);
            Assert.True(SlotScreen.AnyOpen);
            StationSteps.Click(0, 0);
            // The planks are picked up as one stack, and each right-click drops one plank into one
            // of the four grid slots.
            for (int i = 0; i < 4; i++) StationSteps.Click(10, i, right: true);
            // Clicking the result slot crafts the table and consumes the four planks.
            StationSteps.Click(11, 0);
            StationSteps.Close();
            Assert.Equal(1, StationSteps.Has(p, "crafting_table"));
            Assert.Equal(0, StationSteps.Has(p, "oak_planks"));

            HUDManager.Instance.AddTextToChatServerRpc("/gamemode creative", 0);
            Session.Steps(15);
            ModKeys.Inventory.Perform();
            Session.Steps(1);
            // The open flag is private, so HarmonyLib's Traverse is used to read it.
            Assert.True(HarmonyLib.Traverse.Create(CreativeUI.Instance).Field("open").GetValue<bool>());
        }
        finally { Session.Stop(); }
    }
}
