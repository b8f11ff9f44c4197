/*
 * Drives the loom screen. The client holds one banner, a stack of up to 64 of a single dye and an
 * optional pattern item, and offers a scrollable 4×4 grid of pattern choices taken from the
 * pattern item or else the plain list. Result stacks the picked pattern and dye onto the banner's
 * existing spec. Taking the output removes the banner and one dye locally and sends the spec to
 * the server. ServerWove validates it, registers it and spawns the patterned banner; closing the
 * screen returns whatever is still in the slots to the inventory.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft
{
    // Loom: banner + dye + optional pattern item → woven banner; one dye is used per craft
    // and the server registers the new design.
    public class LoomUI : SlotScreen
    {
        /// <summary>
        /// Single live instance, set in Awake and cleared only if it still points here; Open relies
        /// on it.
        /// </summary>
        public static LoomUI Instance;
        protected override void Awake() { base.Awake(); Instance = this; }
        protected override void OnDestroy() { base.OnDestroy(); if (Instance == this) Instance = null; }
        protected override Vector2 PanelSize { get { return new Vector2(176, 166); } }
        protected override string Title { get { return "Loom"; } }
        protected override int HotbarTop { get { return 141; } }

        /// <summary>
        /// Area ids passed to slot handlers and ClickContent to tell the clickable regions apart.
        /// </summary>
        const int AreaBanner = 10, AreaDye = 11, AreaPattern = 12, AreaPick = 13, AreaOut = 14, AreaScroll = 15;
        /// <summary>
        /// Count of weaves requested from this client.
        /// </summary>
        public static int Woven;
        BlockKey loom;
        string bannerKey, dyeKey;
        /// <summary>
        /// picked indexes into Choices; -1 means nothing is selected, and it is reset whenever the
        /// banner or pattern item changes.
        /// </summary>
        int dyeCount, picked = -1;
        string patternItem;
        View bannerView, dyeView, patternView, outView;
        /// <summary>
        /// Sixteen grid cells, four per row; cell i shows choice scroll*4 + i.
        /// </summary>
        readonly Image[] pick = new Image[16];
        readonly RawImage[] pickArt = new RawImage[16];
        int scroll;
        RawImage preview;

        protected override bool Usable(string key)
        {
            // Accepts anything that fits one of the three input slots.
            return IsBanner(key) || Dyes.IndexOf(key) >= 0 || IsPattern(key);
        }
        static bool IsPattern(string key) { return PatternItems.ContainsKey(key); }
        // A banner that already carries a design, or one of the plain coloured banners.
        static bool IsBanner(string key) { return key != null && (BannerDesigns.IdOf(key) > 0 || PlainBannerColor(key) >= 0); }
        // The plain banners by dye colour; the ominous banner is not one of them.
        static int PlainBannerColor(string key)
        {
            string t = ItemData.TypeOf(key);
            // For a type ending in "_banner", the 7-character suffix is stripped and the rest is
            // looked up among the dye colour names, giving -1 if it is not there.
            if (t == null || !t.EndsWith("_banner") || t == "ominous_banner") return -1;
            return System.Array.IndexOf(Dyes.Colors, t.Substring(0, t.Length - 7));
        }
        static string SpecOf(string key)           // null = nothing to weave on
        {
            // A banner with a design id uses its stored spec; an id with no stored spec yields
            // null.
            int id = BannerDesigns.IdOf(key);
            if (id > 0) return BannerDesigns.Designs.TryGetValue(id, out string s) ? s : null;
            int c = PlainBannerColor(key);          // plain banner: its colour as the base, no layers
            return c < 0 ? null : c + ";";
        }
        /// <summary>
        /// Patterns offered when no pattern item is set; ServerWove also accepts these names.
        /// </summary>
        public static readonly string[] Plain =
        {
            "square_bottom_left", "square_bottom_right", "square_top_left", "square_top_right",
            "stripe_bottom", "stripe_top", "stripe_left", "stripe_right", "stripe_center", "stripe_middle",
            "stripe_downright", "stripe_downleft", "small_stripes", "cross", "straight_cross",
            "triangle_bottom", "triangle_top", "triangles_bottom", "triangles_top",
            "diagonal_left", "diagonal_up_right", "diagonal_up_left", "diagonal_right",
            "circle", "rhombus", "half_vertical", "half_horizontal", "half_vertical_right", "half_horizontal_bottom",
            "border", "gradient", "gradient_up"
        };
        /// <summary>
        /// Maps pattern item types to the single pattern each unlocks; ServerWove accepts these
        /// values as well.
        /// </summary>
        public static readonly ItemData.TypeMap<string> PatternItems = new ItemData.TypeMap<string>
        {
            ["flower_banner_pattern"] = "flower", ["creeper_banner_pattern"] = "creeper", ["skull_banner_pattern"] = "skull",
            ["mojang_banner_pattern"] = "mojang", ["globe_banner_pattern"] = "globe", ["piglin_banner_pattern"] = "piglin",
            ["flow_banner_pattern"] = "flow", ["guster_banner_pattern"] = "guster", ["field_masoned_banner_pattern"] = "bricks",
            ["bordure_indented_banner_pattern"] = "curly_border"
        };
        List<string> Choices
        {
            get
            {
                // Builds a fresh list on every read, so callers can't alter Plain; a pattern item
                // with an entry offers only its one pattern.
                if (patternItem != null && PatternItems.TryGetValue(patternItem, out string p)) return new List<string> { p };
                return new List<string>(Plain);
            }
        }
        string Result()
        {
            string spec = SpecOf(bannerKey);
            List<string> list = Choices;
            // Null unless there is a weavable banner, at least one dye and a picked index inside
            // the current choices.
            if (spec == null || dyeKey == null || dyeCount <= 0 || picked < 0 || picked >= list.Count) return null;
            var (baseColor, layers) = BannerDesigns.Parse(spec);
            if (layers.Count >= 6) return null;         // vanilla MAX_PATTERNS
            // The new layer goes on top, coloured by the dye's index.
            layers.Add((list[picked], Dyes.IndexOf(dyeKey)));
            return BannerDesigns.Spec(baseColor, layers);
        }

        protected override void LayoutContent()
        {
            bannerView = MakeSlot(panel, new Vector2(12, -25), AreaBanner, 0);
            dyeView = MakeSlot(panel, new Vector2(32, -25), AreaDye, 0);
            patternView = MakeSlot(panel, new Vector2(22, -44), AreaPattern, 0);
            outView = MakeSlot(panel, new Vector2(142, -56), AreaOut, 0, true);
            for (int i = 0; i < 16; i++)
            {
                // Cells sit at 14-pixel steps: i % 4 gives the column and i / 4 the row, so cell 5
                // is at column 1, row 1.
                RectTransform r = Rect("pick", panel, new Vector2(60 + (i % 4) * 14, -(13 + (i / 4) * 14)), new Vector2(14, 14));
                pick[i] = r.gameObject.AddComponent<Image>(); pick[i].sprite = slotSprite; pick[i].type = Image.Type.Sliced;
                r.gameObject.AddComponent<Handler>().Init(this, AreaPick, i);
                RectTransform t = Rect("art", r, new Vector2(3, -1), new Vector2(8, 12));
                // The art is no raycast target, so clicks reach the cell's Handler.
                pickArt[i] = t.gameObject.AddComponent<RawImage>(); pickArt[i].raycastTarget = false;
            }
            RectTransform s = Rect("scroll", panel, new Vector2(119, -13), new Vector2(12, 56));
            Image si = s.gameObject.AddComponent<Image>(); si.sprite = slotSprite; si.type = Image.Type.Sliced;
            s.gameObject.AddComponent<Handler>().Init(this, AreaScroll, 0);
            RectTransform pr = Rect("preview", panel, new Vector2(142, -10), new Vector2(20, 40));
            preview = pr.gameObject.AddComponent<RawImage>(); preview.raycastTarget = false;
        }
        public static void Open(BlockKey k)
        {
            LoomUI v = Instance;
            if (v == null || !CanOpen(Local)) return;
            // Resets all slot state and the scroll position before showing, so every loom opens
            // with empty slots.
            v.loom = k; v.bannerKey = null; v.dyeKey = null; v.dyeCount = 0; v.patternItem = null; v.picked = -1; v.scroll = 0;
            v.Show();
        }
        protected override void OnClosing()
        {
            // Hands back the banner, the remaining dye and the pattern item, then clears them so a
            // second close gives nothing twice.
            if (bannerKey != null) Inventory.Give(bannerKey, 1);
            if (dyeKey != null && dyeCount > 0) Inventory.Give(dyeKey, dyeCount);
            if (patternItem != null) Inventory.Give(patternItem, 1);
            bannerKey = dyeKey = null; dyeCount = 0; patternItem = null;
        }
        protected override void OnUpdate()
        {
            PlayerControllerB me = Local;
            BlockWorld w = BlockWorld.Instance;
            // Closes when the world is gone or the block at the loom position is no longer a loom.
            if (w == null || w.DefAt(loom) != Blocks.Loom) { Close(); return; }
            // Also closes once the local camera is more than 8 units from the loom's centre.
            if (me != null && Vector3.Distance(me.gameplayCamera.transform.position, w.WorldCenter(loom)) > 8f) Close();
        }
        protected override void ClickContent(int area, int index, bool right, bool shift)
        {
            switch (area)
            {
                // Changing the banner or pattern item clears the selection; a new pattern item
                // also resets scrolling.
                case AreaBanner: Single(ref bannerKey, IsBanner, shift); picked = -1; break;
                case AreaPattern: Single(ref patternItem, IsPattern, shift); picked = -1; scroll = 0; break;
                case AreaDye:
                    if (cursorKey == null)
                    {
                        if (dyeCount > 0)
                        {
                            // Right-click takes half, rounded up: 5 dyes give 3 and leave 2. Shift
                            // sends them to the inventory instead of the cursor.
                            int want = right ? (dyeCount + 1) / 2 : dyeCount;
                            if (shift) Inventory.Give(dyeKey, want); else ToCursor(dyeKey, want);
                            dyeCount -= want; if (dyeCount <= 0) dyeKey = null;
                        }
                    }
                    else if (Dyes.IndexOf(cursorKey) >= 0)
                    {
                        // Only the same dye can join a non-empty slot; a different dye on the
                        // cursor is ignored.
                        if (dyeKey == null || dyeKey == cursorKey)
                        {
                            // Capped at 64: with 60 in the slot and 10 on the cursor, 4 are taken;
                            // right-click moves one.
                            int take = Mathf.Min(right ? 1 : cursorCount, 64 - dyeCount);
                            dyeKey = cursorKey; dyeCount += take; TakeCursor(take);
                        }
                    }
                    break;
                case AreaPick:
                    {
                        int pi = scroll * 4 + index;
                        // A cell past the end of the choices, or a banner with no spec, can't be
                        // selected.
                        if (pi < Choices.Count && SpecOf(bannerKey) != null) { picked = pi; Sounds.Play2D("loom.select", 0.6f, 1f); }
                        break;
                    }
                case AreaScroll:
                    {
                        int rows = (Choices.Count + 3) / 4;
                        // With more than four rows it cycles over rows - 3 start positions. The 32
                        // plain patterns give rows = 8, so scroll runs 0–4; from 0, left-click
                        // goes to 1 and right-click to 4.
                        scroll = rows <= 4 ? 0 : (scroll + (right ? -1 : 1) + rows - 3) % (rows - 3);
                        break;
                    }
                case AreaOut:
                    {
                        string spec = Result();
                        // Needs an empty cursor; the banner and one dye are used up here, while
                        // the pattern item stays in its slot.
                        if (spec != null && cursorKey == null)
                        {
                            // The name id is read before the banner is cleared, so the server can
                            // keep the banner's name.
                            int nameId = ItemData.NameId(bannerKey);
                            bannerKey = null; dyeCount--;
                            if (dyeCount <= 0) dyeKey = null;
                            picked = -1;
                            // No banner is given locally; the result is requested from the server
                            // with the spec and the name id.
                            BlockNet.RequestLoom(spec, nameId); Sounds.Play2D("loom.take", 0.8f, 1f);
                            Woven++;
                        }
                        break;
                    }
            }
            // Every click redraws the slots, the grid and the preview.
            Refresh();
        }
        void Single(ref string slot, System.Func<string, bool> ok, bool shift)
        {
            // An empty cursor takes the slot's item, or shift sends it to the inventory. A valid
            // cursor item swaps in one unit and moves any previous item to the cursor; an invalid
            // one is ignored.
            if (cursorKey == null) { if (slot != null) { if (shift) Inventory.Give(slot, 1); else ToCursor(slot, 1); slot = null; } }
            else if (ok(cursorKey) && cursorCount >= 1)
            {
                string keep = slot; slot = cursorKey; TakeCursor(1);
                if (keep != null) ToCursor(keep, 1);
            }
        }
        protected override int QuickMoveIn(string key, int n)
        {
            // Returns how many of n are left over: the banner and pattern slots take one if empty,
            // and dye fills up to 64 of a matching dye.
            if (bannerKey == null && IsBanner(key)) { bannerKey = key; return n - 1; }
            if (Dyes.IndexOf(key) >= 0 && (dyeKey == null || dyeKey == key))
            { int take = Mathf.Min(n, 64 - dyeCount); dyeKey = key; dyeCount += take; return n - take; }
            if (patternItem == null && IsPattern(key)) { patternItem = key; return n - 1; }
            return n;
        }

        static readonly Dictionary<string, Texture2D> art = new Dictionary<string, Texture2D>();
        /// <summary>
        /// UV sub-rect holding the banner cloth face, 20 by 40 units on a 64-unit grid; used for
        /// the grid and the preview.
        /// </summary>
        static readonly Rect Cloth = new Rect(1f / 64, 23f / 64, 20f / 64, 40f / 64);
        static Texture2D Art(string pattern)
        {
            // Rebuilds entries whose texture has been destroyed.
            if (art.TryGetValue(pattern, out Texture2D t) && t != null) return t;
            // Each thumbnail uses the same fixed base and dye indexes, so only the pattern shape
            // differs.
            return art[pattern] = Banners.TextureFor("8;" + pattern + ":15");
        }
        protected override void RefreshContent()
        {
            Show(bannerView, bannerKey != null ? SlotScreen.IconOf(bannerKey) : null, bannerKey != null ? 1 : 0, 1f, bannerKey);
            Show(dyeView, dyeKey != null ? SlotScreen.IconOf(dyeKey) : null, dyeCount);
            Show(patternView, patternItem != null ? SlotScreen.IconOf(patternItem) : null, patternItem != null ? 1 : 0);
            string spec = Result();
            // Icon = the banner that would be woven, else the block icon of its base colour.
            Show(outView, spec != null ? (BannerDesigns.IconForSpec(spec) ?? SlotScreen.IconOf(BannerDesigns.BlockKeyFor(BannerDesigns.Parse(spec).Item1))) : null, spec != null ? 1 : 0);
            List<string> list = Choices;
            // Without a weavable banner and dye, thumbnails are drawn at 40% alpha.
            bool armed = SpecOf(bannerKey) != null && dyeCount > 0;
            for (int i = 0; i < 16; i++)
            {
                int pi = scroll * 4 + i;
                bool on = pi < list.Count;
                pick[i].gameObject.SetActive(on);
                if (on)
                {
                    pickArt[i].texture = Art(list[pi]); pickArt[i].uvRect = Cloth;
                    pickArt[i].color = armed ? Color.white : new Color(1, 1, 1, 0.4f);
                    pick[i].color = pi == picked ? new Color(0.6f, 0.9f, 0.6f) : Color.white;
                }
            }
            // The preview shows the result when there is one, otherwise the banner as it stands,
            // and is hidden when neither exists.
            string previewSpec = spec ?? SpecOf(bannerKey);
            preview.texture = previewSpec != null ? Banners.TextureFor(previewSpec) : null; preview.uvRect = Cloth;
            preview.enabled = previewSpec != null;
        }
        protected override string HoverContent(int area, int index)
        {
            if (area == AreaBanner && bannerKey != null) return Crafting.NameOf(bannerKey);
            if (area == AreaDye && dyeKey != null) return Crafting.NameOf(dyeKey);
            if (area == AreaPattern && patternItem != null) return Crafting.NameOf(patternItem);
            if (area == AreaPick)
            {
                int pi = scroll * 4 + index;
                List<string> list = Choices;
                // Looks up the localized name using the dye's colour (the type minus "_dye", or
                // white with no dye), falling back to the pattern id with spaces.
                if (pi < list.Count) return McAssets.Lang("block.minecraft.banner." + list[pi] + "." + (dyeKey != null && dyeKey.EndsWith("_dye") ? dyeKey.Substring(0, dyeKey.Length - 4) : "white")) ?? list[pi].Replace('_', ' ');
            }
            // The output hover names the input banner.
            if (area == AreaOut && Result() != null) return Crafting.NameOf(bannerKey);
            if (area == AreaScroll) return "More patterns";
            return null;
        }
        protected override string DevContent()
        {
            // Debug dump of the slot state and the current result.
            return string.Format("loom={0} banner={1} dye={2}x{3} pattern={4} picked={5} result={6}", loom.Pos, bannerKey ?? "-", dyeKey ?? "-", dyeCount, patternItem ?? "-", picked, Result() ?? "-");
        }
        protected override int DevArea(string name)
        {
            // Maps debug area names to area ids; scroll has no name, and unknown names give -1.
            switch (name)
            {
                case "banner": return AreaBanner; case "dye": return AreaDye; case "pattern": return AreaPattern;
                case "pick": return AreaPick; case "out": return AreaOut; default: return -1;
            }
        }
        public static void ServerWove(ulong sender, string spec, int nameId = 0)
        {
            var (baseColor, layers) = BannerDesigns.Parse(spec);
            // Silently ignores a spec whose base or any dye index is outside 0–15, which has no
            // layers or more than six, or which uses an unknown pattern name.
            if (baseColor < 0 || baseColor > 15 || layers.Count == 0 || layers.Count > 6 ||
                layers.Any(l => l.Item2 < 0 || l.Item2 > 15 || !Plain.Contains(l.Item1) && !PatternItems.ContainsValue(l.Item1))) return;
            int id = BannerDesigns.ServerRegister(spec);
            // The design id goes into a patterned_banner key; the name id is kept only when it
            // resolves to text, otherwise 0.
            Inventory.ServerSpawnFor(sender, ItemData.WithName(ItemData.With("patterned_banner", id), ItemNames.Text(nameId) != null ? nameId : 0), 1, true, -1);
        }
    }
}
