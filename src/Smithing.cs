/*
 * Turns a smithing template, a piece of gear and a material into an upgraded item, and runs the
 * screen that holds those three inputs. Smithing.Result is the single rule: armor trims from
 * ArmorTrims are tried first, then the netherite table, and null means no recipe. SmithingUI keeps
 * the inputs in parallel key and count arrays and recomputes the preview through Result on every
 * refresh. A click on the output removes one of each input and gives the result. Whatever is still
 * in the inputs is handed back to the inventory when the screen closes.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft
{
    // Smithing recipes: template + diamond gear + netherite ingot gives the
    // netherite version, keeping the item's data and custom name.
    public static class Smithing
    {
        public const string TemplateKey = "netherite_upgrade_smithing_template"; public const string Addition = "netherite_ingot";

        public static readonly ItemData.TypeMap<string> Upgrades = new()
        {
            ["pickaxe"] = "netherite_pickaxe", ["diamond_shovel"] = "netherite_shovel", ["diamond_axe"] = "netherite_axe",
            ["diamond_hoe"] = "netherite_hoe", ["diamond_sword"] = "netherite_sword", ["diamond_helmet"] = "netherite_helmet",
            ["diamond_chestplate"] = "netherite_chestplate", ["diamond_leggings"] = "netherite_leggings", ["diamond_boots"] = "netherite_boots",
        };

        // Armor trims are checked first, then the netherite upgrade.
        public static string Result(string template, string item, string addition)
        {
            template = ItemData.TypeOf(template); addition = ItemData.TypeOf(addition);
            if (ArmorTrims.Result(template, item, addition) is string trim) return trim;
            // A missing input, a wrong template or material, or gear absent from Upgrades gives
            // null, which the screen treats as no output.
            if (template != TemplateKey || addition != Addition || item == null || !Upgrades.TryGetValue(item, out string upgraded)) return null;
            int data = ItemData.Of(item);
            // The item's data value is carried over only when it is nonzero, and its custom name
            // is copied onto the result through NameId.
            return ItemData.WithName(data != 0 ? ItemData.With(upgraded, data) : upgraded, ItemData.NameId(item));
        }
    }

    // Smithing table screen: three input slots (template, gear, material) and
    // one output slot. Taking the output consumes one of each input.
    public class SmithingUI : SlotScreen
    {
        public static SmithingUI Instance;

        /// <summary>
        /// Area ids given to MakeSlot and routed back through ClickContent, HoverContent and
        /// DevArea; the index is 0 to 2 in the input area and 0 for the output.
        /// </summary>
        const int AreaSlots = 10, AreaOut = 11;

        SlotScreen.View outView;

        /// <summary>
        /// Parallel arrays indexed by slot; a key counts only while its count is above zero.
        /// </summary>
        readonly string[] key = new string[3];
        readonly int[] count = new int[3];
        readonly SlotScreen.View[] views = new SlotScreen.View[3];

        public static bool IsOpen => Instance != null && Instance.open;
        protected override void Awake() { base.Awake(); Instance = this; }
        protected override void OnDestroy() { base.OnDestroy(); if (Instance == this) Instance = null; }

        protected override Vector2 PanelSize => new Vector2(176, 90);
        protected override string Title => "Upgrade Gear";
        protected override int HotbarTop => 64;

        protected override bool Usable(string k) => SlotFor(k) >= 0;

        protected override void LayoutContent()
        {
            for (int i = 0; i < 3; i++) views[i] = MakeSlot(panel, new Vector2(8 + i * 18, -30), AreaSlots, i, false);
            MakeArrow(new Vector2(68, -30));
            outView = MakeSlot(panel, new Vector2(98, -26), AreaOut, 0, true);
        }

        // 0: template, 1: tool or armor piece, 2: ingot: anything else is no slot at all.
        static int SlotFor(string k)
        {
            if (k == null) return -1;
            // Template and material checks run before the gear check, so a key matching more than
            // one rule goes to the earlier slot.
            if (ItemData.Is(k, Smithing.TemplateKey) || ArmorTrims.IsTemplate(k)) return 0;
            if (ItemData.Is(k, Smithing.Addition) || ArmorTrims.IsMaterial(k)) return 2;
            if (Smithing.Upgrades.ContainsKey(k) || ArmorTrims.Trimmable(k)) return 1;
            return -1;
        }

        protected override void ClickContent(int area, int index, bool right, bool shift)
        {
            if (area == AreaOut) { Upgrade(); return; }
            if (area != AreaSlots || index < 0 || index > 2) return;
            // With an empty cursor, the click takes from the slot instead of placing.
            if (cursorKey == null) { TakeFrom(key, count, index, right, shift); return; }
            // A held item can only go into the slot SlotFor assigns it.
            if (SlotFor(cursorKey) != index) return;
            if (count[index] <= 0 || key[index] == cursorKey)
            {
                // Capacity is 1 for the gear slot and 64 for the others, and a right click places
                // one. Example: 10 ingots on the cursor over a slot of 60 ingots places 4.
                int put = Mathf.Min(right ? 1 : cursorCount, (index == 1 ? 1 : 64) - count[index]);
                if (put <= 0) return;
                key[index] = cursorKey; count[index] += put; TakeCursor(put);
                return;
            }
            // A different item is already there, so cursor and slot swap, except when a stack of
            // two or more would land in the one-item gear slot.
            if (cursorCount == 1 || index != 1)
            {
                (key[index], cursorKey) = (cursorKey, key[index]);
                (count[index], cursorCount) = (cursorCount, count[index]);
            }
        }

        string current;

        void Upgrade()
        {
            string result = Smithing.Result(count[0] > 0 ? key[0] : null, count[1] > 0 ? key[1] : null, count[2] > 0 ? key[2] : null);
            if (result == null) return;
            // Read before the loop below, which may clear key[0].
            bool trim = ArmorTrims.IsTemplate(key[0]);
            // Each input loses one, and an emptied slot has its key cleared too.
            for (int i = 0; i < 3; i++) { count[i]--; if (count[i] <= 0) { count[i] = 0; key[i] = null; } }
            Inventory.Give(result, 1);
            Upgraded++;
            Sounds.Play2D("smithing", 0.7f, 1f);
            McHud.Toast((trim ? "Trimmed: " : "Upgraded: ") + Crafting.NameOf(result));
        }

        public static int Upgraded;

        protected override int QuickMoveIn(string k, int n)
        {
            int slot = SlotFor(k);
            if (slot < 0 || count[slot] > 0 && key[slot] != k) return n;
            int m = Mathf.Min(n, (slot == 1 ? 1 : 64) - count[slot]);
            // The return value is what did not fit. Example: 5 ingots into a slot holding 62 moves
            // 2 and returns 3.
            if (m <= 0) return n;
            key[slot] = k; count[slot] += m; return n - m;
        }

        protected override void RefreshContent()
        {
            for (int i = 0; i < 3; i++) Show(views[i], count[i] > 0 ? SlotScreen.IconOf(key[i]) : null, count[i], 1f, count[i] > 0 ? key[i] : null);
            // Cached in current for hover text and the dev line; Upgrade computes the result again
            // instead of reading this value.
            current = Smithing.Result(count[0] > 0 ? key[0] : null, count[1] > 0 ? key[1] : null, count[2] > 0 ? key[2] : null);
            Show(outView, current != null ? SlotScreen.IconOf(current) : null, current != null ? 1 : 0, 1f, current);
        }

        protected override string HoverContent(int area, int index)
        {
            if (area == AreaOut) return current == null ? null : Crafting.NameOf(current);
            if (area != AreaSlots || index < 0 || index > 2) return null;
            return count[index] > 0 ? Crafting.NameOf(key[index])
                : index == 0 ? "A netherite upgrade or armor trim template" : index == 1 ? "A diamond tool, weapon or armor piece; or armor to trim" : "A netherite ingot; or a trim material";
        }

        protected override void OnClosing()
        {
            // Inputs are returned through Inventory.Give before the arrays are cleared, so closing
            // hands them back.
            for (int i = 0; i < 3; i++) if (count[i] > 0 && key[i] != null) Inventory.Give(key[i], count[i]);
            for (int i = 0; i < 3; i++) { key[i] = null; count[i] = 0; }
        }

        public static void Open()
        {
            SmithingUI ui = Instance;
            // Does nothing when the screen is already open, so a second call cannot run Show
            // again.
            if (ui == null || !CanOpen(Local) || ui.open) return;
            ui.Show();
        }

        protected override string DevContent() => $"slots=[{string.Join(",", Enumerable.Range(0, 3).Select(i => count[i] > 0 ? key[i] + "x" + count[i] : "."))}] out={current ?? "-"} upgraded={Upgraded}";
        protected override int DevArea(string name) => name == "slot" ? AreaSlots : name == "out" ? AreaOut : -1;
    }
}
