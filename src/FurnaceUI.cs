/*
 * Draws a three-slot furnace window whose contents are always read from Crafting.Furnaces under
 * the open block's key and never changed locally. Open records the key and shows the window, and
 * OnStateChanged redraws only when the changed furnace is the one on screen. Clicks become take or
 * put requests to the host, and Received places whatever comes back. Each frame, OnUpdate closes
 * the window when the block is no longer a furnace or the camera is more than 8 units away, and it
 * sets the flame and arrow fills.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft;

/// <summary>
/// The furnace: input on top, fuel below, the output on the right, with the flame and the
/// smelting arrow filling as it burns. The furnace itself lives on the host (Crafting.Furnaces);
/// clicks ask it to put or take and what comes back lands on the cursor.
/// </summary>
public class FurnaceUI : SlotScreen
{
    public static FurnaceUI Instance;

    const int AreaFurnace = 10;

    readonly View[] views = new View[3];
    BlockKey furnace;
    Image flame, progress;

    protected override void Awake() { base.Awake(); Instance = this; }
    protected override void OnDestroy() { base.OnDestroy(); if (Instance == this) Instance = null; }

    protected override Vector2 PanelSize => new Vector2(176, 110);
    protected override string Title => "Furnace";
    protected override int HotbarTop => 84;

    static bool Smeltable(string key) => key != null && Crafting.SmeltResult.ContainsKey(Crafting.Plain(key));
    static bool Fuel(string key) => key != null && Crafting.FuelSeconds.ContainsKey(Crafting.Plain(key));
    protected override bool Usable(string key) => Smeltable(key) || Fuel(key);

    /// <summary>
    /// Builds a grey backing image with a filled image of the same rect on top; both ignore
    /// raycasts so they never block slot clicks, and the fill starts empty.
    /// </summary>
    Image Fill(string name, Vector2 pos, Vector2 size, Color color, Image.FillMethod method, int origin)
    {
        var back = Rect(name + "_bg", panel, pos, size).gameObject.AddComponent<Image>();
        back.color = new Color(.545f, .545f, .545f);
        back.raycastTarget = false;
        var f = Rect(name, panel, pos, size).gameObject.AddComponent<Image>();
        f.color = color;
        f.type = Image.Type.Filled;
        f.fillMethod = method;
        f.fillOrigin = origin;
        f.fillAmount = 0;
        f.raycastTarget = false;
        return f;
    }

    protected override void LayoutContent()
    {
        views[0] = MakeSlot(panel, new Vector2(55, -16), AreaFurnace, 0);
        views[1] = MakeSlot(panel, new Vector2(55, -52), AreaFurnace, 1);
        views[2] = MakeSlot(panel, new Vector2(111, -30), AreaFurnace, 2, true);
        flame = Fill("flame", new Vector2(57, -37), new Vector2(13, 13), new Color(1f, .55f, .1f), Image.FillMethod.Vertical, 0);
        progress = Fill("progress", new Vector2(79, -34), new Vector2(22, 15), Color.white, Image.FillMethod.Horizontal, 0);
    }

    public static void Open(BlockKey k)
    {
        FurnaceUI ui = Instance;
        if (ui == null || !CanOpen(Local)) return;
        ui.furnace = k;
        ui.Show();
    }

    public static void OnStateChanged(BlockKey k)
    {
        FurnaceUI ui = Instance;
        // Updates for other furnaces, or while the window is closed, are ignored.
        if (ui == null || !ui.open || !ui.furnace.Equals(k)) return;
        ui.Refresh();
    }

    /// <summary>What the host hands back: taken items, or what did not fit.</summary>
    public static void Received(string key, int n, bool toInventory)
    {
        FurnaceUI ui = Instance;
        if (key == null || n <= 0) return;
        // Items go straight to the inventory when asked to, or when there is no open window whose
        // cursor could hold them.
        if (toInventory || ui == null || !ui.open) Inventory.Give(key, n);
        else ui.ToCursor(key, n);
        ui?.Refresh();
    }

    // Slot 0 input, 1 fuel, 2 output.
    static (string, int) Cell(Crafting.Furnace f, int i)
    {
        if (f == null) return (null, 0);
        switch (i)
        {
            // A slot with a zero count reads as empty even if its key is still set.
            case 0: return f.InCount > 0 ? (f.In, f.InCount) : (null, 0);
            case 1: return f.Fuel > 0 ? (f.FuelKey, f.Fuel) : (null, 0);
            case 2: return f.OutCount > 0 ? (f.Out, f.OutCount) : (null, 0);
            default: return (null, 0);
        }
    }

    Crafting.Furnace State => Crafting.Furnaces.TryGetValue(furnace, out var f) ? f : null;

    protected override void ClickContent(int area, int index, bool right, bool shift)
    {
        if (area != AreaFurnace || index < 0 || index > 2) return;
        var (key, count) = Cell(State, index);
        if (cursorKey == null)
        {
            if (key == null) return;
            // A right click takes half rounded up, so 5 gives 3 and 1 gives 1; the amount is
            // capped at one stack unless shift is held.
            int n = right ? (count + 1) / 2 : count;
            if (!shift) n = Mathf.Min(n, MaxStackOf(key));
            // The last argument is true only for a shift left click.
            BlockNet.RequestFurnaceTake(furnace, index, n, shift && !right);
            return;
        }
        // Nothing goes into the output; the input takes what smelts, the fuel slot what burns.
        if (index == 2 || (index == 0 && !Smeltable(cursorKey)) || (index == 1 && !Fuel(cursorKey))) return;
        int want = right ? 1 : cursorCount;
        // A left click asks for a swap when the slot holds a different key from the cursor key
        // passed through Crafting.Plain.
        bool swap = !right && key != null && key != Crafting.Plain(cursorKey);
        string put = cursorKey;
        // The cursor is reduced before the request goes out; what the host cannot place comes back
        // through Received.
        TakeCursor(want);
        BlockNet.RequestFurnacePut(furnace, index, put, want, swap);
    }

    protected override int QuickMoveIn(string key, int n)
    {
        BlockNet.RequestFurnacePut(furnace, -1, key, n, false);
        // Only sends the request, with -1 in place of a slot index, and reports 0 for every call.
        return 0;
    }

    protected override void RefreshContent()
    {
        var f = State;
        for (int i = 0; i < 3; i++)
        {
            var (key, count) = Cell(f, i);
            Show(views[i], IconOf(key), count, 1f, key);
        }
    }

    protected override void OnUpdate()
    {
        BlockWorld world = BlockWorld.Instance;
        var me = Local;
        if (world == null || world.DefAt(furnace) != Blocks.Furnace) { Close(); return; }
        // The distance check is skipped when no local player is found.
        if (me != null && Vector3.Distance(me.gameplayCamera.transform.position, world.WorldCenter(furnace)) > 8f) { Close(); return; }
        var f = State;
        // With Burn 5 and BurnMax 10 the flame is half full; a BurnMax of zero leaves it empty
        // rather than dividing by zero.
        flame.fillAmount = f != null && f.BurnMax > 0f ? Mathf.Clamp01(f.Burn / f.BurnMax) : 0f;
        // Progress is measured against the fixed Crafting.SmeltSeconds and clamped to 0..1.
        progress.fillAmount = f != null ? Mathf.Clamp01(f.Progress / Crafting.SmeltSeconds) : 0f;
    }

    protected override string HoverContent(int area, int index)
    {
        if (area != AreaFurnace) return null;
        string key = Cell(State, index).Item1;
        if (key != null) return Crafting.NameOf(key);
        // An empty output slot has no hint.
        return index == 0 ? "Something to smelt" : index == 1 ? "Fuel: coal, wood, sticks" : null;
    }

    protected override string DevContent()
    {
        var f = State;
        string C(int i) { var (k, n) = Cell(f, i); return k == null ? "." : k + "x" + n; }
        // An empty slot prints as "." and a filled one as key, x, then count, for example
        // in=sandx3.
        return $"furnace={furnace.Pos} in={C(0)} fuel={C(1)} out={C(2)} burn={(f != null ? f.Burn : 0f):F1} progress={(f != null ? f.Progress : 0f):F1}";
    }

    protected override int DevArea(string name) => name == "furnace" ? AreaFurnace : -1;
}
