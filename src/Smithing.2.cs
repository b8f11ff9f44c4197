/*
 * Implements a netherite upgrade at a smithing table. A template, an eligible item and an ingot in
 * three slots yield one upgraded piece. `Smithing.Result` is the single recipe check, and
 * `SmithingUI` calls it both to preview the output on each refresh and to perform the upgrade. The
 * UI keeps slot contents in parallel key/count arrays. Each input key has one fixed slot, so
 * clicks, shift-moves and closing all route items through that mapping. Any items left in the
 * slots go back to the inventory when the table closes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft
{
    // The smithing table's upgrade recipe: a diamond tool/weapon/armor piece + a
    // netherite ingot + the "Netherite Upgrade" smithing template → the netherite
    // variant (carrying the item's damage / durability over).
    public static class Smithing
    {
        public const string TemplateKey = "netherite_upgrade_smithing_template";
        public const string Addition = "netherite_ingot";

        // diamond tool/weapon key → netherite variant.
        public static readonly Dictionary<string, string> Upgrades = new Dictionary<string, string>
        {
            ["pickaxe"]              = "netherite_pickaxe",
            ["diamond_shovel"]       = "netherite_shovel",
            ["diamond_axe"]          = "netherite_axe",
            ["diamond_hoe"]          = "netherite_hoe",
            ["diamond_sword"]        = "netherite_sword",
            ["diamond_helmet"]       = "netherite_helmet",
            ["diamond_chestplate"]   = "netherite_chestplate",
            ["diamond_leggings"]     = "netherite_leggings",
            ["diamond_boots"]        = "netherite_boots",
        };

        // The netherite piece for template + diamond tool + addition ingot,
        // carrying the tool's damage counter; null when not exactly that combination.
        public static string Result(string template, string item, string addition)
        {
            // A null item, a wrong template or a wrong addition rejects the recipe before any
            // dictionary lookup, so `TryGetValue` never sees a null key.
            if (template != TemplateKey || addition != Addition || item == null) return null;
            // The lookup uses the item's base key, falling back to the raw key when `Base` returns
            // null, so a damaged item still matches its entry.
            if (!Upgrades.TryGetValue(ItemData.Base(item) ?? item, out string nethKey)) return null;
            int damage = ItemData.Of(item);
            // An undamaged item (damage 0) yields the plain netherite key; otherwise
            // `ItemData.With` attaches the same damage value to the new key.
            return damage == 0 ? nethKey : ItemData.With(nethKey, damage);
        }
    }

    // The smithing table: 3 input slots (template | diamond tool | ingot) → the
    // upgraded piece.
    public class SmithingUI : SlotScreen
    {
        public static SmithingUI Instance;
        /// <summary>
        /// `Instance` is set in `Awake`, and `OnDestroy` clears it only if it still points to this
        /// object, so a newer instance is not unset.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.open;
        protected override void Awake() { base.Awake(); Instance = this; }
        protected override void OnDestroy() { base.OnDestroy(); if (Instance == this) Instance = null; }

        protected override Vector2 PanelSize => new Vector2(176, 90);
        protected override string Title => "Upgrade Gear";
        protected override int HotbarTop => 64;

        /// <summary>
        /// These area ids tag the slots made in `LayoutContent`, and click, hover and dev lookups
        /// branch on them.
        /// </summary>
        private const int AreaSlots = 10, AreaOut = 11;

        /// <summary>
        /// `key`, `count` and `views` are indexed 0 template, 1 tool, 2 ingot; a slot counts as
        /// empty whenever its count is 0 or less.
        /// </summary>
        private readonly string[] key = new string[3];
        private readonly int[] count = new int[3];
        private readonly View[] views = new View[3];
        private View outView;
        private string current;
        /// <summary>
        /// This static counter is shared by every instance and rises once per completed upgrade.
        /// </summary>
        public static int Upgraded;

        /// <summary>
        /// Accepts only the template, the ingot or a key whose base is an upgradable item.
        /// </summary>
        protected override bool Usable(string k) => k != null && (k == Smithing.TemplateKey || k == Smithing.Addition
            || Smithing.Upgrades.ContainsKey(ItemData.Base(k) ?? k));

        // 3 inputs (template | diamond | ingot) → the upgraded piece.
        protected override void LayoutContent()
        {
            for (int i = 0; i < 3; i++)
                views[i] = MakeSlot(panel, new Vector2(8 + i * 18, -30), AreaSlots, i, false);
            MakeArrow(new Vector2(68, -30));
            outView = MakeSlot(panel, new Vector2(98, -26), AreaOut, 0, true);
        }

        private static int SlotFor(string k)
        {
            if (k == Smithing.TemplateKey) return 0;
            if (k == Smithing.Addition) return 2;
            // The function returns -1 for any key with no slot here, and callers treat that as a
            // refusal.
            return Smithing.Upgrades.ContainsKey(ItemData.Base(k) ?? k) ? 1 : -1;
        }

        protected override void ClickContent(int area, int index, bool right, bool shift)
        {
            if (area == AreaOut) { Upgrade(); return; }
            if (area != AreaSlots || index < 0 || index > 2) return;
            // The cursor only goes into its own item's slot.
            if (cursorKey != null)
            {
                // An item placed on the wrong slot is ignored instead of swapped.
                if (SlotFor(cursorKey) != index) return;
                if (count[index] <= 0 || key[index] == cursorKey)
                {
                    // The tool slot caps at 1 and the others at 64. With 10 ingots on the cursor
                    // and 60 in slot 2, a left click moves min(10, 4) = 4, and a right click moves
                    // 1.
                    int move = Mathf.Min(right ? 1 : cursorCount, (index == 1 ? 1 : 64) - count[index]);
                    if (move <= 0) return;
                    key[index] = cursorKey; count[index] += move; TakeCursor(move);
                    return;
                }
                // Another item here → swap with the cursor (the tool slot holds a single item).
                if (cursorCount == 1 || index != 1)
                {
                    (key[index], cursorKey) = (cursorKey, key[index]);
                    (count[index], cursorCount) = (cursorCount, count[index]);
                }
                return;
            }
            if (count[index] <= 0) return;
            // Shift-click returns the whole stack to the inventory.
            if (shift) { Inventory.Give(key[index], count[index]); key[index] = null; count[index] = 0; return; }
            // A right click takes the larger half; for 5 items it takes 3 and leaves 2.
            int take = right ? (count[index] + 1) / 2 : count[index];
            ToCursor(key[index], take);
            count[index] -= take;
            if (count[index] <= 0) { key[index] = null; count[index] = 0; }
        }

        private void Upgrade()
        {
            // Empty slots are passed as null, so `Result` rejects any partly filled table.
            string result = Smithing.Result(count[0] > 0 ? key[0] : null, count[1] > 0 ? key[1] : null,
                count[2] > 0 ? key[2] : null);
            if (result == null) return;
            // One of each input is consumed, and a slot that empties also has its key cleared.
            for (int i = 0; i < 3; i++)
            {
                count[i]--;
                if (count[i] <= 0) { count[i] = 0; key[i] = null; }
            }
            Inventory.Give(result, 1);
            Upgraded++;
            Sounds.Play2D("smithing", 0.7f, 1f);
            McHud.Toast("Upgraded: " + Crafting.NameOf(result));
        }

        // Shift-click: into the first compatible, non-conflicting input slot.
        protected override int QuickMoveIn(string k, int n)
        {
            int s = SlotFor(k);
            // If the item has no slot, or its slot holds a different key, the full count `n` is
            // returned as not moved.
            if (s < 0 || (count[s] > 0 && key[s] != k)) return n;
            int move = Mathf.Min(n, (s == 1 ? 1 : 64) - count[s]);
            if (move <= 0) return n;
            key[s] = k; count[s] += move;
            return n - move;
        }

        protected override void RefreshContent()
        {
            for (int i = 0; i < 3; i++)
                Show(views[i], count[i] > 0 ? IconOf(key[i]) : null, count[i], 1f, count[i] > 0 ? key[i] : null);
            // The preview result is cached in `current` for the output slot, its hover text and
            // the dev readout.
            current = Smithing.Result(count[0] > 0 ? key[0] : null, count[1] > 0 ? key[1] : null,
                count[2] > 0 ? key[2] : null);
            Show(outView, current != null ? IconOf(current) : null, current != null ? 1 : 0, 1f, current);
        }

        protected override string HoverContent(int area, int index)
        {
            if (area == AreaOut) return current == null ? null : Crafting.NameOf(current);
            if (area != AreaSlots || index < 0 || index > 2) return null;
            // Empty slots describe what they take.
            return count[index] > 0 ? Crafting.NameOf(key[index])
                : index == 1 ? "A diamond tool, weapon or armor piece"
                : index == 0 ? "A netherite upgrade template"
                : "A netherite ingot";
        }

        // Return any in-grid items when the table closes (never trap them).
        protected override void OnClosing()
        {
            // Every filled slot is given back first, then all slots are cleared, so nothing stays
            // in the table between openings.
            for (int i = 0; i < 3; i++)
                if (count[i] > 0 && key[i] != null) Inventory.Give(key[i], count[i]);
            for (int i = 0; i < 3; i++) { key[i] = null; count[i] = 0; }
        }

        public static void Open()
        {
            SmithingUI i = Instance;
            // Opening is a no-op when no instance exists, `CanOpen` refuses, or the table is
            // already open.
            if (i == null || !CanOpen(Local) || i.open) return;
            i.Show();
        }

        /// <summary>
        /// The dev line lists each slot as keyxcount or "." when empty, plus the cached output and
        /// the upgrade counter.
        /// </summary>
        protected override string DevContent() =>
            $"slots=[{string.Join(",", Enumerable.Range(0, 3).Select(i => count[i] > 0 ? key[i] + "x" + count[i] : "."))}] out={current ?? "-"} upgraded={Upgraded}";
        protected override int DevArea(string name) => name == "slot" ? AreaSlots : name == "out" ? AreaOut : -1;
    }
}
