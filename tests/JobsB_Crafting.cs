using System.Linq;
using LethalMinecraft;
using Xunit;

/// <summary>The crafting table's 3×3 grid and the crafter.</summary>
public class JobsB_Crafting
{
    [Fact]
    public void TableCraftGivesTheResultToThePlayer()
    {
        var p = Session.Start();
        try
        {
            var table = B.Put("crafting_table");
            B.Give("oak_planks", 2);
            B.Use(p, table);
            Assert.True(SlotScreen.AnyOpen);
            B.Click(0, 0);                          // the planks onto the cursor
            B.Click(10, 0, right: true);            // one plank in each of two cells, one above the other
            B.Click(10, 3, right: true);
            B.Click(11, 0);                         // the sticks onto the cursor
            B.Close();
            Assert.Equal(Crafting.Recipes.First(r => r.Result == "stick").Count, B.Has(p, "stick"));
            Assert.Equal(0, B.Has(p, "oak_planks"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AGridMatchingNoRecipeCraftsNothingAndGoesBackOnClose()
    {
        var p = Session.Start();
        try
        {
            var table = B.Put("crafting_table");
            B.Give("oak_planks", 2);
            B.Use(p, table);
            B.Click(0, 0);
            B.Click(10, 0, right: true);            // two planks corner to corner: no pattern
            B.Click(10, 8, right: true);
            B.Click(11, 0);
            B.Close();
            Assert.Equal(2, B.Has(p, "oak_planks"));
            Assert.Single(p.ItemSlots.Where(g => g != null));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnEmptiedBottleStaysBehindInTheGrid()
    {
        var p = Session.Start();
        try
        {
            var table = B.Put("crafting_table");
            B.Give("honey_bottle");
            B.Use(p, table);
            B.Click(0, 0); B.Click(10, 4);
            B.Click(11, 0, shift: true);            // the sugar straight into the inventory
            B.Close();                              // the bottle left in the grid comes back
            Assert.Equal(Crafting.Recipes.First(r => r.Result == "sugar" && r.Shapeless && r.Needs[0].ingredient == "honey_bottle").Count, B.Has(p, "sugar"));
            Assert.Equal(1, B.Has(p, CraftingUI.Remainder("honey_bottle")));
            Assert.Equal(0, B.Has(p, "honey_bottle"));
        }
        finally { Session.Stop(); }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheBowRecipeFollowsPlayerBows(bool on)
    {
        var p = B.StartWith(() => Plugin.PlayerBows.Value = on);
        try
        {
            var table = B.Put("crafting_table");
            B.Give("stick", 3);
            B.Give("string", 3);
            B.Use(p, table);
            B.Click(0, 0);
            foreach (int i in new[] { 1, 3, 7 }) B.Click(10, i, right: true);
            B.Click(0, 1);
            foreach (int i in new[] { 2, 5, 8 }) B.Click(10, i, right: true);
            B.Click(11, 0, shift: true);
            B.Close();
            Assert.Equal(on ? 1 : 0, B.Has(p, "bow"));
        }
        finally { Plugin.PlayerBows.Value = (bool)Plugin.PlayerBows.DefaultValue; Session.Stop(); }
    }

    [Fact]
    public void CrafterCraftsItsGridIntoTheChestInFrontOnAPulse()
    {
        var p = Session.Start();
        try
        {
            var crafter = B.Put("crafter", facing: 5);
            var chest = B.Put("chest", dx: 1);
            var lever = B.Put("lever", dx: -1);
            B.Give("oak_planks", 2);
            B.Use(p, crafter);
            B.Click(0, 0);
            B.Click(10, 0, right: true);
            B.Click(10, 3, right: true);
            B.Close();
            B.Use(p, lever);
            Session.Steps(10);
            var c = Chests.Of(chest);
            Assert.Equal("stick", c.Key[0]);
            Assert.Equal(Crafting.Recipes.First(r => r.Result == "stick").Count, c.Count[0]);
            Assert.All(Chests.Of(crafter).Count, n => Assert.Equal(0, n));
        }
        finally { Session.Stop(); }
    }
}
