/*
 * Builds every item at load time. Each item gets a hidden prefab under an inactive holder, an Item
 * asset, an entry in ByKey, and registration with LethalLib as a network prefab and as a store,
 * plain or scrap item. Register builds the groups in a fixed order, and earlier groups win because
 * later loops skip keys that are already present. It finishes by turning every remaining recipe,
 * smelting and fuel name into a plain stackable. The spawn methods run on the server: they
 * instantiate a prefab, spawn its NetworkObject, and then set stack counts, saved data, scrap
 * value and names.
 */
using System.Collections.Generic;
using System.Linq;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Every item of the mod: built in code (an Item and its prefab, kept hidden under an inactive
    /// holder), registered with the game, looked up by key, and spawned by the server.
    /// </summary>
    public static class ModItems
    {
        /// <summary>Looked up by an item key's type, so "torch#3~7" finds the torch.</summary>
        public static readonly ItemData.TypeMap<Item> ByKey = new ItemData.TypeMap<Item>();
        /// <summary>
        /// Filled from FoodTable in Register and keyed by food key.
        /// </summary>
        public static readonly Dictionary<string, FoodDef> Foods = new Dictionary<string, FoodDef>();
        /// <summary>The killer's Looting level while a mob's drops spawn: each stack gets up to that many more.</summary>
        public static int LootingBonus;

        /// <summary>
        /// Kept inactive so that prefabs parented under it stay inactive in the scene; it is also
        /// hidden, not saved, and kept across scene loads.
        /// </summary>
        private static GameObject holder;

        /// <summary>
        /// Each name is parsed case-insensitively into the ToolKind enum, so it must match one of
        /// its members.
        /// </summary>
        private static readonly string[] ToolKinds = { "pickaxe", "shovel", "axe", "hoe", "sword" };
        // material, tier, uses
        private static readonly (string mat, int tier, int uses)[] ToolTiers =
        {
            ("wooden", 1, 59), ("stone", 2, 131), ("copper", 2, 190), ("iron", 3, 250),
            ("golden", 1, 32), ("diamond", 4, 1561), ("netherite", 5, 2031),
        };
        /// <summary>
        /// Each name becomes the item key "music_disc_" followed by the name.
        /// </summary>
        private static readonly string[] Discs = { "13", "cat", "blocks", "chirp", "far", "mall", "mellohi", "stal", "strad", "ward", "11", "wait", "lava_chicken" };
        /// <summary>
        /// Gives a shop price and delivery stack to keys whose own definition has none; Tool and
        /// Stack both consult it, so arrow sells for 15 and arrives as 16.
        /// </summary>
        private static readonly Dictionary<string, (int price, int stack)> ShopExtras = new Dictionary<string, (int, int)>
        {
            ["bow"] = (50, 1), ["arrow"] = (15, 16), ["fishing_rod"] = (30, 1), ["shears"] = (30, 1),
            ["flint_and_steel"] = (20, 1), ["bucket"] = (25, 1), ["dye_pack"] = (40, 1),
        };
        // Plain stackables that no recipe, furnace or block names but drops, loot and trades hand out.
        private static readonly string[] Materials =
        {
            "arrow_slowness", "arrow_poison", "bone", "string", "feather", "gunpowder", "ender_pearl", "ghast_tear",
            "rabbit_hide", "rabbit_foot", "ink_sac", "phantom_membrane", "leather", "slime_ball", "magma_cream",
            "nether_wart", "wheat_seeds", "pumpkin_seeds", "melon_seeds", "beetroot_seeds", "honeycomb", "egg",
            "snowball", "flint", "clay_ball", "iron_nugget", "gold_nugget", "copper_nugget", "netherite_scrap",
            "netherite_ingot", "quartz", "lapis_lazuli", "redstone_dust", "glowstone_dust", "amethyst_shard",
            "resin_clump", "turtle_scute", "blaze_powder", "experience_bottle", "firework_star", "name_tag",
            "lead", "saddle", "totem_of_undying", "iron_horse_armor", "golden_horse_armor", "diamond_horse_armor",
            "ominous_banner", "glass_bottle", "bowl", "sugar", "paper", "book", "dye_pack", "bucket",
            "water_bucket", "lava_bucket", "milk_bucket", "netherite_upgrade_smithing_template",
        };

        /// <summary>Builds and registers every item. Plugin.Awake calls it once.</summary>
        public static void Register()
        {
            // If any item is registered, the build has already run, so a second call returns at
            // once.
            if (ByKey.Count > 0) return;
            holder = new GameObject("LMC_Prefabs") { hideFlags = HideFlags.HideAndDontSave };
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            // Crafting is set up first because the closing scan reads its recipes, smelt results
            // and fuels.
            Crafting.Init();
            foreach (var f in FoodTable()) Foods[f.Key] = f;
            // The head blocks join the registry (from id 1300); their items are the armor heads below.
            HeadBlocks.Register();

            // Blocks come first, so a block key wins over any later item with the same key; blocks
            // marked DropsScrap also get a "scrap_" item.
            foreach (var b in Blocks.All.Where(b => b != null))
            {
                if (!b.NoItem && !ByKey.ContainsKey(b.Key)) Block(b);
                if (b.DropsScrap && !ByKey.ContainsKey("scrap_" + b.Key)) OreScrap(b);
            }
            // Armor is made with no tile, so its flat icon comes from Tile(key).
            foreach (var d in Armor.Defs.Values.Where(d => !ByKey.ContainsKey(d.Key)))
                Make<ArmorItem>(d.Key, NameOf(d.Key), null).ItemKey = d.Key;
            foreach (var (mat, tier, uses) in ToolTiers)
                foreach (var kind in ToolKinds)
                {
                    // The diamond pickaxe keeps the bare key "pickaxe"; seven materials times five
                    // kinds make 35 tools.
                    string key = mat == "diamond" && kind == "pickaxe" ? "pickaxe" : mat + "_" + kind;
                    Tool<ToolItem>(key, (ToolKind)System.Enum.Parse(typeof(ToolKind), kind, true), tier, uses);
                }
            // Shears mine at tier 0 with 238 uses; the items below carry no tier or uses.
            Tool<ToolItem>("shears", ToolKind.Shears, 0, 238);
            Tool<BowItem>("bow", ToolKind.None, 0, 0);
            Tool<CrossbowItem>("crossbow", ToolKind.None, 0, 0);
            Tool<RodItem>("fishing_rod", ToolKind.None, 0, 0);
            Tool<FlintAndSteelItem>("flint_and_steel", ToolKind.None, 0, 0);
            Tool<EnchantedBookItem>("enchanted_book", ToolKind.None, 0, 0);
            Tool<LeatherHorseArmorItem>("leather_horse_armor", ToolKind.None, 0, 0);
            Make<SpawnEggItem>("spawn_egg", "Spawn Egg", null);
            Make<BookItem>(Books.Writable, "Book and Quill", null);
            Make<BookItem>(Books.Written, "Written Book", null);
            Make<BannerItem>(BannerDesigns.ItemKey, "Banner", null);
            Make<BlazeRod>(BlazeRod.Key, "Blaze Rod", null);
            foreach (var d in Discs)
            {
                // Discs are scrap, so Make skips the store registration; RegisterScrap adds them
                // with rarity 3 on every level type, worth 40 to 90.
                var disc = Make<DiscItem>("music_disc_" + d, "Music Disc", null, scrap: true);
                disc.ItemKey = "music_disc_" + d;
                disc.itemProperties.minValue = 40;
                disc.itemProperties.maxValue = 90;
                Items.RegisterScrap(disc.itemProperties, 3, Levels.LevelTypes.All);
            }

            // Foods not already made as blocks become stackables with their own name, tile, price
            // and shop stack.
            foreach (var f in Foods.Values.Where(f => !ByKey.ContainsKey(f.Key)))
                Stack(f.Key, f.Name ?? NameOf(f.Key), f.Tile, f.Price, f.Stack);
            // Potions, trim templates, dyes and materials pass price -1, so they are not sold
            // unless ShopExtras lists them, as it does bucket and dye_pack.
            foreach (var p in Potions.Defs.Values.Where(p => !ByKey.ContainsKey(p.Key)))
                Stack(p.Key, p.Name, null, -1, 1);
            foreach (var t in ArmorTrims.Templates.Keys) if (!ByKey.ContainsKey(t)) Stack(t, NameOf(t), null, -1, 1);
            // Goat horns get one key per instrument and ominous bottles one key per level from 1
            // to 5, each group sharing one display name and tile.
            foreach (var h in GoatHorn.Instruments) Stack(GoatHorn.KeyPrefix + h, "Goat Horn", "item_goat_horn", -1, 1);
            for (int l = 1; l <= 5; l++) Stack(OminousBottle.KeyFor(l), "Ominous Bottle", "item_ominous_bottle", -1, 1);
            foreach (var c in Dyes.Colors) if (!ByKey.ContainsKey(Dyes.Key(c))) Stack(Dyes.Key(c), NameOf(Dyes.Key(c)), null, -1, 1);
            foreach (var k in Materials.Where(k => !ByKey.ContainsKey(k))) Stack(k, NameOf(k), null, -1, 1);
            // The item for DyePack.Key must already exist at this point; its prefab gets the extra
            // DyePack behaviour.
            ByKey[DyePack.Key].spawnPrefab.AddComponent<DyePack>();

            // Whatever a recipe or the furnace names, and nothing above made, is a plain stackable.
            var named = Crafting.Recipes.SelectMany(r => r.Needs.Select(n => n.ingredient).Append(r.Result))
                .Concat(Crafting.SmeltResult.Keys).Concat(Crafting.SmeltResult.Values).Concat(Crafting.FuelSeconds.Keys)
                .Select(ItemData.TypeOf).Distinct().ToList();
            foreach (var k in named.Where(k => k != null && !ByKey.ContainsKey(k))) Stack(k, NameOf(k), null, -1, 1);
            Plugin.Log.LogInfo($"[items] {ByKey.Count} items registered, {Balance.ShopItems.Count} in the store");
        }

        // ----- building -------------------------------------------------------

        private static string Tile(string key)
            => "item_" + (CreativeAliases.Map.TryGetValue(key, out var mc) && !mc.StartsWith("@") ? mc : key);

        /// <summary>
        /// Uses the alias unless it starts with "@", then tries the item and then the block
        /// language entry, and otherwise title-cases the key, so raw_beef becomes "Raw Beef".
        /// </summary>
        private static string NameOf(string key)
        {
            string mc = CreativeAliases.Map.TryGetValue(key, out var a) && !a.StartsWith("@") ? a : key;
            return McAssets.Lang("item.minecraft." + mc) ?? McAssets.Lang("block.minecraft." + mc)
                ?? string.Join(" ", mc.Split('_').Select(w => w.Length > 0 ? char.ToUpperInvariant(w[0]) + w.Substring(1) : w));
        }

        /// <summary>An item and its hidden prefab: the model, a collider to grab it by, and component T.</summary>
        private static T Make<T>(string key, string name, string tile, BlockDef block = null, bool scrap = false) where T : GrabbableObject
        {
            // On the Props layer (6), as the game's own items are, where hoppers and pickups look for them.
            var go = new GameObject("LMC_" + key) { hideFlags = HideFlags.HideAndDontSave, layer = 6 };
            // Because it is parented under the inactive holder, the prefab never runs in the scene
            // itself.
            go.transform.SetParent(holder.transform, false);
            // The NetworkObject is added before the prefab is registered with NetworkPrefabs
            // below.
            go.AddComponent<NetworkObject>();
            // Because ?: binds more loosely than ??, a block uses only its flat item tile, while
            // other items use tile or else Tile(key); a null result means a 3D block mesh is used.
            string flat = block != null ? Atlas.FlatItemTile(block) : tile ?? Tile(key);
            go.AddComponent<MeshFilter>().sharedMesh = flat != null ? MeshBuilder.ExtrudedSprite(flat) : MeshBuilder.For(block);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = flat != null ? Atlas.Cutout : Atlas.Opaque;
            // Flat sprites are drawn at half size with a thin collider 0.2 deep; block cubes are
            // drawn at 0.3 with a full cube collider.
            go.transform.localScale = Vector3.one * (flat != null ? 0.5f : 0.3f);
            go.AddComponent<BoxCollider>().size = flat != null ? new Vector3(1f, 1f, 0.2f) : Vector3.one;
            go.AddComponent<AudioSource>();

            var item = ScriptableObject.CreateInstance<Item>();
            item.name = "LMC_" + key;
            item.itemName = name;
            item.spawnPrefab = go;
            item.isScrap = scrap;
            item.weight = 1f;
            item.saveItemVariable = true;
            // The icon tries the flat tile first, then the block's icon or side tile, then its top
            // tile, and then a last default lookup.
            item.itemIcon = Atlas.IconFor(flat ?? block?.IconName ?? block?.TileSide) ?? Atlas.IconFor(block?.TileTop) ?? Atlas.IconFor("");

            var g = go.AddComponent<T>();
            g.itemProperties = item;
            g.grabbable = true;
            g.mainObjectRenderer = mr;
            NetworkPrefabs.RegisterNetworkPrefab(go);
            // Scrap is not registered here; callers register it themselves, as OreScrap and the
            // disc loop do.
            if (!scrap) Items.RegisterItem(item);
            ByKey[key] = item;
            return g;
        }

        private static void Tool<T>(string key, ToolKind kind, int tier, int uses) where T : ToolItem
        {
            var t = Make<T>(key, NameOf(key), null);
            t.ItemKey = key; t.Kind = kind; t.Tier = tier; t.BaseUses = uses;
            // Only tools listed in ShopExtras go on sale, for example the bow at 50.
            if (ShopExtras.TryGetValue(key, out var shop)) Sell(key, shop.price);
        }

        private static StackItem Stack(string key, string name, string tile, int price, int shopStack, BlockDef block = null)
        {
            // Reads as (no block and the key ends in _bucket) or the key is exactly bucket, so
            // bucket is always a BucketItem, while a block whose key ends in _bucket stays a
            // StackItem.
            var s = block == null && key.EndsWith("_bucket") || key == "bucket"
                ? Make<BucketItem>(key, name, tile) : Make<StackItem>(key, name, tile, block);
            s.ItemKey = key;
            s.MaxStack = MaxStackOf(key, block);
            // A negative price falls back to ShopExtras, which replaces both the price and the
            // stack.
            if (price < 0 && ShopExtras.TryGetValue(key, out var extra)) (price, shopStack) = extra;
            // What the game spawns by itself (a store delivery) comes as the store's stack.
            s.Count = price >= 0 ? Mathf.Max(1, shopStack) : 1;
            if (price >= 0) Sell(key, price);
            return s;
        }

        private static void Block(BlockDef b) => Stack(b.Key, b.Name, null, b.ShopPrice, b.ShopStack, b);

        /// <summary>
        /// The scrap form of an ore block keeps the block's model, and its value is rolled between
        /// the block's minimum and maximum.
        /// </summary>
        private static void OreScrap(BlockDef b)
        {
            var item = Make<OreScrapItem>("scrap_" + b.Key, b.ScrapName, null, b, scrap: true).itemProperties;
            item.minValue = b.ScrapValueMin;
            item.maxValue = b.ScrapValueMax;
            Items.RegisterItem(item);
        }

        /// <summary>
        /// Records the price in Balance.ShopItems, on the Item, and in LethalLib's store; the key
        /// must already be in ByKey.
        /// </summary>
        private static void Sell(string key, int price)
        {
            Balance.ShopItems[key] = price;
            ByKey[key].creditsWorth = price;
            Items.RegisterShopItem(ByKey[key], price);
        }

        private static int MaxStackOf(string key, BlockDef block)
        {
            // For a block, only its shape decides: signs, hanging signs and banners stack to 16,
            // beds and cakes to 1, and all other blocks to 64.
            if (block != null)
                return block.Shape == BlockShape.Sign || block.Shape == BlockShape.HangingSign || block.Shape == BlockShape.Banner ? 16
                    : block.Shape == BlockShape.Bed || block.Shape == BlockShape.Cake ? 1 : 64;
            // Potions, horns, buckets, boats, minecarts, horse armor and a few named items stack
            // to 1.
            if (Potions.Defs.ContainsKey(key) || key.StartsWith(GoatHorn.KeyPrefix) || key.EndsWith("_bucket")
                || key.EndsWith("_boat") || key.EndsWith("minecart") || key.EndsWith("_horse_armor")
                || key == "saddle" || key == "totem_of_undying" || key == "mushroom_stew" || key == "rabbit_stew") return 1;
            if (key == "snowball" || key == "egg" || key == "ender_pearl" || key == "bucket" || key == "honey_bottle") return 16;
            return 64;
        }

        // ----- food -----------------------------------------------------------

        private static IEnumerable<FoodDef> FoodTable()
        {
            // Builds a FoodDef whose name and tile come from the key; the effects below are set on
            // the returned object before it is yielded.
            FoodDef F(string key, int hunger, float saturation) => new FoodDef { Key = key, Name = NameOf(key), Tile = Tile(key), Hunger = hunger, Saturation = saturation };
            yield return F("apple", 4, 2.4f);
            yield return F("bread", 5, 6f);
            yield return F("carrot", 3, 3.6f);
            yield return F("potato", 1, 0.6f);
            yield return F("baked_potato", 5, 6f);
            yield return F("beetroot", 1, 1.2f);
            yield return F("melon_slice", 2, 1.2f);
            yield return F("golden_carrot", 6, 14.4f);
            yield return F("pumpkin_pie", 8, 4.8f);
            yield return F("cookie", 2, 0.4f);
            yield return F("raw_beef", 3, 1.8f);
            yield return F("steak", 8, 12.8f);
            yield return F("raw_porkchop", 3, 1.8f);
            yield return F("porkchop", 8, 12.8f);
            yield return F("raw_mutton", 2, 1.2f);
            yield return F("cooked_mutton", 6, 9.6f);
            yield return F("raw_rabbit", 3, 1.8f);
            yield return F("cooked_rabbit", 5, 6f);
            yield return F("raw_cod", 2, 0.4f);
            yield return F("cooked_cod", 5, 6f);
            yield return F("raw_salmon", 2, 0.4f);
            yield return F("cooked_salmon", 6, 9.6f);
            yield return F("tropical_fish", 1, 0.2f);
            // Raw chicken causes hunger with chance 0.3, lasting 30 seconds.
            var chicken = F("raw_chicken", 2, 1.2f); chicken.HungerChance = 0.3f; chicken.HungerSeconds = 30f; yield return chicken;
            yield return F("cooked_chicken", 6, 7.2f);
            var flesh = F("rotten_flesh", 4, 0.8f); flesh.HungerChance = 0.8f; flesh.HungerSeconds = 30f; yield return flesh;
            var eye = F("spider_eye", 2, 3.2f); eye.PoisonSeconds = 5f; yield return eye;
            var bad = F("poisonous_potato", 2, 1.2f); bad.PoisonSeconds = 5f; bad.PoisonChance = 0.6f; yield return bad;
            // Pufferfish always causes hunger (chance 1), at level 3 for 15 seconds, and sets
            // poison at level 2 for 60 seconds.
            var puffer = F("pufferfish", 1, 0.2f); puffer.PoisonSeconds = 60f; puffer.PoisonLevel = 2; puffer.HungerChance = 1f; puffer.HungerSeconds = 15f; puffer.HungerLevel = 3; yield return puffer;
            var stew = F("mushroom_stew", 6, 7.2f); stew.Leaves = "bowl"; yield return stew;
            var rstew = F("rabbit_stew", 10, 12f); rstew.Leaves = "bowl"; yield return rstew;
            var gold = F("golden_apple", 4, 9.6f); gold.Golden = true; yield return gold;
            var ench = F("enchanted_golden_apple", 4, 9.6f); ench.Golden = true; ench.Enchanted = true; yield return ench;
            // Through Leaves, drinks leave their container behind; honey takes 2 seconds to drink
            // and cures poison.
            var honey = F("honey_bottle", 6, 1.2f); honey.Drink = true; honey.CuresPoison = true; honey.Leaves = "glass_bottle"; honey.EatSeconds = 2f; yield return honey;
            // Milk gives no hunger or saturation but clears effects and is marked AlwaysEdible.
            var milk = F("milk_bucket", 0, 0f); milk.Drink = true; milk.ClearsEffects = true; milk.AlwaysEdible = true; milk.Leaves = "bucket"; yield return milk;
        }

        // ----- spawning (server) ------------------------------------------------

        /// <summary>One item, as its prefab makes it.</summary>
        public static GrabbableObject ServerSpawnPlain(Item item, Vector3 at)
        {
            if (item == null || item.spawnPrefab == null) return null;
            // The object is instantiated from the prefab and then spawned over the network so
            // every client gets it.
            var go = Object.Instantiate(item.spawnPrefab, at, Quaternion.identity);
            go.GetComponent<NetworkObject>().Spawn();
            return go.GetComponent<GrabbableObject>();
        }

        /// <summary>A stack of n (plus the Looting bonus); more than one stack holds goes in several,
        /// and the first is returned. Items that don't stack come one by one.</summary>
        public static GrabbableObject ServerSpawnStack(Item item, int n, Vector3 at)
        {
            if (item == null || item.spawnPrefab == null) return null;
            // Random.Range with ints excludes its maximum, so a bonus of 2 adds 0, 1 or 2.
            if (LootingBonus > 0) n += Random.Range(0, LootingBonus + 1);
            var proto = item.spawnPrefab.GetComponent<StackItem>();
            GrabbableObject first = null;
            while (n > 0)
            {
                // With n = 150 and MaxStack 64 this spawns stacks of 64, 64 and 22; prefabs
                // without a StackItem spawn one each, and an n of 0 or less spawns nothing and
                // returns null.
                int take = proto != null ? Mathf.Min(n, Mathf.Max(1, proto.MaxStack)) : 1;
                n -= take;
                var g = ServerSpawnPlain(item, at);
                if (g is StackItem s) s.ServerSetCount(take);
                first ??= g;
            }
            return first;
        }

        /// <summary>One item carrying a key's data (wear, enchantments, book, design, scrap value, a
        /// stack's number) and name.</summary>
        public static GrabbableObject ServerSpawnPlainKeyed(string key, Vector3 at)
        {
            if (key == null || !ByKey.TryGetValue(key, out var item)) return null;
            var g = ServerSpawnPlain(item, at);
            if (g == null) return null;
            int data = ItemData.Of(key);
            // Stackables get count 1. Scrap takes the data as its value when it is positive, and
            // otherwise a fresh roll. Other items load the data only when it is positive and send
            // it to clients.
            if (g is StackItem s) s.ServerSetCount(1);
            else if (item.isScrap) ScrapValue(g, data > 0 ? data : Random.Range(item.minValue, item.maxValue + 1));
            else if (data > 0) { g.LoadItemSaveData(data); BlockNet.ServerItemData(g); }
            ItemNames.ServerApply(g, key);
            return g;
        }

        /// <summary>One of a key: a stack of one for stackables, else the keyed item.</summary>
        public static void ServerSpawnPlainKeyedOrStack(string key, Vector3 at)
        {
            if (key == null || !ByKey.TryGetValue(key, out var item)) return;
            if (item.spawnPrefab.GetComponent<StackItem>() == null) { ServerSpawnPlainKeyed(key, at); return; }
            // Looting is set to zero around the call so exactly one item spawns, and then it is
            // restored for later drops.
            int bonus = LootingBonus;
            LootingBonus = 0;
            var g = ServerSpawnStack(item, 1, at);
            LootingBonus = bonus;
            ItemNames.ServerApply(g, key);
        }

        /// <summary>A fresh piece of scrap, worth a roll in its range (counted into the level's scrap).</summary>
        public static void ServerSpawnScrapItem(string key, Vector3 at)
        {
            if (key == null || !ByKey.TryGetValue(key, out var item)) return;
            var g = ServerSpawnPlain(item, at);
            // The +1 makes the roll include maxValue, so a range of 40 to 90 gives any value from
            // 40 through 90.
            if (g != null) ScrapValue(g, Random.Range(item.minValue, item.maxValue + 1));
        }

        /// <summary>
        /// For both kinds, the value is then broadcast by network id.
        /// </summary>
        private static void ScrapValue(GrabbableObject g, int value)
        {
            // OreScrapItem takes it up in its Start; other scrap is set at once.
            if (g is OreScrapItem) BlockNet.PendingScrap[g.NetworkObjectId] = value;
            else g.SetScrapValue(value);
            BlockNet.ServerScrapValue(g.NetworkObjectId, value);
        }
    }
}
