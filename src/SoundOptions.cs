using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LethalMinecraft;

// Minecraft's "Music & Sound Options" screen: eight category sliders built
// from Minecraft's widget sprites (button / slider / slider_handle and their
// _highlighted states), the master first at full width, and a
// "> Minecraft sounds" button added under the lowest pause-menu button.
// Volumes persist per category in our own config (never the game's), and
// every one of our sounds looks up its category (CategoryOf), so the options
// only affect sounds this mod plays.

[HarmonyPatch]
public static class SoundOptions
{
    // our own-volume categories, one slider (with the label) per category in
    // Music & Sound Options order; drawn two to a row under the master
    public enum Cat { Master, Records, Weather, Blocks, Hostile, Friendly, Players, Ambient }

    /// <summary>
    /// Order matters: index 0 must be Master, because Build gives it its own full-width row and
    /// lays out indices 1 and up two to a row. The key is the config key; the label appears on the
    /// slider and in the config description.
    /// </summary>
    static readonly (Cat, string, string)[] cats =
    {
        (Cat.Master,   "MasterVolume",   "Master Volume"),
        (Cat.Records,  "JukeboxVolume",  "Jukebox/Note Blocks"),
        (Cat.Weather,  "WeatherVolume",  "Weather"),
        (Cat.Blocks,   "BlocksVolume",   "Blocks"),
        (Cat.Hostile,  "HostileVolume",  "Hostile Creatures"),
        (Cat.Friendly, "FriendlyVolume", "Friendly Creatures"),
        (Cat.Players,  "PlayersVolume",  "Players"),
        (Cat.Ambient,  "AmbientVolume",  "Ambient/Environment"),
    };

    /// <summary>
    /// Filled lazily by Entry, so each category is bound to the config once and then reused.
    /// </summary>
    static readonly Dictionary<Cat, ConfigEntry<int>> entries = new();

    /// <summary>
    /// Binds on first use with a default of 100 and an accepted range of 0-100. Later calls return
    /// the cached entry.
    /// </summary>
    static ConfigEntry<int> Entry(Cat c)
    {
        if (entries.TryGetValue(c, out var e)) return e;
        foreach (var (cat, key, label) in cats)
            if (cat == c)
                entries[c] = e = Plugin.Instance.Config.Bind(
                    "Sound", key, 100,
                    new ConfigDescription(
                        "Your own volume for Minecraft's \"" + label + "\" sounds from this mod, 0-100 (Minecraft's Music & Sound Options; also from the pause menu).",
                        new AcceptableValueRange<int>(0, 100)));
        return e;
    }

    // our own volume for each category, 0..1
    public static float Get(Cat c) =>
        Mathf.Clamp01((Plugin.Instance != null ? Entry(c).Value : 100f) / 100f);

    public static void Set(Cat c, float v)
    {
        // Stored as a whole percent. For example, 0.456 is saved as 46, so Get then returns 0.46
        // rather than the exact slider value.
        Entry(c).Value = Mathf.RoundToInt(Mathf.Clamp01(v) * 100f);
        // the jukebox fades with its own category (another mixer): push the
        // new volume to a jukebox that is already playing
        if (c == Cat.Master || c == Cat.Records) Jukebox.ApplyVolume();
    }

    // ---------------------------------------------------------------------
    // which option a sound id belongs to
    // ---------------------------------------------------------------------
    static readonly HashSet<string> hostile = new() {
        "zombie", "husk", "drowned", "skeleton", "stray", "bogged", "wskel", "creeper",
        "fuse", "spider", "enderman", "endermite", "ghast", "blaze", "magma", "slime",
        "witch", "phantom", "piglin", "brute", "zpiglin", "hoglin",
    };

    static readonly HashSet<string> friendly = new() {
        "cow", "pig", "sheep", "chicken", "rabbit", "horse", "llama", "parrot", "wolf",
        "cat", "squid", "golem", "snowgolem", "trader", "lead", "minecart",
    };

