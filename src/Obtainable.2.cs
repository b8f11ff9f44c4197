/*
 * Builds a text audit of where every mod item can come from, plus a summary of how each custom mob
 * spawns. Report fills one map from base item key to a list of source descriptions, seeding it
 * from the store, the declared table, block drops, smelting and ground blocks. It then repeatedly
 * applies brewing, crafting and smithing until no pass adds anything. Whatever stays out of the
 * map, minus the creative-only set, is reported as unobtainable. Mobs reads the moons' spawn lists
 * from StartOfRound.Instance at call time, so its counts depend on the running game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Self-audit of where items come from.
    /// Every item must have at least one source: the store, a declared drop, mining, smelting, crafting, brewing or smithing.
    /// The report lists items with no source and recipes whose ingredients are themselves unobtainable.</summary>
    public static class Obtainable
    {
        /// <summary>
        /// Hand-written sources for items that no table consulted by Report yields. The value is
        /// free text that appears in the full listing; its key counts as a source just by being
        /// present.
        /// </summary>
        static readonly Dictionary<string, string> Declared = new()
        {
            ["rotten_flesh"] = "zombies", ["iron_ingot"] = "zombies (rare), smelting ore", ["carrot"] = "zombies (rare), farming",
            ["potato"] = "zombies (rare), farming", ["gunpowder"] = "creepers, ghasts", ["bone"] = "skeletons, Nether loot, fishing",
            ["string"] = "spiders, fishing", ["ender_pearl"] = "endermen, Nether loot", ["blaze_rod"] = "blazes, Nether loot",
            ["wither_skeleton_skull"] = "wither skeletons, Nether loot", ["carved_pumpkin"] = "shears on a pumpkin",
            ["lava_bucket"] = "a bucket on lava", ["water_bucket"] = "a bucket on water", ["potion_water"] = "a glass bottle at water",
            ["gold_ingot"] = "piglin barter, Nether loot, smelting", ["nether_wart"] = "Nether loot, farming", ["magma_cream"] = "magma cubes",
            ["slime_ball"] = "slimes, the store", ["raw_porkchop"] = "pigs", ["feather"] = "chickens, parrots", ["honeycomb"] = "shears on the Circuit Bees' hive",
            ["raw_mutton"] = "sheep", ["raw_rabbit"] = "rabbits", ["rabbit_hide"] = "rabbits", ["rabbit_foot"] = "rabbits (1 in 10)", ["ink_sac"] = "squid",
            ["phantom_membrane"] = "phantoms", ["iron_horse_armor"] = "Nether loot", ["golden_horse_armor"] = "Nether loot", ["diamond_horse_armor"] = "Nether loot",
            ["spider_eye"] = "spiders, witches", ["skeleton_skull"] = "charged creepers", ["zombie_head"] = "charged creepers", ["creeper_head"] = "charged creepers",
            ["piglin_head"] = "charged creepers", ["arrow_slowness"] = "strays", ["arrow_poison"] = "bogged", ["ghast_tear"] = "ghasts",
            ["golden_axe"] = "crafting, piglin brutes", ["raw_chicken"] = "chickens", ["arrow"] = "crafting, skeletons (rare)", ["raw_beef"] = "cows",
            ["leather"] = "cows, horses, fishing", ["saddle"] = "crafting, fishing treasure", ["wheat"] = "farming", ["wheat_seeds"] = "grass, farming",
            ["pumpkin_seeds"] = "pumpkins", ["sand"] = "ground", ["dirt"] = "ground", ["cobblestone"] = "stone", ["coal"] = "coal ore",
            ["oak_log"] = "trees", ["leaves"] = "trees", ["apple"] = "trees, the store", ["sugar_cane"] = "farming", ["pumpkin"] = "farming",
            ["obsidian"] = "water on lava", ["netherite_scrap"] = "ancient debris (smelted)", ["quartz"] = "nether quartz ore", ["lapis_lazuli"] = "lapis ore",
            ["redstone_dust"] = "redstone ore", ["glowstone"] = "the Nether", ["music_disc"] = "facility scrap", ["raw_cod"] = "fishing",
            ["raw_salmon"] = "fishing", ["pufferfish"] = "fishing", ["tropical_fish"] = "fishing", ["golden_apple"] = "the store, fishing treasure",
            ["totem_of_undying"] = "the store", ["vine"] = "the moons' trees (shears)", ["netherite_upgrade_smithing_template"] = "bastion loot",
            ["written_book"] = "signing a book and quill", ["granite"] = "the ground", ["diorite"] = "the ground", ["andesite"] = "the ground",
        };

        /// <summary>
        /// With all set, the full sorted source map is appended after the summary and the mob list.
        /// </summary>
        public static string Report(bool all = false)
        {
            // Keys are base item keys after ItemData.Base. The fixpoint loop below treats presence
            // of a key as "obtainable".
            var src = new Dictionary<string, List<string>>();
            // Null or empty keys are ignored. A key is normalised through ItemData.Base, falling
            // back to itself when that returns null, so variants share one entry. A description
            // already listed for that key is not added again.
            void Add(string k, string how) { if (string.IsNullOrEmpty(k)) return; k = ItemData.Base(k) ?? k; if (!src.TryGetValue(k, out var l)) src[k] = l = new(); if (!l.Contains(how)) l.Add(how); }
            foreach (var k in Balance.ShopItems.Keys) Add(k, "store");
            foreach (var kv in Declared) Add(kv.Key, kv.Value);
            foreach (var key in ModItems.ByKey.Keys) if (key.StartsWith("music_disc_")) Add(key, "facility scrap");
            // SmeltResult maps input to output, so the output gains a source naming its input, for
            // example furnace(iron_ore) for an ingot.
            foreach (var kv in Crafting.SmeltResult) Add(kv.Value, $"furnace({kv.Key})");
            // Only copper stages above 0 are credited to weathering.
            foreach (var b in Blocks.All)   // weathered copper stages
                if (Copper.StageOf(b) > 0) Add(b.Key, "weathering (copper left out)");
            // A block may feed up to four entries: its DropAs item, its DropKey, a chance drop,
            // and a "scrap_" key derived from its own key.
            foreach (var b in Blocks.All)   // what breaking a block yields
            {
                if (b.DropAs != null) Add(b.DropAs.Key, $"breaking {b.Key}");
                if (b.DropKey != null) Add(b.DropKey, $"breaking {b.Key}");
                if (b.ChanceDropKey != null) Add(b.ChanceDropKey, $"breaking {b.Key} (sometimes)");
                if (b.DropsScrap) Add("scrap_" + b.Key, $"mining {b.Key}");
            }
            // These blocks count as obtainable as themselves only when they drop nothing else.
            // Null entries in the array are skipped.
            foreach (var b in new[] { Blocks.Grass, Blocks.Dirt, Blocks.Stone, Blocks.Snow, Blocks.StoneBricks, Blocks.Planks,
                       Blocks.Netherrack, Blocks.NetherBricks, Blocks.SoulSand, Blocks.SoulSoil, Blocks.Basalt, Blocks.Blackstone,
                       Blocks.PolishedBlackstoneBricks, Blocks.GildedBlackstone, Blocks.BoneBlock, Blocks.CrimsonNylium, Blocks.CrimsonStem,
                       Blocks.WarpedNylium, Blocks.WarpedStem, Blocks.NetherWartBlock, Blocks.WarpedWartBlock, Blocks.Shroomlight,
                       Blocks.Magma, Blocks.Glowstone, Blocks.NetherQuartzOre, Blocks.Log, Blocks.Gravel, Blocks.Deepslate, Blocks.CopperOre })
                if (b != null && b.DropAs == null && b.DropKey == null) Add(b.Key, "the ground");  // mined from the ground as itself
            // Working copies: entries are removed once satisfied, so what remains after the loop
            // is exactly the unsatisfied set.
            var recipes = Crafting.Recipes.ToList();
            var brews = Potions.Brews.ToList();   // (base, reagent) → potion
            // Each pass can unlock items that satisfy further brews or recipes. For example, an
            // ingot crafted on one pass can enable a smithing upgrade on the next. The loop ends
            // because every pass that sets changed either removes a brew or recipe or adds a new
            // smithing result.
            bool changed = true;   // repeat until nothing new becomes reachable
            while (changed)
            {
                changed = false;
                // Iterating over a snapshot lets the list shrink during the loop. A brew needs its
                // base, unnormalised, and its reagent, normalised, both to be known.
                foreach (var bw in brews.ToList())
                    if (src.ContainsKey(bw.Key.Item1) && src.ContainsKey(ItemData.Base(bw.Key.Item2) ?? bw.Key.Item2))
                    { Add(bw.Value, "brewing"); brews.Remove(bw); changed = true; }
                // A recipe counts once every ingredient key, after Base, is known. A recipe with
                // no ingredients passes All immediately.
                foreach (var r in recipes.ToList()) if (r.Needs.All(n => src.ContainsKey(ItemData.Base(n.Item1) ?? n.Item1)))
                { Add(r.Result, "crafting"); recipes.Remove(r); changed = true; }      // recipes ARE sources
                // smithing: template + netherite ingot + the base item → the upgraded item
                if ((src.ContainsKey("netherite_upgrade_smithing_template") && src.ContainsKey("netherite_ingot")))
                    foreach (var kv in Smithing.Upgrades)
                        if (src.ContainsKey(kv.Key) && !src.ContainsKey(kv.Value)) { Add(kv.Value, "smithing"); changed = true; }
            }
            // Compared on raw keys against the map and filtered by CreativeOnly, then sorted
            // alphabetically.
            var unobtainable = ModItems.ByKey.Keys.Where(k => !src.ContainsKey(k) && !CreativeOnly.Contains(k)).OrderBy(k => k).ToList();
            // Each remaining recipe becomes "result(needs a+b)", naming only its missing
            // ingredients by their raw keys. Distinct collapses identical strings from duplicate
            // recipes.
            var blocked = recipes.Select(r => $"{r.Result}(needs {string.Join("+", r.Needs.Where(n => !src.ContainsKey(ItemData.Base(n.Item1) ?? n.Item1)).Select(n => n.Item1))})").Distinct().ToList();
            var sb = new StringBuilder();
            sb.Append($"items {ModItems.ByKey.Count}: no source for {unobtainable.Count}: [{string.Join(", ", unobtainable)}]" +
                      $" | recipes with an unobtainable ingredient: [{string.Join(", ", blocked)}]");
            sb.Append(" | mobs: ").Append(Mobs());
            // Produces entries such as key=store/crafting, ordered by key.
            if (all) sb.Append(" | ").Append(string.Join("; ", src.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + string.Join("/", kv.Value))));
            return sb.ToString();
        }

        /// <summary>
        /// Keys that are excluded from the unobtainable list even when no source was found.
        /// </summary>
        static readonly HashSet<string> CreativeOnly = new()
        {
            // worldgen blocks and spawn eggs that need no source
            "bedrock", "lava", "water", "spawn_egg", "coal_ore", "lapis_ore", "redstone_ore", "nether_quartz_ore",
            "crimson_nylium", "warped_nylium", "gilded_blackstone", "copper_ore", "deepslate_copper_ore", "deepslate_coal_ore",
            "deepslate_iron_ore", "deepslate_gold_ore", "deepslate_diamond_ore", "deepslate_emerald_ore", "deepslate_redstone_ore", "deepslate_lapis_ore",
        };

        /// <summary>Every custom mob and how it spawns: on the moons' spawn lists, in the Nether, or by a fixed rule.</summary>
        static string Mobs()
        {
            // Mobs in this set are reported as spawning in the Nether in addition to any moon
            // counts.
            var nether = new HashSet<EnemyType> { ZombifiedPiglinAI.Type, HoglinAI.Type, BlazeAI.Type, WitherSkeletonAI.Type, PiglinAI.Type, PiglinBruteAI.Type, GhastAI.Type, MagmaCubeAI.Big, SkeletonAI.Type, EndermanAI.Type };
            // mobs that spawn from a parent, by splitting, or by a fixed rule
            var spawn = new Dictionary<EnemyType, string>();
            // Each assignment is guarded because the static type fields can be null. A later
            // assignment to the same type replaces an earlier one.
            if (MagmaCubeAI.Medium != null) spawn[MagmaCubeAI.Medium] = "a big magma cube's split";
            if (MagmaCubeAI.Small != null) spawn[MagmaCubeAI.Small] = "a medium magma cube's split";
            if (SlimeAI.Medium != null) spawn[SlimeAI.Medium] = "a big slime's split";
            // Variant spawns with their stated odds, applied only for non-null types.
            foreach (var (from, how) in new (EnemyType, string)[] {
                (HuskAI.Type, "a zombie on a desert moon"), (DrownedAI.Type, "a zombie on a swampy moon"),
                (BabyZombieAI.BabyType, "a zombie, 1 in 20"), (HuskAI.BabyType, "a husk, 1 in 20"), (DrownedAI.BabyType, "a drowned, 1 in 20"), (ChickenJockeyAI.Type, "a baby zombie, 1 in 20"),
                (StrayAI.Type, "a skeleton on a snowy moon"), (BoggedAI.Type, "a skeleton on a swampy moon"), (SpiderJockeyAI.Type, "a spider, 1 in 100") })
                if (from != null) spawn[from] = how;
            if (EndermiteAI.Type != null) spawn[EndermiteAI.Type] = "ender pearls, 1 in 20";
            if (SquidAI.Type != null) spawn[SquidAI.Type] = "the moons' water, at landing";
            if (IronGolemAI.Type != null) spawn[IronGolemAI.Type] = "built: iron blocks and a pumpkin";
            if (SnowGolemAI.Type != null) spawn[SnowGolemAI.Type] = "built: snow blocks and a pumpkin";
            if (PhantomAI.Type != null) spawn[PhantomAI.Type] = "after 6 PM, outside";
            foreach (var (t, name) in new (EnemyType, string)[] { (MinecartAI.Type, "minecart"), (MinecartAI.ChestType, "chest_minecart"), (MinecartAI.HopperType, "hopper_minecart"), (MinecartAI.TntType, "tnt_minecart"), (MinecartAI.FurnaceType, "furnace_minecart") })
                if (t != null) spawn[t] = $"placed on a rail ({name})";
            if (WanderingTraderAI.Type != null) spawn[WanderingTraderAI.Type] = "near the ship, about 1 moon in 12";
            if (LlamaAI.Type != null) spawn[LlamaAI.Type] = "with the wandering trader";
            // Breeding entries are written after the fixed rules, so a baby type also listed above
            // ends up with the breeding text. The parent name is lower-cased and pluralised with
            // "s".
            foreach (var kv in AnimalCare.BabyOf) spawn[kv.Value] = $"breeding two {kv.Key.enemyName.ToLower()}s";
            if (SlimeAI.Small != null) spawn[SlimeAI.Small] = "a medium slime's split";
            // Without a StartOfRound instance there are no levels, so every moon count below is 0
            // and only Nether and rule entries remain.
            var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : new SelectableLevel[0];
            // FindObjectsOfTypeAll also returns loaded assets outside the scene. Only names
            // starting with "LMC_" are kept, sorted by name for a stable order.
            var all = Resources.FindObjectsOfTypeAll<EnemyType>().Where(t => t != null && t.name.StartsWith("LMC_")).OrderBy(t => t.name).ToList();
            var parts = new List<string>();
            foreach (var t in all)
            {
                // Counts moons whose chosen list contains this type with positive rarity. A moon
                // counts once however many matching entries it has, and null levels or lists are
                // skipped.
                int Days(Func<SelectableLevel, List<SpawnableEnemyWithRarity>> f) => levels.Count(l => l != null && f(l) != null && f(l).Any(e => e.enemyType == t && e.rarity > 0));
                int inside = Days(l => l.Enemies), outside = Days(l => l.OutsideEnemies), day = Days(l => l.DaytimeEnemies);
                var where = new List<string>();
                if (inside > 0) where.Add($"inside on {inside} moons");
                if (outside > 0) where.Add($"outside on {outside}");
                if (day > 0) where.Add($"by day on {day}");
                if (nether.Contains(t)) where.Add("the Nether");
                if (spawn.TryGetValue(t, out var how)) where.Add(how);
                // A mob with no moon count, Nether membership or rule gets "NOTHING SPAWNS IT".
                // Asset names containing "Outside" are tagged "(outside)".
                parts.Add(t.enemyName + (t.name.Contains("Outside") ? " (outside)" : "") + ": " + (where.Count > 0 ? string.Join(", ", where) : "NOTHING SPAWNS IT"));
            }
            return string.Join("; ", parts);
        }
    }
}
