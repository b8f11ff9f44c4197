using LethalMinecraft;
using Xunit;

// The inventory key opens the player's own 2x2 crafting grid, or the creative tabs in creative.
public class JobsB_Inventory
{
    [Fact]
    public void InventoryKeyCraftsInTheTwoByTwoGridAndOpensTheTabsInCreative()
    {
        var p = Session.Start();
        try
        {
            B.Give("oak_planks", 4);
            Session.Steps(15);
            ModKeys.Inventory.Perform();
            Session.Steps(1);
            Assert.True(SlotScreen.AnyOpen);
            B.Click(0, 0);
            for (int i = 0; i < 4; i++) B.Click(10, i, right: true);
            B.Click(11, 0);
            B.Close();
            Assert.Equal(1, B.Has(p, "crafting_table"));
            Assert.Equal(0, B.Has(p, "oak_planks"));

            HUDManager.Instance.AddTextToChatServerRpc("/gamemode creative", 0);
            Session.Steps(15);
            ModKeys.Inventory.Perform();
            Session.Steps(1);
            Assert.True(HarmonyLib.Traverse.Create(CreativeUI.Instance).Field("open").GetValue<bool>());
        }
        finally { Session.Stop(); }
    }
}
