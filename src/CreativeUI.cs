/*
 * Shows the creative inventory: ten fixed tabs built from CreativeOrder and a search tab over
 * every registered item, on a 9×5 grid that scrolls by whole rows. Build turns the ordered id
 * lists into per-tab key lists and redoes this only when the item registry has changed size. Items
 * returns the list for the current tab or search text, and clicks, scrolling, hovering and drawing
 * all index it as scroll × 9 + cell. Typed characters reach the search through a keyboard text
 * hook added the first time the screen updates and removed on destroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalMinecraft;

/// <summary>
/// The creative inventory: the ten tabs of CreativeOrder and a search tab over every item.
/// Items take their tab places by their own key or by the key CreativeAliases gives them.
/// Clicking an item picks up a stack (right click: one, shift: straight into the inventory);
/// clicking the grid with something on the cursor throws it away.
/// </summary>
public class CreativeUI : SlotScreen
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this screen.
    /// </summary>
    public static CreativeUI Instance;
    /// <summary>True while the search tab takes typed text (digits don't switch slots).</summary>
    public static bool Searching => Instance != null && Instance.open && Instance.tab == SearchTab;

    const int AreaTab = 10, AreaItem = 11, AreaScroll = 12;
    const int Cols = 9, RowsShown = 5;
    /// <summary>
    /// The search tab sits one past the last CreativeOrder tab, so tabs 0 to 9 are fixed and 10 is
    /// search.
    /// </summary>
    static readonly int SearchTab = CreativeOrder.Tabs.Length;
    static readonly string[] TabNames =
    {
        "Building Blocks", "Colored Blocks", "Natural Blocks", "Functional Blocks", "Redstone Blocks",
        "Tools & Utilities", "Combat", "Food & Drinks", "Ingredients", "Spawn Eggs",
    };

    /// <summary>
    /// Static and shared by every screen, one ordered key list per fixed tab.
    /// </summary>
    static List<string>[] tabItems;
    static List<string> allItems;

    int tab, scroll;
    /// <summary>
    /// foundFor is the search text that found was built for, so an unchanged query reuses the same
    /// list.
    /// </summary>
    string query = "", foundFor;
    List<string> found;
    /// <summary>
    /// Keeps the text hook from being added twice and tells OnDestroy whether there is one to
    /// remove.
    /// </summary>
    bool textHooked;
    View[] tabViews = new View[0];
    readonly View[] cells = new View[Cols * RowsShown];
    PixelText header;

    protected override void Awake() { base.Awake(); Instance = this; }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (Instance == this) Instance = null;
        // Unhooks the keyboard event so a destroyed screen no longer gets typed text.
        if (textHooked && Keyboard.current != null) Keyboard.current.onTextInput -= OnText;
    }

    protected override Vector2 PanelSize => new Vector2(195, 155);
    protected override string Title => "Creative";
    protected override int HotbarTop => 130;
    protected override bool CapturesKeys => tab == SearchTab;

    public static void Open()
    {
        CreativeUI ui = Instance;
        if (ui == null || !GameModes.LocalCreative || !CanOpen(Local)) return;
        ui.Show();
    }

    // Rebuilt whenever the item registry has grown.
    static void Build()
    {
        // The registry only grows, so the same count means nothing new to place.
        if (allItems != null && allItems.Count == ModItems.ByKey.Count) return;
        allItems = ModItems.ByKey.Keys.OrderBy(k => k).ToList();
        var places = CreativeOrder.Tabs.Select(t =>
        {
            var at = new Dictionary<string, int>();
            var ids = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Ids are split on spaces with any leading @ dropped, and TryAdd keeps the first place
            // of a repeated id: "stone @granite stone" gives stone 0 and granite 1.
            for (int i = 0; i < ids.Length; i++) at.TryAdd(ids[i].TrimStart('@'), i);
            return at;
        }).ToArray();
        var found = places.Select(_ => new List<(int pos, string key)>()).ToArray();
        // Spawn eggs take their places by the egg keys SpawnEggs gave aliases.
        foreach (var key in allItems.Concat(CreativeAliases.Map.Keys.Where(k => ItemData.Is(k, "spawn_egg"))))
        {
            // An aliased key is placed where its alias stands, so several keys can share one
            // place.
            string id = CreativeAliases.Map.TryGetValue(key, out var alias) ? alias.TrimStart('@') : key;
            for (int t = 0; t < places.Length; t++)
                if (places[t].TryGetValue(id, out int pos)) found[t].Add((pos, key));
        }
        // Sorting by place keeps the CreativeOrder sequence; one key can land in several tabs.
        tabItems = found.Select(f => f.OrderBy(e => e.pos).Select(e => e.key).ToList()).ToArray();
    }

    List<string> Items()
    {
        Build();
        if (tab < SearchTab) return tabItems[tab];
        string q = query.Trim().ToLowerInvariant();
        // An empty or blank search shows every item in key order.
        if (q.Length == 0) return allItems;
        // Names are looked up once per search text, not on every redraw.
        if (q != foundFor || found == null)
        {
            foundFor = q;
            // Matches the lowercased text against the raw key as well as the display name.
            found = allItems.Where(k => k.Contains(q) || Crafting.NameOf(k).ToLowerInvariant().Contains(q)).ToList();
        }
        return found;
    }

    protected override void LayoutContent()
    {
        Build();
        tabViews = new View[SearchTab + 1];
        // Eleven tab slots, one per fixed tab plus search, 16 units apart.
        for (int t = 0; t <= SearchTab; t++) tabViews[t] = MakeSlot(panel, new Vector2(8 + t * 16, -16), AreaTab, t);
        for (int i = 0; i < cells.Length; i++) cells[i] = MakeSlot(panel, new Vector2(8 + i % Cols * 18, -(34 + i / Cols * 18)), AreaItem, i);
        // The scroll bar is a flat grey image as tall as the five shown rows, with its own click
        // area.
        var bar = Rect("scroll", panel, new Vector2(174, -34), new Vector2(12, RowsShown * 18)).gameObject.AddComponent<UnityEngine.UI.Image>();
        bar.color = new Color(.545f, .545f, .545f);
        bar.gameObject.AddComponent<Handler>().Init(this, AreaScroll, 0);
        header = Text(panel, new Vector2(60, -14), new Color(.25f, .25f, .25f), false);
    }

    void OnText(char c)
    {
        if (!Searching) return;
        // Backspace removes the last character; other control characters are ignored, and the text
        // stops growing at 50 characters.
        if (c == '\b') { if (query.Length > 0) query = query.Substring(0, query.Length - 1); }
        else if (!char.IsControl(c) && query.Length < 50) query += c;
        else return;
        // Any change starts the results back at the top row.
        scroll = 0;
        Refresh();
    }

    protected override void ClickContent(int area, int index, bool right, bool shift)
    {
        if (area == AreaTab)
        {
            // A click on a tab changes only tab and scroll; the new list is fetched when it is
            // next needed.
            if (index < 0 || index > SearchTab) return;
            tab = index;
            scroll = 0;
            return;
        }
        // A left click scrolls one row down, a right click one row up.
        if (area == AreaScroll) { Scroll(right ? -1 : 1); return; }
        if (area != AreaItem) return;
        // Clicking the grid with a held stack throws the whole stack away.
        if (cursorKey != null) { TakeCursor(cursorCount); return; }
        var list = Items();
        // At scroll 2, cell 3 shows list entry 2 × 9 + 3 = 21.
        int i = scroll * Cols + index;
        if (index < 0 || i >= list.Count) return;
        string key = list[i];
        // Shift gives a full stack straight to the inventory, a right click puts one on the
        // cursor, a left click a full stack.
        if (shift) Inventory.Give(key, MaxStackOf(key));
        else ToCursor(key, right ? 1 : MaxStackOf(key));
    }

    void Scroll(int by)
    {
        // Rows round up, and scrolling stops once the last row is at the bottom: 50 items make 6
        // rows, so scroll stays within 0 to 1; 30 items make 4 rows and cannot scroll.
        int rows = (Items().Count + Cols - 1) / Cols;
        scroll = Mathf.Clamp(scroll + by, 0, Mathf.Max(0, rows - RowsShown));
    }

    /// <summary>
    /// Returning the whole count means quick moves put nothing into this screen.
    /// </summary>
    protected override int QuickMoveIn(string key, int n) => n;

    protected override void RefreshContent()
    {
        Build();
        for (int t = 0; t < tabViews.Length; t++)
        {
            // Each tab shows its first item as its icon; search shows a compass, and an empty tab
            // shows nothing.
            string first = t < SearchTab ? tabItems[t].FirstOrDefault() : "compass";
            // Tabs other than the open one are drawn at 0.6.
            Show(tabViews[t], IconOf(first), first != null ? 1 : 0, t == tab ? 1f : .6f, first);
        }
        var list = Items();
        for (int i = 0; i < cells.Length; i++)
        {
            int at = scroll * Cols + i;
            string key = at < list.Count ? list[at] : null;
            Show(cells[i], IconOf(key), key != null ? 1 : 0, 1f, key);
        }
        // The trailing underscore stands for the typing point in the search text.
        header.Set(tab < SearchTab ? TabNames[tab] : "Search: " + query + "_", new Color(.25f, .25f, .25f));
    }

    protected override string HoverContent(int area, int index)
    {
        if (area == AreaTab) return index < SearchTab ? TabNames[index] : "Search Items";
        if (area == AreaScroll) return "Scroll (left: down, right: up)";
        if (area != AreaItem) return null;
        var list = Items();
        int i = scroll * Cols + index;
        return i < list.Count ? Crafting.NameOf(list[i]) : null;
    }

    protected override void OnUpdate()
    {
        if (!GameModes.LocalCreative) { Close(); return; }
        // Hooked here rather than in Awake so it waits until a keyboard is present.
        if (!textHooked && Keyboard.current != null)
        {
            Keyboard.current.onTextInput += OnText;
            textHooked = true;
        }
        var m = Mouse.current;
        if (m != null && m.scroll.y.ReadValue() != 0f)
        {
            // Wheel up scrolls up a row, wheel down a row down, one row per frame with any scroll.
            Scroll(m.scroll.y.ReadValue() > 0f ? -1 : 1);
            Refresh();
        }
    }

    protected override string DevContent()
    {
        var list = Items();
        return $"tab={tab} query='{query}' items={list.Count} scroll={scroll} shown=[{string.Join(",", list.Skip(scroll * Cols).Take(Cols * RowsShown))}]";
    }

    protected override int DevArea(string name) =>
        name == "tab" ? AreaTab : name == "item" ? AreaItem : name == "scroll" ? AreaScroll : -1;

    /// <summary>Sets the search text as if typed into the search tab.</summary>
    public string DevType(string s)
    {
        // Switches to the search tab first, so the text takes effect at once.
        tab = SearchTab;
        query = s ?? "";
        scroll = 0;
        Refresh();
        return DevState();
    }
}
