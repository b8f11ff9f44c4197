/*
 * Classifies an item key into the kind of enchantment target it is. It checks the item type string
 * first, then the tool component on the item's spawn prefab, then the armor definition.
 * Enchantability passes that target and the type string on to Enchants.
 */
using UnityEngine;

namespace LethalMinecraft
{
    // What kind of item an enchantment can go on. Classified dynamically from the runtime item
    // so mod/rarity-variant items participate without being registered anywhere.
    public static class EnchantTargets
    {
        public static EnchTarget Of(string key)
        {
            if (key == null) return EnchTarget.None;
            switch (ItemData.TypeOf(key))
            {
                case "book": case "enchanted_book": return EnchTarget.Book;
                case "bow": return EnchTarget.Bow;
                case "fishing_rod": return EnchTarget.FishingRod;
                case "flint_and_steel": return EnchTarget.FlintAndSteel;
            }
            // Keys not found in ModItems.ByKey, or whose item has no spawn prefab, cannot be
            // enchanted.
            if (!ModItems.ByKey.TryGetValue(key, out Item item) || item.spawnPrefab == null) return EnchTarget.None;
            var tool = item.spawnPrefab.GetComponent<ToolItem>();
            if (tool is CrossbowItem) return EnchTarget.Crossbow; //checked first: crossbow accepts bows too
            // Kinds not listed below count as a generic Tool, while ToolKind.None opts out. A
            // prefab with no ToolItem falls through to the armor lookup.
            if (tool != null) switch (tool.Kind)
            {
                case ToolKind.Sword: return EnchTarget.Sword;
                case ToolKind.Axe: return EnchTarget.Axe;
                case ToolKind.Hoe: return EnchTarget.Hoe;
                case ToolKind.Shears: return EnchTarget.Shears;
                case ToolKind.None: return EnchTarget.None;
                default: return EnchTarget.Tool;
            }
            Armor.Def def = Armor.Get(key);
            // Pumpkin-material armor is treated as not enchantable.
            if (def == null || def.Material == "pumpkin") return EnchTarget.None;
            if (def.Key == "elytra") return EnchTarget.Elytra;
            // Slot 0 maps to Helmet, 1 to Armor, 2 to Leggings, and any other slot to Boots.
            return def.Slot == 0 ? EnchTarget.Helmet
                 : def.Slot == 1 ? EnchTarget.Armor
                 : def.Slot == 2 ? EnchTarget.Leggings : EnchTarget.Boots;
        }

        public static int Enchantability(string key) => Enchants.Enchantability(Of(key), ItemData.TypeOf(key));
    }
}
