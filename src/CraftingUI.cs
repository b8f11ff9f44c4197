/*
 * Keeps a crafting grid of up to nine cells in two parallel arrays, key and count, filled by
 * clicks and emptied back into the inventory on close. Each refresh matches the occupied cells
 * against the allowed recipes, falling back to leather dyeing, and keeps the result in current for
 * the output slot and its tooltip. Taking the output matches again, uses one item from every
 * occupied cell and leaves remainders behind. A table-bound grid closes itself when the table goes
 * or the player walks off.
 */
using System.Linq;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// The crafting grid: 3×3 at a crafting table, 2×2 from the inventory. What lies in the grid
/// is matched by the same RecipeBook the crafter uses, and leather with dyes is dyed; taking
/// the result uses one of every occupied cell (a bucket or bottle stays behind) and puts the
/// result on the cursor. The grid empties back into the inventory on close.
/// </summary>
public class CraftingUI : SlotScreen
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this screen, so a newer
    /// screen is not dropped by an older one.
    /// </summary>
    public static CraftingUI Instance;
    /// <summary>
    /// Counts every completed craft and is only reported in the dev state.
    /// </summary>
    public static int Crafted;

    const int AreaGrid = 10, AreaOut = 11;

    /// <summary>
    /// Null for the inventory's 2×2, which has no block to watch while open.
    /// </summary>
    BlockKey? table;
    int size = 3;
    /// <summary>
    /// Always nine long; a 2×2 grid uses indices 0 to 3, read row by row as i / size and i % size.
    /// </summary>
    readonly string[] key = new string[9];
    readonly int[] count = new int[9];
    View[] views = new View[0];
    View outView;
    Recipe current;

    protected override void Awake() { base.Awake(); Instance = this; }
    protected override void OnDestroy() { base.OnDestroy(); if (Instance == this) Instance = null; }

    protected override Vector2 PanelSize => new Vector2(176, 110);
    protected override string Title => "Crafting";
    protected override int HotbarTop => 84;

    /// <summary>A table's 3×3 grid, or with no table the inventory's 2×2.</summary>
    public static void Open(BlockKey? at)
    {
        CraftingUI ui = Instance;
        // An open screen is left as it is, so a second call cannot switch its table or grid size
        // mid-use.
        if (ui == null || !CanOpen(Local) || ui.open) return;
        ui.table = at;
        ui.size = at.HasValue ? 3 : 2;
        ui.Show();
    }

    /// <summary>What a crafting ingredient leaves behind in its cell.</summary>
    public static string Remainder(string k)
    {
        // An item with no type leaves nothing behind.
        string t = ItemData.TypeOf(k);
        if (t == null) return null;
        // Any key ending in _bucket, such as milk_bucket, leaves an empty bucket; the plain bucket
        // itself leaves nothing.
        if (t != "bucket" && t.EndsWith("_bucket")) return "bucket";
        if (t == "honey_bottle" || t == "dragon_breath") return "glass_bottle";
        return null;
    }

    protected override void LayoutContent()
    {
        // Cell i sits at column i % size and row i / size, 18 apart; in the 3×3, cell 4 lands at
        // (47, -34).
        views = new View[size * size];
        for (int i = 0; i < views.Length; i++)
            views[i] = MakeSlot(panel, new Vector2(29 + i % size * 18, -(16 + i / size * 18)), AreaGrid, i);
        MakeArrow(new Vector2(89, -34));
        outView = MakeSlot(panel, new Vector2(119, -30), AreaOut, 0, true);
    }

    Recipe Match()
    {
        // Cells with a count of zero go in as null, so a stale key left in an emptied cell cannot
        // match.
        var grid = Enumerable.Range(0, size * size).Select(i => count[i] > 0 ? key[i] : null).ToArray();
        return RecipeBook.Match(Crafting.Recipes.Where(Crafting.Allowed), grid, size) ?? Dyed(grid);
    }

    // One piece of leather and dyes, nothing else: the leather in its colour mixed with theirs.
    static Recipe Dyed(string[] grid)
    {
        var items = grid.Where(k => k != null).ToList();
        var leather = items.Where(LeatherDye.Dyeable).ToList();
        var dyes = items.Select(Dyes.IndexOf).Where(i => i >= 0).ToList();
        // Two dyes with one leather tunic gives 3 items, 1 leather and 2 dyes, so 2 + 1 = 3
        // passes; any other item, a second leather piece or no dye at all breaks the count and
        // yields null.
        if (leather.Count != 1 || dyes.Count == 0 || dyes.Count + 1 != items.Count) return null;
        string dyed = LeatherDye.With(leather[0], LeatherDye.Mix(LeatherDye.ColorOf(leather[0]), dyes));
        return dyed != null ? new Recipe { Result = dyed, Count = 1 } : null;
    }

    protected override void ClickContent(int area, int index, bool right, bool shift)
    {
        if (area == AreaOut) { Take(shift); return; }
        if (area != AreaGrid || index < 0 || index >= size * size) return;
        // With nothing held, the base screen's TakeFrom lifts items out of the grid arrays.
        if (cursorKey == null) { TakeFrom(key, count, index, right, shift); return; }
        if (count[index] <= 0 || key[index] == cursorKey)
        {
            // A right click places one, a left click the whole cursor, capped by the space left in
            // the stack: 60 in a cell of 64 takes only 4.
            int put = Mathf.Min(right ? 1 : cursorCount, MaxStackOf(cursorKey) - count[index]);
            if (put <= 0) return;
            key[index] = cursorKey;
            count[index] += put;
            TakeCursor(put);
            return;
        }
        (key[index], cursorKey) = (cursorKey, key[index]);
        (count[index], cursorCount) = (cursorCount, count[index]);
    }

    // One craft: to the cursor, or with shift straight into the inventory.
    void Take(bool shift)
    {
        var r = Match();
        if (r == null) return;
        // Without shift the result must stack onto the cursor: holding 62 sticks with max 64, a
        // craft of 4 gives 66 and is refused.
        if (!shift && cursorKey != null && (cursorKey != r.Result || cursorCount + r.Count > MaxStackOf(r.Result))) return;
        for (int i = 0; i < size * size; i++)
        {
            // Every occupied cell gives up one item, so recipes here never take more than one per
            // cell.
            if (count[i] <= 0) continue;
            string rem = Remainder(key[i]);
            count[i]--;
            if (count[i] == 0) key[i] = null;
            if (rem == null) continue;
            // A used-up cell takes its remainder, so a lone water_bucket becomes an empty bucket
            // in the same cell; while items are still left there, the remainder goes to the
            // inventory.
            if (count[i] == 0) { key[i] = rem; count[i] = 1; }
            else Inventory.Give(rem, 1);
        }
        if (shift) Inventory.Give(r.Result, r.Count);
        else ToCursor(r.Result, r.Count);
        Crafted++;
        Sounds.Play2D("click", 0.3f, 1.2f);
    }

    /// <summary>
    /// Returning the whole count means quick moves never put anything into the grid.
    /// </summary>
    protected override int QuickMoveIn(string k, int n) => n;

    protected override void RefreshContent()
    {
        for (int i = 0; i < views.Length; i++)
            Show(views[i], count[i] > 0 ? IconOf(key[i]) : null, count[i], 1f, count[i] > 0 ? key[i] : null);
        // Cached so the hover text agrees with the output slot without matching again.
        current = Match();
        Show(outView, current != null ? IconOf(current.Result) : null, current != null ? current.Count : 0, 1f, current?.Result);
    }

    protected override string HoverContent(int area, int index)
    {
        if (area == AreaOut) return current != null ? Crafting.NameOf(current.Result) : null;
        if (area != AreaGrid || index < 0 || index >= size * size) return null;
        return count[index] > 0 ? Crafting.NameOf(key[index]) : null;
    }

    protected override void OnUpdate()
    {
        // The 2×2 has no table to watch and stays open.
        if (!table.HasValue) return;
        BlockWorld world = BlockWorld.Instance;
        var me = Local;
        // Closes when the table block is no longer a crafting table, or when the camera is more
        // than 8 units from its centre.
        if (world == null || world.DefAt(table.Value) != Blocks.Get("crafting_table")) { Close(); return; }
        if (me != null && Vector3.Distance(me.gameplayCamera.transform.position, world.WorldCenter(table.Value)) > 8f) Close();
    }

    protected override void OnClosing()
    {
        // All nine cells are cleared whatever the size, so nothing carries over into the other
        // layout.
        for (int i = 0; i < 9; i++)
        {
            if (count[i] > 0 && key[i] != null) Inventory.Give(key[i], count[i]);
            key[i] = null;
            count[i] = 0;
        }
    }

    protected override string DevContent() =>
        $"grid={size}x{size} cells=[{string.Join(",", Enumerable.Range(0, size * size).Select(i => count[i] > 0 ? key[i] + "x" + count[i] : "."))}] out={(current != null ? current.Result + "x" + current.Count : "-")} crafted={Crafted}";

    protected override int DevArea(string name) => name == "grid" ? AreaGrid : name == "out" ? AreaOut : -1;
}
