/*
 * Builds a one-line text report of how each of the mod's items can be obtained, which items have
 * no way to be obtained, and where each of the mod's mobs comes from. Report first collects known
 * sources into a map from item key to source descriptions. The sources are store stock, the
 * hand-written table, music discs, furnace outputs, copper weathering, block drops and ground
 * blocks. It then repeats a pass that adds brews, crafting recipes and smithing upgrades whose
 * inputs already have a source, until a pass adds nothing. Mobs counts, for each enemy type whose
 * name starts with "LMC_", how many moons spawn it, and adds hand-written notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace LethalMinecraft;

// What each item can be got from, and what still has no way to be got. A report
// only; nothing here changes the game.
public static class Obtainable
{
    /// <summary>Where each declared item lives. A list of places the mod gives an item,
    /// against what its recipes need. Declared by hand, for the items nothing comes across.</summary>
    private static readonly Dictionary<string, string> Declared = new Dictionary<string, string>
    {
        ["crossbow"] = "crafting, pillagers (rare), outpost chests",
        ["ominous_banner"] = "pillager captains, outposts",
        ["experience_bottle"] = "outpost chests",
        ["goat_horn_ponder"] = "outpost chests",
        ["goat_horn_sing"] = "outpost chests",
        ["goat_horn_seek"] = "outpost chests",
        ["goat_horn_feel"] = "outpost chests",
        ["sentry_armor_trim_smithing_template"] = "outpost chests",
        ["snout_armor_trim_smithing_template"] = "bastion loot",
        ["rib_armor_trim_smithing_template"] = "fortress loot",
        ["enchanted_book"] = "a book at the enchanting table",
        ["ancient_debris"] = "Silk Touch on ancient debris (the Nether)",
        ["dune_armor_trim_smithing_template"] = "facility loot (Assurance, Offense)",
        ["wild_armor_trim_smithing_template"] = "facility loot (Vow, Adamance)",
        ["coast_armor_trim_smithing_template"] = "facility loot (March)",
        ["tide_armor_trim_smithing_template"] = "facility loot (March)",
        ["eye_armor_trim_smithing_template"] = "facility loot (Embrion)",
        ["spire_armor_trim_smithing_template"] = "facility loot (Artifice, Titan)",
        ["ward_armor_trim_smithing_template"] = "mineshaft loot",
        ["silence_armor_trim_smithing_template"] = "mineshaft loot",
        ["vex_armor_trim_smithing_template"] = "manor loot",
        ["wayfinder_armor_trim_smithing_template"] = "facility loot (Rend, Dine, Experimentation)",
        ["shaper_armor_trim_smithing_template"] = "facility loot (Rend, Dine, Experimentation)",
        ["raiser_armor_trim_smithing_template"] = "facility loot (Rend, Dine, Experimentation)",
        ["host_armor_trim_smithing_template"] = "facility loot (Rend, Dine, Experimentation)",
        ["flow_armor_trim_smithing_template"] = "facility loot (any moon, rare)",
        ["bolt_armor_trim_smithing_template"] = "facility loot (any moon, rare)",
        ["brown_mushroom"] = "Nether loot, wandering traders",
        ["red_mushroom"] = "Nether loot, wandering traders",
        ["melon"] = "melon seeds on farmland",
        ["melon_slice"] = "melons",
        ["glowstone_dust"] = "glowstone, witches",
        ["honey_bottle"] = "a glass bottle on a Circuit Bees' hive",
        ["milk_bucket"] = "a bucket on a cow",
        ["enchanted_golden_apple"] = "bastion loot",
        ["ominous_bottle_1"] = "pillager captains",
        ["ominous_bottle_2"] = "pillager captains",
        ["ominous_bottle_3"] = "pillager captains",
        ["ominous_bottle_4"] = "pillager captains",
        ["ominous_bottle_5"] = "pillager captains",
        ["rotten_flesh"] = "zombies",
        ["iron_ingot"] = "zombies (rare), smelting ore",
        ["carrot"] = "zombies (rare), farming",
        ["potato"] = "zombies (rare), farming",
        ["gunpowder"] = "creepers, ghasts",
        ["bone"] = "skeletons, Nether loot, fishing",
        ["string"] = "spiders, fishing",
        ["ender_pearl"] = "endermen, Nether loot",
        ["blaze_rod"] = "blazes, Nether loot",
        ["wither_skeleton_skull"] = "wither skeletons, Nether loot",
        ["carved_pumpkin"] = "shears on a pumpkin",
        ["lava_bucket"] = "a bucket on lava",
        ["water_bucket"] = "a bucket on water",
        ["potion_water"] = "a glass bottle at water",
        ["gold_ingot"] = "piglin barter, Nether loot, smelting",
        ["nether_wart"] = "Nether loot, farming",
        ["magma_cream"] = "magma cubes",
        ["slime_ball"] = "slimes, the store",
        ["raw_porkchop"] = "pigs",
        ["feather"] = "chickens, parrots",
        ["honeycomb"] = "shears on the Circuit Bees' hive",
        ["raw_mutton"] = "sheep",
        ["raw_rabbit"] = "rabbits",
        ["rabbit_hide"] = "rabbits",
        ["rabbit_foot"] = "rabbits (1 in 10)",
        ["ink_sac"] = "squid",
        ["phantom_membrane"] = "phantoms",
        ["iron_horse_armor"] = "Nether loot",
        ["golden_horse_armor"] = "Nether loot",
        ["diamond_horse_armor"] = "Nether loot",
        ["spider_eye"] = "spiders, witches",
        ["skeleton_skull"] = "charged creepers",
        ["zombie_head"] = "charged creepers",
        ["creeper_head"] = "charged creepers",
        ["piglin_head"] = "charged creepers",
        ["arrow_slowness"] = "strays",
        ["arrow_poison"] = "bogged",
        ["ghast_tear"] = "ghasts",
        ["golden_axe"] = "crafting, piglin brutes",
        ["raw_chicken"] = "chickens",
        ["arrow"] = "crafting, skeletons (rare)",
        ["raw_beef"] = "cows",
        ["leather"] = "cows, horses, fishing",
        ["saddle"] = "crafting, fishing treasure",
        ["wheat"] = "farming",
        ["wheat_seeds"] = "grass, farming",
        ["pumpkin_seeds"] = "pumpkins",
        ["sand"] = "ground",
        ["dirt"] = "ground",
        ["cobblestone"] = "stone",
        ["coal"] = "coal ore",
        ["iron_nugget"] = "crafting (an iron ingot)",
        ["stripped_oak_log"] = "an axe on an oak log",
        ["stripped_oak_wood"] = "an axe on oak wood",
        ["stripped_birch_log"] = "an axe on a birch log",
        ["stripped_birch_wood"] = "an axe on birch wood",
        ["stripped_crimson_stem"] = "an axe on a crimson stem",
        ["stripped_crimson_hyphae"] = "an axe on crimson hyphae",
        ["stripped_warped_stem"] = "an axe on a warped stem",
        ["stripped_warped_hyphae"] = "an axe on warped hyphae",
        ["dirt_path"] = "a shovel on grass (the block; as an item, creative only, Minecraft's)",
        ["egg"] = "chickens lay them",
        ["poisonous_potato"] = "a ripe potato crop, one in fifty",
        ["firework_star"] = "crafted: gunpowder and dyes (Fireworks' recipe)",
        ["stripped_dark_oak_log"] = "an axe on a dark oak log",
        ["stripped_dark_oak_wood"] = "an axe on dark oak wood",
        ["stripped_mangrove_log"] = "an axe on a mangrove log",
        ["stripped_mangrove_wood"] = "an axe on mangrove wood",
        ["dandelion"] = "bone meal on grass",
        ["poppy"] = "bone meal on grass",
        ["blue_orchid"] = "bone meal on grass",
        ["allium"] = "bone meal on grass",
        ["azure_bluet"] = "bone meal on grass",
        ["red_tulip"] = "bone meal on grass",
        ["orange_tulip"] = "bone meal on grass",
        ["white_tulip"] = "bone meal on grass",
        ["pink_tulip"] = "bone meal on grass",
        ["oxeye_daisy"] = "bone meal on grass",
        ["cornflower"] = "bone meal on grass",
        ["lily_of_the_valley"] = "bone meal on grass",
        ["patterned_banner"] = "the loom",
        ["name_tag"] = "fishing, the store, the facility, outpost and Nether chests",
        ["chipped_anvil"] = "a worn anvil",
        ["damaged_anvil"] = "a worn anvil",
        ["mojang_banner_pattern"] = "Nether loot",
        ["globe_banner_pattern"] = "Nether loot",
        ["piglin_banner_pattern"] = "Nether loot",
        ["flow_banner_pattern"] = "Nether loot",
        ["guster_banner_pattern"] = "Nether loot",
        ["short_grass"] = "shears on grass grown by bone meal",
        ["tall_grass"] = "shears on tall grass (bone meal on short grass)",
        ["green_dye"] = "the store's dye pack",
        ["brown_dye"] = "the store's dye pack",
        ["cyan_dye"] = "crafting (blue, green), the dye pack",
        ["lime_dye"] = "crafting (green, white), the dye pack",
        ["oak_sapling"] = "chopped trees, leaves, the store",
        ["birch_sapling"] = "leaves, the store",
        ["dark_oak_sapling"] = "chopped trees (Dine), leaves, the store",
        ["mangrove_propagule"] = "chopped trees (March), mangroves, the store",
        ["birch_log"] = "the store, grown trees",
        ["dark_oak_log"] = "chopped trees (Dine), the store, grown trees",
        ["mangrove_log"] = "chopped trees (March), the store, grown trees",
        ["birch_leaves"] = "shears on grown trees",
        ["dark_oak_leaves"] = "shears on grown trees",
        ["mangrove_leaves"] = "shears on grown trees",
        ["mangrove_roots"] = "grown mangroves",
        ["mud"] = "a water bottle on dirt",
        ["resin_clump"] = "facility loot (a pile, one moon in two), outpost chests",
        ["oak_log"] = "trees",
        ["leaves"] = "trees",
        ["apple"] = "trees, the store",
        ["sugar_cane"] = "farming",
        ["pumpkin"] = "farming",
        ["obsidian"] = "water on lava",
        ["netherite_scrap"] = "ancient debris (smelted)",
        ["quartz"] = "nether quartz ore",
        ["lapis_lazuli"] = "lapis ore",
        ["redstone_dust"] = "redstone ore",
        ["glowstone"] = "the Nether",
        ["music_disc"] = "facility scrap",
        ["raw_cod"] = "fishing",
        ["raw_salmon"] = "fishing",
        ["pufferfish"] = "fishing",
        ["tropical_fish"] = "fishing",
        ["golden_apple"] = "the store, fishing treasure",
        ["totem_of_undying"] = "the store",
        ["vine"] = "the moons' trees (shears)",
        ["netherite_upgrade_smithing_template"] = "bastion loot",
        ["written_book"] = "signing a book and quill",
        ["granite"] = "the ground",
        ["diorite"] = "the ground",
        ["andesite"] = "the ground",
        ["amethyst_shard"] = "amethyst clusters (geodes, deep underground)",
        ["amethyst_block"] = "geodes (deep underground)",
        ["calcite"] = "geodes (deep underground)",
        ["smooth_basalt"] = "geodes (deep underground)",
    };

    /// <summary>Blocks and items that are creative only and have no way to be found;
    /// they are not counted as missing a source.</summary>
    private static readonly HashSet<string> CreativeOnly = new HashSet<string>
    {
        "bedrock", "lava", "water", "spawn_egg",
        "coal_ore", "lapis_ore", "redstone_ore", "nether_quartz_ore",
        "crimson_nylium", "warped_nylium", "gilded_blackstone", "copper_ore",
        "deepslate_copper_ore", "deepslate_coal_ore", "deepslate_iron_ore",
        "deepslate_gold_ore", "deepslate_diamond_ore", "deepslate_emerald_ore",
        "deepslate_redstone_ore", "deepslate_lapis_ore",
        "amethyst_cluster", "large_amethyst_bud", "medium_amethyst_bud",
        "small_amethyst_bud", "budding_amethyst",
    };

    /// <summary>
    /// Returns sections joined by " | ": the item count and items with no source, recipes still
    /// blocked, the mob summary, and, only when all is true, every item with its sources.
    /// </summary>
    public static string Report(bool all = false)
    {
        // what each item can be got from, and what still has no way to be got.
        var src = new Dictionary<string, List<string>>();
        // Records one source for an item. Null or empty keys are ignored. The key is first mapped
        // through ItemData.TypeOf, keeping the key itself when that returns null, so keys that
        // share a type pool their sources under one entry. A source text already listed for that
        // item is not added again, so adding "store" twice leaves one "store".
        void Add(string k, string how) { if (!string.IsNullOrEmpty(k)) { k = ItemData.TypeOf(k) ?? k; if (!src.TryGetValue(k, out var l)) src[k] = l = new List<string>(); if (!l.Contains(how)) l.Add(how); } }
        // Every item key the store sells gets the source "store".
        foreach (var k in Balance.ShopItems.Keys) Add(k, "store");
        foreach (var kv in Declared) Add(kv.Key, kv.Value);
        // Music discs are matched by the "music_disc_" key prefix, so each disc variant gets its
        // own entry.
        foreach (var k in ModItems.ByKey.Keys) if (k.StartsWith("music_disc_")) Add(k, "facility scrap");
        // SmeltResult maps an input key to its output key, and the output gets the source, naming
        // the input. For example, an entry mapping input "x" to output "y" gives "y" the source
        // "furnace(x)".
        foreach (var kv in Crafting.SmeltResult) Add(kv.Value, "furnace(" + kv.Key + ")");
        // Only blocks whose copper stage is above zero are counted here; blocks at stage zero or
        // below get no weathering source.
        foreach (var b in Blocks.All) if (Copper.StageOf(b) > 0) Add(b.Key, "weathering (copper left out)");
        foreach (var b in Blocks.All)
        {
            // One block can add up to four sources: the block it drops as, a dropped item key, a
            // chance drop marked "(sometimes)", and a scrap item keyed "scrap_" plus the block
            // key.
            if (b.DropAs != null) Add(b.DropAs.Key, "breaking " + b.Key);
            if (b.DropKey != null) Add(b.DropKey, "breaking " + b.Key);
            if (b.ChanceDropKey != null) Add(b.ChanceDropKey, "breaking " + b.Key + " (sometimes)");
            if (b.DropsScrap) Add("scrap_" + b.Key, "mining " + b.Key);
        }
        // These blocks count as found in the ground only if breaking them gives back the block
        // itself, meaning neither DropAs nor DropKey is set. Null entries in the array are
        // skipped.
        foreach (var b in new[] { Blocks.Grass, Blocks.Dirt, Blocks.Stone, Blocks.Snow,
            Blocks.StoneBricks, Blocks.Planks, Blocks.Netherrack, Blocks.NetherBricks, Blocks.SoulSand,
            Blocks.SoulSoil, Blocks.Basalt, Blocks.Blackstone, Blocks.PolishedBlackstoneBricks,
            Blocks.GildedBlackstone, Blocks.BoneBlock, Blocks.CrimsonNylium, Blocks.CrimsonStem,
            Blocks.WarpedNylium, Blocks.WarpedStem, Blocks.NetherWartBlock,
            Blocks.WarpedWartBlock, Blocks.Shroomlight, Blocks.Magma,
            Blocks.Glowstone, Blocks.NetherQuartzOre, Blocks.Log, Blocks.Gravel, Blocks.Deepslate, Blocks.CopperOre })
            if (b != null && b.DropAs == null && b.DropKey == null) Add(b.Key, "the ground");
        // brews and recipes whose parts all have a source count as obtainable, until nothing changes
        var needs = Crafting.Recipes.ToList();
        // Both lists are copies, so removing satisfied entries never touches Crafting.Recipes or
        // Potions.Brews. Whatever is left in needs after the loop is reported as blocked.
        var brews = Potions.Brews.ToList();
        // Repeats until a whole pass adds nothing, because an item unlocked late in one pass can
        // satisfy a recipe checked earlier in that pass. For example, if A needs B and B needs
        // only a store item, one pass may add B after A was already checked, and the next pass
        // then adds A. The loop ends because each brew and recipe is removed once used, and a
        // smithing result is only added while it has no source yet.
        for (var changed = true; changed; )
        {
            // Reset at the start of each pass, so the loop stops after the first pass that adds
            // nothing.
            changed = false;
            // Iterates over a snapshot because matched brews are removed from the list inside the
            // loop. A brew needs both parts of its key pair to have a source; only the second part
            // is mapped through TypeOf. The brew's value is the result that gets the source
            // "brewing".
            foreach (var b in brews.ToList())
                if (src.ContainsKey(b.Key.Item1) && src.ContainsKey(ItemData.TypeOf(b.Key.Item2) ?? b.Key.Item2))
                { Add(b.Value, "brewing"); brews.Remove(b); changed = true; }
            // A recipe is satisfied only when every needed item, mapped through TypeOf, already
            // has a source. A recipe with an empty Needs list passes at once, because All is true
            // on an empty sequence.
            foreach (var r in needs.ToList())
                if (r.Needs.All(n => src.ContainsKey(ItemData.TypeOf(n.Item1) ?? n.Item1)))
                { Add(r.Result, "crafting"); needs.Remove(r); changed = true; }
            // the smithing template and the ingot meet at the table
            if (src.ContainsKey("netherite_upgrade_smithing_template") && src.ContainsKey("netherite_ingot"))
                foreach (var u in Smithing.Upgrades)
                    if (src.ContainsKey(u.Key) && !src.ContainsKey(u.Value)) { Add(u.Value, "smithing"); changed = true; }
        }
        // Items with no source are checked by their raw ModItems key and then sorted.
        // Creative-only keys are left out even when they have no source.
        var orphan = ModItems.ByKey.Keys.Where(k => !src.ContainsKey(k) && !CreativeOnly.Contains(k)).OrderBy(k => k).ToList();
        // Each recipe still blocked is shown with only its ingredients that have no source, using
        // their raw names. Distinct removes identical lines, such as two recipes for the same
        // result blocked by the same ingredients.
        var stranded = needs.Select(r => r.Result + "(needs " + string.Join("+", r.Needs.Where(n => !src.ContainsKey(ItemData.TypeOf(n.Item1) ?? n.Item1)).Select(n => n.Item1)) + ")").Distinct().ToList();
        // The first section shows the total item count, the number of items with no source, and
        // the lists of those items and of blocked recipes.
        var s = new StringBuilder($"items {ModItems.ByKey.Count}: no source for {orphan.Count}: [" + string.Join(", ", orphan) + "] | recipes with an unobtainable ingredient: [" + string.Join(", ", stranded) + "]");
        s.Append(" | mobs: ").Append(Mobs());
        // with all, every item and its sources
        if (all) s.Append(" | ").Append(string.Join("; ", src.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + string.Join("/", kv.Value))));
        // The result is a single line with no line breaks, made of sections joined by " | ".
        return s.ToString();
    }

    /// <summary>Every mob, and where spawning puts it.</summary>
    private static string Mobs()
    {
        // Mobs in this set get "the Nether" added to their places; it is checked by membership
        // only, so a null member matches nothing.
        var nether = new HashSet<EnemyType> { ZombifiedPiglinAI.Type, HoglinAI.Type, BlazeAI.Type,
            WitherSkeletonAI.Type, PiglinAI.Type, PiglinBruteAI.Type, GhastAI.Type, MagmaCubeAI.Big, SkeletonAI.Type, EndermanAI.Type
        };
        // Hand-written notes for how a mob appears outside spawn pools. A later assignment to the
        // same type replaces an earlier one, and a mob gets at most one note.
        var how = new Dictionary<EnemyType, string>();
        // summonings and children, not in any pool
        if (MagmaCubeAI.Medium != null) how[MagmaCubeAI.Medium] = "a big magma cube's split";
        // Each split note is set only when that size's type exists, since setting a note on a null
        // key would throw.
        if (MagmaCubeAI.Small != null) how[MagmaCubeAI.Small] = "a medium magma cube's split";
        // The small slime's note is set further down, after the breeding entries, so it replaces
        // any breeding note given to that type.
        if (SlimeAI.Medium != null) how[SlimeAI.Medium] = "a big slime's split";
        (EnemyType, string)[] named =
        {
            (HuskAI.Type, "a zombie on a desert moon"),
            (DrownedAI.Type, "a zombie on a swampy moon"),
            (BabyZombieAI.BabyType, "a zombie, 1 in 20"),
            (HuskAI.BabyType, "a husk, 1 in 20"),
            (DrownedAI.BabyType, "a drowned, 1 in 20"),
            (ChickenJockeyAI.Type, "a baby zombie, 1 in 20"),
            (StrayAI.Type, "a skeleton on a snowy moon"),
            (BoggedAI.Type, "a skeleton on a swampy moon"),
            (SpiderJockeyAI.Type, "a spider, 1 in 100"),
        };
        // Entries whose type is null are skipped, so a mob that was never created adds no key.
        for (var i = 0; i < named.Length; i++) if (named[i].Item1 != null) how[named[i].Item1] = named[i].Item2;
        // Each of these notes is set only when its type exists, the same null rule as the table
        // above.
        if (EndermiteAI.Type != null) how[EndermiteAI.Type] = "ender pearls, 1 in 20";
        if (BabyZombifiedPiglinAI.BabyType != null) how[BabyZombifiedPiglinAI.BabyType] = "a zombified piglin, 1 in 20";
        if (ZombifiedPiglinJockeyAI.Type != null) how[ZombifiedPiglinJockeyAI.Type] = "a baby zombified piglin, 1 in 20";
        if (BabyPiglinAI.BabyType != null) how[BabyPiglinAI.BabyType] = "a piglin, 1 in 5";
        if (CrossbowPiglinAI.CrossbowType != null) how[CrossbowPiglinAI.CrossbowType] = "a grown piglin, 1 in 2";
        if (BabyHoglinAI.BabyType != null) how[BabyHoglinAI.BabyType] = "a hoglin, 1 in 5";
        if (KillerBunnyAI.Type != null) how[KillerBunnyAI.Type] = "a rabbit, 1 in 200";
        if (LlamaAI.PlainType != null) how[LlamaAI.PlainType] = "a young llama, grown";
        if (SquidAI.Type != null) how[SquidAI.Type] = "the moons' water, at landing";
        if (IronGolemAI.Type != null) how[IronGolemAI.Type] = "built: iron blocks and a pumpkin";
        if (SnowGolemAI.Type != null) how[SnowGolemAI.Type] = "built: snow blocks and a pumpkin";
        if (PhantomAI.Type != null) how[PhantomAI.Type] = "after 6 PM, outside";
        (EnemyType, string)[] vehicles =
        {
            (MinecartAI.Type, "minecart"), (MinecartAI.ChestType, "chest_minecart"),
            (MinecartAI.HopperType, "hopper_minecart"), (MinecartAI.TntType, "tnt_minecart"),
            (MinecartAI.FurnaceType, "furnace_minecart"),
        };
        // Each minecart type that exists is noted as placed on a rail, with its kind name shown in
        // brackets.
        for (var i = 0; i < vehicles.Length; i++) if (vehicles[i].Item1 != null) how[vehicles[i].Item1] = "placed on a rail (" + vehicles[i].Item2 + ")";
        if (PrimedTntAI.Type != null) how[PrimedTntAI.Type] = "TNT, lit";
        // Each boat kind's key is its enemy type, and its value pair is passed to BoatAI.ItemKey
        // to name the item that places it.
        foreach (var b in BoatAI.Kinds) if (b.Key != null) how[b.Key] = "placed from its item (" + BoatAI.ItemKey(b.Value.Item1, b.Value.Item2) + ")";
        if (WanderingTraderAI.Type != null) how[WanderingTraderAI.Type] = "near the ship, about 1 moon in 12";
        if (LlamaAI.Type != null) how[LlamaAI.Type] = "with the wandering trader";
        // Maps each baby type to "breeding two" plus the parent's lowercased enemy name with "s"
        // added. Unlike the entries above, there is no null check here.
        foreach (var p in AnimalCare.BabyOf) how[p.Value] = "breeding two " + p.Key.enemyName.ToLower() + "s";
        if (SlimeAI.Small != null) how[SlimeAI.Small] = "a medium slime's split";

        // With no StartOfRound instance, an empty level array makes every moon count zero. The mob
        // then shows only the Nether and its note, or "NOTHING SPAWNS IT".
        var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : new SelectableLevel[0];
        // the mod's own enemy types, by name
        var present = Resources.FindObjectsOfTypeAll<EnemyType>()
            .Where(t => t != null && t.name.StartsWith("LMC_"))
            .OrderBy(t => t.name).ToList();
        // Holds one text entry per enemy type found, kept in the sorted name order.
        var lines = new List<string>();
        foreach (var t in present)
        {
            // Counts the moons whose chosen spawn list contains this type with a rarity above
            // zero. Null levels and null lists are not counted, and a zero rarity does not count
            // as spawning.
            int In(System.Func<SelectableLevel, List<SpawnableEnemyWithRarity>> f) =>
                levels.Count(l => l != null && f(l) != null && f(l).Any(e => e.enemyType == t && e.rarity > 0));
            // Inside, outside and daytime pools are counted separately, so one moon can count in
            // more than one of them.
            var inside = In(l => l.Enemies); var outside = In(l => l.OutsideEnemies); var day = In(l => l.DaytimeEnemies);
            // Places are listed in a fixed order: inside, outside, by day, the Nether, then the
            // hand-written note.
            var places = new List<string>();
            // The first count says "moons"; the outside and daytime counts that follow show just
            // the number.
            if (inside > 0) places.Add($"inside on {inside} moons");
            if (outside > 0) places.Add($"outside on {outside}");
            if (day > 0) places.Add($"by day on {day}");
            if (nether.Contains(t)) places.Add("the Nether");
            if (how.TryGetValue(t, out var h)) places.Add(h);
            // A type whose asset name contains "Outside" is marked "(outside)" after its enemy
            // name. A mob with no pool, Nether entry or note reads "NOTHING SPAWNS IT".
            lines.Add(t.enemyName + (t.name.Contains("Outside") ? " (outside)" : "") +
                ": " + (places.Count > 0 ? string.Join(", ", places) : "NOTHING SPAWNS IT"));
        }
        // Entries are separated by "; " inside the mobs section of the report.
        return string.Join("; ", lines);
    }
}