    // first ids of players' own sounds (item use, eating/burping/drinking,
    // XP, page)
    static readonly HashSet<string> players = new() {
        "hurt", "eat", "burp", "drink", "levelup", "orb", "attack", "crit", "swing",
        "hit", "bow", "bowhit", "armor", "elytra", "totem", "pearl", "snowball",
        "fish", "tool", "bucket", "bottle", "pop", "page", "spyglass",
    };

    static readonly HashSet<string> blocks = new() {
        "dig", "step", "place", "break", "click", "piston", "chest", "door", "portal",
        "ignite", "extinguish", "fire", "pumpkin", "till", "bonemeal", "smithing",
        "enchant", "brew", "bounce", "explode", "lava", "water", "note", "amethyst",
    };

    public static Cat CategoryOf(string id)
    {
        // A null or empty id counts as Master, so only the master volume scales it.
        if (string.IsNullOrEmpty(id)) return Cat.Master;
        // the first part of the id (before the first dot) decides
        int i = id.IndexOf('.');
        // With "step.grass" the first part is "step", which maps to Blocks. An id without a dot is
        // used whole.
        string a = i < 0 ? id : id.Substring(0, i);
        // These fixed names are checked before the sets. Among the sets, the first one that holds
        // the part wins: hostile, then friendly, then players, then blocks.
        if (a == "record" || a == "disc" || a == "jukebox") return Cat.Records;
        if (a == "thunder" || a == "rain") return Cat.Weather;
        if (a == "ambient" || a == "cave") return Cat.Ambient;
        if (hostile.Contains(a)) return Cat.Hostile;
        if (friendly.Contains(a)) return Cat.Friendly;
        if (players.Contains(a)) return Cat.Players;
        if (blocks.Contains(a)) return Cat.Blocks;
        // An unlisted first part falls back to Master and gets the master volume alone.
        return Cat.Master;
    }

    // the volume factor a sound id gets - our own category, times the
    // master
    public static float Factor(string id)
    {
        var c = CategoryOf(id);
        // Master 0.5 and Hostile 0.8 give 0.4. A Master-category id gets the master factor once,
        // not squared.
        return Get(Cat.Master) * (c == Cat.Master ? 1f : Get(c));
    }

    /// <summary>
    /// One-line dump of the screen's state: each widget's screen-pixel centre, or "-" when hidden,
    /// plus the stored config values.
    /// </summary>
    public static string DevState()
    {
        string Px(Transform t)
        {
            if (t == null) return "-";
            var r = (RectTransform)t;
            Vector3 p = t.TransformPoint(r.rect.center);
            var cv = (r.GetComponentInParent<Canvas>()?.rootCanvas);
            // An overlay canvas needs a null camera here. Other render modes use their canvas
            // camera.
            Vector2 s = RectTransformUtility.WorldToScreenPoint(cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null, p);
            return $"{s.x:F0},{s.y:F0}";
        }
        var sb = new System.Text.StringBuilder($"open={Screen.IsOpen} button={(button != null && button.activeInHierarchy ? Px(button.transform) : "-")} ");
        foreach (var (c, _, s) in Screen.Sliders)
            sb.Append($"{c}={Mathf.RoundToInt(Get(c) * 100f)}%@{(s != null && s.gameObject.activeInHierarchy ? Px(s.transform) : "-")}:w{(s != null ? ((RectTransform)s.transform).rect.width : 0):F0} ");
        sb.Append("done=" + (Screen.DoneButton != null && Screen.DoneButton.activeInHierarchy ? Px(Screen.DoneButton.transform) : "-"));
        sb.Append(" | entries=" + string.Join(",", entries.Select(kv => kv.Key + ":" + kv.Value.Value)));
        return sb.ToString();
    }

