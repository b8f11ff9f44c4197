using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LethalMinecraft;

/// <summary>
/// A container screen: a grey panel of slots over a dimmed screen, the player's hotbar at
/// HotbarTop, the player's storage (the host-kept slots beyond the hotbar) in a panel below,
/// and a cursor stack carried between them. Panel coordinates are block-game pixels from the
/// panel's top-left, y negative going down; panels are scaled by McGui.Scale. Items on the
/// cursor are held by the screen alone and go back to the inventory on close.
/// </summary>
public abstract class SlotScreen : MonoBehaviour
{
    /// <summary>One slot widget: its frame, the item icon, the count and a wear bar.</summary>
    public class View
    {
        public RectTransform Rt;
        public Image Icon;
        public PixelText Count;
        public Image Wear;
        public string Key;
    }

    /// <summary>Relays pointer events on one area of a screen: left or right click, shift
    /// held, and hover.</summary>
    public class Handler : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        SlotScreen screen;
        int area, index;

        public void Init(SlotScreen s, int a, int i) { screen = s; area = a; index = i; }

        public void OnPointerClick(PointerEventData e)
        {
            var kb = Keyboard.current;
            screen.Click(area, index, e.button == PointerEventData.InputButton.Right, kb != null && kb.shiftKey.isPressed);
        }

