/*
 * Drives a started session through the creative game mode: switching it on, opening the inventory
 * screen with the mod's key, clicking slot handlers with Shift held, and reading the screen's
 * DevState string, item counts and flight state. Every test ends with Session.Stop in finally, so
 * the next one starts from a fresh session whether or not an assert failed.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

// `/gamemode creative` opens the creative screen on the inventory key (its tabs hand out full
// stacks), keeps the player from harm except the void, and a double jump flies.
public class CreativeTests
{
    [Fact]
    public void TheInventoryKeyOpensTheCreativeTabsAndAShiftClickGivesAStack()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.GameMode(p, "creative");
            Session.Steps(15);   // a screen closed a moment ago (the last session's) keeps the key from opening another
            ModKeys.Inventory.Perform();
            Session.Steps(2);
            // DevState reports open=True once the creative screen is up; the survival test below
            // checks that the same key opens crafting instead.
            Assert.Contains("open=True", CreativeUI.Instance.DevState());
            // The first tab's first cell holds the first of its order that is an item.
            string first = CreativeOrder.Tabs[0].Split(' ').Select(id => id.TrimStart('@'))
                .Select(id => ModItems.ByKey.Keys.FirstOrDefault(k => k == id || CreativeAliases.Map.TryGetValue(k, out var a) && a.TrimStart('@') == id))
                .First(k => k != null);
            // The expected key comes from tab 0's order: each id has its '@' stripped and is
            // matched to an item key, either directly or through an alias with the same target,
            // and the first match wins. Cell names give section and index, and section 11 holds
            // the items shown, so 11:0 is the first of them.
            var cell = Object.FindObjectsOfType<SlotScreen.Handler>().First(h => h.name == "Slot 11:0");
            // Shift is pressed before the click is delivered and released after it, so the click
            // is read as a Shift click, which is expected to give exactly Inventory.MaxStackOf of
            // the item.
            Keyboard.current.shiftKey.Press();
            cell.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
            Keyboard.current.shiftKey.Release();
            Session.Steps(2);
            Assert.Equal(Inventory.MaxStackOf(first), ItemSteps.Count(p, first));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void TheSpawnEggTabListsEggsAndOneTakenHatchesItsMob()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.GameMode(p, "creative");
            Session.Steps(15);
            ModKeys.Inventory.Perform();
            Session.Steps(2);
            var cells = Object.FindObjectsOfType<SlotScreen.Handler>();
            cells.First(h => h.name == "Slot 10:9").OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
            Session.Steps(2);
            string state = CreativeUI.Instance.DevState();
            // The shown list runs from just past "shown=[" (seven characters) to the end of the
            // string, with the closing ']' trimmed and the rest split on commas. This only works
            // while shown=[...] is the last field in DevState.
            var shown = state.Substring(state.IndexOf("shown=[") + 7).TrimEnd(']').Split(',').ToList();
            int egg = shown.FindIndex(k => ItemData.Is(k, "spawn_egg"));
            Keyboard.current.shiftKey.Press();
            // A cell's index in section 11 equals the item's position in the shown list, so the
            // egg's list index names its cell.
            cells.First(h => h.name == "Slot 11:" + egg).OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
            Keyboard.current.shiftKey.Release();
            // Escape closes the screen before the use, so the held egg acts on the world and not
            // on the screen.
            Keyboard.current.escapeKey.Press();
            Session.Steps(2);
            Keyboard.current.escapeKey.Release();
            ItemSteps.WallAhead(p, "stone", 3);
            var old = Object.FindObjectsOfType<EnemyAI>();
            // Only enemies missing from the snapshot count, so exactly one new mob must appear.
            ItemSteps.Use(2);
            // The tab's first egg is the first mob its order lists.
            var mob = Assert.Single(ItemSteps.Since(old));
            // TileFor's result, with its first five characters dropped, must equal the first id in
            // tab 9's order that ends in _spawn_egg.
            Assert.Equal(CreativeOrder.Tabs[9].Split(' ').First(id => id.EndsWith("_spawn_egg")), SpawnEggs.TileFor(mob.enemyType).Substring(5));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void InSurvivalTheInventoryKeyOpensCrafting()
    {
        var p = ItemSteps.Start();
        try
        {
            Session.Steps(15);   // a screen closed a moment ago (the last session's) keeps the key from opening another
            ModKeys.Inventory.Perform();
            Session.Steps(2);
            Assert.Contains("open=True", CraftingUI.Instance.DevState());
            Assert.Contains("open=False", CreativeUI.Instance.DevState());
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void CreativePlayersTakeNoHarmButTheVoidStillKills()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.GameMode(p, "creative");
            // A 90-point hit and a mauling kill both leave a creative player alive at 100 health.
            p.DamagePlayer(90, causeOfDeath: CauseOfDeath.Mauling);
            p.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
            Assert.Equal(100, p.health);
            Assert.False(p.isPlayerDead);
            // Once the player is moved to y = -400, a gravity kill is no longer ignored.
            p.transform.position = new Vector3(0f, -400f, 0f);
            p.KillPlayer(Vector3.zero, false, CauseOfDeath.Gravity);
            Assert.True(p.isPlayerDead);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ADoubleJumpFliesOnlyInCreative()
    {
        var p = ItemSteps.Start();
        try
        {
            // In survival, two jumps five frames apart must not start flight.
            Session.Action("Jump");
            Session.Steps(5);
            Session.Action("Jump");
            Session.Steps(2);
            Assert.False(CreativeFlight.Flying);
            // After the switch and thirty frames, the same double jump turns flight on.
            ItemSteps.GameMode(p, "creative");
            Session.Steps(30);
            Session.Action("Jump");
            Session.Steps(5);
            Session.Action("Jump");
            Session.Steps(2);
            Assert.True(CreativeFlight.Flying);
        }
        finally { Session.Stop(); }
    }
}
