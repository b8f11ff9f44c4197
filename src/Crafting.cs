/*
 * Builds one global recipe list and the furnace smelting and fuel tables, then runs furnace
 * simulation and crafting on the server. Init fills Recipes through the helpers S, SAny and L and
 * then four sub-builders that also extend SmeltResult and FuelSeconds. WoodRecipes runs last
 * because it scans every recipe already added to widen plank and slab symbols. Furnaces maps block
 * positions to Furnace state: ServerPut, ServerTakeSlot, ServerTakeResult and ServerDropContents
 * change it, ServerTick advances burning and smelting, and Sync pushes each change to clients.
 * TryCraft removes ingredients on the client and sends a recipe index that ServerCraft resolves,
 * so both sides must build Recipes in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Shaped and shapeless recipes, and furnace smelting.</summary>
    public static class Crafting
    {
        /// <summary>
        /// Seconds of burning needed to turn one input into one output. ServerTick compares
        /// Progress against it, and Describe divides by it for the percentage, so a Progress of 3
        /// shows as 75%.
        /// </summary>
        public const float SmeltSeconds = 4f;
        /// <summary>
        /// A recipe's position in this list is what TryCraft sends and ServerCraft looks up, so the
        /// list must be built identically everywhere. The same result may appear many times, and
        /// each variant gets its own index.
        /// </summary>
        public static readonly List<Recipe> Recipes = new List<Recipe>();
        /// <summary>What each smeltable item turns into.</summary>
        public static readonly ItemData.TypeMap<string> SmeltResult = new ItemData.TypeMap<string>
        {
            ["scrap_iron_ore"] = "iron_ingot", ["scrap_gold_ore"] = "gold_ingot",
            ["iron_ore"] = "iron_ingot", ["gold_ore"] = "gold_ingot",
            ["sand"] = "glass", ["dirt"] = "brick", ["cobblestone"] = "stone",
            ["oak_log"] = "charcoal", ["potato"] = "baked_potato",
            ["scrap_ancient_debris"] = "netherite_scrap", ["nether_quartz_ore"] = "quartz",
            ["raw_porkchop"] = "porkchop", ["raw_beef"] = "steak", ["raw_chicken"] = "cooked_chicken",
            ["raw_mutton"] = "cooked_mutton", ["raw_rabbit"] = "cooked_rabbit",
            ["raw_cod"] = "cooked_cod", ["raw_salmon"] = "cooked_salmon",
        };
        /// <summary>How long each fuel burns, in seconds.</summary>
        public static readonly ItemData.TypeMap<float> FuelSeconds = new ItemData.TypeMap<float>
        {
            ["coal"] = 32f, ["coal_block"] = 320f, ["oak_planks"] = 6f, ["dark_planks"] = 6f,
            ["oak_log"] = 6f, ["stick"] = 2f, ["crafting_table"] = 6f, ["bookshelf"] = 6f,
        };
        /// <summary>Stones that are interchangeable in stone-tier recipes.</summary>
        public static readonly string[] StoneMaterials = { "cobblestone", "cobbled_deepslate", "blackstone" };

        /// <summary>State of one placed furnace: input, fuel, output and burn progress.</summary>
        public class Furnace
        {
            /// <summary>
            /// Input stack and fuel stack. ServerPut caps both counts at 64, and the take paths set
            /// a key back to null when its count reaches zero.
            /// </summary>
            public string In; public int InCount; public int Fuel; public string FuelKey;
            /// <summary>
            /// Output stack. ServerTick adds to it only when it is empty or already holds the same
            /// result, and only below 64.
            /// </summary>
            public string Out; public int OutCount;
            /// <summary>
            /// Burn is the seconds left on the fuel item now burning and BurnMax that item's full
            /// burn time. Progress is the seconds of smelting gathered toward SmeltSeconds for the
            /// current input.
            /// </summary>
            public float Burn, BurnMax, Progress;
            /// <summary>
            /// Derived rather than stored. ServerTick compares it before and after each tick to
            /// decide when to flip the block's lit bit.
            /// </summary>
            public bool Lit => Burn > 0f;
        }

        /// <summary>
        /// Keyed by block position. ServerPut creates entries on first use; they are removed when
        /// the furnace is broken or when ServerTick finds the block is no longer a furnace.
        /// </summary>
        public static readonly Dictionary<BlockKey, Furnace> Furnaces = new Dictionary<BlockKey, Furnace>();
        #region route: recipe tables
        /// <summary>
        /// Shaped recipe with exactly one ingredient for each symbol in the pattern.
        /// </summary>
        static void S(string cat, string result, int count, string[] rows, params (char, string)[] map) =>
            Recipes.Add(Recipe.Shaped(cat, result, count, rows, map));

        /// <summary>Shaped with interchangeable materials on one symbol.</summary>
        static void SAny(string cat, string result, int count, string[] rows, char sym, string[] any, params (char, string)[] rest)
        {
            // Adds one recipe per material, each time with a different material first and the
            // others after it. For StoneMaterials this gives three recipes, led by cobblestone,
            // cobbled_deepslate and blackstone in turn.
            foreach (var first in any)
                Recipes.Add(Recipe.ShapedAny(cat, result, count, rows, sym,
                    new[] { first }.Concat(any.Where(k => k != first)).ToArray(), rest));
        }

        /// <summary>
        /// Ingredients are passed exactly as listed, so a key that is needed several times is
        /// written once per unit, as in the melon and netherite ingot recipes.
        /// </summary>
        static void L(string cat, string result, int count, params string[] ingredients) =>
            Recipes.Add(Recipe.ShapelessOf(cat, result, count, ingredients));
        #endregion


        /// <summary>Bows and crossbows are off until their modular work lands; they aren't craftable or exceptable.</summary>
        public static bool Allowed(Recipe r) =>
            r != null && (Bow.On || (r.Result != "bow" && r.Result != "crossbow"));

        /// <summary>
        /// Must run before any crafting or furnace use, because SmeltResult and FuelSeconds gain
        /// most of their entries from the sub-builders called at its end.
        /// </summary>
        public static void Init()
        {
            // A second call returns at once, so the list is never appended twice and indices stay
            // stable. Reset clears only furnaces, never recipes.
            if (Recipes.Count > 0) return;
            // The handhold set: everything later recipes need, available from minute one.
            L("Basics", "oak_planks", 4, "oak_log");
            // Two planks stacked vertically give four sticks.
            S("Basics", "stick", 4, new[] { "#", "#" }, ('#', "oak_planks"));
            // Four planks in a square give one crafting table.
            S("Basics", "crafting_table", 1, new[] { "##", "##" }, ('#', "oak_planks"));
            // Coal over a stick gives four torches. BlockAndSmeltingRecipes later lets the coal
            // symbol take charcoal as well.
            S("Basics", "torch", 4, new[] { "c", "|" }, ('c', "coal"), ('|', "stick"));
            // An eight-stone ring gives a furnace. SAny makes one recipe per stone in
            // StoneMaterials.
            SAny("Basics", "furnace", 1, new[] { "###", "# #", "###" }, '#', StoneMaterials);

            // Building.
            S("Building", "glass_pane", 16, new[] { "###", "###" }, ('#', "glass"));
            // Six planks in two columns give three doors.
            S("Building", "oak_door", 3, new[] { "##", "##", "##" }, ('#', "oak_planks"));
            // Seven sticks in an H-like ladder pattern give three ladders.
            S("Building", "ladder", 3, new[] { "| |", "|||", "| |" }, ('|', "stick"));
            // Six planks in a step pattern give four stairs; the same pattern recurs for every
            // stair below.
            S("Building", "oak_stairs", 4, new[] { "#  ", "## ", "###" }, ('#', "oak_planks"));
            // Enchanting: any book type and any diamond-bearing stone (the ore counts).
            foreach (var book in new[] { "book", "bookshelf" })
                foreach (var gem in new[] { "diamond", "scrap_diamond_ore" })
                    S("Building", "enchanting_table", 1, new[] { " B ", "DOD", "OOO" },
                        ('B', book), ('D', gem), ('O', "obsidian"));
            // Planks above and below a row of three books give one bookshelf.
            S("Building", "bookshelf", 1, new[] { "###", "bbb", "###" }, ('#', "oak_planks"), ('b', "book"));
            // A single row of three planks gives six slabs. The same one-row pattern is used for
            // the other slabs below.
            S("Building", "oak_slab", 6, new[] { "###" }, ('#', "oak_planks"));
            // Cobblestone slab, same three-to-six pattern.
            S("Building", "cobblestone_slab", 6, new[] { "###" }, ('#', "cobblestone"));
            // Stone brick slab, same three-to-six pattern.
            S("Building", "stone_brick_slab", 6, new[] { "###" }, ('#', "stone_bricks"));
            // Stone slab, same three-to-six pattern.
            S("Building", "stone_slab", 6, new[] { "###" }, ('#', "stone"));
            // Six planks in two rows give two trapdoors.
            S("Building", "oak_trapdoor", 2, new[] { "###", "###" }, ('#', "oak_planks"));
            // Cobblestone stairs, same step pattern as oak_stairs.
            S("Building", "cobblestone_stairs", 4, new[] { "#  ", "## ", "###" }, ('#', "cobblestone"));
            // Stone brick stairs, same step pattern.
            S("Building", "stone_brick_stairs", 4, new[] { "#  ", "## ", "###" }, ('#', "stone_bricks"));
            // The dark tree's set: the same patterns, the idiom's.
            S("Basics", "stick", 4, new[] { "#", "#" }, ('#', "dark_planks"));
            // WoodRecipes later also lets the oak-plank versions of stick and crafting_table take
            // any planks, because their results carry no wood prefix.
            S("Basics", "crafting_table", 1, new[] { "##", "##" }, ('#', "dark_planks"));
            // Eight planks in a ring give a chest.
            S("Basics", "chest", 1, new[] { "###", "# #", "###" }, ('#', "oak_planks"));

            // Redstone: observers, jukeboxes, repeaters, comparators.
            S("Redstone", "observer", 1, new[] { "###", "RRQ", "###" },
                ('#', "cobblestone"), ('R', "redstone_dust"), ('Q', "quartz"));
            // Three iron ingots in a V give one bucket.
            S("Tools", "bucket", 1, new[] { "# #", " # " }, ('#', "iron_ingot"));
            // Both diamond and scrap_diamond_ore can fill the centre of the jukebox, so there are
            // two jukebox recipes.
            foreach (var gem in new[] { "diamond", "scrap_diamond_ore" })
                S("Building", "jukebox", 1, new[] { "###", "#D#", "###" }, ('#', "oak_planks"), ('D', gem));
            // Two redstone torches with dust between them, over three stone, give a repeater.
            S("Redstone", "repeater", 1, new[] { "TRT", "SSS" }, ('T', "redstone_torch"), ('R', "redstone_dust"), ('S', "stone"));
            // Three redstone torches around quartz, over three stone, give a comparator.
            S("Redstone", "comparator", 1, new[] { " T ", "TQT", "SSS" }, ('T', "redstone_torch"), ('Q', "quartz"), ('S', "stone"));
            // Dark-plank chest, the same ring as the oak chest.
            S("Basics", "chest", 1, new[] { "###", "# #", "###" }, ('#', "dark_planks"));
            // Tools and weapons, wood through diamond.
            foreach (var (mat, planks) in new[] { ("wooden", "oak_planks"), ("wooden", "dark_planks"), ("copper", "copper_ingot"),
                ("iron", "iron_ingot"), ("golden", "gold_ingot"), ("diamond", "scrap_diamond_ore"), ("diamond", "diamond") })
            {
                // The diamond material's pickaxe result is the bare key "pickaxe", while every
                // other material is prefixed. For example "iron" gives "iron_pickaxe" but
                // "diamond" gives "pickaxe". Because diamond appears twice in the list, once for
                // the ore and once for the gem, each tool gets two diamond recipes.
                var head = mat == "diamond" ? "pickaxe" : mat + "_pickaxe";
                // Three of the material over two sticks in the centre column.
                S("Tools", head, 1, new[] { "###", " | ", " | " }, ('#', planks), ('|', "stick"));
                // One material over two sticks.
                S("Tools", mat + "_shovel", 1, new[] { "#", "|", "|" }, ('#', planks), ('|', "stick"));
                // Three material pieces in an L beside the upper stick, with a stick below.
                S("Tools", mat + "_axe", 1, new[] { "##", "#|", " |" }, ('#', planks), ('|', "stick"));
                // Two material pieces on top and sticks down the right column.
                S("Tools", mat + "_hoe", 1, new[] { "##", " |", " |" }, ('#', planks), ('|', "stick"));
            }
            // The stone tier is registered separately so that SAny gives one recipe per
            // StoneMaterials entry instead of tying the tool to cobblestone.
            SAny("Tools", "stone_pickaxe", 1, new[] { "###", " | ", " | " }, '#', StoneMaterials, ('|', "stick"));
            // Stone shovel for each stone material.
            SAny("Tools", "stone_shovel", 1, new[] { "#", "|", "|" }, '#', StoneMaterials, ('|', "stick"));
            // Stone axe for each stone material.
            SAny("Tools", "stone_axe", 1, new[] { "##", "#|", " |" }, '#', StoneMaterials, ('|', "stick"));
            // Stone hoe for each stone material.
            SAny("Tools", "stone_hoe", 1, new[] { "##", " |", " |" }, '#', StoneMaterials, ('|', "stick"));
            // Stone sword for each stone material. The other tiers' swords are in the loop further
            // down.
            SAny("Tools", "stone_sword", 1, new[] { "#", "#", "|" }, '#', StoneMaterials, ('|', "stick"));

            // Shapeless: one iron ingot and one flint.
            L("Tools", "flint_and_steel", 1, "iron_ingot", "flint");
            // Four rabbit hides in a square give one leather.
            S("Materials", "leather", 1, new[] { "##", "##" }, ('#', "rabbit_hide"));
            // White wool plus an ink sac gives black wool. WoodRecipes later adds dye-plus-wool
            // recolouring for every colour.
            L("Materials", "wool_black", 1, "wool_white", "ink_sac");
            // Four snowballs give a snow block.
            S("Materials", "snow_block", 1, new[] { "ss", "ss" }, ('s', "snowball"));
            // String and a slime ball in a diagonal pattern give two leads.
            S("Tools", "lead", 2, new[] { "ss ", "sb ", "  s" }, ('s', "string"), ('b', "slime_ball"));
            // Seven leather in an H pattern give leather horse armour.
            S("Tools", "leather_horse_armor", 1, new[] { "l l", "lll", "l l" }, ('l', "leather"));
            // Flint over a stick over a feather gives four arrows.
            S("Tools", "arrow", 4, new[] { "f", "|", "e" }, ('f', "flint"), ('|', "stick"), ('e', "feather"));
            // Registered like any other recipe, but ServerCraft refuses it while Allowed returns
            // false for bow results.
            S("Tools", "bow", 1, new[] { " #s", "# s", " #s" }, ('#', "stick"), ('s', "string"));
            // Crossbow recipe. Allowed gates it in the same way as the bow.
            S("Tools", "crossbow", 1, new[] { "|i|", "sts", " | " },
                ('|', "stick"), ('i', "iron_ingot"), ('s', "string"), ('t', "tripwire_hook"));
            // Swords for every tier except stone. The pairs repeat wooden_sword and diamond_sword
            // so that both plank types, and both the gem and its ore scrap, make them.
            foreach (var (use, planks) in new[] { ("wooden_sword", "oak_planks"), ("wooden_sword", "dark_planks"), ("copper_sword", "copper_ingot"),
                ("iron_sword", "iron_ingot"), ("golden_sword", "gold_ingot"), ("diamond_sword", "scrap_diamond_ore"), ("diamond_sword", "diamond") })
                S("Tools", use, 1, new[] { "#", "#", "|" }, ('#', planks), ('|', "stick"));
            // Nine ingots give a block, and the shapeless recipe below turns one block back into
            // nine.
            S("Materials", "iron_block", 1, new[] { "###", "###", "###" }, ('#', "iron_ingot"));
            // One iron block back into nine ingots.
            L("Materials", "iron_ingot", 9, "iron_block");
            // Nine gold ingots give a gold block.
            S("Materials", "gold_block", 1, new[] { "###", "###", "###" }, ('#', "gold_ingot"));
            // One gold block back into nine ingots.
            L("Materials", "gold_ingot", 9, "gold_block");
            // The ore scrap and the gem both make a diamond_block, but breaking it back down
            // yields only plain diamond.
            S("Materials", "diamond_block", 1, new[] { "###", "###", "###" }, ('#', "scrap_diamond_ore"));
            // Diamond block from nine gems.
            S("Materials", "diamond_block", 1, new[] { "###", "###", "###" }, ('#', "diamond"));
            // One diamond block back into nine diamonds.
            L("Materials", "diamond", 9, "diamond_block");
            // Nine coal give a coal block, which FuelSeconds rates at ten times a single coal.
            S("Materials", "coal_block", 1, new[] { "###", "###", "###" }, ('#', "coal"));
            // One coal block back into nine coal.
            L("Materials", "coal", 9, "coal_block");
            // Four stone in a square give four stone bricks.
            S("Materials", "stone_bricks", 4, new[] { "##", "##" }, ('#', "stone"));
            // Brick is brick, and it falls out of two pieces of earth either way.
            L("Materials", "bricks", 1, "cobblestone", "dirt");
            // Four brick items in a square also give bricks, alongside the shapeless
            // cobblestone-and-dirt route above.
            S("Materials", "bricks", 1, new[] { "bb", "bb" }, ('b', "brick"));
            // Four bricks in a diamond shape give a decorated pot.
            S("Redstone", "decorated_pot", 1, new[] { " b ", "b b", " b " }, ('b', "brick"));
            // Four glowstone dust give a glowstone block.
            S("Materials", "glowstone", 1, new[] { "##", "##" }, ('#', "glowstone_dust"));
            // Eight gold nuggets around a melon slice give a glistering melon slice.
            S("Materials", "glistering_melon_slice", 1, new[] { "###", "#m#", "###" }, ('#', "gold_nugget"), ('m', "melon_slice"));
            // Shapeless: spider eye, brown mushroom and sugar.
            L("Materials", "fermented_spider_eye", 1, "spider_eye", "brown_mushroom", "sugar");
            // Nine slices are listed one by one, because shapeless ingredients are given once per
            // unit.
            L("Food", "melon", 1, "melon_slice", "melon_slice", "melon_slice", "melon_slice",
                "melon_slice", "melon_slice", "melon_slice", "melon_slice", "melon_slice");
            // One slice gives one seed.
            L("Food", "melon_seeds", 1, "melon_slice");
            // Three planks in a V give four bowls.
            S("Food", "bowl", 4, new[] { "# #", " # " }, ('#', "oak_planks"));
            // Stew is registered three times so that any mix of two mushrooms works: brown with
            // red, two brown, or two red.
            L("Food", "mushroom_stew", 1, "brown_mushroom", "red_mushroom", "bowl");
            // Two brown mushrooms and a bowl.
            L("Food", "mushroom_stew", 1, "brown_mushroom", "brown_mushroom", "bowl");
            // Two red mushrooms and a bowl.
            L("Food", "mushroom_stew", 1, "red_mushroom", "red_mushroom", "bowl");
            // Rabbit stew with a brown mushroom; the next recipe takes a red one instead.
            L("Food", "rabbit_stew", 1, "cooked_rabbit", "carrot", "baked_potato", "brown_mushroom", "bowl");
            // Rabbit stew with a red mushroom.
            L("Food", "rabbit_stew", 1, "cooked_rabbit", "carrot", "baked_potato", "red_mushroom", "bowl");
            // One honey bottle gives three sugar.
            L("Food", "sugar", 3, "honey_bottle");
            // Four honey bottles give a honey block.
            S("Redstone", "honey_block", 1, new[] { "##", "##" }, ('#', "honey_bottle"));
            // Reverses the honey block: the block and four empty bottles give four filled bottles.
            L("Food", "honey_bottle", 4, "honey_block", "glass_bottle", "glass_bottle", "glass_bottle", "glass_bottle");

            // Redstone.
            S("Redstone", "redstone_block", 1, new[] { "###", "###", "###" }, ('#', "redstone_dust"));
            // One redstone block back into nine dust.
            L("Redstone", "redstone_dust", 9, "redstone_block");
            // A stick over cobblestone gives a lever.
            S("Redstone", "lever", 1, new[] { "|", "#" }, ('|', "stick"), ('#', "cobblestone"));
            // One stone gives a plain button.
            L("Redstone", "button", 1, "stone");
            // Two stone side by side give a pressure plate.
            S("Redstone", "pressure_plate", 1, new[] { "##" }, ('#', "stone"));
            // Redstone dust over a stick gives a redstone torch.
            S("Redstone", "redstone_torch", 1, new[] { "r", "|" }, ('r', "redstone_dust"), ('|', "stick"));
            // Planks on top, cobblestone at the sides, iron in the middle and redstone below give
            // a piston.
            S("Redstone", "piston", 1, new[] { "PPP", "#i#", "#r#" },
                ('P', "oak_planks"), ('#', "cobblestone"), ('i', "iron_ingot"), ('r', "redstone_dust"));
            // A slime ball over a piston gives a sticky piston.
            S("Redstone", "sticky_piston", 1, new[] { "s", "p" }, ('s', "slime_ball"), ('p', "piston"));
            // Nine slime balls give a slime block, and the shapeless recipe below reverses it.
            S("Redstone", "slime", 1, new[] { "sss", "sss", "sss" }, ('s', "slime_ball"));
            // Gunpowder and sand in a checker give TNT. A red_sand variant is added in
            // BlockAndSmeltingRecipes.
            S("Redstone", "tnt", 1, new[] { "gsg", "sgs", "gsg" }, ('g', "gunpowder"), ('s', "sand"));
            // One slime block back into nine slime balls.
            L("Redstone", "slime_ball", 9, "slime");
            // Four redstone dust around glowstone give a redstone lamp.
            S("Redstone", "redstone_lamp", 1, new[] { " r ", "rgr", " r " }, ('r', "redstone_dust"), ('g', "glowstone"));
            // Eight planks around one redstone dust give a note block.
            S("Redstone", "note_block", 1, new[] { "PPP", "PrP", "PPP" }, ('P', "oak_planks"), ('r', "redstone_dust"));

            // Armor.
            foreach (var def in Armor.Defs.Values.Where(d => d.Ingredient != null))
                foreach (var ing in def.Material == "diamond" ? new[] { "diamond", "scrap_diamond_ore" } : new[] { def.Ingredient })
                {
                    // Slot selects the pattern by how much material it needs: 0 gives five pieces,
                    // 1 gives eight, 2 gives seven, and any other slot gives four. Only
                    // definitions with a non-null Ingredient get a recipe, and diamond definitions
                    // get two, one for the gem and one for the ore scrap.
                    var shape = def.Slot == 0 ? new[] { "###", "# #" } : def.Slot == 1 ? new[] { "# #", "###", "###" }
                        : def.Slot == 2 ? new[] { "###", "# #", "# #" } : new[] { "# #", "# #" };
                    // The definition's own Key is the result, so each armour piece maps to exactly
                    // the recipes built here.
                    S("Armor", def.Key, 1, shape, ('#', ing));
                }

            // The rest of the food set.
            S("Food", "golden_apple", 1, new[] { "ggg", "gag", "ggg" }, ('g', "gold_ingot"), ('a', "apple"));
            // Three wheat in a row give bread.
            S("Food", "bread", 1, new[] { "###" }, ('#', "wheat"));
            // Three sugar cane give three paper.
            S("Materials", "paper", 3, new[] { "###" }, ('#', "sugar_cane"));
            // Two iron ingots on a diagonal give shears.
            S("Tools", "shears", 1, new[] { " #", "# " }, ('#', "iron_ingot"));
            // One pumpkin gives four seeds.
            S("Materials", "pumpkin_seeds", 4, new[] { "#" }, ('#', "pumpkin"));
            // A carved pumpkin over a torch gives a jack o'lantern.
            S("Building", "jack_o_lantern", 1, new[] { "P", "T" }, ('P', "carved_pumpkin"), ('T', "torch"));
            // Book from three paper and string; the next line is the leather variant.
            L("Materials", "book", 1, "paper", "paper", "paper", "string");
            // Book from three paper and leather.
            L("Materials", "book", 1, "paper", "paper", "paper", "leather");
            // Three leather around an iron ingot give a saddle.
            S("Tools", "saddle", 1, new[] { " X ", "X#X" }, ('X', "leather"), ('#', "iron_ingot"));
            // Three sticks on a diagonal with two string give a fishing rod.
            S("Tools", "fishing_rod", 1, new[] { "  #", " #s", "# s" }, ('#', "stick"), ('s', "string"));
            // One sugar cane gives one sugar, separate from the honey route.
            S("Materials", "sugar", 1, new[] { "#" }, ('#', "sugar_cane"));
            // Brewing stand: a blaze rod over three stones of any kind from StoneMaterials.
            SAny("Basics", "brewing_stand", 1, new[] { " b ", "###" }, '#', StoneMaterials, ('b', "blaze_rod"));
            // Three glass in a V give three bottles.
            S("Materials", "glass_bottle", 3, new[] { "# #", " # " }, ('#', "glass"));
            // One blaze rod gives two powder.
            S("Materials", "blaze_powder", 2, new[] { "#" }, ('#', "blaze_rod"));
            // Shapeless: blaze powder and a slime ball.
            L("Materials", "magma_cream", 1, "blaze_powder", "slime_ball");
            // One gold ingot gives nine nuggets. BlockAndSmeltingRecipes adds the
            // nine-nuggets-to-ingot reverse.
            S("Materials", "gold_nugget", 9, new[] { "#" }, ('#', "gold_ingot"));
            // Bone meal from a single bone gives three; from a bone block it gives nine.
            S("Materials", "bone_meal", 3, new[] { "#" }, ('#', "bone"));
            // Bone block back into nine bone meal.
            S("Materials", "bone_meal", 9, new[] { "#" }, ('#', "bone_block"));
            // Four string give one white wool.
            S("Building", "wool_white", 1, new[] { "##", "##" }, ('#', "string"));
            // Eight gold nuggets around a carrot give a golden carrot.
            S("Food", "golden_carrot", 1, new[] { "nnn", "ncn", "nnn" }, ('n', "gold_nugget"), ('c', "carrot"));
            // Only the red bed is registered here. The colour loop in BlockAndSmeltingRecipes
            // skips red so that this recipe is not repeated.
            S("Building", "red_bed", 1, new[] { "www", "ppp" }, ('w', "wool_red"), ('p', "oak_planks"));
            // Six iron ingots give three iron doors.
            S("Building", "iron_door", 3, new[] { "ii", "ii", "ii" }, ('i', "iron_ingot"));
            // Four iron ingots give one iron trapdoor.
            S("Building", "iron_trapdoor", 1, new[] { "ii", "ii" }, ('i', "iron_ingot"));
            // Button and pressure plate for oak planks, dark planks and polished blackstone. The
            // names are built from the first element, for example "oak" gives "oak_button" and
            // "oak_pressure_plate".
            foreach (var (btn, mat) in new[] { ("oak", "oak_planks"), ("dark_oak", "dark_planks"), ("polished_blackstone", "polished_blackstone") })
            {
                // One piece of the material gives a button.
                L("Redstone", btn + "_button", 1, mat);
                // Two pieces side by side give a pressure plate.
                S("Redstone", btn + "_pressure_plate", 1, new[] { "##" }, ('#', mat));
            }
            // Two gold ingots give a light weighted plate.
            S("Redstone", "light_weighted_pressure_plate", 1, new[] { "##" }, ('#', "gold_ingot"));
            // Two iron ingots give a heavy weighted plate.
            S("Redstone", "heavy_weighted_pressure_plate", 1, new[] { "##" }, ('#', "iron_ingot"));
            // Iron ingot, stick and plank in a column give two tripwire hooks.
            S("Redstone", "tripwire_hook", 2, new[] { "i", "|", "p" }, ('i', "iron_ingot"), ('|', "stick"), ('p', "oak_planks"));
            // Shapeless: a chest and a tripwire hook.
            L("Redstone", "trapped_chest", 1, "chest", "tripwire_hook");
            // Sticks at the sides with planks in the middle give an oak fence gate.
            S("Redstone", "oak_fence_gate", 1, new[] { "|#|", "|#|" }, ('|', "stick"), ('#', "oak_planks"));
            // The same gate pattern with dark planks.
            S("Redstone", "dark_oak_fence_gate", 1, new[] { "|#|", "|#|" }, ('|', "stick"), ('#', "dark_planks"));
            // Five iron ingots around a chest give a hopper.
            S("Redstone", "hopper", 1, new[] { "i i", "ici", " i " }, ('i', "iron_ingot"), ('c', "chest"));
            // The crafter needs a dropper, which is itself registered a little further down.
            S("Redstone", "crafter", 1, new[] { "iii", "ici", "rdr" },
                ('i', "iron_ingot"), ('c', "crafting_table"), ('r', "redstone_dust"), ('d', "dropper"));
            // Its oak_slab symbol is later widened by WoodRecipes to every wood's slab, since
            // "composter" has no wood prefix.
            S("Redstone", "composter", 1, new[] { "s s", "s s", "sss" }, ('s', "oak_slab"));
            // Seven iron ingots in a U give a cauldron.
            S("Redstone", "cauldron", 1, new[] { "i i", "i i", "iii" }, ('i', "iron_ingot"));
            // Six iron ingots and a stick give sixteen rails.
            S("Redstone", "rail", 16, new[] { "i i", "i|i", "i i" }, ('i', "iron_ingot"), ('|', "stick"));
            // Six gold ingots, a stick and one redstone dust give six powered rails.
            S("Redstone", "powered_rail", 6, new[] { "g g", "g|g", "grg" }, ('g', "gold_ingot"), ('|', "stick"), ('r', "redstone_dust"));
            // Iron ingots around a pressure plate and redstone give six detector rails.
            S("Redstone", "detector_rail", 6, new[] { "i i", "ipi", "iri" }, ('i', "iron_ingot"), ('p', "pressure_plate"), ('r', "redstone_dust"));
            // Iron ingots, two sticks and a redstone torch give six activator rails.
            S("Redstone", "activator_rail", 6, new[] { "i|i", "iti", "i|i" }, ('i', "iron_ingot"), ('|', "stick"), ('t', "redstone_torch"));
            // Five iron ingots in a U give one minecart.
            S("Redstone", "minecart", 1, new[] { "i i", "iii" }, ('i', "iron_ingot"));
            // Each cart variant is a minecart plus its container block, shapeless.
            foreach (var (cart, box) in new[] { ("chest_minecart", "chest"), ("hopper_minecart", "hopper"), ("tnt_minecart", "tnt"), ("furnace_minecart", "furnace") })
                L("Redstone", cart, 1, "minecart", box);
            // Planks above and below three oak slabs give a chiseled bookshelf.
            S("Redstone", "chiseled_bookshelf", 1, new[] { "###", "sss", "###" }, ('#', "oak_planks"), ('s', "oak_slab"));
            // Shapeless: book, ink sac and feather.
            L("Materials", "writable_book", 1, "book", "ink_sac", "feather");
            // Slabs with a bookshelf in the middle give a lectern.
            S("Redstone", "lectern", 1, new[] { "sss", " b ", " s " }, ('s', "oak_slab"), ('b', "bookshelf"));
            // Seven cobblestone around an empty centre with redstone below give a dropper.
            S("Redstone", "dropper", 1, new[] { "ccc", "c c", "crc" }, ('c', "cobblestone"), ('r', "redstone_dust"));
            // The dispenser uses a bow as an ingredient, the same shape as the dropper with the
            // bow in the centre.
            S("Redstone", "dispenser", 1, new[] { "ccc", "cbc", "crc" }, ('c', "cobblestone"), ('b', "bow"), ('r', "redstone_dust"));
            // Planks at the sides with slabs top and bottom give a barrel.
            S("Building", "barrel", 1, new[] { "psp", "p p", "psp" }, ('p', "oak_planks"), ('s', "oak_slab"));
            // Nine wheat give a hay block, and the shapeless recipe below turns it back into nine
            // wheat.
            S("Building", "hay_block", 1, new[] { "###", "###", "###" }, ('#', "wheat"));
            // One hay block back into nine wheat.
            L("Food", "wheat", 9, "hay_block");
            // Four redstone dust around a hay block give a target.
            S("Redstone", "target", 1, new[] { " r ", "rhr", " r " }, ('r', "redstone_dust"), ('h', "hay_block"));
            // Glass, quartz and oak slabs in three rows give a daylight detector.
            S("Redstone", "daylight_detector", 1, new[] { "ggg", "qqq", "sss" }, ('g', "glass"), ('q', "quartz"), ('s', "oak_slab"));
            // Shapeless: four netherite scrap and four gold ingots, each written out once per
            // unit.
            L("Materials", "netherite_ingot", 1, "netherite_scrap", "netherite_scrap", "netherite_scrap",
                "netherite_scrap", "gold_ingot", "gold_ingot", "gold_ingot", "gold_ingot");
            // The template appears both as an ingredient and as the result with count 2, so
            // crafting turns one template into two. Both diamond forms are accepted.
            foreach (var gem in new[] { "scrap_diamond_ore", "diamond" })
                S("Tools", "netherite_upgrade_smithing_template", 2, new[] { "dtd", "dnd", "ddd" },
                    ('d', gem), ('t', "netherite_upgrade_smithing_template"), ('n', "netherrack"));
            // Trim templates, survival-style: diamond frame around a template, duplicated by any of
            // the set's armor (the ore analogue of the vanilla upgrade recipes).
            foreach (var gem in new[] { "scrap_diamond_ore", "diamond" })
                foreach (var (tplKey, armorKeys) in ArmorTrims.AllTemplates)
                    if (armorKeys != null)
                        foreach (var ak in armorKeys)
                            S("Tools", ArmorTrims.TemplateKey(tplKey), 2, new[] { "dtd", "dcd", "ddd" },
                                ('d', gem), ('t', ArmorTrims.TemplateKey(tplKey)), ('c', ak));
            // Two iron ingots over four planks give a smithing table.
            S("Building", "smithing_table", 1, new[] { "ii", "pp", "pp" }, ('i', "iron_ingot"), ('p', "oak_planks"));
            // Shapeless: paper and gunpowder give three rockets.
            L("Tools", "firework_rocket", 3, "paper", "gunpowder");
            // The order here is fixed: BlockAndSmeltingRecipes first widens the torch recipes from
            // Init, and WoodRecipes must run last so that its plank and slab widening sees every
            // earlier recipe.
            BlockAndSmeltingRecipes();
            CakePieAndFireChargeRecipes();
            FamilyRecipes();
            WoodRecipes();
        }

        /// <summary>Vanilla smelting experience: netherite scrap 2.0, precious ores and metals 1.0, standard ores 0.7,
        /// bulk food 0.35, stone 0.1 — the keeper drops floor()+chance(rest) on removal.</summary>
        public static float SmeltXpOf(string outKey)
        {
            // Chooses the XP per item by the result's base type through ItemData.TypeOf, so a
            // data-carrying key gets the rate of its type. ServerTakeSlot multiplies this by the
            // number of items taken.
            switch (ItemData.TypeOf(outKey))
            {
                // Netherite scrap gives the highest rate.
                case "netherite_scrap":
                    return 2f;
                // Precious results give one full XP each.
                case "gold_ingot": case "diamond": case "emerald": case "green_dye":
                    return 1f;
                // Iron and copper ingots.
                case "iron_ingot": case "copper_ingot":
                    return 0.7f;
                // Cooked foods and the other listed results share the bulk rate.
                case "cooked_porkchop": case "cooked_cod": case "terracotta": case "baked_potato":
                case "porkchop": case "steak": case "cooked_beef": case "cooked_chicken":
                case "cooked_mutton": case "cooked_rabbit": case "cooked_salmon":
                    return 0.35f;
                // Redstone and brick.
                case "redstone": case "brick": case "redstone_dust":
                    return 0.3f;
                // Lapis and quartz.
                case "lapis_lazuli": case "quartz": return 0.2f;
                // Charcoal and coal.
                case "charcoal": case "coal": return 0.15f;
                case "sponge": return 0.15f;
                // Any result not listed, such as glass or smooth stone, falls back to 0.1.
                default: return 0.1f;
            }
        }

        /// <summary>
        /// Clears only furnace state. Recipes and the smelt and fuel tables, once built by Init,
        /// stay in place.
        /// </summary>
        public static void Reset() { Furnaces.Clear(); }

        /// <summary>One-line description of a furnace's contents for the hover text.</summary>
        public static string Describe(BlockKey k)
        {
            // A furnace with no entry reads the same as one whose counts are all zero and which is
            // not burning.
            if (!Furnaces.TryGetValue(k, out var f) || (f.InCount == 0 && f.Fuel == 0 && f.OutCount == 0 && !f.Lit))
                return "Furnace (empty) - [E] to open";
            var bits = new List<string>();
            // The percentage is shown only while lit. For example, a Progress of 2 with
            // SmeltSeconds 4 gives "50%".
            if (f.InCount > 0) bits.Add($"{NameOf(f.In)} x{f.InCount}{(f.Lit ? $" {Mathf.RoundToInt(f.Progress / SmeltSeconds * 100f)}%" : "")}");
            // Shown while fuel remains or while the last item is still burning. In the second case
            // FuelKey may be null, so the name is blank and the count shows x0.
            if (f.Fuel > 0 || f.Lit) bits.Add($"fuel {(f.FuelKey != null ? NameOf(f.FuelKey) : "")} x{f.Fuel}");
            // The output part of the hover text, shown only when something is waiting to be taken.
            if (f.OutCount > 0) bits.Add($"-> {NameOf(f.Out)} x{f.OutCount}");
            return "Furnace: " + string.Join(", ", bits);
        }

        /// <summary>Display name of an item key, with its value, enchantments, trim or firework details.</summary>
        public static string NameOf(string key)
        {
            // A null key gives an empty string, which lets callers pass empty slots.
            if (key == null) return "";
            // A name from ItemNames wins over everything else.
            var named = ItemNames.Of(key);
            if (named != null) return named;
            // Scrap keys that carry a positive value show the item name with that value in
            // dollars, for example "Name ($40)" for a value of 40.
            if (key.StartsWith("scrap_") && ItemData.Of(key) > 0 && ModItems.ByKey.TryGetValue(key, out var so))
                return $"{so.itemName} (${ItemData.Of(key)})";
            // Enchantments are parentheticals on whatever it is, so crafting output like a fishing rod
            // shows its nature; the armor trim likewise.
            var enchBits = Enchants.EnchOf(ItemData.Of(key));
            // Looked up before the item branch so that enchantments and trim can both be added to
            // the parenthetical.
            var trim = ArmorTrims.Describe(key);
            // Mod items get their item name, followed by any enchantment, trim or firework text.
            if (ModItems.ByKey.TryGetValue(key, out var gi))
            {
                // Null parts are dropped before joining, so an item with only a trim shows just
                // the trim in brackets.
                var ench = string.Join("; ", new[] { Enchants.Any(enchBits) ? Enchants.Describe(enchBits) : null, trim, Fireworks.Describe(key) }.Where(x => x != null));
                // With no extra details the bare item name is returned, without empty brackets.
                return ench.Length > 0 ? $"{gi.itemName} ({ench})" : gi.itemName;
            }
            // Not a mod item: try it as a block id.
            var bd = Blocks.Get(ItemData.TypeOf(key)); // recipes refer to blocks by plain id
            // A block found by its type gets its block name.
            if (bd != null) return bd.Name;
            // Anything unknown falls back to the raw key, so the text is never empty for a
            // non-null key.
            return key;
        }

        /// <summary>
        /// Places up to n of a held item into slot 0 (input) or slot 1 (fuel), or picks the slot
        /// itself when slot is negative. It returns what stays in the hand: the same key with the
        /// leftover count after a merge, or the furnace's old stack after a swap. When it does
        /// nothing it returns the input unchanged.
        /// </summary>
        public static (string key, int n) ServerPut(BlockKey k, int slot, string given, int n, bool swap = false)
        {
            var world = BlockWorld.Instance;
            // Rejected input is returned whole, so the caller's hand stays as it was.
            if (world == null || world.DefAt(k) != Blocks.Furnace || given == null || n <= 0) return (given, n);
            // The furnace stores only the Plain form of the key, so ServerTick lookups in
            // SmeltResult and FuelSeconds match by base item.
            var plain = Plain(given);
            // State is created on first use, so a furnace nobody has touched has no entry at all.
            if (!Furnaces.TryGetValue(k, out var f)) Furnaces[k] = f = new Furnace();
            // An item can be both: oak_log smelts to charcoal and also burns, so the automatic
            // choice below prefers the input slot when it can take it.
            bool smeltable = SmeltResult.ContainsKey(plain), fuel = FuelSeconds.ContainsKey(plain);
            // Automatic placement. A smeltable item goes to the input if that is empty or already
            // holds the same item; otherwise a fuel goes to fuel under the same rule; otherwise
            // slot becomes -1 and nothing is taken. For example, oak_log while the input holds
            // sand goes to the fuel slot.
            if (slot < 0)
                // No slot given: sort by what the thing is.
                slot = smeltable && (f.InCount == 0 || f.In == plain) ? 0
                     : fuel && (f.Fuel == 0 || f.FuelKey == plain) ? 1 : -1;
            // Slot 0 only accepts smeltable items; anything else falls through to the final
            // return.
            if (slot == 0 && smeltable)
            {
                // Merges up to the 64 cap. For example, an input of 60 and n of 10 takes 4 and
                // hands back 6.
                if (f.InCount == 0 || f.In == plain) { var take = Mathf.Min(n, 64 - f.InCount); f.In = plain; f.InCount += take; Sync(k, f); return (given, n - take); }
                else if (swap) { var ret = (f.In, f.InCount); f.In = plain; f.InCount = Mathf.Min(n, 64); Sync(k, f); return ret; }
                else return (given, n);
            }
            // Slot 1 only accepts items listed in FuelSeconds.
            if (slot == 1 && fuel)
            {
                // Fuel merge with the same 64 cap. A swap below hands back the old fuel stack.
                if (f.Fuel == 0 || f.FuelKey == plain) { var take = Mathf.Min(n, 64 - f.Fuel); f.FuelKey = plain; f.Fuel += take; Sync(k, f); return (given, n - take); }
                else if (swap) { var ret = (f.FuelKey, f.Fuel); f.FuelKey = plain; f.Fuel = Mathf.Min(n, 64); Sync(k, f); return ret; }
                else return (given, n);
            }
            // Slot 2, an unknown slot, or the wrong kind of item for the slot: nothing is taken.
            return (given, n);
        }

        /// <summary>Takes one item from the output; null when there is none.</summary>
        public static string ServerTakeResult(BlockKey k)
        {
            // Hands out at most one item per call, and unlike ServerTakeSlot it grants no XP.
            if (!Furnaces.TryGetValue(k, out var f) || f.OutCount <= 0 || f.Out == null) return null;
            // Takes one item off the output count.
            var key = f.Out; f.OutCount--;
            // Clears the output key once the last item is taken.
            if (f.OutCount == 0) f.Out = null;
            Sync(k, f);
            return key;
        }

        /// <summary>Up to n of one slot into the hand; whatever the hand takes the rest stays put.
        /// Only what comes out counts toward XP.</summary>
        public static (string key, int n) ServerTakeSlot(ulong client, BlockKey k, int slot, int n)
        {
            // A missing furnace or a non-positive n returns an empty result.
            if (!Furnaces.TryGetValue(k, out var f) || n <= 0) return (null, 0);
            string key; int got;
            switch (slot)
            {
                // Input slot: gives back up to n and clears the key at zero. No XP, since nothing
                // was smelted.
                case 0: key = f.In; got = Mathf.Min(n, f.InCount); f.InCount -= got; if (f.InCount == 0) f.In = null; break;
                // Fuel slot, handled the same way.
                case 1: key = f.FuelKey; got = Mathf.Min(n, f.Fuel); f.Fuel -= got; if (f.Fuel == 0) f.FuelKey = null; break;
                // Output slot, the only one that awards XP.
                case 2: key = f.Out; got = Mathf.Min(n, f.OutCount); f.OutCount -= got; if (f.OutCount == 0) f.Out = null;
                    if (got > 0)
                    {
                        // Fractional XP is resolved by chance. Three iron_ingot give 2.1: floor
                        // gives 2, and Random.value, which lies in [0, 1], is below 0.1 about one
                        // time in ten, which raises it to 3.
                        float fxp = got * SmeltXpOf(key);
                        int xp = Mathf.FloorToInt(fxp);
                        if (UnityEngine.Random.value < fxp - xp) xp++;
                        // The XP appears at the furnace's world centre, or at the origin if no
                        // world exists.
                        if (xp > 0) BlockNet.ServerXp(client, xp, BlockWorld.Instance != null ? BlockWorld.Instance.WorldCenter(k) : Vector3.zero);
                    }
                    break;
                // Any slot other than 0, 1 or 2 returns nothing and leaves the state untouched.
                default: return (null, 0);
            }
            // Syncs only when the state actually changed.
            if (got > 0) Sync(k, f);
            return (key, got);
        }

        /// <summary>Breaking it spills whatever was in it.</summary>
        public static void ServerDropContents(BlockKey k, Vector3 pos)
        {
            // Stackable items are spawned as one stack with the key's name applied; any other item
            // is spawned once per unit. Keys that are null, have no count, or are not mod items
            // are skipped.
            void Drop(string key, int n)
            {
                if (key == null || n <= 0 || !ModItems.ByKey.TryGetValue(key, out var item)) return;
                if (item.spawnPrefab.GetComponent<StackItem>() != null)
                { ItemNames.ServerApply(ModItems.ServerSpawnStack(item, n, pos), key); return; }
                for (int i = 0; i < n; i++) ModItems.ServerSpawnPlainKeyed(key, pos);
            }
            if (!Furnaces.TryGetValue(k, out var f)) return;
            // Spills the input, fuel and output in turn at the given position.
            Drop(f.In, f.InCount); Drop(f.FuelKey, f.Fuel); Drop(f.Out, f.OutCount);
            Furnaces.Remove(k);
            // After the entry is removed, clients are sent a null state for that position.
            BlockNet.ServerFurnace(k, null);
        }

        /// <summary>
        /// One timer shared by all furnaces. It counts down by dt and resets to 0.5, so periodic
        /// syncs happen about twice a second for every active furnace in the same tick.
        /// </summary>
        static float syncTimer;
        public static void ServerTick(float dt)
        {
            var world = BlockWorld.Instance;
            // With no world or no furnaces, the tick does nothing and the timer does not advance.
            if (world == null || Furnaces.Count == 0) return;
            // The timer only runs while at least one furnace exists.
            syncTimer -= dt; bool broadcastNow = syncTimer <= 0f;
            // Resets to half a second rather than adding, so any overshoot is dropped.
            if (broadcastNow) syncTimer = 0.5f;
            // Iterates over a copy because stale entries are removed inside the loop.
            foreach (var pair in Furnaces.ToList())
            {
                // Looks up the block at this furnace's position.
                var k = pair.Key; var f = pair.Value;
                var bi = world.Get(k);
                // An entry whose block is gone or has been replaced is discarded without spilling
                // its contents.
                if (bi == null || bi.Data.Def != Blocks.Furnace) { Furnaces.Remove(k); continue; }

                // Remembered so the state bit is pushed only when lit actually changes.
                bool wasLit = f.Lit;
                // What the input smelts into, if anything.
                string smelt = f.InCount > 0 && SmeltResult.TryGetValue(f.In, out var r) ? r : null;
                // Output space needed for a result the furnace wants to start.
                bool wants = smelt != null && (f.OutCount == 0 || (f.Out == smelt && f.OutCount < 64));

                // Lighting: only when there's something to smelt and fuel to pay for it with.
                if (wants && f.Burn <= 0f && f.Fuel > 0 && FuelSeconds.ContainsKey(f.FuelKey ?? ""))
                {
                    // Checked before the decrement, because the key may be cleared when the last
                    // item goes.
                    bool lava = ItemData.Is(f.FuelKey, "lava_bucket");
                    // One fuel item is used up each time a new burn starts.
                    f.Fuel--;
                    // The ContainsKey check above means the lookup succeeds, so the 4 s fallback
                    // only applies if that check and this lookup disagree. Coal at 32 s covers 8
                    // items at SmeltSeconds 4.
                    f.BurnMax = f.Burn = FuelSeconds.TryGetValue(f.FuelKey ?? "", out var bs) ? bs : 4f;
                    // The last lava bucket leaves one empty bucket in the fuel slot rather than
                    // emptying it; any other fuel leaves the slot empty.
                    if (f.Fuel == 0) { f.FuelKey = lava ? "bucket" : null; if (lava) f.Fuel = 1; }
                }

                // A started burn runs down even with nothing to smelt, and the fuel already used
                // is not returned.
                if (f.Burn > 0f)
                {
                    // Burn can go below zero by up to one dt; Lit treats that as out.
                    f.Burn -= dt;
                    if (wants)
                    {
                        // Smelting advances only while lit and while there is room. At dt 0.02,
                        // one item takes 200 ticks.
                        f.Progress += dt;
                        // The current input is done once Progress reaches SmeltSeconds.
                        if (f.Progress >= SmeltSeconds)
                        {
                            // Progress starts again from zero rather than carrying the remainder
                            // into the next item.
                            f.Progress = 0f;
                            // Moves one item from the input into the output.
                            f.InCount--; f.Out = smelt; f.OutCount++;
                            // Clears the input key when its last item is used.
                            if (f.InCount == 0) f.In = null;
                            // Plays a pop at the furnace each time an item finishes.
                            BlockNet.ServerSound(world.WorldCenter(k), "pop", 1.5f, 0.4f);
                        }
                    }
                    else f.Progress = 0f;
                }
                else if (f.Fuel > 0 && f.InCount > 0 && !wants) f.Progress = 0f; // fuel must be burning
                else if (f.Progress > 0f) f.Progress = Mathf.Max(0f, f.Progress - 2f * dt); // cooking down

                // Lit state changed: push BlockData.State to everyone.
                if (f.Lit != wasLit)
                {
                    // Bit 0 of State holds the lit flag and the other bits are kept. For example,
                    // a State of 6 becomes 7 when it lights and goes back to 6 when it goes out.
                    var d = bi.Data;
                    d.State = (byte)((d.State & ~1) | (f.Lit ? 1 : 0));
                    // Every client is told about the new lit state.
                    BlockNet.ServerBroadcastOp(Op.State(k, d));
                    // A lit change is synced straight away instead of waiting for the half-second
                    // timer.
                    Sync(k, f);
                }
                else if (broadcastNow && (f.Lit || f.InCount > 0)) Sync(k, f);
            }
        }

        /// <summary>
        /// Every state change goes through here so that clients receive the full Furnace.
        /// </summary>
        static void Sync(BlockKey k, Furnace f) => BlockNet.ServerFurnace(k, f);

        /// <summary>
        /// Turns a held object into the key used by recipes and furnaces, with its data and custom
        /// name folded in. It returns null for objects that are not items from this set.
        /// </summary>
        public static string KeyOf(GrabbableObject g)
        {
            if (g == null || g.itemProperties == null) return null;
            // Stackables carry their type in their own save field, since their prefab name is fixed.
            if (g is StackItem st && !string.IsNullOrEmpty(st.ItemKey))
                return ItemData.WithName(ItemData.With(st.ItemKey, StackData.Of(g)), ItemNames.IdOf(g));
            // For objects that are not stackables, the key comes from the prefab's item name.
            var name = g.itemProperties.name;
            // Only names with the "LMC_" prefix count. The four-character prefix is removed below
            // to give the key.
            if (name == null || !name.StartsWith("LMC_")) return null;
            // Each item class carries its own data value. Zero, or any class not listed, gives the
            // plain key with no data.
            int data = g is OreScrapItem os ? os.scrapValue
                : g is ToolItem tl ? tl.GetItemDataToSave()
                : g is ArmorItem ai ? ai.GetItemDataToSave()
                : g is DiscItem di ? di.GetItemDataToSave()
                : g is SpawnEggItem se ? se.GetItemDataToSave()
                : g is BookItem bk ? bk.GetItemDataToSave()
                : g is BannerItem bn ? bn.GetItemDataToSave()
                : 0;
            // For example, "LMC_torch" with no data and no name becomes just "torch".
            return ItemData.WithName(data > 0 ? ItemData.With(name.Substring(4), data) : name.Substring(4), ItemNames.IdOf(g));
        }

        /// <summary>How many of a held stack actually exist (an unspawned stackable has Count 0).</summary>
        public static int CountOf(GrabbableObject g) => g is StackItem s ? Mathf.Max(0, s.Count) : 1;

        /// <summary>
        /// Scrap keys are reduced to their base; every other key only loses its custom name.
        /// </summary>
        public static string Plain(string key) => key != null && key.StartsWith("scrap_") ? ItemData.Base(key) : ItemData.Unnamed(key);

        /// <summary>
        /// Counts how many of an ingredient the player holds across all slots, using ItemData.Is to
        /// match, so a stack counts as its Count.
        /// </summary>
        public static int Have(PlayerControllerB p, string key)
        {
            // Running total across all slots.
            int n = 0;
            foreach (var g in p.ItemSlots)
                if (g != null && ItemData.Is(KeyOf(g), key)) n += CountOf(g);
            // Returns zero when no slot matches.
            return n;
        }

        /// <summary>
        /// Every need must be covered times over. For example, a recipe needing 3 planks crafted
        /// twice requires 6.
        /// </summary>
        public static bool CanCraft(PlayerControllerB p, Recipe r, int times = 1) =>
            r.Needs.All(n => Have(p, n.ingredient) >= n.count * times);

        /// <summary>Eats the ingredients from the player's slots and asks the server for the result.</summary>
        public static bool TryCraft(PlayerControllerB p, Recipe r, int times = 1)
        {
            // Checks everything before removing anything, so a failed craft takes nothing.
            if (times < 1 || !CanCraft(p, r, times)) return false;
            // Ingredients are removed one need at a time.
            foreach (var n in r.Needs)
            {
                // The amount still owed for this ingredient.
                int need = n.count * times;
                // Slots are used in order, and the loop stops once this need is met.
                for (int s = 0; s < p.ItemSlots.Length && need > 0; s++)
                {
                    // The item held in the current slot.
                    var held = p.ItemSlots[s];
                    // Slots that are empty or hold something else are passed over.
                    if (held == null || !ItemData.Is(KeyOf(held), n.ingredient)) continue;
                    // Takes what this slot can give, up to what is still owed. For example, owing
                    // 6 with a slot of 4 takes all 4 and leaves 2 owed.
                    int have = CountOf(held), eat = Mathf.Min(have, need); need -= eat;
                    // A whole slot goes; part of a stack is consumed through the server.
                    if (eat >= have) p.DestroyItemInSlotAndSync(s);
                    else BlockNet.RequestConsume((StackItem)held, eat);
                }
            }
            // Only the index goes to the server, so this relies on the server's Recipes having the
            // same order.
            BlockNet.RequestCraft(Recipes.IndexOf(r), times);
            // Returns true once the ingredients are gone and the request has been sent.
            return true;
        }

        /// <summary>Spawns the result where the player stands.</summary>
        public static void ServerCraft(ulong client, int idx, int times = 1)
        {
            // The index comes from a client and is range-checked before use.
            if (idx < 0 || idx >= Recipes.Count) return;
            // Resolves the recipe from the shared list.
            var r = Recipes[idx];
            // Checked again on the server, so a blocked recipe produces nothing even if the client
            // already removed its ingredients.
            if (!Allowed(r)) return; // bows: modular work pending
            // Finds the player who sent the request.
            var player = ServerLogic.PlayerFor(client);
            // A result that is not a mod item, or an unknown client, spawns nothing.
            if (player == null || !ModItems.ByKey.TryGetValue(r.Result, out var item)) return;
            // Items appear a little above the player's feet.
            var at = player.transform.position + Vector3.up * 0.6f;
            // The total is the recipe count times the multiplier. For example, torches crafted
            // twice give 8, and a stackable total of 100 spawns stacks of 64 and 36.
            int count = r.Count * times;
            // Scrap results are spawned one object each.
            if (item.isScrap)
            {
                // One object per unit.
                for (int i = 0; i < count; i++) ModItems.ServerSpawnScrapItem(r.Result, at);
            }
            else if (item.spawnPrefab.GetComponent<StackItem>() != null)
            {
                // Anything over 64 spills across several stacks.
                for (int left = count; left > 0; left -= 64)
                    ModItems.ServerSpawnStack(item, Mathf.Min(64, left), at);
            }
            else
            {
                // Items that neither stack nor are scrap are also spawned one by one.
                for (int i = 0; i < count; i++) ModItems.ServerSpawnPlain(item, at);
            }
            // One sound per craft, whatever the count.
            BlockNet.ServerSound(at, "pop", 1.2f, 0.6f);
        }
        /// <summary>A shaped recipe that accepts interchangeable materials on one symbol (vanilla-style
        /// wildcards: any planks, stone tier, logs).</summary>
        static Recipe Any(Recipe r, char sym, params string[] any)
        {
            // Alts is created only on first use.
            if (r.Alts == null) r.Alts = new System.Collections.Generic.Dictionary<char, string[]>();
            // Sets the accepted keys for one symbol, replacing any list already there. The recipe
            // is returned for chaining but is not added to Recipes.
            r.Alts[sym] = any;
            // Returns the same recipe object that was passed in.
            return r;
        }

        /// <summary>
        /// Adds storage blocks, stair and slab variants, coloured blocks, torches and lanterns,
        /// then extends SmeltResult and FuelSeconds for the new materials.
        /// </summary>
        static void BlockAndSmeltingRecipes()
        {
            // The shared 3x3 pattern for nine-to-one storage blocks.
            var b3 = new[] { "###", "###", "###" };
            // block <-> 9 nugget pairs
            S("Materials", "lapis_block", 1, b3, ('#', "lapis_lazuli"));
            // One lapis block back into nine.
            L("Materials", "lapis_lazuli", 9, "lapis_block");
            // Emerald uses the ore scrap key for both directions.
            S("Materials", "emerald_block", 1, b3, ('#', "scrap_emerald_ore"));
            // One emerald block back into nine ore scraps.
            L("Materials", "scrap_emerald_ore", 9, "emerald_block");
            // Nine netherite ingots give a netherite block.
            S("Materials", "netherite_block", 1, b3, ('#', "netherite_ingot"));
            // One netherite block back into nine ingots.
            L("Materials", "netherite_ingot", 9, "netherite_block");
            // Nine bone meal give a bone block.
            S("Building", "bone_block", 1, b3, ('#', "bone_meal"));
            // Four magma cream give a magma block.
            S("Building", "magma", 1, new[] { "##", "##" }, ('#', "magma_cream"));
            // Nine nether wart, built as a repeated array.
            L("Building", "nether_wart_block", 1, Enumerable.Repeat("nether_wart", 9).ToArray());
            // Iron and copper already block<->ingot above; these are the other nugget metals.
            S("Materials", "gold_ingot", 1, b3, ('#', "gold_nugget"));
            // A waxed copper block gives nine ingots.
            L("Materials", "copper_ingot", 9, "waxed_copper_block");
            // Four basalt give four polished basalt.
            S("Building", "polished_basalt", 4, new[] { "##", "##" }, ('#', "basalt"));
            // stairs/slabs, any variant of the material
            var st = new[] { "#  ", "## ", "###" };
            // The stair symbol accepts chiseled or cut sandstone.
            Recipes.Add(Any(Recipe.Shaped("Building", "sandstone_stairs", 4, st, ('#', "chiseled_sandstone")), '#', "chiseled_sandstone", "cut_sandstone"));
            // Red sandstone stairs take chiseled or cut red sandstone.
            Recipes.Add(Any(Recipe.Shaped("Building", "red_sandstone_stairs", 4, st, ('#', "chiseled_red_sandstone")), '#', "chiseled_red_sandstone", "cut_red_sandstone"));
            // Sandstone slab from chiseled sandstone.
            S("Building", "sandstone_slab", 6, new[] { "###" }, ('#', "chiseled_sandstone"));
            // Red sandstone slab from chiseled red sandstone.
            S("Building", "red_sandstone_slab", 6, new[] { "###" }, ('#', "chiseled_red_sandstone"));
            // Quartz stairs take a chiseled quartz block or a quartz pillar.
            Recipes.Add(Any(Recipe.Shaped("Building", "quartz_stairs", 4, st, ('#', "chiseled_quartz_block")), '#', "chiseled_quartz_block", "quartz_pillar"));
            // Quartz slab with the same two choices.
            Recipes.Add(Any(Recipe.Shaped("Building", "quartz_slab", 6, new[] { "###" }, ('#', "chiseled_quartz_block")), '#', "chiseled_quartz_block", "quartz_pillar"));
            // explosives and dye work
            S("Redstone", "tnt", 1, new[] { "gsg", "sgs", "gsg" }, ('g', "gunpowder"), ('s', "red_sand"));
            // Carpets, stained glass, panes and beds for every colour in Dyes.Colors.
            foreach (var c in Dyes.Colors)
            {
                // Builds the colour's dye key.
                var dye = c + "_dye";
                // Two wool side by side give three carpets.
                S("Building", c + "_carpet", 3, new[] { "##" }, ('#', "wool_" + c));
                // Eight glass around the dye give eight stained glass.
                S("Building", c + "_stained_glass", 8, new[] { "###", "#d#", "###" }, ('#', "glass"), ('d', dye));
                // Panes come two ways: from six stained glass, or from eight plain panes around a
                // dye.
                S("Building", c + "_stained_glass_pane", 16, new[] { "###", "###" }, ('#', c + "_stained_glass"));
                // Eight plain panes around the dye give eight stained panes.
                S("Building", c + "_stained_glass_pane", 8, new[] { "###", "#d#", "###" }, ('#', "glass_pane"), ('d', dye));
                // Every bed colour except red.
                if (c != "red") S("Building", c + "_bed", 1, new[] { "www", "ppp" }, ('w', "wool_" + c), ('p', "oak_planks")); // red is the base
            }
            // ice <-> packed <-> blue
            L("Building", "packed_ice", 1, Enumerable.Repeat("ice", 9).ToArray());
            // Nine packed ice give blue ice, one tier above the nine ice that make packed ice.
            L("Building", "blue_ice", 1, Enumerable.Repeat("packed_ice", 9).ToArray());
            // Three snow blocks give six snow layers.
            S("Building", "snow", 6, new[] { "###" }, ('#', "snow_block"));
            // Dirt and gravel in a checker give four coarse dirt.
            S("Building", "coarse_dirt", 4, new[] { "dg", "gd" }, ('d', "dirt"), ('g', "gravel"));
            // Eight iron nuggets around a torch give a lantern.
            S("Basics", "lantern", 1, new[] { "nnn", "ntn", "nnn" }, ('n', "iron_nugget"), ('t', "torch"));
            // Soul lantern, the same pattern with a soul torch.
            S("Basics", "soul_lantern", 1, new[] { "nnn", "ntn", "nnn" }, ('n', "iron_nugget"), ('t', "soul_torch"));
            // Built unregistered first so that two symbols can be widened before it is added.
            var soulTorch = Recipe.Shaped("Basics", "soul_torch", 4, new[] { "c", "|", "s" }, ('c', "coal"), ('|', "stick"), ('s', "soul_sand"));
            // The fuel symbol takes coal or charcoal.
            Any(soulTorch, 'c', "coal", "charcoal");
            // The base symbol takes soul sand or soul soil.
            Any(soulTorch, 's', "soul_sand", "soul_soil");
            // Registered only after both symbols are widened.
            Recipes.Add(soulTorch);
            // any fuel feeds a torch, not only a lump of plain coal
            foreach (var t in Recipes.Where(x => x.Result == "torch" && x.Map != null && x.Map.ContainsValue("coal")).ToList())
                Any(t, t.Map.First(kv => kv.Value == "coal").Key, "coal", "charcoal");
            // The nugget symbol takes iron or gold nuggets.
            Recipes.Add(Any(Recipe.Shaped("Materials", "name_tag", 1, new[] { "n", "p" }, ('n', "iron_nugget"), ('p', "paper")), 'n', "iron_nugget", "gold_nugget"));
            // smelt/fuel parity for the new materials
            SmeltResult["basalt"] = "smooth_basalt";
            // Iron, golden and copper gear smelts down to nuggets of its metal.
            foreach (var t in new[] { "pickaxe", "shovel", "axe", "hoe", "sword", "helmet", "chestplate", "leggings", "boots", "horse_armor" })
            {
                // Iron items give iron nuggets and golden items give gold nuggets.
                SmeltResult["iron_" + t] = "iron_nugget"; SmeltResult["golden_" + t] = "gold_nugget";
                // There is no copper horse armour entry.
                if (t != "horse_armor") SmeltResult["copper_" + t] = "copper_nugget"; // copper tools too
                // Chainmail entries are added only for pieces that exist in Armor.
                if (Armor.Get("chainmail_" + t) != null) SmeltResult["chainmail_" + t] = "iron_nugget";
            }
            // Each pair is an ore and what it smelts into.
            foreach (var (ore, orev) in new[]
            {
                ("coal_ore", "coal"), ("lapis_ore", "lapis_lazuli"), ("redstone_ore", "redstone_dust"),
                ("copper_ore", "copper_ingot"), ("diamond_ore", "diamond"),
                ("emerald_ore", "scrap_emerald_ore"), ("ancient_debris", "netherite_scrap")
            })
            {
                // Adds the ore's smelt result.
                SmeltResult[ore] = orev;
                // The deepslate form gets the same result, but only when that block is defined.
                if (Blocks.Get("deepslate_" + ore) != null) SmeltResult["deepslate_" + ore] = orev;
            }
            // Deepslate iron and gold are added without the existence check.
            SmeltResult["deepslate_iron_ore"] = "iron_ingot"; SmeltResult["deepslate_gold_ore"] = "gold_ingot";
            // Lava gives 400 s, which is a hundred items at SmeltSeconds 4.
            FuelSeconds["charcoal"] = 32f; FuelSeconds["lava_bucket"] = 400f; FuelSeconds["blaze_rod"] = 48f;
            foreach (var w in new[] { "chest", "barrel", "ladder", "jukebox", "note_block", "lectern", "composter", "loom", "smithing_table", "bow", "crossbow", "fishing_rod" })
                FuelSeconds[w] = 6f;
            // Banners burn 6 s, wool 2 s and carpet 1.34 s, for every colour.
            foreach (var c in Dyes.Colors) { FuelSeconds[c + "_banner"] = 6f; FuelSeconds["wool_" + c] = 2f; FuelSeconds[c + "_carpet"] = 1.34f; }
            // Wooden tools burn for 4 s.
            foreach (var t in new[] { "wooden_pickaxe", "wooden_shovel", "wooden_axe", "wooden_hoe", "wooden_sword" })
                FuelSeconds[t] = 4f;
            // Saplings burn for 2 s, but only for woods that have one.
            foreach (var w in Blocks.Woods) if (w.Sapling != null) FuelSeconds[w.Sapling.Key] = 2f;
        }

        /// <summary>
        /// Cake, pumpkin pie and fire charge.
        /// </summary>
        static void CakePieAndFireChargeRecipes()
        {
            // Three milk buckets, two sugar, an egg and three wheat.
            S("Food", "cake", 1, new[] { "MMM", "SES", "WWW" }, ('M', "milk_bucket"), ('S', "sugar"), ('E', "egg"), ('W', "wheat"));
            // Shapeless: pumpkin, sugar and egg.
            L("Food", "pumpkin_pie", 1, "pumpkin", "sugar", "egg");
            // Fire charge works with coal or charcoal; there is one recipe for each.
            L("Materials", "fire_charge", 3, "blaze_powder", "coal", "gunpowder");
            // The charcoal variant.
            L("Materials", "fire_charge", 3, "blaze_powder", "charcoal", "gunpowder");
        }

        /// <summary>
        /// Adds stair, slab, wall and fence shapes for each family, stone dressing chains, copper
        /// stages and waxing, other rock blocks and chiseled forms, plus more smelting and fuel
        /// entries.
        /// </summary>
        static void FamilyRecipes()
        {
            // Every block family crafts its stairs, slabs, walls and fences from its own stone.
            foreach (var f in Blocks.FamilyShapes)
            {
                // Each entry gives the source block, the result key and the shape to use.
                var (stone, res, shape) = f;
                switch (shape)
                {
                    case BlockShape.Stairs:
                        // Six stones in steps give four stairs.
                        S("Building", res, 4, new[] { "#  ", "## ", "###" }, ('#', stone));
                        break;
                    case BlockShape.Slab:
                        // Three in a row give six slabs.
                        S("Building", res, 6, new[] { "###" }, ('#', stone));
                        break;
                    case BlockShape.Wall:
                        // Two rows of three give six walls.
                        S("Building", res, 6, new[] { "###", "###" }, ('#', stone));
                        break;
                    // Fences use the same two-row pattern as walls.
                    case BlockShape.Fence:
                        // Nether brick fences take nether brick items in the middle column.
                        if (stone == "nether_bricks")
                            S("Building", res, 6, new[] { "#n#", "#n#" }, ('#', "nether_bricks"), ('n', "nether_brick"));
                        else
                            S("Building", res, 3, new[] { "#|#", "#|#" }, ('#', stone), ('|', "stick"));
                        // Shapes other than these four get no recipe.
                        break;
                }
            }
            // Polished and cut forms: four from four.
            foreach (var (stone, res) in new[] {
                ("granite", "polished_granite"), ("diorite", "polished_diorite"),
                ("andesite", "polished_andesite"), ("blackstone", "polished_blackstone"),
                ("polished_blackstone", "polished_blackstone_bricks"), ("sandstone", "cut_sandstone"),
                ("red_sandstone", "cut_red_sandstone"), ("quartz_block", "quartz_bricks") })
                S("Building", res, 4, new[] { "##", "##" }, ('#', stone));
            // Deepslate counted the same way: the dressed form, the layer under bricks and tiles - 4 each.
            foreach (var (stone, res) in new[] {
                ("cobbled_deepslate", "polished_deepslate"), ("polished_deepslate", "deepslate_bricks"),
                ("deepslate_bricks", "deepslate_tiles") })
                S("Building", res, 4, new[] { "##", "##" }, ('#', stone));
            // Granite, diorite and andesite from quartz and cobblestone.
            L("Building", "granite", 1, "diorite", "quartz");
            // Cobblestone and quartz in a checker give two diorite.
            S("Building", "diorite", 2, new[] { "cq", "qc" }, ('c', "cobblestone"), ('q', "quartz"));
            // Shapeless: diorite and cobblestone give two andesite.
            L("Building", "andesite", 2, "diorite", "cobblestone");
            // Four amethyst shards give one amethyst block.
            S("Building", "amethyst_block", 1, new[] { "##", "##" }, ('#', "amethyst_shard"));
            // Four shards around glass give two tinted glass.
            S("Building", "tinted_glass", 2, new[] { " s ", "sgs", " s " }, ('s', "amethyst_shard"), ('g', "glass"));
            // A shard over two copper ingots gives a spyglass.
            S("Tools", "spyglass", 1, new[] { "s", "c", "c" }, ('s', "amethyst_shard"), ('c', "copper_ingot"));
            // A copper block back into nine ingots, with the nine-to-one recipe just below.
            L("Materials", "copper_ingot", 9, "copper_block");
            // Nine copper ingots give a copper block.
            S("Building", "copper_block", 1, new[] { "###", "###", "###" }, ('#', "copper_ingot"));
            // The four oxidation stages: cut copper, grates, chiseled copper and bulbs from each stage's block.
            for (int i = 0; i < 4; i++)
            {
                // The first stage uses "copper_block" as its source; each later stage uses its
                // stage string followed by "copper".
                string st = Copper.Stages[i], prev = i == 0 ? "copper_block" : st + "copper";
                // Four of the stage block give four cut copper.
                S("Building", st + "cut_copper", 4, new[] { "##", "##" }, ('#', prev));
                // Four in a diamond give four grates.
                S("Building", st + "copper_grate", 4, new[] { " # ", "# #", " # " }, ('#', prev));
                // Chiseled copper comes from two of the same stage's cut copper slabs.
                S("Building", st + "chiseled_copper", 1, new[] { "#", "#" }, ('#', st + "cut_copper_slab"));
                // Bulbs need a blaze rod and redstone with three of the stage block.
                S("Redstone", st + "copper_bulb", 4, new[] { " c ", "cbc", " r " },
                    ('c', prev), ('b', "blaze_rod"), ('r', "redstone_dust"));
            }
            // The block keys are collected first, and each waxable block then gets a shapeless
            // honeycomb recipe for its waxed form.
            foreach (var w in Blocks.All.Where(d => d != null && Copper.Waxable(d)).Select(d => d.Key).ToList())
                L("Building", "waxed_" + w, 1, w, "honeycomb");
            for (int i = 0; i < 4; i++)
            {
                // Same stage naming as above with a "waxed_" prefix, so the first waxed stage
                // comes from "waxed_copper_block". No bulbs are added for waxed stages.
                string src = "waxed_" + Copper.Stages[i], prev = i == 0 ? "waxed_copper_block" : src + "copper";
                // Waxed cut copper from four of the waxed stage block.
                S("Building", src + "cut_copper", 4, new[] { "##", "##" }, ('#', prev));
                // Waxed grates from four in a diamond.
                S("Building", src + "copper_grate", 4, new[] { " # ", "# #", " # " }, ('#', prev));
                // Waxed chiseled copper from two waxed cut copper slabs.
                S("Building", src + "chiseled_copper", 1, new[] { "#", "#" }, ('#', src + "cut_copper_slab"));
            }
            // Nine raw copper give a raw copper block.
            S("Building", "raw_copper_block", 1, new[] { "###", "###", "###" }, ('#', "raw_copper"));
            // One raw copper block back into nine.
            L("Materials", "raw_copper", 9, "raw_copper_block");
            // Four honeycomb give a honeycomb block.
            S("Building", "honeycomb_block", 1, new[] { "##", "##" }, ('#', "honeycomb"));
            // Copper door, trapdoor and lightning rod.
            S("Redstone", "copper_door", 3, new[] { "##", "##", "##" }, ('#', "copper_ingot"));
            // Four copper ingots give one copper trapdoor.
            S("Redstone", "copper_trapdoor", 1, new[] { "##", "##" }, ('#', "copper_ingot"));
            // Three copper ingots in a column give a lightning rod.
            S("Redstone", "lightning_rod", 1, new[] { "#", "#", "#" }, ('#', "copper_ingot"));
            // Mossy variants from vine.
            L("Building", "mossy_cobblestone", 1, "cobblestone", "vine");
            // Shapeless: stone bricks and vine.
            L("Building", "mossy_stone_bricks", 1, "stone_bricks", "vine");
            // Rock blocks crafted up from the blocks this set already has.
            S("Building", "sandstone", 1, new[] { "##", "##" }, ('#', "sand"));
            // Four red sand give red sandstone.
            S("Building", "red_sandstone", 1, new[] { "##", "##" }, ('#', "red_sand"));
            // Four quartz give a quartz block.
            S("Building", "quartz_block", 1, new[] { "##", "##" }, ('#', "quartz"));
            // Four nether brick items give a nether bricks block.
            S("Building", "nether_bricks", 1, new[] { "##", "##" }, ('#', "nether_brick"));
            // Wart and brick in a checker give red nether bricks.
            S("Building", "red_nether_bricks", 1, new[] { "wn", "nw" }, ('w', "nether_wart"), ('n', "nether_brick"));
            // Two quartz blocks stacked give two pillars.
            S("Building", "quartz_pillar", 2, new[] { "#", "#" }, ('#', "quartz_block"));
            // Nine resin clumps give a resin block, and the shapeless recipe below reverses it.
            S("Building", "resin_block", 1, new[] { "###", "###", "###" }, ('#', "resin_clump"));
            // One resin block back into nine clumps.
            L("Materials", "resin_clump", 9, "resin_block");
            // Four resin brick items give a resin bricks block.
            S("Building", "resin_bricks", 1, new[] { "##", "##" }, ('#', "resin_brick"));
            foreach (var (brick, chis) in new[] {
                ("stone_brick_slab", "chiseled_stone_bricks"), ("sandstone_slab", "chiseled_sandstone"), ("red_sandstone_slab", "chiseled_red_sandstone"),
                ("quartz_slab", "chiseled_quartz_block"), ("nether_brick_slab", "chiseled_nether_bricks"),
                ("polished_blackstone_slab", "chiseled_polished_blackstone"), ("cobbled_deepslate_slab", "chiseled_deepslate"),
                ("resin_brick_slab", "chiseled_resin_bricks") })
                S("Building", chis, 1, new[] { "#", "#" }, ('#', brick));
            // Smelting for the smooth, cracked and refined forms.
            foreach (var (src, outk) in new[] {
                ("stone", "smooth_stone"), ("stone_bricks", "cracked_stone_bricks"),
                ("sandstone", "smooth_sandstone"), ("red_sandstone", "smooth_red_sandstone"),
                ("quartz_block", "smooth_quartz"), ("nether_bricks", "cracked_nether_bricks"),
                ("polished_blackstone_bricks", "cracked_polished_blackstone_bricks"),
                ("red_sand", "glass"), ("netherrack", "nether_brick"),
                ("raw_copper", "copper_ingot"), ("copper_ore", "copper_ingot"),
                ("cobbled_deepslate", "deepslate"), ("deepslate_bricks", "cracked_deepslate_bricks"),
                ("deepslate_tiles", "cracked_deepslate_tiles"), ("resin_clump", "resin_brick") })
                SmeltResult[src] = outk;
            // Oak and dark oak fences, stairs and slab burn as wood.
            foreach (var k2 in new[] { "oak_fence", "dark_oak_fence", "dark_oak_stairs", "dark_oak_slab" })
                FuelSeconds[k2] = k2.EndsWith("slab") ? 3f : 6f;
        }

        /// <summary>Any kind of wood does anything the original wood did: any log is a log, any wood
        /// or stripped wood is wood, any planks make the walls, stair and stick recipes.</summary>
        static void WoodRecipes()
        {
            // Per wood: log-to-planks, wood blocks, missing door-family recipes, and fuel and
            // charcoal entries for non-nether woods.
            foreach (var wd in Blocks.Woods)
            {
                // The key of this wood's planks.
                var pd = wd.Planks.Key;
                // Every log, wood and stripped form gives four planks, except the one pairing of
                // Blocks.Oak with Blocks.Log.
                foreach (var l in new[] { wd.Log, wd.Wood, wd.StrippedLog, wd.StrippedWood })
                    if (l != Blocks.Log || wd != Blocks.Oak)
                        L("Basics", pd, 4, l.Key);
                // Four logs give three wood; four stripped logs give three stripped wood.
                S("Building", wd.Wood.Key, 3, new[] { "##", "##" }, ('#', wd.Log.Key));
                // Four stripped logs give three stripped wood.
                S("Building", wd.StrippedWood.Key, 3, new[] { "##", "##" }, ('#', wd.StrippedLog.Key));
                // Doors, trapdoors, buttons, plates and gates for every wood but oak, unless one exists already.
                if (wd != Blocks.Oak)
                {
                    // Each check looks at Recipes as built so far, so an earlier recipe for the
                    // same result, such as the dark oak gate from Init, stops a second one being
                    // added.
                    if (!Recipes.Any(r => r.Result == wd.Door.Key)) S("Building", wd.Door.Key, 3, new[] { "##", "##", "##" }, ('#', pd));
                    // Trapdoor only if none exists yet.
                    if (!Recipes.Any(r => r.Result == wd.Trapdoor.Key)) S("Building", wd.Trapdoor.Key, 2, new[] { "###", "###" }, ('#', pd));
                    // Button only if none exists yet.
                    if (!Recipes.Any(r => r.Result == wd.Button.Key)) L("Redstone", wd.Button.Key, 1, pd);
                    // Pressure plate only if none exists yet.
                    if (!Recipes.Any(r => r.Result == wd.Plate.Key)) S("Redstone", wd.Plate.Key, 1, new[] { "##" }, ('#', pd));
                    // Fence gate only if none exists yet.
                    if (!Recipes.Any(r => r.Result == wd.Gate.Key)) S("Redstone", wd.Gate.Key, 1, new[] { "|#|", "|#|" }, ('|', "stick"), ('#', pd));
                }
                // Nether woods neither smelt to charcoal nor burn.
                if (!wd.Nether)
                {
                    // Every log and wood form of this wood smelts to charcoal.
                    foreach (var l in new[] { wd.Log, wd.Wood, wd.StrippedLog, wd.StrippedWood }) SmeltResult[l.Key] = "charcoal";
                    // Entries already present are kept; only missing ones get 6 s.
                    foreach (var f in new[] { wd.Log, wd.Wood, wd.StrippedLog, wd.StrippedWood, wd.Planks, wd.Stairs, wd.Fence, wd.Gate, wd.Trapdoor, wd.Plate })
                        if (!FuelSeconds.ContainsKey(f.Key)) FuelSeconds[f.Key] = 6f;
                    // Slabs burn for 3 s.
                    if (!FuelSeconds.ContainsKey(wd.Slab.Key)) FuelSeconds[wd.Slab.Key] = 3f;
                    // Doors burn for 4 s.
                    if (!FuelSeconds.ContainsKey(wd.Door.Key)) FuelSeconds[wd.Door.Key] = 4f;
                    // Buttons burn for 2 s.
                    if (!FuelSeconds.ContainsKey(wd.Button.Key)) FuelSeconds[wd.Button.Key] = 2f;
                }
            }
            // Mangrove roots burn for 6 s.
            FuelSeconds["mangrove_roots"] = 6f;
            // Signs from planks and a stick; hanging signs from stripped logs and chains.
            foreach (var wd in Blocks.Woods)
            {
                // Six planks over a stick give three signs for every wood, nether ones included.
                S("Building", wd.Key + "_sign", 3, new[] { "###", "###", " | " }, ('#', wd.Planks.Key), ('|', "stick"));
                // Hanging signs need two iron chains and six stripped logs and give six.
                S("Building", wd.Key + "_hanging_sign", 6, new[] { "C C", "###", "###" }, ('C', "iron_chain"), ('#', wd.StrippedLog.Key));
                // Only non-nether signs get fuel entries.
                if (!wd.Nether)
                {
                    // Signs burn 4 s; hanging signs 16 s.
                    FuelSeconds[wd.Key + "_sign"] = 4f;
                    // Hanging signs burn for 16 s.
                    FuelSeconds[wd.Key + "_hanging_sign"] = 16f;
                }
            }
            // Two iron nuggets around an ingot give one chain.
            S("Building", "iron_chain", 1, new[] { "N", "I", "N" }, ('N', "iron_nugget"), ('I', "iron_ingot"));
            // dyes from flowers, ink sac, lapis and bone meal
            foreach (var kv in Dyes.FlowerDye) L("Materials", Dyes.Key(kv.Value), 1, kv.Key);
            // One ink sac gives black dye.
            L("Materials", "black_dye", 1, "ink_sac");
            // Lapis gives blue dye.
            L("Materials", "blue_dye", 1, "lapis_lazuli");
            // Bone meal gives white dye.
            L("Materials", "white_dye", 1, "bone_meal");
            // Mixes for the dyes no single source gives.
            foreach (var (res, count, parts) in new[] {
                ("orange", 2, new[] { "red", "yellow" }),
                ("pink", 2, new[] { "red", "white" }), ("light_blue", 2, new[] { "blue", "white" }),
                ("purple", 2, new[] { "blue", "red" }), ("cyan", 2, new[] { "blue", "green" }),
                ("gray", 2, new[] { "black", "white" }), ("light_gray", 2, new[] { "gray", "white" }),
                ("light_gray", 3, new[] { "black", "white", "white" }), ("lime", 2, new[] { "green", "white" }),
                ("magenta", 2, new[] { "purple", "pink" }), ("magenta", 3, new[] { "blue", "red", "pink" }),
                ("magenta", 4, new[] { "blue", "red", "red", "white" }) })
                L("Materials", Dyes.Key(res), count, parts.Select(Dyes.Key).ToArray());
            // The loom.
            S("Building", "loom", 1, new[] { "@@", "##" }, ('@', "string"), ('#', "oak_planks"));
            // The anvil.
            S("Building", "anvil", 1, new[] { "III", " i ", "iii" }, ('I', "iron_block"), ('i', "iron_ingot"));
            // Banner patterns: paper plus the item that gives the motif.
            foreach (var (pattern, motif) in new[] {
                ("flower", "oxeye_daisy"), ("creeper", "creeper_head"), ("skull", "wither_skeleton_skull"),
                ("field_masoned", "bricks"), ("bordure_indented", "vine") })
                L("Materials", pattern + "_banner_pattern", 1, "paper", motif);
            // A banner in each colour: six wool of that colour and a stick.
            for (int i = 0; i < 16; i++)
                S("Building", BannerDesigns.BlockKeyFor(i), 1, new[] { "###", "###", " | " }, ('#', Dyes.Wool(Dyes.Colors[i])), ('|', "stick"));
            // Any dye turns any wool of another colour into wool of the dye's colour. Both colour
            // loops run over every colour, so each colour gets one recipe for every other colour.
            foreach (var c in Dyes.Colors)
                foreach (var other in Dyes.Colors.Where(o => o != c)) L("Building", Dyes.Wool(c), 1, Dyes.Key(c), Dyes.Wool(other));
            // Shelves: six for three, cheaper than eight slabs.
            foreach (var wd in Blocks.Woods)
            {
                // Six stripped logs in two rows with a gap give six shelves for every wood.
                S("Building", wd.Key + "_shelf", 6, new[] { "###", "   ", "###" }, ('#', wd.StrippedLog.Key));
                // Shelves of non-nether woods burn for 6 s.
                if (!wd.Nether) FuelSeconds[wd.Key + "_shelf"] = 6f;
            }
            // Boats and rafts, and the raft-with-a-chest grade.
            foreach (var wd in Blocks.Woods.Where(x => !x.Nether))
            {
                // Five planks give a raft; the raft plus a chest gives the chest version. Nether
                // woods are left out.
                S("Tools", BoatKeys.ItemKey(wd, false), 1, new[] { "# #", "###" }, ('#', wd.Planks.Key));
                // Raft plus a chest gives the chest raft.
                L("Tools", BoatKeys.ItemKey(wd, true), 1, BoatKeys.ItemKey(wd, false), "chest");
                // The plain raft burns 24 s, and it overwrites any earlier entry for that key.
                FuelSeconds[BoatKeys.ItemKey(wd, false)] = 24f; // a whole raft: timber, not a tool
            }
            // The small metal tier: nugget pairs.
            L("Materials", "iron_nugget", 9, "iron_ingot"); L("Materials", "copper_nugget", 9, "copper_ingot");
            // Nine copper nuggets give one ingot; the iron version follows.
            S("Materials", "copper_ingot", 1, new[] { "###", "###", "###" }, ('#', "copper_nugget"));
            // Nine iron nuggets give one iron ingot.
            S("Materials", "iron_ingot", 1, new[] { "###", "###", "###" }, ('#', "iron_nugget"));
            // Mud: packed with wheat, bricks the craftable form.
            L("Building", "packed_mud", 1, "mud", "wheat");
            // Four packed mud give four mud bricks.
            S("Building", "mud_bricks", 4, new[] { "##", "##" }, ('#', "packed_mud"));
            // Shapeless: mud and mangrove roots.
            L("Building", "muddy_mangrove_roots", 1, "mud", "mangrove_roots");
            // Every shaped recipe that names planks or a wooden slab accepts any wood's,
            // unless its result is itself a piece of a particular wood.
            var plankKeys = Blocks.Woods.Select(x => x.Planks.Key).ToArray();
            // Every wood's slab key.
            var slabKeys = Blocks.Woods.Select(x => x.Slab.Key).ToArray();
            // A result starting with any wood key plus "_", or with "stripped_", counts as a wood
            // item and keeps its own planks.
            var woodPrefixes = Blocks.Woods.Select(x => x.Key + "_").Concat(new[] { "stripped_" }).ToArray();
            // Only recipes already in the list are affected, which is why this builder runs last.
            foreach (var r in Recipes)
            {
                // Shapeless recipes and recipes without a symbol map are left as they are.
                if (r.Shapeless || r.Map == null) continue;
                // For example, "stick" matches no prefix, so its planks symbol accepts every
                // wood's planks, but a wood's own sign result is skipped and keeps only that
                // wood's planks.
                if (woodPrefixes.Any(p => r.Result.StartsWith(p))) continue; // result is already a wood thing
                // Loops over a copy of the symbol map, one symbol at a time.
                foreach (var kv in r.Map.ToList())
                {
                    // A symbol mapped to any wood's planks gets every planks key, and one mapped
                    // to any wood's slab gets every slab key. Any other symbol is left alone.
                    var set = plankKeys.Contains(kv.Value) ? plankKeys : slabKeys.Contains(kv.Value) ? slabKeys : null;
                    if (set != null)
                    {
                        // Alts is created only for recipes that need it.
                        r.Alts ??= new System.Collections.Generic.Dictionary<char, string[]>();
                        // A symbol that already has alternatives, for example from Any, keeps its
                        // existing list.
                        if (!r.Alts.ContainsKey(kv.Key)) r.Alts[kv.Key] = set;
                    }
                }
            }
        }
    }
}