    // a "> Minecraft sounds" button cloned from the lowest pause-menu
    // button, one step below it; click opens the screen in place of the menu
    [HarmonyPatch(typeof(QuickMenuManager), "OpenQuickMenu")]
    [HarmonyPostfix]
    static void AddButton(QuickMenuManager __instance)
    {
        // Any failure here is only logged, so the pause menu still opens.
        try
        {
            // OpenQuickMenu runs every time the menu opens, so the button is added only once. If
            // the menu object is destroyed, Unity's null check makes button compare equal to null
            // and a new button is cloned.
            if (button != null || __instance.mainButtonsPanel == null) return;
            var all = __instance.mainButtonsPanel.GetComponentsInChildren<Button>(true);
            // With fewer than two buttons there is no spacing to measure, so nothing is added.
            if (all.Length < 2) return;
            Button a = all[0];
            // the lowest real button anchors the one we add; the distance
            // between the first two buttons is our step (40 if they overlap)
            foreach (var x in all)
                if (x.transform.GetComponent<RectTransform>().anchoredPosition.y
                    < a.transform.GetComponent<RectTransform>().anchoredPosition.y) a = x;
            // The spacing is taken from the first two buttons in hierarchy order, whatever their
            // positions.
            float step = Mathf.Abs(all[0].transform.GetComponent<RectTransform>().anchoredPosition.y
                - all[1].transform.GetComponent<RectTransform>().anchoredPosition.y);
            if (step < 1f) step = 40f;
            button = UnityEngine.Object.Instantiate(a.gameObject, a.transform.parent);
            button.name = "LMC_SoundOptions";
            button.transform.GetComponent<RectTransform>().anchoredPosition =
                a.transform.GetComponent<RectTransform>().anchoredPosition - new Vector2(0f, step);
            var bt = button.GetComponent<Button>();
            // A fresh event replaces the listeners copied from the cloned button, so the click
            // only opens our screen and not the original button's action.
            bt.onClick = new Button.ButtonClickedEvent();
            bt.onClick.AddListener(Screen.Open);
            var tx = button.GetComponentInChildren<TextMeshProUGUI>(true);
            // If the clone has no text component, it keeps its original label.
            if (tx != null) tx.text = "> Minecraft sounds";
        }
        catch (Exception e) { Plugin.Log.LogWarning("Sound options button: " + e.Message); }
    }

    // HUDManager's Update ticks every frame, also while the pause menu is
    // open: our screen closes once the menu is no longer open
    [HarmonyPatch(typeof(HUDManager), "Update")]
    [HarmonyPostfix]
    static void HudTick()
    {
        // Exceptions are swallowed so that nothing thrown here reaches the game's HUD update.
        try { Screen.Tick(); } catch { }
    }

    static GameObject button;

    // the "Music & Sound Options" screen: a dimmed backdrop, the white title
    // centered, the master slider on its own row and the other categories
    // two to a row, the pause menu's buttons hidden while it shows and the
    // screen closed if the menu closes
    public static class Screen
    {
        static GameObject root;
        static RectTransform panel;
        public static GameObject DoneButton;
        static GameObject hiddenPanel;
        public static bool IsOpen => root != null && root.activeSelf;
        public static List<(Cat, string, McSlider)> Sliders => sliders;
        static readonly List<(Cat, string, McSlider)> sliders = new();

        // integer multiple of the height fit (the game's own small UI)
        static float Scale => Mathf.Max(1f, Mathf.Round(UnityEngine.Screen.height / 360f));

        /// <summary>
        /// Build is lazy. If it cannot build yet (font not ready), root stays null and the click
        /// does nothing.
        /// </summary>
        public static void Open()
        {
            Build();
            if (root == null) return;
            root.SetActive(true);
            var qm = GameNetworkManager.Instance?.localPlayerController?.quickMenuManager;
            if (qm != null && qm.mainButtonsPanel != null && qm.mainButtonsPanel.activeSelf)
            {
                // Only a panel that was showing is remembered, so Close re-shows just what Open
                // hid.
                hiddenPanel = qm.mainButtonsPanel;
                hiddenPanel.SetActive(false);
            }
            // refresh the knobs from the config each open
            foreach (var (c, _, s) in sliders) s.SetValue(Get(c), false);
            // The refresh above passes notify false, so opening the screen never rewrites the
            // config.
            Sounds.Play2D("click", 0.25f, 1f);
        }

