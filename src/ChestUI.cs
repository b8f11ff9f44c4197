using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// A chest's slots in rows of nine: a block chest (both halves of a double chest), or the
/// storage an animal, boat or cart carries (frame 250 keys). The contents live on the host;
/// clicks ask it to put or take, and what comes back lands on the cursor.
/// </summary>
public class ChestUI : SlotScreen
{
    public static ChestUI Instance;

    const int AreaChest = 10;
    const byte EntityFrame = 250;

    readonly List<BlockKey> parts = new List<BlockKey>();
    View[] views = new View[0];

    protected override void Awake() { base.Awake(); Instance = this; }
    protected override void OnDestroy() { base.OnDestroy(); if (Instance == this) Instance = null; }

    int SlotCount => parts.Sum(k => Chests.SlotsAt(k));
    int Rows => (SlotCount + 8) / 9;
    protected override Vector2 PanelSize => new Vector2(176, HotbarTop + 25);
    protected override string Title => parts.Count > 1 ? "Large Chest" : "Chest";
    protected override int HotbarTop => 18 + Rows * 18 + 14;

    public static void Open(BlockKey k)
    {
        ChestUI ui = Instance;
        if (ui == null || !CanOpen(Local)) return;
        ui.parts.Clear();
        // The half that comes first is shown on top.
        if (k.Frame != EntityFrame && Chests.PartnerOf(k, out bool partnerFirst) is BlockKey pk)
        {
            ui.parts.Add(partnerFirst ? pk : k);
            ui.parts.Add(partnerFirst ? k : pk);
        }
        else ui.parts.Add(k);
        foreach (var p in ui.parts) BlockNet.RequestChestOpen(p, true);
        ui.Show();
    }

    public static void Changed(BlockKey k)
    {
        ChestUI ui = Instance;
        if (ui != null && ui.open && ui.parts.Contains(k)) ui.Refresh();
    }

    /// <summary>What the host hands back: taken items, or what did not fit.</summary>
    public static void Received(string key, int n, bool toInventory)
    {
        ChestUI ui = Instance;
        if (key == null || n <= 0) return;
        if (toInventory || ui == null || !ui.open) Inventory.Give(key, n);
        else ui.ToCursor(key, n);
        ui?.Refresh();
    }

    protected override void LayoutContent()
    {
        int n = SlotCount;
        views = new View[n];
        for (int i = 0; i < n; i++) views[i] = MakeSlot(panel, new Vector2(7 + i % 9 * 18, -(17 + i / 9 * 18)), AreaChest, i);
    }

    // A slot number across all parts, as the part and the slot within it.
    (BlockKey, int) Locate(int i)
    {
        foreach (var k in parts)
        {
            int n = Chests.SlotsAt(k);
            if (i < n) return (k, i);
            i -= n;
        }
        return (default, -1);
    }

    static (string, int) Cell(BlockKey k, int s)
    {
        var c = Chests.Of(k);
        return c == null || s < 0 || s >= c.Count.Length || c.Count[s] <= 0 ? (null, 0) : (c.Key[s], c.Count[s]);
    }

    protected override void ClickContent(int area, int index, bool right, bool shift)
    {
        if (area != AreaChest) return;
        var (k, s) = Locate(index);
        if (s < 0) return;
        var (key, count) = Cell(k, s);
        if (cursorKey == null)
        {
            if (key == null) return;
            int n = right ? (count + 1) / 2 : count;
            BlockNet.RequestChestTake(k, s, n, shift && !right);
            return;
        }
        int want = right ? 1 : cursorCount;
        // A left click on a different item swaps it with the cursor.
        bool swap = !right && key != null && key != cursorKey;
        string put = cursorKey;
        TakeCursor(want);
        BlockNet.RequestChestPut(k, s, put, want, swap);
    }

    protected override int QuickMoveIn(string key, int n)
    {
        BlockNet.RequestChestPut(parts[0], -1, key, n, false);
        return 0;
    }

    protected override void RefreshContent()
    {
        for (int i = 0; i < views.Length; i++)
        {
            var (k, s) = Locate(i);
            var (key, count) = Cell(k, s);
            Show(views[i], IconOf(key), count, 1f, key);
        }
    }

    protected override string HoverContent(int area, int index)
    {
        if (area != AreaChest) return null;
        var (k, s) = Locate(index);
        string key = Cell(k, s).Item1;
        return key != null ? Crafting.NameOf(key) : null;
    }

    protected override void OnUpdate()
    {
        var k = parts[0];
        if (k.Frame == EntityFrame) return;
        var world = BlockWorld.Instance;
        var me = Local;
        if (world == null || world.Get(k) == null
            || (me != null && Vector3.Distance(me.gameplayCamera.transform.position, world.WorldCenter(k)) > 8f))
            Close();
    }

    protected override void OnClosing()
    {
        foreach (var p in parts) BlockNet.RequestChestOpen(p, false);
    }

    protected override string DevContent() =>
        $"chest={string.Join("+", parts)} slots=[{string.Join(",", Enumerable.Range(0, views.Length).Select(i => { var (k, s) = Locate(i); var c = Cell(k, s); return c.Item1 == null ? "." : c.Item1 + "x" + c.Item2; }))}]";

    protected override int DevArea(string name) => name == "chest" ? AreaChest : -1;
}
