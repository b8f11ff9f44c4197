using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// Save files from different versions of the mod can have a different order in the item list, and
/// the game loads the ship's items by id. Before the ship's items are loaded, their saved ids are
/// put back to the items they meant: by the names stored next to them when there are any, else by
/// the older list layout that agrees with the saved scrap values and save data.
/// </summary>
[HarmonyPatch]
public static class ShipItemIds
{
    private const string IdsKey = "shipGrabbableItemIDs";
    private const string NamesKey = "LMC_ShipItemNames";
    public static int Remapped;
    public static string LastLoad = "-";

    // items the 1.53 list has that the 1.52 list did not
    private static readonly HashSet<string> New153 = new HashSet<string>
    {
        "LMC_diamond_ore","LMC_gold_ore","LMC_iron_ore","LMC_emerald_ore","LMC_ancient_debris",
        "LMC_dune_armor_trim_smithing_template","LMC_coast_armor_trim_smithing_template",
        "LMC_wild_armor_trim_smithing_template","LMC_ward_armor_trim_smithing_template",
        "LMC_eye_armor_trim_smithing_template","LMC_vex_armor_trim_smithing_template",
        "LMC_tide_armor_trim_smithing_template","LMC_snout_armor_trim_smithing_template",
        "LMC_rib_armor_trim_smithing_template","LMC_spire_armor_trim_smithing_template",
        "LMC_wayfinder_armor_trim_smithing_template","LMC_shaper_armor_trim_smithing_template",
        "LMC_silence_armor_trim_smithing_template","LMC_raiser_armor_trim_smithing_template",
        "LMC_host_armor_trim_smithing_template","LMC_flow_armor_trim_smithing_template",
        "LMC_bolt_armor_trim_smithing_template","LMC_enchanted_book"
    };

    // items added after 1.53.0
    private static readonly HashSet<string> NewAfter1530 = new HashSet<string>
    {
        "LMC_goat_horn_admire","LMC_goat_horn_call","LMC_goat_horn_yearn","LMC_goat_horn_dream",
        "LMC_lapis_block","LMC_emerald_block","LMC_netherite_block","LMC_polished_basalt",
        "LMC_packed_ice","LMC_blue_ice","LMC_snow","LMC_coarse_dirt","LMC_dirt_path",
        "LMC_lantern","LMC_soul_lantern","LMC_soul_torch","LMC_white_carpet",
        "LMC_white_stained_glass","LMC_white_stained_glass_pane","LMC_white_bed",
        "LMC_orange_carpet","LMC_orange_stained_glass","LMC_orange_stained_glass_pane",
        "LMC_orange_bed","LMC_magenta_carpet","LMC_magenta_stained_glass",
        "LMC_magenta_stained_glass_pane","LMC_magenta_bed","LMC_light_blue_carpet",
        "LMC_light_blue_stained_glass","LMC_light_blue_stained_glass_pane","LMC_light_blue_bed",
        "LMC_yellow_carpet","LMC_yellow_stained_glass","LMC_yellow_stained_glass_pane",
        "LMC_yellow_bed","LMC_lime_carpet","LMC_lime_stained_glass","LMC_lime_stained_glass_pane",
        "LMC_lime_bed","LMC_pink_carpet","LMC_pink_stained_glass","LMC_pink_stained_glass_pane",
        "LMC_pink_bed","LMC_gray_carpet","LMC_gray_stained_glass","LMC_gray_stained_glass_pane",
        "LMC_gray_bed","LMC_light_gray_carpet","LMC_light_gray_stained_glass",
        "LMC_light_gray_stained_glass_pane","LMC_light_gray_bed","LMC_cyan_carpet",
        "LMC_cyan_stained_glass","LMC_cyan_stained_glass_pane","LMC_cyan_bed","LMC_purple_carpet",
        "LMC_purple_stained_glass","LMC_purple_stained_glass_pane","LMC_purple_bed",
        "LMC_blue_carpet","LMC_blue_stained_glass","LMC_blue_stained_glass_pane","LMC_blue_bed",
        "LMC_brown_carpet","LMC_brown_stained_glass","LMC_brown_stained_glass_pane",
        "LMC_brown_bed","LMC_green_carpet","LMC_green_stained_glass",
        "LMC_green_stained_glass_pane","LMC_green_bed","LMC_red_carpet","LMC_red_stained_glass",
        "LMC_red_stained_glass_pane","LMC_black_carpet","LMC_black_stained_glass",
        "LMC_black_stained_glass_pane","LMC_black_bed","LMC_crimson_hyphae","LMC_stripped_crimson_stem",
        "LMC_stripped_crimson_hyphae","LMC_crimson_planks","LMC_crimson_stairs","LMC_crimson_slab",
        "LMC_crimson_fence","LMC_crimson_fence_gate","LMC_crimson_door","LMC_crimson_trapdoor",
        "LMC_crimson_button","LMC_crimson_pressure_plate","LMC_crimson_sign","LMC_crimson_hanging_sign",
        "LMC_crimson_shelf","LMC_warped_hyphae","LMC_stripped_warped_stem","LMC_stripped_warped_hyphae",
        "LMC_warped_planks","LMC_warped_stairs","LMC_warped_slab","LMC_warped_fence",
        "LMC_warped_fence_gate","LMC_warped_door","LMC_warped_trapdoor","LMC_warped_button",
        "LMC_warped_pressure_plate","LMC_warped_sign","LMC_warped_hanging_sign","LMC_warped_shelf",
        "LMC_charcoal","LMC_leather_helmet","LMC_leather_chestplate","LMC_leather_leggings",
        "LMC_leather_boots","LMC_copper_helmet","LMC_copper_chestplate","LMC_copper_leggings",
        "LMC_copper_boots","LMC_chainmail_helmet","LMC_chainmail_chestplate","LMC_chainmail_leggings",
        "LMC_chainmail_boots","LMC_copper_pickaxe","LMC_copper_shovel","LMC_copper_axe",
        "LMC_copper_hoe","LMC_copper_sword","LMC_copper_nugget",
        "LMC_pumpkin_pie","LMC_poisonous_potato","LMC_egg","LMC_cake","LMC_firework_star","LMC_fire_charge"
    };

