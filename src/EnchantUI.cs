/*
 * Runs the enchanting table screen: an item slot, a lapis slot holding up to 64, and three offers.
 * The offers are rolled again on every refresh from a seed built from the table and a counter,
 * plus the count of shelves that power it, so they stay the same until an enchant moves the
 * counter on. Enchanting checks the player's level and lapis, spends both outside creative, and
 * replaces the slot's item with its enchanted form. The screen closes when the table is gone or
 * the player walks away, and closing returns the slots to the inventory.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft;

/// <summary>
/// The enchanting table: an item and lapis on the left, three offers on the right rolled from
/// the table, the bookshelves around it and the item. An offer costs its row number in levels
/// and lapis (nothing in creative) and needs its required level. The slots empty back into the
/// inventory on close.
/// </summary>
public class EnchantUI : SlotScreen
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this screen.
    /// </summary>
    public static EnchantUI Instance;
    /// <summary>
    /// Counts enchants done here, kept for all screens together.
    /// </summary>
    public static int Enchanted;

    const int AreaItem = 10, AreaLapis = 11, AreaOffer = 12;
    const string Lapis = "lapis_lazuli";

    /// <summary>
    /// The table's block key feeds the offer seed as well as the closing checks.
    /// </summary>
    BlockKey table;
    string item;
    int lapis;
    // Moves on after every enchant, so the next offers differ.
    int rolls;
    View itemView, lapisView;
    readonly Image[] offerBack = new Image[3];
    readonly PixelText[] offerText = new PixelText[3];
    readonly PixelText[] levelText = new PixelText[3];
    Enchants.Offer[] offers = new Enchants.Offer[3];

    protected override void Awake() { base.Awake(); Instance = this; }
    protected override void OnDestroy() { base.OnDestroy(); if (Instance == this) Instance = null; }

    protected override Vector2 PanelSize => new Vector2(176, 110);
    protected override string Title => "Enchant";
    protected override int HotbarTop => 84;

    protected override bool Usable(string key) => ItemData.Is(key, Lapis) || Enchantable(key);

    static bool Enchantable(string key) =>
        key != null && !ItemData.Is(key, AnvilLogic.Book) && EnchantTargets.Of(key) != EnchTarget.None
        && EnchantTargets.Enchantability(key) > 0 && !Enchants.Any(Enchants.EnchOf(ItemData.Of(key)));

    /// <summary>The bookshelves that power a table: two blocks out, on its level or one above,
    /// with nothing in the cell between.</summary>
    public static IEnumerable<BlockKey> PoweringShelves(BlockKey k)
    {
        var w = BlockWorld.Instance;
        if (w == null) yield break;
        var shelf = Blocks.Get("bookshelf");
        for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 2; dz++)
            {
                // Only the outer ring of the 5×5 square around the table counts: 16 positions, on
                // two levels, at most 32 shelves.
                if (Mathf.Abs(dx) != 2 && Mathf.Abs(dz) != 2) continue;
                for (int dy = 0; dy <= 1; dy++)
                {
                    var at = new BlockKey(k.Frame, k.YOff, k.Pos + new Vector3Int(dx, dy, dz));
                    // Halving rounds toward zero, so a shelf at (2, 1) needs (1, 0) empty and a
                    // corner at (2, 2) needs (1, 1) empty.
                    var between = new BlockKey(k.Frame, k.YOff, k.Pos + new Vector3Int(dx / 2, dy, dz / 2));
                    // The cell between must hold nothing at all, not just a non-solid block.
                    if (w.DefAt(at) == shelf && w.Get(between) == null) yield return at;
                }
            }
    }

    protected override void LayoutContent()
    {
        itemView = MakeSlot(panel, new Vector2(14, -46), AreaItem, 0);
        lapisView = MakeSlot(panel, new Vector2(34, -46), AreaLapis, 0);
        for (int i = 0; i < 3; i++)
        {
            var r = Rect("offer", panel, new Vector2(60, -(14 + i * 19)), new Vector2(108, 19));
            offerBack[i] = r.gameObject.AddComponent<Image>();
            r.gameObject.AddComponent<Handler>().Init(this, AreaOffer, i);
            offerText[i] = Text(r, new Vector2(20, -10), Color.white, false);
            levelText[i] = Text(r, new Vector2(2, -16), Color.white, true);
        }
    }

    public static void Open(BlockKey k)
    {
        EnchantUI ui = Instance;
        if (ui == null || !CanOpen(Local) || ui.open) return;
        ui.table = k;
        ui.Show();
    }

    void Roll()
    {
        int shelves = 0;
        // Each powering shelf counts once; the offers only use the total.
        foreach (var _ in PoweringShelves(table)) shelves++;
        offers = Enchantable(item)
            ? Enchants.Offers(table.GetHashCode() * 31 + rolls, shelves, EnchantTargets.Of(item), EnchantTargets.Enchantability(item))
            : new Enchants.Offer[3];
    }

    protected override void ClickContent(int area, int index, bool right, bool shift)
    {
        if (area == AreaOffer) { Enchant(index); return; }
        if (area == AreaItem)
        {
            if (cursorKey == null)
            {
                if (item == null) return;
                if (shift) Inventory.Give(item, 1); else ToCursor(item, 1);
                item = null;
            }
            else if (item == null && Enchantable(cursorKey)) { item = cursorKey; TakeCursor(1); }
            else if (item != null && cursorCount == 1 && Enchantable(cursorKey)) { (item, cursorKey) = (cursorKey, item); }
            return;
        }
        if (area != AreaLapis) return;
        if (cursorKey == null)
        {
            if (lapis <= 0) return;
            // A right click takes half, rounded up: 5 lapis gives 3 and leaves 2.
            int take = right ? (lapis + 1) / 2 : lapis;
            if (shift) Inventory.Give(Lapis, take); else ToCursor(Lapis, take);
            lapis -= take;
        }
        else if (ItemData.Is(cursorKey, Lapis))
        {
            // Adding is capped so the slot never holds more than 64.
            int put = Mathf.Min(right ? 1 : cursorCount, 64 - lapis);
            lapis += put;
            TakeCursor(put);
        }
    }

    void Enchant(int i)
    {
        // An empty offer has a null List and cannot be bought.
        if (item == null || i < 0 || i > 2 || offers[i].List == null) return;
        var o = offers[i];
        bool creative = GameModes.LocalCreative;
        // Survival needs both the required level and enough lapis; a failed try only plays a low
        // click.
        if (!creative && (Survival.LevelFor(Survival.XpTotal) < o.Required || lapis < o.Cost))
        {
            Sounds.Play2D("click", 0.3f, 0.6f);
            return;
        }
        if (!creative)
        {
            // The levels spent are the offer's cost, not its required level.
            Survival.SpendLevels(o.Cost);
            lapis -= o.Cost;
        }
        // A plain book becomes the enchanted book item; anything else keeps its damage and gains
        // the enchant.
        item = ItemData.Is(item, "book")
            ? ItemData.With(AnvilLogic.Book, Enchants.Data(0, o.Ench))
            : Anvils.Items.Make(item, Anvils.Items.Damage(item), o.Ench);
        // Moving the counter on changes the seed, so the next refresh rolls new offers.
        rolls++;
        Enchanted++;
        Advancements.Grant("enchanter");
        Sounds.Play2D("enchant", 0.8f, Random.Range(0.9f, 1.1f));
    }

    /// <summary>
    /// Returns what is left over: 70 lapis with 10 already in place adds 54 and gives back 16.
    /// </summary>
    protected override int QuickMoveIn(string key, int n)
    {
        if (ItemData.Is(key, Lapis))
        {
            int put = Mathf.Min(n, 64 - lapis);
            lapis += put;
            return n - put;
        }
        // Only an empty slot takes an item, and only one.
        if (item == null && Enchantable(key)) { item = key; return n - 1; }
        return n;
    }

    protected override void RefreshContent()
    {
        Show(itemView, IconOf(item), item != null ? 1 : 0, 1f, item);
        Show(lapisView, lapis > 0 ? IconOf(Lapis) : null, lapis, 1f, lapis > 0 ? Lapis : null);
        // Rolled on every refresh, so the offers follow any change of item or shelves at once.
        Roll();
        bool creative = GameModes.LocalCreative;
        int level = Survival.LevelFor(Survival.XpTotal);
        for (int i = 0; i < 3; i++)
        {
            var o = offers[i];
            bool has = o.List != null;
            bool can = has && (creative || (level >= o.Required && lapis >= o.Cost));
            // Grey marks no offer, brown one that can be bought, darker brown one that cannot.
            offerBack[i].color = !has ? new Color(.55f, .55f, .55f) : can ? new Color(.55f, .42f, .35f) : new Color(.4f, .35f, .3f);
            // Only the first enchant is shown as a clue; the full list stays hidden until it is
            // bought.
            offerText[i].Set(has ? Enchants.Name(o.Clue.Item1) + " " + Enchants.Roman(o.Clue.Item2) + "...?" : "", can ? Color.white : new Color(.5f, .5f, .5f));
            levelText[i].Set(has ? o.Required.ToString() : "", can ? new Color(.5f, 1f, .25f) : new Color(.25f, .5f, .12f));
        }
    }

    protected override string HoverContent(int area, int index)
    {
        if (area == AreaItem) return item != null ? Crafting.NameOf(item) : "An item to enchant";
        if (area == AreaLapis) return lapis > 0 ? Crafting.NameOf(Lapis) : "Lapis Lazuli";
        if (area != AreaOffer || index < 0 || index > 2 || offers[index].List == null) return null;
        var o = offers[index];
        return $"{Enchants.Name(o.Clue.Item1)} {Enchants.Roman(o.Clue.Item2)}...? {o.Cost} Lapis Lazuli, {o.Cost} levels (needs level {o.Required})";
    }

    protected override void OnUpdate()
    {
        BlockWorld world = BlockWorld.Instance;
        var me = Local;
        // Closes when the block is no longer an enchanting table, or when the camera is more than
        // 8 units from its centre.
        if (world == null || world.DefAt(table) != Blocks.EnchantingTable) { Close(); return; }
        if (me != null && Vector3.Distance(me.gameplayCamera.transform.position, world.WorldCenter(table)) > 8f) Close();
    }

    protected override void OnClosing()
    {
        // Whatever is in the slots goes back to the inventory before they are cleared.
        if (item != null) Inventory.Give(item, 1);
        if (lapis > 0) Inventory.Give(Lapis, lapis);
        item = null;
        lapis = 0;
    }

    protected override string DevContent()
    {
        string Row(int i) => offers[i].List == null ? "-" : $"{offers[i].Required}:{Enchants.Describe(offers[i].Ench)}";
        return $"table={table.Pos} item={item ?? "-"} lapis={lapis} offers=[{Row(0)} | {Row(1)} | {Row(2)}] enchanted={Enchanted}";
    }

    protected override int DevArea(string name) =>
        name == "item" ? AreaItem : name == "lapis" ? AreaLapis : name == "offer" ? AreaOffer : -1;
}
