/*
 * Crafts through StationSteps clicks. Section 0 is the inventory, 10 is the grid with cells 0 to 8
 * numbered row by row, and 11 is the result; a right click drops one item from the cursor.
 * Expected counts come from Crafting.Recipes, so the tests follow the recipe table rather than
 * fixed numbers. The crafter test instead fills the grid, powers it with a lever and reads the
 * chest.
 */
using System.Linq;
using LethalMinecraft;
using Xunit;

/// <summary>The crafting table's 3×3 grid and the crafter.</summary>
public class CraftingTests
{
    [Fact]
    public void TableCraftGivesTheResultToThePlayer()
    {
        var p = Session.Start();
        try
        {
            var table = StationSteps.Put("crafting_table");
            StationSteps.Give("oak_planks", 2);
            StationSteps.Use(p, table);
            Assert.True(SlotScreen.AnyOpen);
            StationSteps.Click(0, 0);                          // the planks onto the cursor
            StationSteps.Click(10, 0, right: true);            // one plank in each of two cells, one above the other
            StationSteps.Click(10, 3, right: true);
            StationSteps.Click(11, 0);                         // the sticks onto the cursor
            StationSteps.Close();
            // The stick count is the count of the first recipe whose result is stick.
            Assert.Equal(Crafting.Recipes.First(r => r.Result == "stick").Count, StationSteps.Has(p, "stick"));
            Assert.Equal(0, StationSteps.Has(p, "oak_planks"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AGridMatchingNoRecipeCraftsNothingAndGoesBackOnClose()
    {
        var p = Session.Start();
        try
        {
            var table = StationSteps.Put("crafting_table");
            StationSteps.Give("oak_planks", 2);
            StationSteps.Use(p, table);
            StationSteps.Click(0, 0);
            StationSteps.Click(10, 0, right: true);            // two planks corner to corner: no pattern
            // Cells 0 and 8 are opposite corners. Clicking the result takes nothing, and closing
            // returns both planks as one stack, which is the only filled slot.
            StationSteps.Click(10, 8, right: true);
            StationSteps.Click(11, 0);
            StationSteps.Close();
            Assert.Equal(2, StationSteps.Has(p, "oak_planks"));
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
            var table = StationSteps.Put("crafting_table");
            StationSteps.Give("honey_bottle");
            StationSteps.Use(p, table);
            StationSteps.Click(0, 0); StationSteps.Click(10, 4);
            // The honey bottle in the centre cell, 4, matches the shapeless sugar recipe.
            StationSteps.Click(11, 0, shift: true);            // the sugar straight into the inventory
            StationSteps.Close();                              // the bottle left in the grid comes back
            Assert.Equal(Crafting.Recipes.First(r => r.Result == "sugar" && r.Shapeless && r.Needs[0].ingredient == "honey_bottle").Count, StationSteps.Has(p, "sugar"));
            // CraftingUI.Remainder names what the emptied bottle leaves, and closing returns it to
            // the inventory.
            Assert.Equal(1, StationSteps.Has(p, CraftingUI.Remainder("honey_bottle")));
            Assert.Equal(0, StationSteps.Has(p, "honey_bottle"));
        }
        finally { Session.Stop(); }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheBowRecipeFollowsPlayerBows(bool on)
    {
        // StartWith sets the config before the session starts, so the session begins with bows set
        // as the test asks.
        var p = StationSteps.StartWith(() => Plugin.PlayerBows.Value = on);
        try
        {
            var table = StationSteps.Put("crafting_table");
            StationSteps.Give("stick", 3);
            StationSteps.Give("string", 3);
            StationSteps.Use(p, table);
            StationSteps.Click(0, 0);
            // Sticks go one each into cells 1, 3 and 7, and string goes into cells 2, 5 and 8.
            foreach (int i in new[] { 1, 3, 7 }) StationSteps.Click(10, i, right: true);
            StationSteps.Click(0, 1);
            foreach (int i in new[] { 2, 5, 8 }) StationSteps.Click(10, i, right: true);
            StationSteps.Click(11, 0, shift: true);
            StationSteps.Close();
            Assert.Equal(on ? 1 : 0, StationSteps.Has(p, "bow"));
        }
        finally { Plugin.PlayerBows.Value = (bool)Plugin.PlayerBows.DefaultValue; Session.Stop(); }
    }

    [Fact]
    public void CrafterCraftsItsGridIntoTheChestInFrontOnAPulse()
    {
        var p = Session.Start();
        try
        {
            // The crafter faces 5, with the chest one block along x and the lever one block the
            // other way. The test expects the chest to receive the crafter's output.
            var crafter = StationSteps.Put("crafter", facing: 5);
            var chest = StationSteps.Put("chest", dx: 1);
            var lever = StationSteps.Put("lever", dx: -1);
            StationSteps.Give("oak_planks", 2);
            StationSteps.Use(p, crafter);
            StationSteps.Click(0, 0);
            StationSteps.Click(10, 0, right: true);
            StationSteps.Click(10, 3, right: true);
            StationSteps.Close();
            // Using the lever powers the crafter, and ten steps let it craft and pass on the
            // result.
            StationSteps.Use(p, lever);
            Session.Steps(10);
            var c = Chests.Of(chest);
            Assert.Equal("stick", c.Key[0]);
            Assert.Equal(Crafting.Recipes.First(r => r.Result == "stick").Count, c.Count[0]);
            // Every grid count of the crafter is zero, so the whole pattern was used up.
            Assert.All(Chests.Of(crafter).Count, n => Assert.Equal(0, n));
        }
        finally { Session.Stop(); }
    }
}
