/*
 * Drives the on-screen panel for one brewing stand block, laid out as five item slots plus fuel,
 * brew-progress and bubble bars. Cell turns the stand's shared state in Brewing.Stands into a key
 * and count for each slot. Clicks and quick moves become BlockNet requests instead of local
 * changes. The replies come back through Received, and stand changes through OnStateChanged, and
 * both then refresh the slots. Open must set the stand before Show, and OnUpdate closes the panel
 * when the block or the player moves out of reach.
 */
using UnityEngine;
using UnityEngine.UI;
using GameNetcodeStuff;

namespace LethalMinecraft;

public class BrewingUI : SlotScreen
{
    /// <summary>
    /// The static entry points (Open, OnStateChanged, Received) reach the panel through this field,
    /// so they do nothing while it is null.
    /// </summary>
    public static BrewingUI Instance;

    /// <summary>
    /// Marks slots as the stand's own, and ClickContent, HoverContent and DevArea check it to
    /// ignore other areas.
    /// </summary>
    const int AreaStand = 11;

    /// <summary>
    /// Indexed by slot number; LayoutContent creates the views and RefreshContent redraws them from
    /// Cell.
    /// </summary>
    View[] views = new View[Brewing.Slots];

    /// <summary>
    /// Used as the lookup key into Brewing.Stands and as the target of every brew request.
    /// </summary>
    BlockKey stand;
    Image fuelFill;
    Image arrowFill;
    Image bubbles;
    /// <summary>
    /// Shared by all instances and loaded once on first layout; any of them stays null when assets
    /// are unavailable, so Bar falls back to plain colours.
    /// </summary>
    static Sprite fuelSprite;
    static Sprite arrowSprite;
    static Sprite bubbleSprite;

    protected override void Awake()
    {
        base.Awake();
        Instance = this;
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Only clears the field if it still points here, so a newer instance is not unregistered
        // by an older one.
        if (Instance == this) { Instance = null; }
    }

    public bool IsOpen => open;
    protected override Vector2 PanelSize => new Vector2(176, 110);
    protected override string Title => "Brewing Stand";
    protected override int HotbarTop => 84;

    protected override bool Usable(string key)
    {
        return key != null && (Potions.IsPotion(key) || Potions.IsIngredient(key) || ItemData.Is(key, "blaze_powder"));
    }

