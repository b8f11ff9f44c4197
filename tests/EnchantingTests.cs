/*
 * Places an enchanting table through StationSteps, fills its item and lapis slots by clicking, and
 * picks offers by row. It then reads back the item's enchantments, the levels spent and the lapis
 * left after the screen closes. The bookshelf theory sets a ring of shelves around the table,
 * optionally walls them off, and parses the top offer's level cost from its tooltip.
 */
using LethalMinecraft;
using Xunit;

/// <summary>The enchanting table.</summary>
public class EnchantingTests
{
    [Fact]
    public void TableEnchantsTheItemForLapisAndLevels()
    {
        var p = Session.Start();
        try
        {
            var table = StationSteps.Put("enchanting_table");
            StationSteps.Give("iron_pickaxe");
            StationSteps.Give("lapis_lazuli", 3);
            // Grants enough XP for 30 levels. The level is read back after a frame so the levels
            // spent can be measured.
            BlockNet.ServerXp(p.actualClientId, Survival.TotalFor(30));
            Session.Steps(1);
            int levels = Survival.LevelFor(Survival.XpTotal);
            StationSteps.Use(p, table);
            StationSteps.Click(0, 0); StationSteps.Click(10, 0);          // the pickaxe into the item slot
            StationSteps.Click(0, 1); StationSteps.Click(11, 0);          // the lapis beside it
            // Tries row 2, the top offer, first and then the lower rows.
            for (int row = 2; row >= 0; row--) StationSteps.Click(12, row);
            StationSteps.Close();
            string pick = StationSteps.Key(p, "iron_pickaxe");
            Assert.True(Enchants.Any(Enchants.EnchOf(ItemData.Of(pick))));
            int spent = levels - Survival.LevelFor(Survival.XpTotal);
            Assert.InRange(spent, 1, 3);
            // The lapis spent equals the levels spent, so 3 - spent pieces remain.
            Assert.Equal(3 - spent, StationSteps.Has(p, "lapis_lazuli"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void WithoutLevelsNothingIsEnchantedAndItAllGoesBack()
    {
        var p = Session.Start();
        try
        {
            var table = StationSteps.Put("enchanting_table");
            StationSteps.Give("iron_pickaxe");
            StationSteps.Give("lapis_lazuli", 3);
            Survival.XpTotal = 0;                   // a player with no levels
            StationSteps.Use(p, table);
            StationSteps.Click(0, 0); StationSteps.Click(10, 0);
            StationSteps.Click(0, 1); StationSteps.Click(11, 0);
            for (int row = 2; row >= 0; row--) StationSteps.Click(12, row);
            StationSteps.Close();
            Assert.False(Enchants.Any(Enchants.EnchOf(ItemData.Of(StationSteps.Key(p, "iron_pickaxe")))));
            // With no levels no offer is taken, and closing the screen returns all three lapis.
            Assert.Equal(3, StationSteps.Has(p, "lapis_lazuli"));
        }
        finally { Session.Stop(); }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BookshelvesTwoOutRaiseTheTopOfferUnlessSomethingStandsBetween(bool blocked)
    {
        var p = Session.Start();
        try
        {
            var table = StationSteps.Put("enchanting_table", dz: 1);
            // Fifteen shelves two out around it, the one in front left open to reach the table.
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                {
                    // Keeps only the ring at distance two, which has 16 cells, and leaves out the
                    // front gap at (0, -2), giving fifteen shelves.
                    if ((System.Math.Abs(dx) != 2 && System.Math.Abs(dz) != 2) || (dx == 0 && dz == -2)) continue;
                    StationSteps.Put("bookshelf", dx, 0, 1 + dz);
                    // Integer division halves the offset toward zero, so the stone lands between
                    // the shelf and the table: the shelf at (2, 1) gets one at (1, 0). Shelves in
                    // the front row, where dz = -2, get none.
                    if (blocked && dz > -2) StationSteps.Put("stone", dx / 2, 0, 1 + dz / 2);
                }
            StationSteps.Give("iron_pickaxe");
            StationSteps.Use(p, table);
            StationSteps.Click(0, 0); StationSteps.Click(10, 0);
            var tip = StationSteps.Hover(12, 2);
            // Reads N from the tooltip's "needs level N".
            int needs = int.Parse(System.Text.RegularExpressions.Regex.Match(tip, @"needs level (\d+)").Groups[1].Value);
            // Fifteen shelves put the top row at twice their number; walled off, only the four
            // in the open front row power it, which keeps the top row well under that.
            if (blocked) Assert.True(needs < 30, tip); else Assert.True(needs >= 30, tip);
            StationSteps.Close();
        }
        finally { Session.Stop(); }
    }
}
