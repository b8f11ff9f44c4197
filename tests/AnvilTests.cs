/*
 * Drives a host session through the anvil's slot screen and through falling anvils. StationSteps
 * clicks move stacks, where the first index picks a section of the open screen and 0 is the
 * player's inventory. Each test then checks the inventory, item damage, item names or the world's
 * blocks. A falling anvil is set directly with a broadcast block op and is settled by marking
 * gravity dirty and stepping. Every test starts its own session and stops it in finally; the
 * rename test also deletes the save file it made.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The anvil's repair and rename, and falling anvils.</summary>
public class AnvilTests
{
    [Fact]
    public void AnvilMendsAWornToolWithItsMaterial()
    {
        var p = Session.Start();
        try
        {
            var anvil = StationSteps.Put("anvil");
            int max = Anvils.Items.MaxUses("iron_pickaxe");
            // The pickaxe is made with max / 2 as its damage, so it is half worn, and one ingot
            // should take off a quarter of the full uses, rounded down by integer division twice.
            // With 250 uses, for example, a wear of 125 drops to 125 - 62 = 63.
            StationSteps.Give(Anvils.Items.Make("iron_pickaxe", max / 2, 0));
            StationSteps.Give("iron_ingot", 1);
            // The host grants the experience for level 5, and one step lets the grant take effect
            // before the anvil is used.
            BlockNet.ServerXp(p.actualClientId, Survival.TotalFor(5));
            Session.Steps(1);
            StationSteps.Use(p, anvil);
            // Each pair of clicks lifts an inventory slot onto the cursor and drops it in an anvil
            // input: the pickaxe in the first input, then the ingot in the second.
            StationSteps.Click(0, 0); StationSteps.Click(10, 0);
            StationSteps.Click(0, 1); StationSteps.Click(10, 1);
            StationSteps.Click(11, 0);
            StationSteps.Close(escape: true);
            Assert.Equal(max / 2 - max / 4, Anvils.Items.Damage(StationSteps.Key(p, "iron_pickaxe")));
            // The single ingot is used up by the repair.
            Assert.Equal(0, StationSteps.Has(p, "iron_ingot"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void WithoutTheLevelsTheAnvilGivesNothingAndTheItemGoesBack()
    {
        var p = Session.Start();
        try
        {
            var anvil = StationSteps.Put("anvil");
            StationSteps.Give("iron_pickaxe");
            Survival.XpTotal = 0;                   // a player with no levels
            // Anvils.Used is read before the attempt so the test can check it is unchanged: taking
            // from the result with no levels must not count as a use.
            int used = Anvils.Used;
            StationSteps.Use(p, anvil);
            StationSteps.Click(0, 0); StationSteps.Click(10, 0);
            // Typing a name makes a rename the only change offered, since no material is given for
            // a repair.
            Keyboard.current.TypeText("x");
            StationSteps.Click(11, 0);
            StationSteps.Close(escape: true);
            // The pickaxe still comes back to the inventory when the screen closes, and it carries
            // no name.
            string pick = StationSteps.Key(p, "iron_pickaxe");
            Assert.NotNull(pick);
            Assert.Null(ItemNames.Of(pick));
            Assert.Equal(used, Anvils.Used);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AFallingAnvilHurtsThePlayerUnderIt()
    {
        var p = Session.Start();
        try
        {
            // hp is read before the anvil is set, so the difference at the end is the whole hurt
            // from the landing.
            int hp = p.health, from = 8;
            var k = new BlockKey(1, 0, new Vector3Int(0, from, -8));    // above the player's head
            BlockNet.ServerBroadcastOp(Op.Set(k, new BlockData(Blocks.Anvil.Id, 0)));
            // Gravity is marked dirty so the new block is looked at, and three steps give it time
            // to come down.
            Gravity.MarkDirty();
            Session.Steps(3);
            // Single also checks that exactly one anvil block exists after the fall.
            var landed = BlockWorld.Instance.Blocks.Values.Single(b => Blocks.IsAnvil(b.Data.Def)).Key;
            int fell = from - landed.Pos.y;
            // The expected hurt is min((fell - 1) * 2, 40) * 5. A fall of 5 gives 4 * 2 * 5 = 40,
            // and any fall of 21 or more is capped at 40 * 5 = 200.
            Assert.Equal(Mathf.Min((fell - 1) * 2, 40) * 5, hp - p.health);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnAnvilFallingInTheShipRestsOnItsFloor()
    {
        Session.Start();
        try
        {
            var k = new BlockKey(1, 0, new Vector3Int(4, 6, -12));    // in the room, clear of the player
            BlockNet.ServerBroadcastOp(Op.Set(k, new BlockData(Blocks.Anvil.Id, 0)));
            Gravity.MarkDirty();
            Session.Steps(3);
            // The floor's top is the ship's y = 0: the anvil stands in the cell just above it.
            Assert.Equal(0, BlockWorld.Instance.Blocks.Values.Single(b => Blocks.IsAnvil(b.Data.Def)).Key.Pos.y);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnvilRenamesTheItemToWhatIsTypedAndTheNameOutlivesASave()
    {
        var p = Session.Start();
        // The save file's name is kept so that finally can delete that file even when an assertion
        // fails.
        string file = GameNetworkManager.Instance.currentSaveFileName;
        try
        {
            var anvil = StationSteps.Put("anvil");
            StationSteps.Give("iron_pickaxe");
            BlockNet.ServerXp(p.actualClientId, Survival.TotalFor(5));
            Session.Steps(1);
            StationSteps.Use(p, anvil);
            StationSteps.Click(0, 0); StationSteps.Click(10, 0);
            // As many backspaces as the default name has characters clear the field before the new
            // name is typed. The step after it lets the text reach the screen before the result is
            // taken.
            Keyboard.current.TypeText(new string('\b', Anvils.DefaultName("iron_pickaxe").Length) + "Digger");
            Session.Steps(1);
            StationSteps.Click(11, 0);
            StationSteps.Close(escape: true);
            Assert.Equal("Digger", ItemNames.Of(StationSteps.Key(p, "iron_pickaxe")));
            // The player started at level 5, so ending below it shows that the rename cost levels.
            Assert.True(Survival.LevelFor(Survival.XpTotal) < 5);
            // The pickaxe is dropped and the game saved by hand. Stop and Start then begin a new
            // session, which must still find the dropped pickaxe with its name.
            Session.Action("Discard");              // set down on the ship's floor, and the game saved
            Session.Steps(5);
            GameNetworkManager.Instance.SaveGame();
            Session.Stop();
            Session.Start();
            // Single demands exactly one iron pickaxe in the scene after the restart.
            var pick = Object.FindObjectsOfType<GrabbableObject>().Single(g => ItemData.Is(Crafting.KeyOf(g), "iron_pickaxe"));
            Assert.Equal("Digger", ItemNames.Of(pick));
        }
        finally { Session.Stop(); ES3.DeleteFile(file); }
    }
}