        public static void Close()
        {
            if (root != null) root.SetActive(false);
            // Cleared after restoring, so a second Close does not touch the panel again.
            if (hiddenPanel != null) { hiddenPanel.SetActive(true); hiddenPanel = null; }
        }

        // if the pause menu stops being open while ours is, the game state
        // wins
        public static void Tick()
        {
            if (!IsOpen) return;
            var pc = GameNetworkManager.Instance?.localPlayerController;
            // This also runs Close, which re-shows the buttons panel even though the menu itself
            // has closed.
            if (pc == null || pc.quickMenuManager == null || !pc.quickMenuManager.isMenuOpen) Close();
        }

        static void Build()
        {
            // Builds once. While McFont is not ready it returns without building, and the next
            // Open tries again.
            if (root != null || !McFont.Ready) return;
            float s = Scale;

            root = new GameObject("LMC_SoundOptions", typeof(RectTransform));
            // Kept across scene loads, so the widgets are built only once per session.
            UnityEngine.Object.DontDestroyOnLoad(root);
            var c = root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 30;   // above the quick-menu frame
            root.AddComponent<GraphicRaycaster>();

            // the screen's own backdrop: near-black, 80% over the game behind
            var bg = new GameObject("bg", typeof(RectTransform));
            bg.transform.SetParent(root.transform, false);
            var bgr = (RectTransform)bg.transform;
            bgr.anchorMin = Vector2.zero; bgr.anchorMax = Vector2.one;
            bgr.offsetMin = bgr.offsetMax = Vector2.zero;
            bg.AddComponent<Image>().color = new Color(0.06f, 0.06f, 0.06f, 0.8f);

            // the panel holding the widgets, centered at the top
            float frameW = 310f * s, frameH = 300f * s;

            panel = new GameObject("panel", typeof(RectTransform)).GetComponent<RectTransform>();
            panel.SetParent(root.transform, false);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 1f);
            panel.pivot = new Vector2(0.5f, 1f);
            panel.sizeDelta = new Vector2(frameW, frameH);
            panel.anchoredPosition = Vector2.zero;

            const float top = 12f, rowH = 25f;   // title 12 units under the top edge, 25-unit slider rows
            // Title x is in unscaled widget units centred in 310. McFont.Draw multiplies by s.
            McFont.Draw(panel, "Music & Sound Options", Color.white, s,
                (310f - McFont.Width("Music & Sound Options")) / 2f, top);

            // rows from y 37: first the master alone, then the categories
            // two to a row, each 150 wide
            float ry = 37f;
            // The list mirrors the widgets created below. Open refreshes them and DevState reads
            // them.
            sliders.Clear();
            sliders.Add((Cat.Master, "Master Volume", McSlider.Make(panel, 0f, ry, 310f, s, "Master Volume",
                v => Set(Cat.Master, v))));
            ry += rowH;
            for (int i = 1; i < cats.Length; i++)
            {
                var (cat, _, label) = cats[i];
                // Odd i goes on the left (x 0) and even i on the right (x 160): 150 + 10 gap + 150
                // = 310. The row only advances after a right-hand slider.
                float x = ((i - 1) % 2 == 0) ? 0f : 160f;
                sliders.Add((cat, label, McSlider.Make(panel, x, ry, 150f, s, label, v => Set(cat, v))));
                if ((i - 1) % 2 == 1) ry += rowH;
            }
            // With seven categories after the master, rows sit at 62, 87, 112 and 137, and Ambient
            // is alone on the last row. This step moves ry to 162.
            if ((cats.Length - 1) % 2 == 1) ry += rowH;

            // 55 + 200 + 55 = 310, so Done is centred, 12 units below the last row.
            DoneButton = McButton.Make(panel, 55f, ry + 12f, 200f, s, "Done", Close).gameObject;
            root.SetActive(false);
        }
    }
}
