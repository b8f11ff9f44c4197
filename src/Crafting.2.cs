/*
 * Builds the crafting recipe table and runs the furnaces on the server, along with the helpers
 * that read a player's inventory for crafting. Init fills Recipes once, and FamilyRecipes then
 * appends more recipes and extends the smelt and fuel tables. A recipe's position in that list is
 * what TryCraft sends and ServerCraft looks up, so both ends must build the same list in the same
 * order. Furnace state lives in Furnaces, keyed by block: ServerPut fills it, ServerTick advances
 * it, the take and drop methods empty it, and every change goes to clients through Sync. Crafting
 * checks and removes ingredients on the client through KeyOf and CountOf, and the server then
 * spawns the result next to the player.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Crafting + furnaces. Furnace identity is the block's BlockKey, so it's a plain dictionary.
    /// </summary>
    public static class Crafting
    {
        /// <summary>
        /// Three slots: input (In/InCount, slot 0), fuel (FuelKey/Fuel, slot 1) and output
        /// (Out/OutCount, slot 2). The code sets a slot's key to null whenever its count reaches
        /// zero.
        /// </summary>
        public class Furnace
        {
            public string In, FuelKey, Out;       // item keys
            /// <summary>
            /// Fuel counts items still waiting to burn. The item currently burning has already been
            /// subtracted and survives only as Burn.
            /// </summary>
            public int InCount, Fuel, OutCount;
            /// <summary>
            /// Burn is the seconds left on the current fuel item, and BurnMax is the full time that
            /// item started with. Progress counts up to SmeltSeconds for the current input item.
            /// </summary>
            public float Burn, BurnMax, Progress; // seconds
            /// <summary>
            /// Lit depends on burn time alone, so a furnace still reports lit while leftover fuel
            /// time runs down, even with nothing to smelt.
            /// </summary>
            public bool Lit => Burn > 0;
        }

        /// <summary>
        /// Order matters here. TryCraft sends an index into this list and ServerCraft reads it
        /// back, so both sides must build identical lists.
        /// </summary>
        public static readonly List<Recipe> Recipes = new List<Recipe>();
        /// <summary>
        /// Maps an input key to its smelted output. A key listed here is also what ServerPut
        /// accepts in the input slot. FamilyRecipes adds more entries at startup.
        /// </summary>
        public static readonly Dictionary<string, string> SmeltResult = new Dictionary<string, string> {
            ["scrap_iron_ore"]="iron_ingot", ["scrap_gold_ore"]="gold_ingot", ["iron_ore"] = "iron_ingot", ["gold_ore"]="gold_ingot",
            ["sand"]="glass", ["cobblestone"]="stone", ["oak_log"]="coal", ["potato"]="baked_potato", ["scrap_ancient_debris"]="netherite_scrap", ["nether_quartz_ore"]="quartz",
            ["raw_porkchop"] = "porkchop", ["raw_beef"] = "steak", ["raw_chicken"] = "cooked_chicken",
            ["raw_mutton"] = "cooked_mutton", ["raw_rabbit"] = "cooked_rabbit", ["raw_cod"] = "cooked_cod", ["raw_salmon"] = "cooked_salmon" };
        /// <summary>
        /// Burn seconds per fuel item. With SmeltSeconds at 4, one coal (32 s) smelts 8 items and
        /// one stick (2 s) only half an item. Keys listed here are what ServerPut accepts in the
        /// fuel slot.
        /// </summary>
        public static readonly Dictionary<string, float> FuelSeconds = new Dictionary<string, float> {
            ["coal"] = 32, ["coal_block"] = 288, ["oak_planks"] = 6, ["dark_planks"] = 6, ["oak_log"] = 6, ["stick"] = 2, ["crafting_table"]=6, ["bookshelf"] = 6 };
        /// <summary>
        /// Seconds of burning needed per smelted item. It is also the divisor for the progress
        /// percentage in Describe.
        /// </summary>
        public const float SmeltSeconds = 4f;
        /// <summary>
        /// Read only inside Init, so it must be set before Init runs. Setting it to false drops the
        /// bow recipe and shifts every later recipe index down by one.
        /// </summary>
        public static bool WithBows = true;
        /// <summary>
        /// An entry is created on the first ServerPut into a furnace block. It is removed by
        /// ServerDropContents, or by ServerTick once the block at that key is no longer a furnace.
        /// </summary>
        public static readonly Dictionary<BlockKey, Furnace> Furnaces = new Dictionary<BlockKey, Furnace>();

        /// <summary>
        /// Shorthand for a shaped recipe: rows are the grid pattern and map binds each pattern
        /// character to an item key. Spaces in the patterns here are never mapped.
        /// </summary>
        static void S(string cat, string result, int count, string[] rows, params (char, string)[] map)
            => Recipes.Add(Recipe.Shaped(cat, result, count, rows, map));
        /// <summary>
        /// Shorthand for a shapeless recipe built from the listed ingredient keys.
        /// </summary>
        static void L(string cat, string result, int count, params string[] ingredients)
            => Recipes.Add(Recipe.ShapelessOf(cat, result, count, ingredients));

        /// <summary>
        /// Registers every fixed recipe in a set order, then calls FamilyRecipes. The result key
        /// and count of each entry are what ServerCraft later spawns.
        /// </summary>
        public static void Init()
        {
            // Makes repeat calls do nothing. This also stops FamilyRecipes from appending
            // duplicates or rewriting SmeltResult and FuelSeconds a second time.
            if (Recipes.Count > 0) return;
            // --- Basics ---
            L("Basics", "oak_planks", 4, "oak_log");
            // Several items get one recipe per plank type: this oak version and a dark_planks one
            // further down. Each is a separate list entry with its own index.
            S("Basics", "stick", 4, new[] { "#", "#" }, ('#', "oak_planks"));
            S("Basics", "crafting_table", 1, new[] { "##", "##" }, ('#', "oak_planks"));
            S("Basics", "torch", 4, new[] { "c", "|" }, ('c', "coal"), ('|', "stick"));
            S("Basics", "furnace", 1, new[] { "###", "# #", "###" }, ('#', "cobblestone"));
            // --- Building ---
            S("Building", "glass_pane", 16, new[] { "###", "###" }, ('#', "glass"));
            S("Building", "oak_door", 3, new[] { "##", "##", "##" }, ('#', "oak_planks"));
            S("Building", "ladder", 3, new[] { "| |", "|||", "| |" }, ('|', "stick"));
            S("Building", "oak_stairs", 4, new[] { "#  ", "## ", "###" }, ('#', "oak_planks"));
            // enchanting table: book or bookshelf on top, diamond or scrap_diamond_ore at the sides.
            foreach (string book in new[] { "book", "bookshelf" })
                foreach (string gem in new[] { "diamond", "scrap_diamond_ore" })
                    S("Building", "enchanting_table", 1, new[] { " B ", "DOD", "OOO" },
                        ('B', book), ('D', gem), ('O', "obsidian"));
            // Needs book items, and bookshelf is itself an ingredient of one enchanting table
            // variant, so recipe order in the list has no effect on what can be made.
            S("Building", "bookshelf", 1, new[] { "###", "bbb", "###" }, ('#', "oak_planks"), ('b', "book"));
            S("Building", "oak_slab", 6, new[] { "###" }, ('#', "oak_planks"));
            S("Building", "cobblestone_slab", 6, new[] { "###" }, ('#', "cobblestone"));
            S("Building", "stone_brick_slab", 6, new[] { "###" }, ('#', "stone_bricks"));
            S("Building", "stone_slab", 6, new[] { "###" }, ('#', "stone"));
            S("Building", "oak_trapdoor", 2, new[] { "###", "###" }, ('#', "oak_planks"));
            S("Building", "cobblestone_stairs", 4, new[] { "#  ", "## ", "###" }, ('#', "cobblestone"));
            S("Building", "stone_brick_stairs", 4, new[] { "#  ", "## ", "###" }, ('#', "stone_bricks"));
            // --- Basics continued ---
            S("Basics", "stick", 4, new[] { "#", "#" }, ('#', "dark_planks"));
            S("Basics", "crafting_table", 1, new[] { "##", "##" }, ('#', "dark_planks"));
            S("Basics", "chest", 1, new[] { "###", "# #", "###" }, ('#', "oak_planks"));
            // --- Redstone ---
            S("Redstone", "observer", 1, new[] { "###", "RRQ", "###" }, ('#', "cobblestone"), ('R', "redstone_dust"), ('Q', "iron_ingot"));
            // --- Tools ---
            S("Tools", "bucket", 1, new[] { "# #", " # " }, ('#', "iron_ingot"));
            // --- Building continued ---
            foreach (string gem in new[] { "diamond", "scrap_diamond_ore" })
                S("Building", "jukebox", 1, new[] { "###", "#D#", "###" }, ('#', "oak_planks"), ('D', gem));
            // --- Redstone continued ---
            S("Redstone", "repeater", 1, new[] { "TRT", "SSS" }, ('T', "redstone_torch"), ('R', "redstone_dust"), ('S', "stone"));
            S("Redstone", "comparator", 1, new[] { " T ", "TRT", "SSS" }, ('T', "redstone_torch"), ('R', "redstone_dust"), ('S', "stone"));
            // --- Basics 2 ---
            S("Basics", "chest", 1, new[] { "###", "# #", "###" }, ('#', "dark_planks"));
            // --- Tools ---
            // Tools incl. the scrap-diamond variants, which use the same recipe as diamond.
            var mats = new[] { ("wooden", "oak_planks"), ("wooden", "dark_planks"),
                ("stone", "cobblestone"), ("iron", "iron_ingot"), ("golden", "gold_ingot"),
                ("diamond", "scrap_diamond_ore"), ("diamond", "diamond") };
            // Each material tuple emits four tool recipes. The two wooden entries and the two
            // diamond entries give the same tools from either ingredient.
            foreach (var (t, m) in mats)
            {
                // The diamond tier names its pickaxe plain "pickaxe"; every other tier gets tier +
                // "_pickaxe", so "stone" gives "stone_pickaxe". Shovels, axes and hoes always use
                // the prefix.
                string pick = t == "diamond" ? "pickaxe" : t + "_pickaxe";
                S("Tools", pick, 1, new[] { "###", " | ", " | " }, ('#', m), ('|', "stick"));
                S("Tools", t + "_shovel", 1, new[] { "#", "|", "|" }, ('#', m), ('|', "stick"));
                S("Tools", t + "_axe", 1, new[] { "##", "#|", " |" }, ('#', m), ('|', "stick"));
                S("Tools", t + "_hoe", 1, new[] { "##", " |", " |" }, ('#', m), ('|', "stick"));
            }
            // Tools: vanilla-narrow.
            L("Tools", "flint_and_steel", 1, "iron_ingot", "flint");
            S("Materials", "leather", 1, new[] { "##", "##" }, ('#', "rabbit_hide"));
            L("Materials", "wool_black", 1, "wool_white", "ink_sac");
            S("Materials", "snow_block", 1, new[] { "ss", "ss" }, ('s', "snowball"));
            // Tools: remaining vanilla.
            S("Tools", "lead", 2, new[] { "ss ", "sb ", "  s" }, ('s', "string"), ('b', "slime_ball"));
            S("Tools", "leather_horse_armor", 1, new[] { "l l", "lll", "l l" }, ('l', "leather"));
            S("Tools", "arrow", 4, new[] { "f", "|", "e" }, ('f', "flint"), ('|', "stick"), ('e', "feather"));
            // Conditional entry: when it is skipped, every recipe registered after this point sits
            // one index lower.
            if (WithBows)
                S("Tools", "bow", 1, new[] { " #s", "# s", " #s" }, ('#', "stick"), ('s', "string"));
            foreach (var (sw, m) in new[] { ("wooden_sword", "oak_planks"), ("wooden_sword", "dark_planks"),
                ("stone_sword", "cobblestone"), ("iron_sword", "iron_ingot"), ("golden_sword", "gold_ingot"),
                ("diamond_sword", "scrap_diamond_ore"), ("diamond_sword", "diamond") })
                S("Tools", sw, 1, new[] { "#", "#", "|" }, ('#', m), ('|', "stick"));
            // Storage blocks come paired with a shapeless reverse recipe: nine ingots make one
            // block, and one block gives nine back.
            S("Materials", "iron_block", 1, new[] { "###", "###", "###" }, ('#', "iron_ingot"));
            L("Materials", "iron_ingot", 9, "iron_block");
            S("Materials", "gold_block", 1, new[] { "###", "###", "###" }, ('#', "gold_ingot"));
            L("Materials", "gold_ingot", 9, "gold_block");
            S("Materials", "diamond_block", 1, new[] { "###", "###", "###" }, ('#', "scrap_diamond_ore"));
            S("Materials", "diamond_block", 1, new[] { "###", "###", "###" }, ('#', "diamond")); // same block, same key
            L("Materials", "diamond", 9, "diamond_block");
            S("Materials", "coal_block", 1, new[] { "###", "###", "###" }, ('#', "coal"));
            L("Materials", "coal", 9, "coal_block");
            S("Materials", "stone_bricks", 4, new[] { "##", "##" }, ('#', "stone"));
            L("Materials", "bricks", 1, "cobblestone", "dirt");
            S("Materials", "glowstone", 1, new[] { " r ", "rgr", " r " }, ('r', "redstone_dust"), ('g', "gold_ingot"));
            // Redstone
            S("Redstone", "redstone_block", 1, new[] { "###", "###", "###" }, ('#', "redstone_dust"));
            L("Redstone", "redstone_dust", 9, "redstone_block");
            S("Redstone", "lever", 1, new[] { "|", "#" }, ('|', "stick"), ('#', "cobblestone"));
            L("Redstone", "button", 1, "stone");
            S("Redstone", "pressure_plate", 1, new[] { "##" }, ('#', "stone"));
            S("Redstone", "redstone_torch", 1, new[] { "r", "|" }, ('r', "redstone_dust"), ('|', "stick"));
            S("Redstone", "piston", 1, new[] { "PPP", "#i#", "#r#" },
                ('P', "oak_planks"), ('#', "cobblestone"), ('i', "iron_ingot"), ('r', "redstone_dust"));
            S("Redstone", "sticky_piston", 1, new[] { "s", "p" }, ('s', "slime_ball"), ('p', "piston"));
            S("Redstone", "slime", 1, new[] { "sss", "sss", "sss" }, ('s', "slime_ball"));
            S("Redstone", "tnt", 1, new[] { "gsg", "sgs", "gsg" }, ('g', "gunpowder"), ('s', "sand"));
            L("Redstone", "slime_ball", 9, "slime");
            S("Redstone", "redstone_lamp", 1, new[] { " r ", "rgr", " r " }, ('r', "redstone_dust"), ('g', "glowstone"));
            S("Redstone", "note_block", 1, new[] { "PPP", "PrP", "PPP" }, ('P', "oak_planks"), ('r', "redstone_dust"));
            // Only armor definitions with a non-null Ingredient get recipes. For diamond material
            // the loop uses the two gem keys instead of Ingredient, giving two recipes per piece.
            foreach (var d in Armor.Defs.Values.Where(d => d.Ingredient != null))
                // Diamond recipes unlock with EITHER diamond or scrap_diamond_ore.
                foreach (string gem in d.Material == "diamond" ? new[] { "diamond", "scrap_diamond_ore" } : new[] { d.Ingredient })
                {
                    // The pattern depends on the armor slot number. Slot 0 uses two rows, slots 1
                    // and 2 use different three-row shapes, and any other slot falls back to the
                    // two-row "# #" shape.
                    string[] rows2 = d.Slot == 0 ? new[] { "###", "# #" }
                        : d.Slot == 1 ? new[] { "# #", "###", "###" }
                        : d.Slot == 2 ? new[] { "###", "# #", "# #" } : new[] { "# #", "# #" };
                    S("Armor", d.Key, 1, rows2, ('#', gem));
                }
            S("Food", "golden_apple", 1, new[] { "ggg", "gag", "ggg" }, ('g', "gold_ingot"), ('a', "apple"));
            S("Food", "bread", 1, new[] { "###" }, ('#', "wheat"));
            S("Materials", "paper", 3, new[] { "###" }, ('#', "sugar_cane"));
            S("Tools", "shears", 1, new[] { " #", "# " }, ('#', "iron_ingot"));
            S("Materials", "pumpkin_seeds", 4, new[] { "#" }, ('#', "pumpkin"));
            S("Building", "jack_o_lantern", 1, new[] { "P", "T" }, ('P', "carved_pumpkin"), ('T', "torch"));
            S("Materials", "book", 1, new[] { "pp", "ps" }, ('p', "paper"), ('s', "string"));
            S("Materials", "book", 1, new[] { "pp", "pl" }, ('p', "paper"), ('l', "leather"));
            S("Tools", "saddle", 1, new[] { " X ", "X#X" }, ('X', "leather"), ('#', "iron_ingot"));
            // Fishing rod.
            S("Tools", "fishing_rod", 1, new[] { "  #", " #s", "# s" }, ('#', "stick"), ('s', "string"));
            S("Materials", "sugar", 1, new[] { "#" }, ('#', "sugar_cane"));
            S("Basics", "brewing_stand", 1, new[] { " b ", "###" }, ('b', "blaze_rod"), ('#', "cobblestone"));
            S("Materials", "glass_bottle", 3, new[] { "# #", " # " }, ('#', "glass"));
            S("Materials", "blaze_powder", 2, new[] { "#" }, ('#', "blaze_rod"));
            S("Materials", "magma_cream", 1, new[] { "bs" }, ('b', "blaze_powder"), ('s', "slime_ball"));
            S("Materials", "gold_nugget", 9, new[] { "#" }, ('#', "gold_ingot"));
            S("Materials", "bone_meal", 3, new[] { "#" }, ('#', "bone"));
            S("Materials", "bone_meal", 9, new[] { "#" }, ('#', "bone_block"));
            S("Building", "wool_white", 1, new[] { "##", "##" }, ('#', "string"));
            S("Food", "golden_carrot", 1, new[] { "nnn", "ncn", "nnn" }, ('n', "gold_nugget"), ('c', "carrot"));
            S("Building", "red_bed", 1, new[] { "www", "ppp" }, ('w', "wool_red"), ('p', "oak_planks"));
            // Iron doors & trapdoors.
            S("Building", "iron_door", 3, new[] { "ii", "ii", "ii" }, ('i', "iron_ingot"));
            S("Building", "iron_trapdoor", 1, new[] { "ii", "ii" }, ('i', "iron_ingot"));
            // Buttons + pressure plates: same recipe as stone, different ingredient plank.
            foreach (var (w, plank) in new[] { ("oak", "oak_planks"), ("dark_oak", "dark_planks"),
                                               ("polished_blackstone", "polished_blackstone") })
            {
                L("Redstone", w + "_button", 1, plank);
                S("Redstone", w + "_pressure_plate", 1, new[] { "##" }, ('#', plank));
            }
            // Weighted: light = gold, heavy = iron.
            S("Redstone", "light_weighted_pressure_plate", 1, new[] { "##" }, ('#', "gold_ingot"));
            S("Redstone", "heavy_weighted_pressure_plate", 1, new[] { "##" }, ('#', "iron_ingot"));
            // Tripwire + compound:
            S("Redstone", "tripwire_hook", 2, new[] { "i", "|", "p" }, ('i', "iron_ingot"), ('|', "stick"), ('p', "oak_planks"));
            L("Redstone", "trapped_chest", 1, "chest", "tripwire_hook");
            S("Redstone", "oak_fence_gate", 1, new[] { "|#|", "|#|" }, ('|', "stick"), ('#', "oak_planks"));
            S("Redstone", "dark_oak_fence_gate", 1, new[] { "|#|", "|#|" }, ('|', "stick"), ('#', "dark_planks"));
            S("Redstone", "hopper", 1, new[] { "i i", "ici", " i " }, ('i', "iron_ingot"), ('c', "chest"));
            S("Redstone", "crafter", 1, new[] { "iii", "ici", "rdr" }, ('i', "iron_ingot"), ('c', "crafting_table"),
                ('r', "redstone_dust"), ('d', "dropper"));
            S("Redstone", "composter", 1, new[] { "s s", "s s", "sss" }, ('s', "oak_slab"));
            S("Redstone", "cauldron", 1, new[] { "i i", "i i", "iii" }, ('i', "iron_ingot"));
            S("Redstone", "rail", 16, new[] { "i i", "i|i", "i i" }, ('i', "iron_ingot"), ('|', "stick"));
            S("Redstone", "powered_rail", 6, new[] { "g g", "g|g", "grg" }, ('g', "gold_ingot"), ('|', "stick"),
                ('r', "redstone_dust"));
            S("Redstone", "detector_rail", 6, new[] { "i i", "ipi", "iri" }, ('i', "iron_ingot"),
                ('p', "pressure_plate"), ('r', "redstone_dust"));
            S("Redstone", "activator_rail", 6, new[] { "i|i", "iti", "i|i" }, ('i', "iron_ingot"), ('|', "stick"),
                ('t', "redstone_torch"));
            // Minecarts:
            S("Redstone", "minecart", 1, new[] { "i i", "iii" }, ('i', "iron_ingot"));
            // Each minecart variant is shapeless: one minecart plus the named block.
            foreach (var (out2, item) in new[] { ("chest_minecart", "chest"), ("hopper_minecart", "hopper"),
                ("tnt_minecart", "tnt"), ("furnace_minecart", "furnace") })
                L("Redstone", out2, 1, "minecart", item);
            S("Redstone", "chiseled_bookshelf", 1, new[] { "###", "sss", "###" },
                ('#', "oak_planks"), ('s', "oak_slab"));
            L("Materials", "writable_book", 1, "book", "ink_sac", "feather");
            S("Redstone", "lectern", 1, new[] { "sss", " b ", " s " }, ('s', "oak_slab"), ('b', "bookshelf"));
            S("Redstone", "dropper", 1, new[] { "ccc", "c c", "crc" }, ('c', "cobblestone"), ('r', "redstone_dust"));
            S("Redstone", "dispenser", 1, new[] { "ccc", "cbc", "crc" }, ('c', "cobblestone"),
                ('b', "bow"), ('r', "redstone_dust"));
            S("Building", "barrel", 1, new[] { "psp", "p p", "psp" }, ('p', "oak_planks"), ('s', "oak_slab"));
            S("Building", "hay_block", 1, new[] { "###", "###", "###" }, ('#', "wheat"));
            L("Food", "wheat", 9, "hay_block");
            S("Redstone", "target", 1, new[] { " r ", "rhr", " r " }, ('r', "redstone_dust"), ('h', "hay_block"));
            S("Redstone", "daylight_detector", 1, new[] { "ggg", "qqq", "sss" }, ('g', "glass"),
                ('q', "quartz"), ('s', "oak_slab"));
            S("Materials", "netherite_ingot", 1, new[] { "ssg", "sgg", "sg" },
                ('s', "netherite_scrap"), ('g', "gold_ingot"));
            // This recipe uses one template and yields two, so each craft gains one. It is
            // registered once per diamond kind.
            foreach (string gem in new[] { "scrap_diamond_ore", "diamond" })
                S("Tools", "netherite_upgrade_smithing_template", 2, new[] { "dtd", "dnd", "ddd" },
                    ('d', gem), ('t', "netherite_upgrade_smithing_template"), ('n', "netherrack"));
            S("Building", "smithing_table", 1, new[] { "ii", "pp", "pp" }, ('i', "iron_ingot"), ('p', "oak_planks"));
            // Firework rocket.
            S("Tools", "firework_rocket", 3, new[] { "pg" }, ('p', "paper"), ('g', "gunpowder"));
            // Must run after the fixed recipes so their indices stay put; everything it adds is
            // appended to the end of the list.
            FamilyRecipes();
        }
        /// <summary>
        /// Adds data-driven block recipes, then extends SmeltResult and FuelSeconds. It is reached
        /// only through Init, whose guard limits it to one run.
        /// </summary>
        static void FamilyRecipes()
        {
            // Tiered block recipes: family shapes (data-driven, grows with the block lists).
            foreach (var (src, res, shp) in Blocks.FamilyShapes)
                switch (shp)
                {
                    // Each family entry gives a source block, a result key and a shape. The shape
                    // picks the pattern and output count; shapes outside these four cases add
                    // nothing.
                    case BlockShape.Stairs:
                        S("Building", res, 4, new[] { "#  ", "## ", "###" }, ('#', src));
                        break;
                    case BlockShape.Slab:
                        S("Building", res, 6, new[] { "###" }, ('#', src));
                        break;
                    case BlockShape.Wall:
                        S("Building", res, 6, new[] { "###", "###" }, ('#', src));
                        break;
                    case BlockShape.Fence:
                        // A fence made from nether_bricks uses nether_brick items in the middle
                        // column and yields 6. Every other fence uses sticks and yields 3.
                        if (src == "nether_bricks")
                            S("Building", res, 6, new[] { "#n#", "#n#" }, ('#', "nether_bricks"), ('n', "nether_brick"));
                        else
                            S("Building", res, 3, new[] { "#|#", "#|#" }, ('#', src), ('|', "stick"));
                        break;
                }
            // Stone-family cuts (2x2 of the source block).
            foreach (var (s, d) in new[] { ("granite", "polished_granite"), ("diorite", "polished_diorite"),
                ("andesite", "polished_andesite"), ("blackstone", "polished_blackstone"),
                ("polished_blackstone", "polished_blackstone_bricks"),
                ("sandstone", "cut_sandstone"), ("red_sandstone", "cut_red_sandstone"),
                ("quartz_block", "quartz_bricks") })
                S("Building", d, 4, new[] { "##", "##" }, ('#', s));
            // Deepslate family.
            foreach (var (s, d) in new[] { ("cobbled_deepslate", "polished_deepslate"),
                ("polished_deepslate", "deepslate_bricks"), ("deepslate_bricks", "deepslate_tiles") })
                S("Building", d, 4, new[] { "##", "##" }, ('#', s));
            // Vanilla stone-family shapeless recipes.
            L("Building", "granite", 1, "diorite", "quartz");
            // Diorite is shaped, with cobblestone and quartz on opposite diagonals, while granite
            // and andesite next to it are shapeless.
            S("Building", "diorite", 2, new[] { "cq", "qc" }, ('c', "cobblestone"), ('q', "quartz"));
            L("Building", "andesite", 2, "diorite", "cobblestone");
            // Copper family (stages × surface forms including waxed).
            L("Materials", "copper_ingot", 9, "copper_block");
            S("Building", "copper_block", 1, new[] { "###", "###", "###" }, ('#', "copper_ingot"));
            // Loops over four entries of Copper.Stages, used as prefixes joined with no separator.
            // Stage 0 builds from copper_block; later stages build from the stage prefix +
            // "copper".
            for (int i = 0; i < 4; i++)
            {
                string stage = Copper.Stages[i];
                string baseName = i == 0 ? "copper_block" : stage + "copper";
                S("Building", stage + "cut_copper", 4, new[] { "##", "##" }, ('#', baseName));
                S("Building", stage + "copper_grate", 4, new[] { " # ", "# #", " # " }, ('#', baseName));
                // Chiseled copper takes two of that stage's cut copper slab stacked vertically.
                S("Building", stage + "chiseled_copper", 1, new[] { "#", "#" }, ('#', stage + "cut_copper_slab"));
                S("Redstone", stage + "copper_bulb", 4, new[] { " c ", "cbc", " r " },
                    ('c', baseName), ('b', "blaze_rod"), ('r', "redstone_dust"));
            }
            // Collects every non-null block in Blocks.All that Copper.Waxable accepts. Each gets a
            // shapeless recipe, that block plus honeycomb, producing "waxed_" + its key.
            List<string> coppers = Blocks.All.Where(d => d != null && Copper.Waxable(d)).Select(d => d.Key).ToList();
            foreach (var c in coppers)
                L("Building", "waxed_" + c, 1, c, "honeycomb");
            // Same shapes as the unwaxed loop, but built from waxed bases, so waxed cut, grate and
            // chiseled pieces can be crafted directly.
            for (int i = 0; i < 4; i++)
            {
                string prefix = "waxed_" + Copper.Stages[i];
                string baseName = i == 0 ? "waxed_copper_block" : prefix + "copper"; // mirrors vanilla naming
                S("Building", prefix + "cut_copper", 4, new[] { "##", "##" }, ('#', baseName));
                S("Building", prefix + "copper_grate", 4, new[] { " # ", "# #", " # " }, ('#', baseName));
                S("Building", prefix + "chiseled_copper", 1, new[] { "#", "#" }, ('#', prefix + "cut_copper_slab"));
            }
            // Raw copper block and its nine-item reverse recipe, mirroring the ingot storage
            // pairs.
            S("Building", "raw_copper_block", 1, new[] { "###", "###", "###" }, ('#', "raw_copper"));
            L("Materials", "raw_copper", 9, "raw_copper_block");
            S("Building", "honeycomb_block", 1, new[] { "##", "##" }, ('#', "honeycomb"));
            S("Redstone", "copper_door", 3, new[] { "##", "##", "##" }, ('#', "copper_ingot"));
            S("Redstone", "copper_trapdoor", 2, new[] { "###", "###" }, ('#', "copper_ingot"));
            S("Redstone", "lightning_rod", 1, new[] { "#", "#", "#" }, ('#', "copper_ingot"));
            // Vanilla-narrow organics.
            L("Building", "mossy_cobblestone", 1, "cobblestone", "vine");
            L("Building", "mossy_stone_bricks", 1, "stone_bricks", "vine");
            S("Building", "sandstone", 1, new[] { "##", "##" }, ('#', "sand"));
            S("Building", "red_sandstone", 1, new[] { "##", "##" }, ('#', "red_sand"));
            S("Building", "quartz_block", 1, new[] { "##", "##" }, ('#', "quartz"));
            S("Building", "nether_bricks", 1, new[] { "##", "##" }, ('#', "nether_brick"));
            // Red nether bricks (2 nether wart + 2 bricks).
            S("Building", "red_nether_bricks", 1, new[] { "wn", "nw" }, ('w', "nether_wart"), ('n', "nether_brick"));
            // Two quartz blocks stacked vertically give two pillars.
            S("Building", "quartz_pillar", 2, new[] { "#", "#" }, ('#', "quartz_block"));
            // Each chiseled variant comes from two of its slab stacked vertically, one output
            // each.
            foreach (var (s, d) in new[] { ("stone_brick_slab", "chiseled_stone_bricks"),
                ("sandstone_slab", "chiseled_sandstone"), ("red_sandstone_slab", "chiseled_red_sandstone"),
                ("quartz_slab", "chiseled_quartz_block"), ("nether_brick_slab", "chiseled_nether_bricks"),
                ("polished_blackstone_slab", "chiseled_polished_blackstone"),
                ("cobbled_deepslate_slab", "chiseled_deepslate") })
                S("Building", d, 1, new[] { "#", "#" }, ('#', s));
            // Furnace recipes + fuel for new wood items.
            foreach (var (src, res) in new[] { ("stone", "smooth_stone"), ("stone_bricks", "cracked_stone_bricks"),
                ("sandstone", "smooth_sandstone"), ("red_sandstone", "smooth_red_sandstone"),
                ("quartz_block", "smooth_quartz"), ("nether_bricks", "cracked_nether_bricks"),
                ("polished_blackstone_bricks", "cracked_polished_blackstone_bricks"),
                ("red_sand", "glass"), ("netherrack", "nether_brick"),
                ("raw_copper", "copper_ingot"), ("copper_ore", "copper_ingot"),
                ("cobbled_deepslate", "deepslate"), ("deepslate_bricks", "cracked_deepslate_bricks"),
                ("deepslate_tiles", "cracked_deepslate_tiles") })
                SmeltResult[src] = res;
            // Writes, or overwrites, fuel times for extra wood pieces: keys ending in "slab" burn
            // 3 seconds and the rest 6.
            foreach (var f in new[] { "oak_fence", "dark_oak_fence", "dark_oak_stairs", "dark_oak_slab" })
                FuelSeconds[f] = f.EndsWith("slab") ? 3 : 6;
        }

        /// <summary>
        /// Clears only furnace contents. Recipes and the smelt and fuel tables stay, so Init does
        /// not need to run again.
        /// </summary>
        public static void Reset() => Furnaces.Clear();

        /// <summary>
        /// Builds the hover text for a furnace block from its three slots.
        /// </summary>
        public static string Describe(BlockKey k)
        {
            // A missing entry and one with all slots empty and no burn time give the same text.
            if (!Furnaces.TryGetValue(k, out var f) || f.InCount == 0 && f.Fuel == 0 && f.OutCount == 0 && !f.Lit)
                return "Furnace (empty) - [E] to open";
            List<string> parts = new List<string>();
            // The percentage is Progress over SmeltSeconds and appears only while lit: 2 s of
            // progress gives 2 / 4 * 100 = 50%.
            if (f.InCount > 0) parts.Add($"{NameOf(f.In)} x{f.InCount}{(f.Lit ? $" {Mathf.RoundToInt(f.Progress / SmeltSeconds * 100)}%" : "")}");
            // Fuel is listed while burning even with no items left. In that case FuelKey is null
            // and only "x0" appears after "fuel".
            if (f.Fuel > 0 || f.Lit) parts.Add($"fuel {(f.FuelKey != null ? NameOf(f.FuelKey) : "")} x{f.Fuel}");
            if (f.OutCount > 0) parts.Add($"-> {NameOf(f.Out)} x{f.OutCount}");
            return "Furnace: " + string.Join(", ", parts);
        }
        /// <summary>
        /// Display name for an item key: the mod item's name, with the enchantment description
        /// added when the key's item data has one. Otherwise it returns the block name, and
        /// otherwise the raw key.
        /// </summary>
        public static string NameOf(string key)
        {
            if (key == null) return "";
            int ench = Enchants.EnchOf(ItemData.Of(key));
            if (ModItems.ByKey.TryGetValue(key, out var item))
                return ench == 0 ? item.itemName : item.itemName + " (" + Enchants.Describe(ench) + ")";
            var b = Blocks.Get(key);
            return b != null ? b.Name : key;
        }

        // ---------------------------------------------------------------- server: furnace slots
        public static (string key, int n) ServerPut(BlockKey k, int slot, string key, int n, bool swap)
        {
            // Puts n of key into a furnace slot and returns what the caller keeps: the leftovers,
            // the whole stack when nothing fits, or the old slot contents after a swap. Slot 0 is
            // input, 1 is fuel, and a negative slot means choose automatically.
            var bw = BlockWorld.Instance;
            // Rejected input comes back unchanged, so the caller keeps all n.
            if (bw == null || bw.DefAt(k) != Blocks.Furnace || key == null || n <= 0) return (key, n);
            if (!Furnaces.TryGetValue(k, out var f)) Furnaces[k] = f = new Furnace();
            // An item can qualify for both slots; oak_log, for example, is in SmeltResult and in
            // FuelSeconds.
            bool smelt = SmeltResult.ContainsKey(key), fuel = FuelSeconds.ContainsKey(key);
            // Automatic placement prefers input. Oak_log goes into slot 0 when that slot is empty
            // or already holds oak_log; otherwise it goes to fuel under the same rule. Failing
            // both, slot -1 matches neither branch and the stack is returned.
            if (slot < 0) slot = smelt && (f.InCount == 0 || f.In == key) ? 0
                                 : fuel && (f.Fuel == 0 || f.FuelKey == key) ? 1 : -1;
            if (slot == 0 && smelt)
            {
                if (f.InCount == 0 || f.In == key)
                {
                    // Slots cap at 64: with 60 iron_ore inside, adding 10 takes 4 and returns
                    // (iron_ore, 6).
                    int add = Mathf.Min(n, 64 - f.InCount); f.In = key; f.InCount += add; Sync(k, f);
                    return (key, n - add);
                }
                if (!swap) return (key, n);
                // With swap on, the new stack replaces the slot's contents, up to 64, and the
                // previous key and count go back to the caller.
                var p = (f.In, f.InCount); f.In = key; f.InCount = Mathf.Min(n, 64); Sync(k, f); return p;
            }
            if (slot == 1 && fuel)
            {
                if (f.Fuel == 0 || f.FuelKey == key)
                {
                    int add = Mathf.Min(n, 64 - f.Fuel); f.FuelKey = key; f.Fuel += add; Sync(k, f);
                    return (key, n - add);
                }
                if (!swap) return (key, n);
                var p = (f.FuelKey, f.Fuel); f.FuelKey = key; f.Fuel = Mathf.Min(n, 64); Sync(k, f); return p;
            }
            return (key, n);
        }
        /// <summary>
        /// Hands out one output item per call and returns its key, or null when the slot is empty.
        /// </summary>
        public static string ServerTakeResult(BlockKey k)
        {
            if (!Furnaces.TryGetValue(k, out var f) || f.OutCount <= 0 || f.Out == null) return null;
            // Out is reset to null once the last item leaves, so a different smelt result can fill
            // the slot next.
            string key = f.Out; f.OutCount--;
            if (f.OutCount == 0) f.Out = null;
            Sync(k, f);
            return key;
        }
        /// <summary>
        /// Removes up to n items from slot 0, 1 or 2 and returns the key and the amount actually
        /// taken. Any other slot number, or n &lt;= 0, returns (null, 0).
        /// </summary>
        public static (string key, int n) ServerTakeSlot(ulong client, BlockKey k, int slot, int n)
        {
            if (!Furnaces.TryGetValue(k, out var f) || n <= 0) return (null, 0);
            string key; int take;
            switch (slot)
            {
                // The key is read before the slot can be cleared, so the returned key stays valid
                // even when the slot empties.
                case 0: key = f.In; take = Mathf.Min(n, f.InCount); f.InCount -= take; if (f.InCount == 0) f.In = null; break;
                case 1: key = f.FuelKey; take = Mathf.Min(n, f.Fuel); f.Fuel -= take; if (f.Fuel == 0) f.FuelKey = null; break;
                case 2: key = f.Out; take = Mathf.Min(n, f.OutCount); f.OutCount -= take; if (f.OutCount == 0) f.Out = null;
                        // Taking output awards XP worth half the amount, at least 1: 5 items give
                        // 2, and 1 item gives 1.
                        if (take > 0) BlockNet.ServerXp(client, Mathf.Max(1, take / 2)); break;
                default: return (null, 0);
            }
            // Nothing is synced when the slot was already empty.
            if (take > 0) Sync(k, f);
            return (key, take);
        }
        /// <summary>
        /// Spills all three slots at pos, forgets the furnace, and sends a null state so clients
        /// drop their copy.
        /// </summary>
        public static void ServerDropContents(BlockKey k, Vector3 pos)
        {
            void Drop(string key, int n)
            {
                if (key == null || n <= 0 || !ModItems.ByKey.TryGetValue(key, out var it)) return;
                // Stackable items come out as one stack of n; others spawn one object per item.
                // Keys not found in ModItems.ByKey are skipped, so those items are not dropped.
                if (it.spawnPrefab.GetComponent<StackItem>() != null) ModItems.ServerSpawnStack(it, n, pos);
                else for (int i = 0; i < n; i++) ModItems.ServerSpawnPlain(it, pos);
            }
            if (!Furnaces.TryGetValue(k, out var f)) return;
            Drop(f.In, f.InCount); Drop(f.FuelKey, f.Fuel); Drop(f.Out, f.OutCount);
            Furnaces.Remove(k);
            BlockNet.ServerFurnace(k, null);
        }
        /// <summary>tick: burn/progress + syncs (2x/s); drops furnaces whose block is gone.</summary>
        static float syncTimer;
        /// <summary>
        /// Runs each server tick. It lights new fuel when smelting is possible, advances the burn
        /// and smelt timers, updates the block's lit bit and syncs to clients.
        /// </summary>
        public static void ServerTick(float dt)
        {
            var bw = BlockWorld.Instance;
            if (bw == null || Furnaces.Count == 0) return;
            syncTimer -= dt;
            bool sync = syncTimer <= 0;
            // Limits routine syncs to once every half second. Lit changes below are sent
            // immediately regardless of the timer.
            if (sync) syncTimer = 0.5f;
            // Iterates over a copy because entries can be removed inside the loop.
            foreach (var kv in Furnaces.ToList())
            {
                var k = kv.Key; var f = kv.Value;
                var inst = bw.Get(k);
                // A furnace whose block is gone or replaced is dropped without spilling its
                // contents.
                if (inst == null || inst.Data.Def != Blocks.Furnace) { Furnaces.Remove(k); continue; }
                bool was = f.Lit;
                string smelt = f.InCount > 0 && SmeltResult.TryGetValue(f.In, out var res) ? res : null;
                // Smelting is needed only when the input has a result and the output slot is empty
                // or holds that same result with fewer than 64 items. A full or mismatched output
                // halts progress.
                bool need = smelt != null && (f.OutCount == 0 || (f.Out == smelt && f.OutCount < 64));
                // A new fuel item is consumed only when smelting is needed and the previous one
                // has burnt out, so no fuel is spent on an idle furnace.
                if (need && f.Burn <= 0 && f.Fuel > 0)
                {
                    // Unknown fuel keys burn for 4 seconds.
                    f.Fuel--; f.BurnMax = f.Burn = FuelSeconds.TryGetValue(f.FuelKey ?? "", out var s) ? s : 4;
                    if (f.Fuel == 0) f.FuelKey = null;
                }
                if (f.Burn > 0)
                {
                    // Burn keeps counting down even when nothing needs smelting, so leftover fuel
                    // time is lost once the input runs out.
                    f.Burn -= dt;
                    if (need)
                    {
                        f.Progress += dt;
                        // Once Progress reaches 4 s, one input becomes one output and progress
                        // restarts at zero. Any time past 4 s in that tick is discarded.
                        if (f.Progress >= SmeltSeconds)
                        {
                            f.Progress = 0; f.InCount--;
                            f.Out = smelt; f.OutCount++;
                            if (f.InCount == 0) f.In = null;
                            BlockNet.ServerSound(bw.WorldCenter(k), "pop", 1.5f, 0.4f);
                        }
                    }
                }
                else f.Progress = 0;
                if (f.Lit != was)
                {
                    // Bit 0 of the block state carries the lit flag and the other bits are kept.
                    // The state change is broadcast as a block op, followed by a furnace sync.
                    var d = inst.Data; d.State = (byte)((d.State & ~1) | (f.Lit ? 1 : 0));
                    BlockNet.ServerBroadcastOp(Op.State(k, d));
                    Sync(k, f);
                }
                else if (sync && (f.Lit || f.InCount > 0)) Sync(k, f);
            }
        }

        /// <summary>
        /// Every furnace change reaches clients through this single call.
        /// </summary>
        static void Sync(BlockKey k, Furnace f) => BlockNet.ServerFurnace(k, f);

        /// <summary>The scrap item behind a GrabbableObject: a LethalCraft "LMC_x" prefab, or the
        /// StackItem held in hand.</summary>
        public static string KeyOf(GrabbableObject g)
        {
            // Returns null when the object has no item properties.
            if (g == null || g.itemProperties == null) return null;
            // A stack item reports its key directly.
            if (g is StackItem sti && !string.IsNullOrEmpty(sti.ItemKey)) return sti.ItemKey;
            string n = g.itemProperties.name ?? "";
            // Only items whose prefab name starts with "LMC_" map to an item key. Everything else
            // returns null, so it never counts toward a recipe.
            if (!n.StartsWith("LMC_")) return null;
            // Tools, armor, discs, spawn eggs and books carry saved item data; encode it into the key
            // so prefab clones and inventory scans share one key.
            int ed = g is ToolItem tool ? tool.GetItemDataToSave()
                  : g is ArmorItem arm ? arm.GetItemDataToSave()
                  : g is DiscItem dsc ? dsc.GetItemDataToSave()
                  : g is SpawnEggItem egg ? egg.GetItemDataToSave()
                  : g is BookItem bk ? bk.GetItemDataToSave() : 0;
            // The "LMC_" prefix is cut off, so "LMC_torch" becomes "torch". Nonzero saved data is
            // folded in through ItemData.With, which gives items with different saved data
            // different keys.
            return ed > 0 ? ItemData.With(n.Substring(4), ed) : n.Substring(4);
        }
        /// <summary>
        /// Non-stack items count as one; a stack's count is floored at zero.
        /// </summary>
        public static int CountOf(GrabbableObject g) => g is StackItem s ? Mathf.Max(0, s.Count) : 1;
        /// <summary>
        /// Sums the counts of every slot in p.ItemSlots whose key matches.
        /// </summary>
        public static int Have(PlayerControllerB p, string key)
        {
            int n = 0;
            foreach (var g in p.ItemSlots) if (g != null && KeyOf(g) == key) n += CountOf(g);
            return n;
        }
        /// <summary>
        /// Each (item, count) need must be met for all crafts at once: a need of 3 planks crafted 4
        /// times requires 12.
        /// </summary>
        public static bool CanCraft(PlayerControllerB p, Recipe r, int times = 1)
            => r.Needs.All(n => Have(p, n.Item1) >= n.Item2 * times);
        /// <summary>
        /// Client-side crafting. It checks the ingredients, removes them from the player's slots
        /// front to back, then asks the server to spawn the result by recipe index.
        /// </summary>
        public static bool TryCraft(PlayerControllerB p, Recipe r, int times = 1)
        {
            if (times < 1 || !CanCraft(p, r, times)) return false;
            foreach (var (item, count) in r.Needs)
            {
                int need = count * times;
                // The inner loop stops once enough has been taken for the current ingredient, so
                // later slots with the same key are left alone.
                for (int i = 0; i < p.ItemSlots.Length && need > 0; i++)
                {
                    var g = p.ItemSlots[i]; if (g == null || KeyOf(g) != item) continue;
                    int have = CountOf(g), take = Mathf.Min(have, need);
                    need -= take;
                    // A fully used slot is destroyed. A partial take needs a count above one,
                    // which only stack items report, so the cast to StackItem holds.
                    if (take >= have) p.DestroyItemInSlotAndSync(i);
                    else BlockNet.RequestConsume((StackItem)g, take);
                }
            }
            // Only the index and times are sent, so the server depends on its own Recipes matching
            // this list.
            BlockNet.RequestCraft(Recipes.IndexOf(r), times); return true;
        }
        /// <summary>
        /// Server side of crafting: spawns r.Count × times of the result just above the requesting
        /// player.
        /// </summary>
        public static void ServerCraft(ulong client, int idx, int times = 1)
        {
            // Out-of-range indices, unknown players and result keys missing from ModItems.ByKey
            // are ignored.
            if (idx < 0 || idx >= Recipes.Count) return;
            var r = Recipes[idx];
            var p = ServerLogic.PlayerFor(client); if (p == null || !ModItems.ByKey.TryGetValue(r.Result, out var item)) return;
            Vector3 pos = p.transform.position + Vector3.up * 0.6f;
            // For example, torches yield 4 per craft, so times = 3 spawns 12.
            int total = r.Count * times; // shift-craft: one recipe fire yields times*unit
            // Scrap results spawn one at a time. Stackable results spawn in stacks of at most 64,
            // so 100 items arrive as 64 then 36. Anything else spawns as one object per item.
            if (item.isScrap)
                for (int i = 0; i < total; i++) ModItems.ServerSpawnScrapItem(r.Result, pos);
            else if (item.spawnPrefab.GetComponent<StackItem>() != null)
                for (int left = total; left > 0; left -= 64) ModItems.ServerSpawnStack(item, Mathf.Min(64, left), pos);
            else
                for (int i = 0; i < total; i++) ModItems.ServerSpawnPlain(item, pos);
            // One sound plays per craft request, however many items spawn.
            BlockNet.ServerSound(pos, "pop", 1.2f, 0.6f);
        }
    }
}