    static Sprite McSprite(string path)
    {
        // Returns null when assets are missing or the load fails; point filtering keeps the pixel
        // art sharp.
        Texture2D t = McAssets.Available ? McAssets.LoadTexture(path) : null;
        if (t == null) { return null; }
        t.filterMode = FilterMode.Point;
        return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>
    /// Builds two Images on the same rect: a dimmed track, then a Filled image whose fillAmount (0
    /// to 1) crops the sprite along the given method and origin. Neither takes raycasts, so clicks
    /// reach the slots.
    /// </summary>
    Image Bar(string name, Sprite sp, Vector2 pos, Vector2 size, Color fallback, Image.FillMethod method, int origin)
    {
        // Track backdrop is drawn under the fill.
        Image track = Rect(name + "_bg", panel, pos, size).gameObject.AddComponent<Image>();
        track.sprite = sp;
        track.color = sp != null ? new Color(0.3f, 0.3f, 0.3f, 0.5f) : new Color(0f, 0f, 0f, 0.25f);
        track.raycastTarget = false;
        Image f = Rect(name, panel, pos, size).gameObject.AddComponent<Image>();
        f.sprite = sp;
        f.color = sp != null ? Color.white : fallback;
        f.type = Image.Type.Filled;
        f.fillMethod = method;
        f.fillOrigin = origin;
        f.raycastTarget = false;
        return f;
    }

    protected override void LayoutContent()
    {
        if (fuelSprite == null) { fuelSprite = McSprite("gui/sprites/container/brewing_stand/fuel_length"); }
        if (arrowSprite == null) { arrowSprite = McSprite("gui/sprites/container/brewing_stand/brew_progress"); }
        if (bubbleSprite == null) { bubbleSprite = McSprite("gui/sprites/container/brewing_stand/bubbles"); }
        views[0] = MakeSlot(panel, new Vector2(55, -50), AreaStand, 0, false);
        views[1] = MakeSlot(panel, new Vector2(78, -57), AreaStand, 1, false);
        views[2] = MakeSlot(panel, new Vector2(101, -50), AreaStand, 2, false);
        views[3] = MakeSlot(panel, new Vector2(78, -16), AreaStand, 3, false);
        views[4] = MakeSlot(panel, new Vector2(16, -16), AreaStand, 4, false);
        // Fuel bar 18x4 at (59,-43) filled with fuel_length.
        // Track and fill are separate widgets.
        fuelFill = Bar("fuel", fuelSprite, new Vector2(59, -43), new Vector2(18, 4), new Color(1f, 0.6f, 0.1f), Image.FillMethod.Horizontal, 0);
        // The brew arrow is 9x28 and fills from the top as the brew progresses.
        arrowFill = Bar("brew", arrowSprite, new Vector2(96, -15), new Vector2(9, 28), Color.white, Image.FillMethod.Vertical, 1);
        // With a vertical fill, origin 0 grows the bubbles from the bottom.
        bubbles = Bar("bubbles", bubbleSprite, new Vector2(62, -13), new Vector2(12, 29), new Color(1f, 1f, 1f, .8f), Image.FillMethod.Vertical, 0);
    }

    public static void Open(BlockKey k)
    {
        BrewingUI ui = Instance;
        // Fails silently when there is no instance or the local player may not open it.
        if (ui == null || !CanOpen(Local)) { return; }
        ui.stand = k;
        ui.Show();
    }

    public static void OnStateChanged(BlockKey k)
    {
        BrewingUI ui = Instance;
        // Ignores changes to other stands or while the panel is closed.
        if (ui == null || !ui.open || !ui.stand.Equals(k)) { return; }
        ui.Refresh();
    }

    protected override void OnUpdate()
    {
        PlayerControllerB me = Local;
        BlockWorld world = BlockWorld.Instance;
        // Closes if the block is no longer a brewing stand, or if the camera is more than 8 units
        // from its centre; with no local player, only the block check applies.
        if (world == null || world.DefAt(stand) != Blocks.BrewingStand) { Close(); return; }
        if (me != null && Vector3.Distance(me.gameplayCamera.transform.position, world.WorldCenter(stand)) > 8f) { Close(); return; }
        Brewing.Stand s;
        Brewing.Stands.TryGetValue(stand, out s);
        // Fuel shows the brews left out of one powder, so 5 of 20 would fill a quarter of the bar.
        if (fuelFill != null) { fuelFill.fillAmount = s != null ? Mathf.Clamp01(s.FuelLeft / (float)Brewing.BrewsPerPowder) : 0f; }
        float p = s != null && s.Brewing ? Mathf.Clamp01(s.Progress / Brewing.BrewSeconds) : 0f;
        if (arrowFill != null) { arrowFill.fillAmount = p; }
        // Loops from empty to full about every 1.67 seconds while brewing.
        if (bubbles != null) { bubbles.fillAmount = s != null && s.Brewing ? (Time.time * 0.6f) % 1f : 0f; }
    }

    /// <summary>
    /// Bottle slots always report a count of 1 when filled. A null stand, an empty slot or an
    /// unknown index gives (null, 0).
    /// </summary>
    static (string, int) Cell(Brewing.Stand s, int i)
    {
        if (s == null) { return (null, 0); }
        if (i < Brewing.Bottles)
        {
            return s.Bottle[i] == null ? (null, 0) : (s.Bottle[i], 1);
        }
        if (i == Brewing.Ingredient)
        {
            return s.IngCount <= 0 ? (null, 0) : (s.IngKey, s.IngCount);
        }
        if (i == Brewing.Fuel)
        {
            return s.Powder <= 0 ? (null, 0) : ("blaze_powder", s.Powder);
        }
        return (null, 0);
    }

    protected override void ClickContent(int area, int index, bool right, bool shift)
    {
        if (area != AreaStand || index < 0 || index >= Brewing.Slots) { return; }
        Brewing.Stand s;
        Brewing.Stands.TryGetValue(stand, out s);
        var c = Cell(s, index);
        string key = c.Item1;
        int count = c.Item2;
        if (cursorKey == null)
        {
            if (key == null) { return; }
            // Right click takes half rounded up, so 5 gives 3. Without shift the amount is capped
            // at the item's max stack, and shift with a left click sends the items to the
            // inventory.
            int n = right ? (count + 1) / 2 : count;
            if (!shift) { n = Mathf.Min(n, MaxStackOf(key)); }
            BlockNet.RequestBrewTake(stand, index, n, shift && !right);
            return;
        }
        if (!Brewing.CanGo(index, cursorKey)) { return; }
        // Bottle slots and right clicks take one at a time; ingredient and fuel take the lot.
        int want = right || index < Brewing.Bottles ? 1 : cursorCount;
        // Left click on a different item swaps; a filled bottle slot only takes a single bottle.
        bool swap = !right && key != null && key != cursorKey;
        // An occupied bottle slot is only replaced when the cursor holds exactly one item.
        if (index < Brewing.Bottles && key != null && cursorCount != 1) { return; }
        // Keeps the held key so the request carries it even after TakeCursor debits the cursor
        // locally.
        string k = cursorKey;
        TakeCursor(want);
        // The flag is set for a swap or for a bottle replacement.
        BlockNet.RequestBrewPut(stand, index, k, want, swap || (index < Brewing.Bottles && key != null));
    }

    protected override int QuickMoveIn(string key, int n)
    {
        // Slot -1 leaves the slot choice to the request handler, and 0 is returned without waiting
        // for a reply.
        BlockNet.RequestBrewPut(stand, -1, key, n, false);
        return 0;
    }

    public static void Received(string key, int n, bool toInventory)
    {
        BrewingUI ui = Instance;
        if (key == null || n <= 0) { return; }
        // Items go to the inventory when flagged, or when there is no open panel to hold them on
        // the cursor.
        if (toInventory || ui == null || !ui.open) { Inventory.Give(key, n); }
        else { ui.ToCursor(key, n); }
        ui?.Refresh();
    }

    protected override void RefreshContent()
    {
        Brewing.Stand s;
        Brewing.Stands.TryGetValue(stand, out s);
        for (int i = 0; i < Brewing.Slots; i++)
        {
            var c = Cell(s, i);
            string key = c.Item1;
            int count = c.Item2;
            // Empty cells get no icon and a count of 0.
            Show(views[i], key != null ? IconOf(key) : null, count, 1f, key);
        }
    }

    protected override string HoverContent(int area, int index)
    {
        if (area != AreaStand) { return null; }
        Brewing.Stand s;
        Brewing.Stands.TryGetValue(stand, out s);
        string key = Cell(s, index).Item1;
        if (key != null) { return Crafting.NameOf(key); }
        // On empty slots the hint depends on the slot type; any index past the ingredient slot
        // gets the fuel hint.
        if (index >= Brewing.Ingredient)
        {
            return index == Brewing.Ingredient ? "Ingredient: nether wart, then sugar, blaze powder, magma cream, golden carrot, spider eye, ghast tear, rabbit's foot, phantom membrane; redstone or glowstone" : "Fuel: blaze powder";
        }
        return "Water bottles and potions";
    }

    protected override string DevContent()
    {
        Brewing.Stand s;
        string CellText(int i)
        {
            var a = Cell(s, i);
            string k = a.Item1;
            int n = a.Item2;
            // Empty cells print as a dot, filled ones as key x count.
            return k == null ? "." : $"{k}x{n}";
        }
        // This must run before the first CellText call, because the local function reads s.
        Brewing.Stands.TryGetValue(stand, out s);
        return $"stand={stand.Pos} b0={CellText(0)} b1={CellText(1)} b2={CellText(2)} ing={CellText(3)} fuel={CellText(4)} fuelLeft={(s != null ? s.FuelLeft : 0)} progress={(s != null ? s.Progress : 0f):F1}";
    }

    protected override int DevArea(string name)
    {
        // Any name other than "stand" maps to -1.
        return name == "stand" ? AreaStand : -1;
    }
}