        public void OnPointerEnter(PointerEventData e) { screen.hoverArea = area; screen.hoverIndex = index; screen.Refresh(); }
        public void OnPointerExit(PointerEventData e) { if (screen.hoverArea == area && screen.hoverIndex == index) { screen.hoverArea = -1; screen.Refresh(); } }
    }

    /// <summary>Area 0 is the hotbar, 1 the storage; screens number their own areas from 10.</summary>
    public const int AreaHotbar = 0, AreaStorage = 1;

    static SlotScreen current;
    public static bool AnyOpen => current != null && current.open;
    /// <summary>When a screen (or the sign editor) last closed, so the key that closed it
    /// does not open another in the same press.</summary>
    public static float LastClosed = -10f;
    protected static Sprite slotSprite;

    protected bool open;
    protected RectTransform panel;
    protected string cursorKey;
    protected int cursorCount;

    Canvas canvas;
    RectTransform root;
    View[] hotbar = new View[0];
    View[] store = new View[0];
    RectTransform storePanel;
    View cursorView;
    PixelText hoverText;
    int hoverArea = -1, hoverIndex;
    float openedAt, nextRefresh;

    protected abstract Vector2 PanelSize { get; }
    protected abstract string Title { get; }
    protected abstract int HotbarTop { get; }
    /// <summary>While true the screen is taking typed text, so E does not close it.</summary>
    protected virtual bool CapturesKeys => false;
    /// <summary>Whether the player's storage is shown with the screen.</summary>
    protected virtual bool WantsStorage => true;
    /// <summary>Hotbar items the screen has no use for are drawn faded, and shift-clicking them
    /// passes the screen by.</summary>
    protected virtual bool Usable(string key) => true;
    protected abstract void LayoutContent();
    protected abstract void RefreshContent();
    protected abstract void ClickContent(int area, int index, bool right, bool shift);
    protected abstract string HoverContent(int area, int index);
    /// <summary>Offers n of key from the hotbar; returns how many were not taken.</summary>
    protected abstract int QuickMoveIn(string key, int n);
    protected abstract string DevContent();
    protected abstract int DevArea(string name);
    protected virtual void OnUpdate() { }
    protected virtual void OnClosing() { }

    protected virtual void Awake()
    {
        if (slotSprite == null && McAssets.Available)
        {
            var t = McAssets.LoadTexture("gui/sprites/container/slot");
            if (t != null)
            {
                t.filterMode = FilterMode.Point;
                slotSprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f), 100, 0,
                    SpriteMeshType.FullRect, new Vector4(1, 1, 1, 1));
            }
        }
    }

    protected virtual void OnDestroy()
    {
        if (current == this) current = null;
        if (canvas != null) Destroy(canvas.gameObject);
    }

    protected static PlayerControllerB Local => GameNetworkManager.Instance?.localPlayerController;

    public static bool CanOpen(PlayerControllerB p) =>
        p != null && !p.isPlayerDead && !p.isTypingChat && !p.inTerminalMenu && !AnyOpen
        && !SignUI.IsOpen && !BookUI.IsOpen && Time.time - LastClosed > 0.2f;

    protected static int MaxStackOf(string key) => Inventory.MaxStackOf(key);

    /// <summary>The inventory icon of an item key: the special icons first (banner, trim, dye,
    /// loaded crossbow), then the item's own, then the block's tile.</summary>
    public static Sprite IconOf(string key)
    {
        if (key == null) return null;
        var s = BannerDesigns.IconFor(key) ?? ArmorTrims.IconFor(key) ?? LeatherDye.IconFor(key) ?? Crossbow.IconFor(key);
        if (s != null) return s;
        string type = ItemData.TypeOf(key);
        if (ModItems.ByKey.TryGetValue(type, out Item it) && ModelIcons.IconOf(it) is Sprite icon) return icon;
        return Atlas.IconFor(type);
    }

    /// <summary>Opens the screen for the local player.</summary>
    public void Show()
    {
        var p = Local;
        if (canvas == null)
        {
            root = McGui.NewCanvas("LMC_" + GetType().Name, 110, out canvas);
            McGui.Dim(root);
        }
        Layout(p);
        if (WantsStorage) BlockNet.RequestStorage();
        canvas.gameObject.SetActive(true);
        open = true;
        current = this;
        openedAt = Time.time;
        if (p != null) p.inSpecialMenu = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        Refresh();
    }

    void Layout(PlayerControllerB p)
    {
        if (panel != null) Destroy(panel.gameObject);
        if (storePanel != null) Destroy(storePanel.gameObject);
        Vector2 size = PanelSize;
        int s = McGui.Scale;
        panel = new GameObject("Panel", typeof(RectTransform)).GetComponent<RectTransform>();
        panel.SetParent(root, false);
        panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
        panel.pivot = new Vector2(0, 1);
        panel.sizeDelta = size;
        panel.localScale = Vector3.one * s;
        panel.anchoredPosition = new Vector2(-size.x * s / 2f, size.y * s / 2f);
        panel.gameObject.AddComponent<Image>().color = new Color(.776f, .776f, .776f);
        Text(panel, new Vector2(8, -14), new Color(.25f, .25f, .25f), false).Set(Title, new Color(.25f, .25f, .25f));
        LayoutContent();
        int n = p != null ? p.ItemSlots.Length : 0;
        hotbar = new View[n];
        for (int i = 0; i < n; i++) hotbar[i] = MakeSlot(panel, new Vector2(7 + i * 18, -HotbarTop), AreaHotbar, i);
        cursorView = MakeSlot(panel, new Vector2(size.x - 25, -4), -1, 0);
        float below = size.y;
        store = new View[WantsStorage ? Storage.Slots : 0];
        if (WantsStorage)
        {
            storePanel = Rect("Storage", root, Vector2.zero, new Vector2(176, 75));
            storePanel.anchorMin = storePanel.anchorMax = new Vector2(.5f, .5f);
            storePanel.localScale = Vector3.one * s;
            storePanel.anchoredPosition = panel.anchoredPosition + new Vector2(0, -(size.y + 4) * s);
            storePanel.gameObject.AddComponent<Image>().color = new Color(.776f, .776f, .776f);
            Text(storePanel, new Vector2(8, -14), new Color(.25f, .25f, .25f), false).Set("Storage", new Color(.25f, .25f, .25f));
            for (int i = 0; i < store.Length; i++) store[i] = MakeSlot(storePanel, new Vector2(7 + i % 9 * 18, -(17 + i / 9 * 18)), AreaStorage, i);
            below += 4 + 75;
        }
        hoverText = Text(panel, new Vector2(0, -(below + 10)), Color.white, true);
    }

    public void Close()
    {
        if (!open) return;
        OnClosing();
        if (cursorKey != null && cursorCount > 0) Inventory.Give(cursorKey, cursorCount);
        cursorKey = null;
        cursorCount = 0;
        open = false;
        if (current == this) current = null;
        if (canvas != null) canvas.gameObject.SetActive(false);
        LastClosed = Time.time;
        var p = Local;
        if (p != null) p.inSpecialMenu = false;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    /// <summary>A click on a slot: the hotbar is handled here, every other area by the screen.</summary>
    public void Click(int area, int index, bool right, bool shift)
    {
        if (!open) return;
        if (area == AreaHotbar) HotbarClick(index, right, shift);
        else if (area == AreaStorage) StorageClick(index, right, shift);
        else if (area >= 0) ClickContent(area, index, right, shift);
        Refresh();
    }

    void HotbarClick(int i, bool right, bool shift)
    {
        var p = Local;
        if (p == null || i < 0 || i >= p.ItemSlots.Length) return;
        var g = p.ItemSlots[i];
        string key = g != null ? Crafting.KeyOf(g) : null;
        int have = key != null ? Inventory.CountIn(p, i) : 0;
        if (shift)
        {
            // Into the screen first; what it doesn't take goes to the storage.
            if (key == null || have <= 0) return;
            int left = Usable(key) ? QuickMoveIn(key, have) : have;
            if (left < have) Inventory.Take(p, i, have - left);
            if (left > 0 && WantsStorage && Inventory.Take(p, i, left) is not null) BlockNet.RequestStoragePut(-1, key, left, false);
            return;
        }
        if (cursorKey == null)
        {
            if (key == null || have <= 0) return;
            int n = right ? (have + 1) / 2 : have;
            // The item handed back may already be destroyed; only that one was taken counts.
            if (Inventory.Take(p, i, n) is not null) ToCursor(key, n);
            return;
        }
        int put = right ? 1 : cursorCount;
        string k = cursorKey;
        TakeCursor(put);
        Inventory.Give(k, put);
    }

    void StorageClick(int i, bool right, bool shift)
    {
        if (i < 0 || i >= Storage.Slots) return;
        string key = storeCount[i] > 0 ? storeKey[i] : null;
        int count = storeCount[i];
        if (cursorKey == null)
        {
            if (key == null) return;
            // Shift sends the whole stack to the hotbar.
            int n = shift ? count : right ? (count + 1) / 2 : count;
            BlockNet.RequestStorageTake(i, n, shift);
            return;
        }
        int want = right ? 1 : cursorCount;
        bool swap = !right && key != null && key != cursorKey;
        string put = cursorKey;
        TakeCursor(want);
        BlockNet.RequestStoragePut(i, put, want, swap);
    }

    /// <summary>Adds to the cursor; a different item than the one held goes to the inventory.</summary>
    public void ToCursor(string key, int n)
    {
        if (key == null || n <= 0) return;
        if (cursorKey == null) { cursorKey = key; cursorCount = n; }
        else if (cursorKey == key) cursorCount += n;
        else Inventory.Give(key, n);
    }

    /// <summary>A click with an empty cursor on a screen's own slot: shift sends the stack to the inventory,
    /// else it goes to the cursor, all of it or (right click) half, rounded up: 5 gives 3 and leaves 2.</summary>
    protected void TakeFrom(string[] key, int[] count, int index, bool right, bool shift)
    {
        if (count[index] <= 0) return;
        if (shift) { Inventory.Give(key[index], count[index]); key[index] = null; count[index] = 0; return; }
        int take = right ? (count[index] + 1) / 2 : count[index];
        ToCursor(key[index], take);
        count[index] -= take;
        if (count[index] <= 0) { key[index] = null; count[index] = 0; }
    }

    protected void TakeCursor(int n)
    {
        cursorCount -= n;
        if (cursorCount <= 0) { cursorCount = 0; cursorKey = null; }
    }

    public void Refresh()
    {
        if (!open) return;
        RefreshContent();
        var p = Local;
        for (int i = 0; i < hotbar.Length; i++)
        {
            var g = p != null && i < p.ItemSlots.Length ? p.ItemSlots[i] : null;
            string key = g != null ? Crafting.KeyOf(g) : null;
            Show(hotbar[i], IconOf(key), key != null ? Inventory.CountIn(p, i) : 0, key == null || Usable(key) ? 1f : .35f, key);
        }
        for (int i = 0; i < store.Length; i++)
        {
            string key = storeCount[i] > 0 ? storeKey[i] : null;
            Show(store[i], IconOf(key), storeCount[i], 1f, key);
        }
        Show(cursorView, IconOf(cursorKey), cursorCount, 1f, cursorKey);
        string hover = null;
        if (hoverArea == AreaHotbar)
            hover = hoverIndex < hotbar.Length && hotbar[hoverIndex].Key != null ? Crafting.NameOf(hotbar[hoverIndex].Key) : null;
        else if (hoverArea == AreaStorage)
            hover = hoverIndex < Storage.Slots && storeCount[hoverIndex] > 0 ? Crafting.NameOf(storeKey[hoverIndex]) : null;
        else if (hoverArea > 0) hover = HoverContent(hoverArea, hoverIndex);
        hoverText.Set(hover ?? "", Color.white);
    }

    /// <summary>Draws a stack into a slot: icon, count above 1, faded by alpha, and the wear bar
    /// of a worn tool or armour piece.</summary>
    protected void Show(View v, Sprite icon, int count, float alpha = 1f, string key = null)
    {
        if (v == null) return;
        v.Key = count > 0 ? key : null;
        v.Icon.sprite = icon;
        v.Icon.enabled = icon != null && count > 0;
        v.Icon.color = new Color(1, 1, 1, alpha);
        v.Count.Set(count > 1 ? count.ToString() : "", Color.white);
        var (dmg, max) = v.Key != null ? Durability.Of(v.Key) : (0, 0);
        v.Wear.enabled = max > 0 && dmg > 0;
        if (v.Wear.enabled)
        {
            float f = Mathf.Clamp01(1f - (float)dmg / max);
            v.Wear.rectTransform.sizeDelta = new Vector2(13 * f, 1);
            v.Wear.color = Color.Lerp(Color.red, Color.green, f);
        }
    }

    void Update()
    {
        if (!open) return;
        var kb = Keyboard.current;
        if (kb != null && (kb.escapeKey.wasPressedThisFrame || (!CapturesKeys && kb.eKey.wasPressedThisFrame && Time.time - openedAt > 0.1f)))
        {
            Close();
            return;
        }
        var p = Local;
        if (p == null || p.isPlayerDead) { Close(); return; }
        OnUpdate();
        if (open && Time.time >= nextRefresh)
        {
            // Inventory changes arrive from the host, so the slots are redrawn a few times a second.
            nextRefresh = Time.time + 0.2f;
            Refresh();
        }
    }

    /// <summary>A box at pos (its top-left, y negative down) of the given size.</summary>
    protected static RectTransform Rect(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    /// <summary>A slot at pos: 18 square, or 26 for a big result slot.</summary>
    protected View MakeSlot(RectTransform parent, Vector2 pos, int area, int index, bool big = false)
    {
        float size = big ? 26 : 18, inset = big ? 5 : 1;
        var rt = Rect("Slot " + area + ":" + index, parent, pos, new Vector2(size, size));
        var back = rt.gameObject.AddComponent<Image>();
        back.sprite = slotSprite;
        back.type = Image.Type.Sliced;
        if (slotSprite == null) back.color = new Color(.545f, .545f, .545f);
        if (area >= 0) rt.gameObject.AddComponent<Handler>().Init(this, area, index);
        var v = new View { Rt = rt };
        v.Icon = Rect("Icon", rt, new Vector2(inset, -inset), new Vector2(16, 16)).gameObject.AddComponent<Image>();
        v.Icon.raycastTarget = false;
        v.Icon.enabled = false;
        v.Wear = Rect("Wear", rt, new Vector2(inset + 2, -(inset + 13)), new Vector2(13, 1)).gameObject.AddComponent<Image>();
        v.Wear.raycastTarget = false;
        v.Wear.enabled = false;
        v.Count = Text(rt, new Vector2(inset + 6, -(inset + 16)), Color.white, true);
        return v;
    }

    /// <summary>The progress arrow between inputs and output.</summary>
    protected void MakeArrow(Vector2 pos)
    {
        var img = Rect("Arrow", panel, pos + new Vector2(0, -1), new Vector2(22, 15)).gameObject.AddComponent<Image>();
        var t = McAssets.Available ? McAssets.LoadTexture("gui/sprites/container/furnace/burn_progress") : null;
        if (t != null)
        {
            t.filterMode = FilterMode.Point;
            img.sprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f));
            img.color = new Color(.3f, .3f, .3f, .6f);
        }
        else img.color = new Color(.545f, .545f, .545f);
        img.raycastTarget = false;
    }

    /// <summary>A line of text whose baseline sits at pos.</summary>
    protected PixelText Text(Transform parent, Vector2 pos, Color color, bool shadow)
    {
        var rt = Rect("Text", parent, pos + new Vector2(0, 8), new Vector2(1, 8));
        return new PixelText(rt, color, shadow);
    }

    // ---------------- the player's storage ----------------

    // This client's copy of its own storage, as the host last sent it.
    static readonly string[] storeKey = new string[Storage.Slots];
    static readonly int[] storeCount = new int[Storage.Slots];

    /// <summary>Host: n of key into a player's storage slot (-1: onto matching stacks, then
    /// empty slots). Returns what did not fit, or with swap the stack it replaced.</summary>
    public static (string key, int n) ServerStoragePut(ulong client, int slot, string key, int n, bool swap)
    {
        var s = Storage.Of(client);
        if (key == null || n <= 0 || slot >= Storage.Slots) return (key, n);
        int max = Inventory.MaxStackOf(key);
        if (slot < 0)
        {
            for (int pass = 0; pass < 2 && n > 0; pass++)
                for (int i = 0; i < Storage.Slots && n > 0; i++)
                {
                    if (pass == 0 ? s.Count[i] <= 0 || s.Key[i] != key : s.Count[i] > 0) continue;
                    int t = Mathf.Min(n, max - s.Count[i]);
                    if (t <= 0) continue;
                    s.Key[i] = key;
                    s.Count[i] += t;
                    n -= t;
                }
            return (key, n);
        }
        if (s.Count[slot] > 0 && s.Key[slot] != key)
        {
            if (!swap) return (key, n);
            var old = (s.Key[slot], s.Count[slot]);
            s.Key[slot] = key;
            s.Count[slot] = n;
            return old;
        }
        int take = Mathf.Min(n, max - s.Count[slot]);
        if (take <= 0) return (key, n);
        s.Key[slot] = key;
        s.Count[slot] += take;
        return (key, n - take);
    }

    /// <summary>Host: up to n out of a player's storage slot.</summary>
    public static (string key, int n) ServerStorageTake(ulong client, int slot, int n)
    {
        var s = Storage.Of(client);
        if (slot < 0 || slot >= Storage.Slots || n <= 0 || s.Count[slot] <= 0) return (null, 0);
        string key = s.Key[slot];
        int got = Mathf.Min(n, s.Count[slot]);
        s.Count[slot] -= got;
        if (s.Count[slot] <= 0) { s.Count[slot] = 0; s.Key[slot] = null; }
        return (key, got);
    }

    /// <summary>Client: the host's copy of the local player's storage.</summary>
    public static void StorageReceived(string[] keys, int[] counts)
    {
        for (int i = 0; i < Storage.Slots; i++)
        {
            storeKey[i] = i < keys.Length ? keys[i] : null;
            storeCount[i] = i < counts.Length ? counts[i] : 0;
        }
        current?.Refresh();
    }

    /// <summary>Client: what a storage request hands back, to the cursor or the inventory.</summary>
    public static void StorageGot(string key, int n, bool toInventory)
    {
        if (key == null || n <= 0) return;
        if (toInventory || current == null || !current.open) Inventory.Give(key, n);
        else current.ToCursor(key, n);
        current?.Refresh();
    }

    // ---------------- dev tools ----------------

    public string DevState() =>
        $"{GetType().Name} open={open} cursor={(cursorKey == null ? "-" : cursorKey + "x" + cursorCount)} {DevContent()}"
        + (WantsStorage ? $" storage=[{string.Join(",", Enumerable.Range(0, Storage.Slots).Where(i => storeCount[i] > 0).Select(i => i + ":" + storeKey[i] + "x" + storeCount[i]))}]" : "");

    /// <summary>Clicks slot index of a named area ("hotbar", "storage" or the screen's own names).</summary>
    public string DevClick(string area, int index, bool right = false, bool shift = false)
    {
        int a = area == "hotbar" ? AreaHotbar : area == "storage" ? AreaStorage : DevArea(area);
        if (a < 0) return "no area " + area;
        Click(a, index, right, shift);
        return DevState();
    }
}