    /// <summary>
    /// Null until StartOfRound and its item list exist; both methods then do nothing.
    /// </summary>
    private static List<Item> List => StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null
        ? null : StartOfRound.Instance.allItemsList.itemsList;

    /// <summary>
    /// Puts a name for every item on the ship next to its id. With them the Remap step needs no
    /// guessing, and an item's own name can never shift with the list the way a number can.
    /// </summary>
    public static void Save(string file)
    {
        try
        {
            var current = List;
            if (current == null)
            {
                return;
            }
            // With no ids there is nothing to name, so old names are deleted so they can't be
            // paired with ids written later.
            if (!ES3.KeyExists(IdsKey, file))
            {
                if (ES3.KeyExists(NamesKey, file))
                {
                    ES3.DeleteKey(NamesKey, file);
                }
                return;
            }
            var ids = ES3.Load<int[]>(IdsKey, file);
            // Ids with no item in the list get an empty name, which Remap skips, so that slot
            // keeps its saved id.
            ES3.Save(NamesKey, ids.Select(i => i >= 0 && i < current.Count && current[i] != null ? current[i].name : "").ToArray(), file);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"ship item names save: {e.Message}");
        }
    }

    /// <summary>
    /// Runs as a prefix so the ids in the file are rewritten before the game's method reads them;
    /// Priority.First puts it ahead of other prefixes on the same method.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.LoadShipGrabbableItems))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Remap()
    {
        // Any failure is logged and the file keeps its saved ids.
        try
        {
            var current = List;
            var gm = GameNetworkManager.Instance;
            if (current == null || gm == null)
            {
                return;
            }
            var file = gm.currentSaveFileName;
            if (!ES3.KeyExists(IdsKey, file))
            {
                return;
            }
            var ids = ES3.Load<int[]>(IdsKey, file);

            // Layout(true) is the current list without the items added after 1.53.0; Layout(false)
            // also drops the New153 items. Null entries are kept so they still take up a slot and
            // later indices line up.
            List<Item> Layout(bool v1530) => current.Where(x => x == null || (!NewAfter1530.Contains(x.name) && (v1530 || !New153.Contains(x.name)))).ToList();
            var index = new Dictionary<string, int>();
            for (var i = 0; i < current.Count; i++)
            {
                // With duplicate names, the first index wins.
                if (current[i] != null && !index.ContainsKey(current[i].name))
                {
                    index[current[i].name] = i;
                }
            }
            // Works on a copy so ids keeps the saved values for counting changes. Slots that find
            // no match keep their saved id.
            var fixedIds = (int[])ids.Clone();
            if (ES3.KeyExists(NamesKey, file))
            {
                var names = ES3.Load<string[]>(NamesKey, file);
                // names that don't match the saved ids one for one are not used
                if (names.Length != ids.Length)
                {
                    // Leaves the file and LastLoad unchanged and skips the layout guess too.
                    return;
                }
                for (var i = 0; i < ids.Length; i++)
                {
                    // Names that are no longer in the list keep their saved id.
                    if (!string.IsNullOrEmpty(names[i]) && index.TryGetValue(names[i], out var at))
                    {
                        fixedIds[i] = at;
                    }
                }
                LastLoad = "by name";
            }
            else
            {
            // No names saved: pick the older layout whose scrap and save data counts agree with
            // the save, preferring the one the save's keys point to.
            var scraps = ES3.KeyExists("shipScrapValues", file) ? ES3.Load<int[]>("shipScrapValues", file).Length : 0;
            // Only the lengths are used, as counts for Fits.
            var datas = ES3.KeyExists("shipItemSaveData", file) ? ES3.Load<int[]>("shipItemSaveData", file).Length : 0;
            bool Fits(List<Item> o)
            {
                var s1 = 0;
                var s2 = 0;
                foreach (var i in ids)
                {
                    if (i < 0 || i >= o.Count || o[i] == null)
                    {
                        return false;   // out of this layout
                    }
                    if (o[i].isScrap)
                    {
                        s1++;
                    }
                    if (o[i].saveItemVariable)
                    {
                        s2++;
                    }
                }
                // A layout fits only if every id lands on an item and the scrap and save-data
                // counts both equal the saved array lengths. With no ids it fits only when both
                // lengths are zero.
                return s1 == scraps && s2 == datas;
            }
            // The presence of this key makes the 1.53.0 layout the first guess; without it, 1.52
            // is.
            var guess1530 = ES3.KeyExists("LMC_EnchSets_v1", file);
            var a = Layout(guess1530);
            var b = Layout(!guess1530);
            var fa = Fits(a);
            var fb = Fits(b);
            // The layout the save's key points to is kept unless it fails Fits and the other
            // layout passes; when both pass or both fail, the key decides. E.g. key absent, 1.52
            // fails and 1.53.0 fits, so use1530 becomes true.
            var use1530 = fa || !fb ? guess1530 : !guess1530;
            var assumed = use1530 == guess1530 ? a : b;
            for (var i = 0; i < ids.Length; i++)
            {
                // Example: saved id 5 names an item in the assumed layout that now sits at 8, so
                // the slot becomes 8. Ids outside the assumed layout are left as saved.
                if (ids[i] >= 0 && ids[i] < assumed.Count && assumed[ids[i]] != null && index.TryGetValue(assumed[ids[i]].name, out var at))
                {
                    fixedIds[i] = at;
                }
            }
            LastLoad = (use1530 ? "1.53.0's list" : "1.52's list") + $" (fits: {(guess1530 ? "1.53.0" : "1.52")} {fa}, the other {fb})";
            }
            var changed = 0;
            for (var i = 0; i < ids.Length; i++)
            {
                if (fixedIds[i] != ids[i])
                {
                    changed++;
                }
            }
            // The file is only written when some id moved, so a save already in the current order
            // is left untouched.
            if (changed > 0)
            {
                ES3.Save(IdsKey, fixedIds, file);
                // Adds up over every load in the session.
                Remapped += changed;
            }
            Plugin.Log.LogInfo($"Ship items: {ids.Length} saved, {changed} put back at their places ({LastLoad})");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"ship item ids: {e.Message}");
        }
    }
}
