/*
 * Builds the game's block table once, in a static constructor, and then answers lookups by key or
 * by numeric id. Every block passes through Add or AddHead into Register, which files it in an
 * ordered list and in two dictionaries. Family, AddWood and Ore call Add many times to make whole
 * groups, while Mat and Tiles fill in material and texture fields. Add hands out ids from a
 * running counter, so the order of calls in the constructor decides every id. A last pass in the
 * constructor resets the textures of blocks whose texture names differ from their keys, so it has
 * to run after all of those blocks exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Every block type, by id and by key. Ids are given in registration order from 1 (0 means
    /// no block); head blocks take theirs from 1300 through AddHead. Keys are the mod's own
    /// ("grass", "leaves", "dark_planks", "wool_white", "magma", ...), as the rest of the code
    /// names them.
    /// </summary>
    public static class Blocks
    {
        /// <summary>The set of blocks one kind of wood gives.</summary>
        public class WoodKind
        {
            /// <summary>
            /// Key is the wood's own stem, such as "dark_oak". Name is Title of that key, here
            /// "Dark Oak".
            /// </summary>
            public string Key, Name;
            /// <summary>
            /// True for crimson and warped. Their logs become "_stem" and their woods "_hyphae",
            /// and AddWood turns flammability off for their axis blocks, planks, stairs and slab.
            /// </summary>
            public bool Nether;
            /// <summary>
            /// Filled by AddWood. Leaves may be a block registered elsewhere, because AddWood
            /// reuses an existing block when one is already filed under the leaves key it is given.
            /// </summary>
            public BlockDef Log, Wood, StrippedLog, StrippedWood, Planks, Stairs, Slab, Fence, Gate,
                Door, Trapdoor, Button, Plate, Sapling, Leaves;
        }

        /// <summary>
        /// Every registered definition in registration order. A key or id registered twice appears
        /// here twice, while the dictionaries keep only the later definition.
        /// </summary>
        static readonly List<BlockDef> all = new List<BlockDef>();
        /// <summary>
        /// Register overwrites on a repeated key, so the last definition registered with a key is
        /// the one Get returns.
        /// </summary>
        static readonly Dictionary<string, BlockDef> byKey = new Dictionary<string, BlockDef>();
        /// <summary>
        /// Holds both the counter-given ids and the ids that AddHead takes from its caller.
        /// </summary>
        static readonly Dictionary<ushort, BlockDef> byId = new Dictionary<ushort, BlockDef>();
        /// <summary>
        /// Filled by AddWood in call order. IsPillar walks this list.
        /// </summary>
        static readonly List<WoodKind> woods = new List<WoodKind>();
        /// <summary>
        /// One entry for each shape Family makes, written even when the shaped block already
        /// existed and was reused.
        /// </summary>
        static readonly List<(string Stone, string Res, BlockShape Shape)> families = new List<(string, string, BlockShape)>();
        /// <summary>
        /// The id the next Add call hands out. It starts at 1 so that 0 stays free for "no block",
        /// rises by one per Add and is never given back.
        /// </summary>
        static ushort next = 1;

        public static IEnumerable<BlockDef> All => all;
        public static IEnumerable<WoodKind> Woods => woods;
        /// <summary>(source block, shaped block, shape) for every stone family's stairs, slabs, walls and fences.</summary>
        public static IEnumerable<(string Stone, string Res, BlockShape Shape)> FamilyShapes => families;
        /// <summary>The chiseled bookshelf slot last touched (1-based), for comparators.</summary>
        public static readonly Dictionary<BlockKey, int> ShelfLastSlot = new Dictionary<BlockKey, int>();

        /// <summary>
        /// Set in the static constructor, which the runtime runs before any of these fields is
        /// read. Each field points at the same object that the lookup tables hold, so reference
        /// comparisons against it work.
        /// </summary>
        public static BlockDef Stone, Cobblestone, Deepslate, Dirt, Grass, Farmland, Mud, Gravel, Sand, Ice, Snow,
            SnowLayer, Obsidian, Water, Lava, Fire, SoulFire, NetherPortal, Vine, ShortGrass, TallGrass, CarrotCrop,
            Log, Planks, StoneBricks, Calcite, SmoothBasalt, AmethystBlock, BuddingAmethyst, SmallAmethystBud,
            MediumAmethystBud, LargeAmethystBud, AmethystCluster, ResinClump, MangroveRoots, MuddyMangroveRoots,
            CopperOre, NetherQuartzOre, AncientDebris, GoldBlock, IronBlock, Glowstone, Honey, Netherrack,
            NetherBricks, SoulSand, SoulSoil, Magma, Basalt, Blackstone, PolishedBlackstoneBricks, GildedBlackstone,
            BoneBlock, CrimsonNylium, WarpedNylium, CrimsonStem, WarpedStem, NetherWartBlock, WarpedWartBlock,
            Shroomlight, Torch, RedstoneTorch, RedstoneLamp, TNT, CarvedPumpkin, JackOLantern, Chest, Furnace,
            Hopper, Dropper, Dispenser, Crafter, Composter, Cauldron, BrewingStand, Lectern, Loom, Jukebox,
            ChiseledBookshelf, EnchantingTable, Anvil, ChippedAnvil, DamagedAnvil, DecoratedPot, LightningRod,
            Rail, DetectorRail, ActivatorRail, ShipPlating, OminousBanner;
        /// <summary>
        /// The three wood sets that are kept by name. The others are reachable only through Woods
        /// or by key.
        /// </summary>
        public static WoodKind Oak, DarkOak, Mangrove;

        /// <summary>
        /// A null key returns null without reaching Dictionary.TryGetValue, which throws on null. A
        /// missing key also gives null. AddWood depends on this when no leaves key is passed.
        /// </summary>
        public static BlockDef Get(string key) => key != null && byKey.TryGetValue(key, out var d) ? d : null;
        /// <summary>
        /// Unknown ids, including 0, give null.
        /// </summary>
        public static BlockDef Get(ushort id) => byId.TryGetValue(id, out var d) ? d : null;

        /// <summary>
        /// The plain chest is matched by reference and the rest by key: "trapped_chest", "barrel",
        /// any key ending in "shulker_box" (the plain box and every coloured one) and any key
        /// ending in "copper_chest".
        /// </summary>
        public static bool IsChest(BlockDef d) => d != null && (d == Chest || d.Key == "trapped_chest" || d.Key == "barrel"
            || d.Key.EndsWith("shulker_box") || d.Key.EndsWith("copper_chest"));
        public static bool IsAnvil(BlockDef d) => d != null && (d == Anvil || d == ChippedAnvil || d == DamagedAnvil);
        public static bool IsFireDef(BlockDef d) => d != null && (d == Fire || d == SoulFire);
        /// <summary>Logs, woods, stems and other blocks set along an axis.</summary>
        public static bool IsPillar(BlockDef d)
        {
            if (d == null) return false;
            // Wood axis blocks are found by checking the four axis fields of every WoodKind.
            // Planks, leaves and the other wood shapes are therefore not pillars, while nether
            // stems and hyphae are, because they sit in the same fields.
            foreach (var w in woods)
                if (d == w.Log || d == w.Wood || d == w.StrippedLog || d == w.StrippedWood) return true;
            // The remaining axis blocks are listed here one by one. A new axis block that is not a
            // wood must be added to this line to count as a pillar.
            return d == Basalt || d == BoneBlock || d.Key == "quartz_pillar" || d.Key == "polished_basalt" || d.Key == "hay_block";
        }
        /// <summary>An ore that came out of the ground itself rather than from a player's hand.</summary>
        public static bool NaturalVein(BlockData d) => d.Def?.OreBase != null && (d.State & 64) != 0;
        /// <summary>
        /// Compares the item type reported by ItemData.TypeOf with four book types. Any other type
        /// gives false, whatever the key.
        /// </summary>
        public static bool ShelfBook(string key)
        {
            var t = ItemData.TypeOf(key);
            return t == "book" || t == "enchanted_book" || t == "writable_book" || t == "written_book";
        }

        /// <summary>
        /// Files a block under an id the caller picks, without moving next. Tiles fills every face
        /// from the key first and build runs afterwards, so build can override textures or any
        /// other field before Register files the block. No check is made against ids already in
        /// use, so a clashing id replaces that entry in byId.
        /// </summary>
        public static BlockDef AddHead(ushort id, string key, string name, Action<BlockDef> build)
        {
            var d = new BlockDef { Id = id, Key = key, Name = name, Tool = ToolKind.None, Render = RenderKind.Cutout };
            Tiles(d, key);
            build(d);
            return Register(d);
        }

        static BlockDef Register(BlockDef d)
        {
            // On a repeated key or id the dictionary entry is replaced and the list gains a second
            // entry.
            byKey[d.Key] = d; byId[d.Id] = d; all.Add(d);
            return d;
        }

        // ---- building the table ----

        enum M { Stone, Ore, Dirt, Sand, Wood, Leaves, Plant, Glass, Wool, Metal, Hard, Soft, Tech }

        /// <summary>
        /// Turns underscores into spaces and capitalises each word with the invariant culture, so
        /// "dark_oak_planks" becomes "Dark Oak Planks" on any machine locale.
        /// </summary>
        static string Title(string key) =>
            CultureInfo.InvariantCulture.TextInfo.ToTitleCase(key.Replace('_', ' '));

        static void Tiles(BlockDef d, string side, string top = null, string bottom = null, string front = null)
        {
            // Missing faces fall back in a chain: top falls back to side, bottom to the resolved
            // top, and front to side. For example, Tiles(d, "basalt_side", "basalt_top") gives
            // bottom "basalt_top" and front "basalt_side".
            d.TileSide = side; d.TileTop = top ?? side; d.TileBottom = bottom ?? d.TileTop; d.TileFront = front ?? side;
        }

        /// <summary>
        /// Makes a definition with the next id, with a name from Title unless one is given, and
        /// with every face textured from tile or else from the key. The material m then sets tool,
        /// tier, times, sound and its own flags. Callers change fields on the returned block
        /// afterwards, and those later assignments win over the material defaults.
        /// </summary>
        static BlockDef Add(string key, M m, BlockShape shape = BlockShape.Solid, string name = null, string tile = null)
        {
            // The post-increment uses up the id even if a later block with the same key replaces
            // this one in byKey.
            var d = new BlockDef { Id = next++, Key = key, Name = name ?? Title(key), Shape = shape };
            Tiles(d, tile ?? key);
            // Each case passes Mat the tool, harvest tier, hardness, bare-hand time, pick time and
            // sound name, then sets the flags that belong to that material.
            switch (m)
            {
                case M.Stone: Mat(d, ToolKind.Pickaxe, 1, 1.5f, 7.5f, 1.15f, "stone"); break;
                case M.Ore: Mat(d, ToolKind.Pickaxe, 2, 3f, 15f, 1.15f, "stone"); break;
                case M.Metal: Mat(d, ToolKind.Pickaxe, 2, 5f, 25f, 1.9f, "metal"); break;
                // Hard is the only material that marks blocks explosion-proof by itself. Later
                // code sets the flag on other blocks one at a time.
                case M.Hard: Mat(d, ToolKind.Pickaxe, 4, 50f, 250f, 9.4f, "stone"); d.ExplosionProof = true; break;
                case M.Dirt: Mat(d, ToolKind.Shovel, 0, 0.5f, 0.75f, 0.4f, "gravel"); break;
                // Sand-type blocks get Gravity, so gravel and both sands share it.
                case M.Sand: Mat(d, ToolKind.Shovel, 0, 0.5f, 0.75f, 0.4f, "sand"); d.Gravity = true; break;
                case M.Wood: Mat(d, ToolKind.Axe, 0, 2f, 3f, 1.5f, "wood"); d.Flammable = true; break;
                case M.Leaves: Mat(d, ToolKind.Hoe, 0, 0.2f, 0.35f, 0.1f, "grass"); d.Flammable = true; d.Render = RenderKind.Cutout; break;
                // Plants take no tool, have hardness 0, are drawn cut out and cannot be pushed.
                // Torches, the redstone torch, dust and TNT use this material too.
                case M.Plant: Mat(d, ToolKind.None, 0, 0f, 0.05f, 0.05f, "grass"); d.Render = RenderKind.Cutout; d.Pushable = false; break;
                // Glass drops nothing by default. Ice, packed ice, blue ice, tinted glass,
                // glowstone and the redstone lamp are all glass material, and several of them
                // switch DropsNothing back off.
                case M.Glass: Mat(d, ToolKind.None, 0, 0.3f, 0.45f, 0.45f, "glass"); d.Render = RenderKind.Cutout; d.DropsNothing = true; break;
                case M.Wool: Mat(d, ToolKind.Shears, 0, 0.8f, 1.2f, 0.3f, "cloth"); d.Flammable = true; break;
                case M.Soft: Mat(d, ToolKind.None, 0, 0.5f, 0.75f, 0.75f, "stone"); break;
                // Tech blocks have no item, drop nothing and cannot be pushed. The fluids, fire,
                // soul fire, the portal and bedrock use this material.
                case M.Tech: Mat(d, ToolKind.None, 0, 0f, 0.05f, 0.05f, "stone"); d.NoItem = true; d.DropsNothing = true; d.Pushable = false; d.Render = RenderKind.Cutout; break;
            }
            // Runs after the material switch, so every shape other than a full block, stairs or
            // slab ends up Cutout whatever its material. For example, glass_pane (Pane) is Cutout.
            // Translucent water and the Opaque overrides are set by callers after Add returns.
            if (shape != BlockShape.Solid && shape != BlockShape.Stairs && shape != BlockShape.Slab) d.Render = RenderKind.Cutout;
            return Register(d);
        }

        static void Mat(BlockDef d, ToolKind tool, int tier, float hardness, float hand, float pick, string sound)
        {
            // Only these six fields are written. Flags such as Flammable, Render or Gravity keep
            // whatever the material case or the caller gives them.
            d.Tool = tool; d.HarvestTier = tier; d.Hardness = hardness; d.HandTime = hand; d.PickTime = pick; d.Sound = sound;
        }

        static BlockDef Light(BlockDef d, float intensity, float range)
        {
            // Returns the same block so that it can wrap an Add call, as in Light(Add(...), 3000f,
            // 15f).
            d.LightIntensity = intensity; d.LightRange = range; return d;
        }

        /// <summary>A stone and the stairs, slabs, walls and fences it makes ("stone_bricks" gives "stone_brick_stairs").</summary>
        static BlockDef Family(string key, M m, string stem, params BlockShape[] shapes)
        {
            // Reuses a base block that is already registered, as with "stone", "cobblestone" and
            // "cobbled_deepslate". In that case no id is spent on the base and only the shapes are
            // added. Otherwise the base is added with material m.
            var b = Get(key) ?? Add(key, m);
            foreach (var s in shapes)
            {
                // The shaped key is the stem, an underscore and the shape name in lower case. For
                // example, stem "stone_brick" with Stairs gives "stone_brick_stairs", and with
                // Wall it gives "stone_brick_wall".
                string res = stem + "_" + (s == BlockShape.Fence ? "fence" : s.ToString().ToLowerInvariant());
                // An existing shaped block is reused as well. A new one first gets the base key as
                // its provisional texture, and the next line then replaces it.
                var d = Get(res) ?? Add(res, m, s, tile: key);
                // Copies the base block's side, top and bottom as they are right now. Textures set
                // on the base after Family returns, as for quartz_block, do not reach its shapes.
                // Front falls back to side.
                Tiles(d, b.TileSide, b.TileTop, b.TileBottom);
                families.Add((key, res, s));
            }
            return b;
        }

        /// <summary>
        /// Adds up to eighteen blocks for one wood in a fixed order: four axis blocks, planks,
        /// eight shapes, leaves, sapling, sign, hanging sign and shelf. It is seventeen when the
        /// leaves already exist. The main blocks are kept on a WoodKind, which is appended to
        /// woods. The planks, sapling and leaves arguments replace the default keys.
        /// </summary>
        static WoodKind AddWood(string key, bool nether = false, string planks = null, string sapling = null, string leaves = null)
        {
            // For example, "crimson" gives "crimson_stem" and "crimson_hyphae", and "oak" gives
            // "oak_log" and "oak_wood".
            string log = nether ? key + "_stem" : key + "_log", wood = nether ? key + "_hyphae" : key + "_wood";
            var w = new WoodKind { Key = key, Name = Title(key), Nether = nether };
            // The log shows its own key on the sides and "<log>_top" on the top and, through the
            // fallback in Tiles, on the bottom.
            w.Log = Add(log, M.Wood); Tiles(w.Log, log, log + "_top");
            // The wood block shows the log's side texture on every face.
            w.Wood = Add(wood, M.Wood, tile: log);
            w.StrippedLog = Add("stripped_" + log, M.Wood); Tiles(w.StrippedLog, "stripped_" + log, "stripped_" + log + "_top");
            w.StrippedWood = Add("stripped_" + wood, M.Wood, tile: "stripped_" + log);
            // The texture name is always key + "_planks", even when the block key is replaced.
            // Dark oak's block is "dark_planks", but its texture and the textures of its shapes
            // are "dark_oak_planks".
            string pt = key + "_planks";
            w.Planks = Add(planks ?? pt, M.Wood, tile: pt);
            w.Stairs = Add(key + "_stairs", M.Wood, BlockShape.Stairs, tile: pt);
            w.Slab = Add(key + "_slab", M.Wood, BlockShape.Slab, tile: pt);
            w.Fence = Add(key + "_fence", M.Wood, BlockShape.Fence, tile: pt);
            w.Gate = Add(key + "_fence_gate", M.Wood, BlockShape.Gate, tile: pt);
            // The door is textured from "<key>_door_bottom". The trapdoor takes its own key.
            w.Door = Add(key + "_door", M.Wood, BlockShape.Door, tile: key + "_door_bottom");
            w.Trapdoor = Add(key + "_trapdoor", M.Wood, BlockShape.Trapdoor);
            w.Button = Add(key + "_button", M.Wood, BlockShape.Button, tile: pt);
            w.Plate = Add(key + "_pressure_plate", M.Wood, BlockShape.Plate, tile: pt);
            // Only the button and the pressure plate of each wood count as redstone components.
            foreach (var b in new[] { w.Button, w.Plate }) b.IsRedstoneComponent = true;
            // Get(null) is null, so with no leaves argument a new "<key>_leaves" is always added.
            // A key that already exists, such as "nether_wart_block" for crimson, is reused
            // unchanged and adds nothing. Oak's "leaves" block is textured "oak_leaves", and new
            // nether leaves take Wood material.
            w.Leaves = Get(leaves) ?? Add(leaves ?? key + "_leaves", nether ? M.Wood : M.Leaves, tile: leaves == "leaves" ? "oak_leaves" : null);
            w.Sapling = Add(sapling ?? key + "_sapling", M.Plant, BlockShape.Sapling);
            // The sign, the hanging sign and the shelf are not stored on the WoodKind and are
            // found only by key. The hanging sign uses the stripped log texture.
            Add(key + "_sign", M.Wood, BlockShape.Sign, tile: pt);
            Add(key + "_hanging_sign", M.Wood, BlockShape.HangingSign, tile: "stripped_" + log);
            Add(key + "_shelf", M.Wood, BlockShape.WoodShelf, tile: pt);
            // Only the axis blocks, planks, stairs and slab become non-flammable for nether woods.
            // Fence, gate, door, trapdoor, button, plate, sapling, signs and shelf keep Flammable
            // from Wood material.
            if (nether) foreach (var d in new[] { w.Log, w.Wood, w.StrippedLog, w.StrippedWood, w.Planks, w.Stairs, w.Slab }) d.Flammable = false;
            woods.Add(w);
            return w;
        }

        /// <summary>
        /// Adds the block as Ore material (pickaxe, tier 2), then sets the given tier and the block
        /// the ore sits in. The scrap fields are written only when scrap is given, so min and max
        /// count for nothing otherwise. For example, "gold_ore" gets a scrap value range of 16 to
        /// 30.
        /// </summary>
        static BlockDef Ore(string key, int tier, BlockDef baseStone, string scrap = null, int min = 0, int max = 0)
        {
            var d = Add(key, M.Ore);
            d.HarvestTier = tier; d.OreBase = baseStone;
            if (scrap != null) { d.ScrapName = scrap; d.ScrapValueMin = min; d.ScrapValueMax = max; }
            return d;
        }

        /// <summary>
        /// Runs once, before any member is first used. Each Add takes the next id, so moving,
        /// inserting or removing a registration here changes the id of every block registered after
        /// it. Lookups made inside this constructor (Get, the reuse in Family, the leaves in
        /// AddWood) find only blocks added above them.
        /// </summary>
        static Blocks()
        {
            // ground and stone
            Stone = Add("stone", M.Stone);
            // Stone's DropAs can be set only after Cobblestone exists. The same pattern is used
            // for Deepslate, Grass, the path and Farmland.
            Cobblestone = Add("cobblestone", M.Stone);
            Stone.DropAs = Cobblestone;
            // Deepslate keeps the Stone material's tool, tier and hardness but replaces both break
            // times.
            Deepslate = Add("deepslate", M.Stone); Deepslate.HandTime = 15f; Deepslate.PickTime = 2.25f;
            var cobbledDeepslate = Add("cobbled_deepslate", M.Stone);
            Deepslate.DropAs = cobbledDeepslate;
            Dirt = Add("dirt", M.Dirt);
            // Grass uses Dirt material but gets its own side and top textures and the plain dirt
            // texture underneath.
            Grass = Add("grass", M.Dirt, name: "Grass Block"); Tiles(Grass, "grass_block_side", "grass_block_top", "dirt");
            Grass.DropAs = Dirt; Grass.Sound = "grass";
            // Podzol and mycelium get their split side and top textures from the texture pass at
            // the end of the constructor.
            Add("coarse_dirt", M.Dirt); Add("rooted_dirt", M.Dirt); Add("podzol", M.Dirt); Add("mycelium", M.Dirt);
            var path = Add("dirt_path", M.Dirt, BlockShape.Path); path.DropAs = Dirt;
            Farmland = Add("farmland", M.Dirt, BlockShape.Farmland); Farmland.DropAs = Dirt;
            Mud = Add("mud", M.Dirt);
            // Gravel keeps the falling behaviour from Sand material and adds a chance drop of
            // "flint" with ChanceDrop 0.1.
            Gravel = Add("gravel", M.Sand); Gravel.ChanceDropKey = "flint"; Gravel.ChanceDrop = 0.1f; Gravel.Sound = "gravel";
            Sand = Add("sand", M.Sand); Add("red_sand", M.Sand);
            Add("clay", M.Dirt);
            // Ice stays on Glass material's "drops nothing" but is broken with a pickaxe and drawn
            // translucent.
            Ice = Add("ice", M.Glass); Ice.Tool = ToolKind.Pickaxe; Ice.Render = RenderKind.Translucent;
            // Packed ice and blue ice undo the Glass default and drop themselves.
            Add("packed_ice", M.Glass).DropsNothing = false; Add("blue_ice", M.Glass).DropsNothing = false;
            // The full block uses key "snow_block" because "snow" is the layer below. DropMin
            // equals DropMax, so it always drops 4 snowballs.
            Snow = Add("snow_block", M.Dirt, name: "Snow Block", tile: "snow"); Snow.DropKey = "snowball"; Snow.DropMin = Snow.DropMax = 4; Snow.Sound = "snow";
            SnowLayer = Add("snow", M.Dirt, BlockShape.Layer); SnowLayer.DropKey = "snowball"; SnowLayer.Sound = "snow"; SnowLayer.HandTime = 0.15f;
            Obsidian = Add("obsidian", M.Hard);
            Add("crying_obsidian", M.Hard);
            // Bedrock combines the Tech flags with Unbreakable.
            Add("bedrock", M.Tech).Unbreakable = true;
            Calcite = Add("calcite", M.Stone);
            Add("tuff", M.Stone);
            Add("dripstone_block", M.Stone);
            SmoothBasalt = Add("smooth_basalt", M.Stone);
            // Each of the three stones adds a base with stairs, slab and wall, plus a polished
            // base with stairs and slab: eight ids per stone.
            foreach (var s in new[] { "granite", "diorite", "andesite" })
            {
                Family(s, M.Stone, s, BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
                Family("polished_" + s, M.Stone, "polished_" + s, BlockShape.Stairs, BlockShape.Slab);
            }
            // Stone already exists, so only stone_stairs and stone_slab are added here.
            Family("stone", M.Stone, "stone", BlockShape.Stairs, BlockShape.Slab);
            Family("smooth_stone", M.Stone, "smooth_stone", BlockShape.Slab);
            Family("cobblestone", M.Stone, "cobblestone", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Family("mossy_cobblestone", M.Stone, "mossy_cobblestone", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            // The base key is plural ("stone_bricks") while the stem is singular, which gives
            // "stone_brick_stairs".
            StoneBricks = Family("stone_bricks", M.Stone, "stone_brick", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Family("mossy_stone_bricks", M.Stone, "mossy_stone_brick", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Add("cracked_stone_bricks", M.Stone); Add("chiseled_stone_bricks", M.Stone);
            Family("bricks", M.Stone, "brick", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Family("sandstone", M.Stone, "sandstone", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Family("red_sandstone", M.Stone, "red_sandstone", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            // These are full blocks with no shapes. The smooth ones are retextured in the final
            // texture pass.
            foreach (var s in new[] { "cut_sandstone", "cut_red_sandstone", "chiseled_sandstone", "chiseled_red_sandstone",
                "smooth_sandstone", "smooth_red_sandstone" }) Add(s, M.Stone);
            Family("cobbled_deepslate", M.Stone, "cobbled_deepslate", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Family("polished_deepslate", M.Stone, "polished_deepslate", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Family("deepslate_bricks", M.Stone, "deepslate_brick", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Family("deepslate_tiles", M.Stone, "deepslate_tile", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            foreach (var s in new[] { "chiseled_deepslate", "cracked_deepslate_bricks", "cracked_deepslate_tiles" }) Add(s, M.Stone);
            // The base's side and top textures are set only after Family has already copied the
            // earlier ones to quartz_stairs and quartz_slab.
            var quartz = Family("quartz_block", M.Stone, "quartz", BlockShape.Stairs, BlockShape.Slab);
            Tiles(quartz, "quartz_block_side", "quartz_block_top");
            foreach (var s in new[] { "chiseled_quartz_block", "quartz_bricks", "smooth_quartz" }) Add(s, M.Stone);
            // quartz_pillar is counted as a pillar by key in IsPillar.
            var pillar = Add("quartz_pillar", M.Stone); Tiles(pillar, "quartz_pillar", "quartz_pillar_top");
            Family("mud_bricks", M.Stone, "mud_brick", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Add("packed_mud", M.Dirt);
            Family("resin_bricks", M.Stone, "resin_brick", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Add("chiseled_resin_bricks", M.Stone);
            Add("resin_block", M.Soft);
            // The clump is a flat Plant-material block that keeps the face it was placed on.
            ResinClump = Add("resin_clump", M.Plant, BlockShape.Cross); ResinClump.Directional = true;

            // ores (the ones the company pays for come out as scrap)
            Ore("coal_ore", 1, Stone); Ore("deepslate_coal_ore", 1, Deepslate);
            // Ores with no scrap name carry no scrap value. Coal needs tier 1, copper and lapis
            // tier 2, and redstone tier 3.
            CopperOre = Ore("copper_ore", 2, Stone); Ore("deepslate_copper_ore", 2, Deepslate);
            Ore("lapis_ore", 2, Stone); Ore("deepslate_lapis_ore", 2, Deepslate);
            Ore("redstone_ore", 3, Stone); Ore("deepslate_redstone_ore", 3, Deepslate);
            // Each deepslate twin has a slightly higher scrap range than its stone ore, for
            // example iron at 8 to 16 and deepslate iron at 10 to 18.
            Ore("iron_ore", 2, Stone, "Iron Ore", 8, 16); Ore("deepslate_iron_ore", 2, Deepslate, "Deepslate Iron Ore", 10, 18);
            Ore("gold_ore", 3, Stone, "Gold Ore", 16, 30); Ore("deepslate_gold_ore", 3, Deepslate, "Deepslate Gold Ore", 18, 34);
            Ore("diamond_ore", 3, Stone, "Diamond Ore", 40, 70); Ore("deepslate_diamond_ore", 3, Deepslate, "Deepslate Diamond Ore", 45, 80);
            Ore("emerald_ore", 3, Stone, "Emerald Ore", 35, 60); Ore("deepslate_emerald_ore", 3, Deepslate, "Deepslate Emerald Ore", 40, 66);
            Add("raw_iron_block", M.Stone); Add("raw_copper_block", M.Stone); Add("raw_gold_block", M.Stone);

            // metal and mineral blocks
            IronBlock = Add("iron_block", M.Metal);
            // Metal material sets tier 2. Gold, diamond and emerald blocks raise it to 3.
            GoldBlock = Add("gold_block", M.Metal); GoldBlock.HarvestTier = 3;
            Add("diamond_block", M.Metal).HarvestTier = 3;
            Add("emerald_block", M.Metal).HarvestTier = 3;
            // Netherite takes Hard material, so it needs tier 4 and is explosion-proof.
            Add("netherite_block", M.Hard);
            Add("coal_block", M.Stone).Flammable = true;
            Add("lapis_block", M.Stone);
            var rsBlock = Add("redstone_block", M.Metal); rsBlock.IsRedstoneComponent = true;
            AmethystBlock = Add("amethyst_block", M.Stone); AmethystBlock.Sound = "amethyst";
            // Budding amethyst is the only full amethyst block that cannot be pushed.
            BuddingAmethyst = Add("budding_amethyst", M.Stone); BuddingAmethyst.Sound = "amethyst"; BuddingAmethyst.Pushable = false;
            SmallAmethystBud = Add("small_amethyst_bud", M.Stone, BlockShape.Cluster);
            MediumAmethystBud = Add("medium_amethyst_bud", M.Stone, BlockShape.Cluster);
            LargeAmethystBud = Add("large_amethyst_bud", M.Stone, BlockShape.Cluster);
            AmethystCluster = Add("amethyst_cluster", M.Stone, BlockShape.Cluster);
            foreach (var b in new[] { SmallAmethystBud, MediumAmethystBud, LargeAmethystBud, AmethystCluster })
            { b.Directional = true; b.Sound = "amethyst"; b.Pushable = false; b.HandTime = b.PickTime = 0.5f; }
            // Only the full cluster gives light.
            Light(AmethystCluster, 500f, 5f);
            // Glowstone starts as Glass material (cut out, no drops). The next lines turn drops
            // back on, set it to drop 2 to 4 "glowstone_dust" and draw it opaque.
            Glowstone = Light(Add("glowstone", M.Glass), 4000f, 15f); Glowstone.DropsNothing = false;
            Glowstone.DropKey = "glowstone_dust"; Glowstone.DropMin = 2; Glowstone.DropMax = 4; Glowstone.Render = RenderKind.Opaque;
            // Only the intensity is set for the sea lantern. LightRange keeps its default.
            Add("sea_lantern", M.Glass).LightIntensity = 4000f;
            Add("glass", M.Glass); Add("tinted_glass", M.Glass).DropsNothing = false;
            Add("glass_pane", M.Glass, BlockShape.Pane, tile: "glass");
            Add("iron_bars", M.Metal, BlockShape.Pane);
            Add("iron_chain", M.Metal, BlockShape.Chain);

            // the Nether
            Netherrack = Add("netherrack", M.Stone); Netherrack.HandTime = 2f; Netherrack.PickTime = 0.3f;
            // Nether bricks are the only family given a Fence, which produces
            // "nether_brick_fence".
            NetherBricks = Family("nether_bricks", M.Stone, "nether_brick", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall, BlockShape.Fence);
            Family("red_nether_bricks", M.Stone, "red_nether_brick", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Add("cracked_nether_bricks", M.Stone); Add("chiseled_nether_bricks", M.Stone);
            SoulSand = Add("soul_sand", M.Dirt); SoulSand.Sound = "sand";
            SoulSoil = Add("soul_soil", M.Dirt);
            // The key and texture are "magma", and the display name is "Magma Block".
            Magma = Light(Add("magma", M.Stone, name: "Magma Block", tile: "magma"), 300f, 3f);
            Basalt = Add("basalt", M.Stone); Tiles(Basalt, "basalt_side", "basalt_top");
            var polBasalt = Add("polished_basalt", M.Stone); Tiles(polBasalt, "polished_basalt_side", "polished_basalt_top");
            Blackstone = Family("blackstone", M.Stone, "blackstone", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Family("polished_blackstone", M.Stone, "polished_blackstone", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            PolishedBlackstoneBricks = Family("polished_blackstone_bricks", M.Stone, "polished_blackstone_brick", BlockShape.Stairs, BlockShape.Slab, BlockShape.Wall);
            Add("cracked_polished_blackstone_bricks", M.Stone); Add("chiseled_polished_blackstone", M.Stone);
            GildedBlackstone = Add("gilded_blackstone", M.Stone);
            BoneBlock = Add("bone_block", M.Stone); Tiles(BoneBlock, "bone_block_side", "bone_block_top");
            // Nylium shows its own key on top, "<key>_side" on the sides and netherrack
            // underneath, and drops Netherrack. The same holds for warped nylium on the next line.
            CrimsonNylium = Add("crimson_nylium", M.Stone); Tiles(CrimsonNylium, "crimson_nylium_side", "crimson_nylium", "netherrack"); CrimsonNylium.DropAs = Netherrack;
            WarpedNylium = Add("warped_nylium", M.Stone); Tiles(WarpedNylium, "warped_nylium_side", "warped_nylium", "netherrack"); WarpedNylium.DropAs = Netherrack;
            // Nether ores set DropKey, so they drop an item ("quartz", "gold_nugget") instead of
            // themselves.
            NetherQuartzOre = Ore("nether_quartz_ore", 1, Netherrack); NetherQuartzOre.DropKey = "quartz";
            Ore("nether_gold_ore", 1, Netherrack).DropKey = "gold_nugget";
            // Ancient debris has the highest tier and scrap range. The next line replaces its
            // break times and makes it explosion-proof even though Ore material alone would not.
            AncientDebris = Ore("ancient_debris", 4, Netherrack, "Ancient Debris", 90, 140);
            AncientDebris.HandTime = 150f; AncientDebris.PickTime = 6f; AncientDebris.ExplosionProof = true;
            Tiles(AncientDebris, "ancient_debris_side", "ancient_debris_top");
            // Leaves material gives shroomlight the hoe and flammability. Render is then set back
            // to Opaque.
            Shroomlight = Light(Add("shroomlight", M.Leaves), 4000f, 15f); Shroomlight.Render = RenderKind.Opaque;

            // wood
            Oak = AddWood("oak", leaves: "leaves");
            // The Log and Planks fields are the oak blocks.
            Log = Oak.Log; Planks = Oak.Planks;
            AddWood("spruce"); AddWood("birch"); AddWood("jungle"); AddWood("acacia");
            // Only dark oak's planks block is keyed "dark_planks". Its texture stays
            // "dark_oak_planks".
            DarkOak = AddWood("dark_oak", planks: "dark_planks");
            Mangrove = AddWood("mangrove", sapling: "mangrove_propagule");
            // Poplar's leaves key is "yellow_poplar_leaves". The red and orange variants on the
            // next line are separate blocks and are not on the WoodKind.
            AddWood("cherry"); AddWood("pale_oak"); AddWood("poplar", leaves: "yellow_poplar_leaves");
            Add("red_poplar_leaves", M.Leaves); Add("orange_poplar_leaves", M.Leaves);
            Add("azalea_leaves", M.Leaves); Add("flowering_azalea_leaves", M.Leaves);
            // The store sells the logs of the three woods the moons don't give and the saplings of the trees that grow.
            foreach (var w in new[] { Get("birch_log"), DarkOak.Log, Mangrove.Log }) { w.ShopPrice = 20; w.ShopStack = 16; }
            // Get("birch_log") and Get("birch_sapling") find blocks only because AddWood("birch")
            // ran above. Moving these lines earlier would leave them null and throw.
            foreach (var w in new[] { Oak.Sapling, Get("birch_sapling"), DarkOak.Sapling, Mangrove.Sapling }) { w.ShopPrice = 15; w.ShopStack = 4; }
            NetherWartBlock = Add("nether_wart_block", M.Wood); WarpedWartBlock = Add("warped_wart_block", M.Wood);
            // Both wart blocks are registered and made non-flammable before the crimson and warped
            // calls, which then reuse them as leaves instead of adding new ones.
            NetherWartBlock.Flammable = WarpedWartBlock.Flammable = false;
            AddWood("crimson", true, sapling: "crimson_fungus", leaves: "nether_wart_block");
            AddWood("warped", true, sapling: "warped_fungus", leaves: "warped_wart_block");
            // AddWood puts stems only on the WoodKind, so the two static fields are looked up by
            // key.
            CrimsonStem = Get("crimson_stem"); WarpedStem = Get("warped_stem");
            MangroveRoots = Add("mangrove_roots", M.Wood); MangroveRoots.Render = RenderKind.Cutout;
            MuddyMangroveRoots = Add("muddy_mangrove_roots", M.Dirt);
            // Bookshelves drop exactly three "book" items, since DropMin equals DropMax.
            Add("bookshelf", M.Wood).DropKey = "book"; Get("bookshelf").DropMin = Get("bookshelf").DropMax = 3;
            Add("crafting_table", M.Wood, BlockShape.Table);
            Add("barrel", M.Wood);
            Add("ladder", M.Wood, BlockShape.Ladder).Directional = true;
            // Scaffolding shares the Ladder shape but takes Plant material: no tool, instant
            // break, not pushable.
            Add("scaffolding", M.Plant, BlockShape.Ladder);

            // plants
            Vine = Add("vine", M.Plant, BlockShape.Ladder); Vine.Directional = true; Vine.Flammable = true; Vine.DropsNothing = true;
            // Vine, short grass and tall grass are given Flammable here because Plant material
            // does not set it.
            ShortGrass = Add("short_grass", M.Plant, BlockShape.Plant); ShortGrass.Flammable = true;
            TallGrass = Add("tall_grass", M.Plant, BlockShape.Plant); TallGrass.Flammable = true;
            foreach (var p in new[] { "fern", "large_fern", "dead_bush", "bush", "red_shrub", "short_dry_grass", "tall_dry_grass" })
                Add(p, M.Plant, BlockShape.Plant).Flammable = true;
            // Every key in Dyes.Flowers becomes a flammable Plant-shaped block.
            foreach (var f in Dyes.Flowers) Add(f, M.Plant, BlockShape.Plant).Flammable = true;
            // The Get check skips any key already registered, for example by Dyes.Flowers, so a
            // repeat neither takes a second id nor replaces the earlier block.
            foreach (var f in new[] { "wither_rose", "torchflower", "sunflower", "lilac", "rose_bush", "peony", "pink_petals",
                "wildflowers", "open_eyeblossom", "closed_eyeblossom", "cactus_flower", "golden_dandelion", "firefly_bush",
                "spore_blossom", "glow_lichen", "hanging_roots", "leaf_litter", "pitcher_plant", "small_dripleaf", "big_dripleaf",
                "crimson_roots", "warped_roots", "nether_sprouts", "weeping_vines", "twisting_vines", "lily_pad", "seagrass",
                "sea_pickle", "kelp", "pale_hanging_moss", "cave_vines" })
                if (Get(f) == null) Add(f, M.Plant, BlockShape.Plant).Flammable = true;
            Add("brown_mushroom", M.Plant, BlockShape.Plant); Add("red_mushroom", M.Plant, BlockShape.Plant);
            Add("shelf_mushroom", M.Plant, BlockShape.Plant);
            // Mushroom blocks and stems take Wood material, so they are broken with an axe and
            // burn.
            Add("brown_mushroom_block", M.Wood); Add("red_mushroom_block", M.Wood); Add("mushroom_stem", M.Wood);
            Add("sugar_cane", M.Plant, BlockShape.Cane);
            // Cactus is a Cane-shaped plant with the cloth sound.
            var cactus = Add("cactus", M.Plant, BlockShape.Cane); cactus.Sound = "cloth";
            Add("sweet_berry_bush", M.Plant, BlockShape.Crop).DropKey = "sweet_berries";
            Add("azalea", M.Plant, BlockShape.Plant); Add("flowering_azalea", M.Plant, BlockShape.Plant);
            // Each crop is a Crop-shaped block with no item of its own. Breaking it yields its
            // paired key, for example "wheat_crop" gives "wheat".
            foreach (var (crop, drop) in new[] { ("wheat_crop", "wheat"), ("carrot_crop", "carrot"), ("potato_crop", "potato"),
                ("beetroot_crop", "beetroot"), ("nether_wart_crop", "nether_wart"), ("melon_stem", "melon_seeds"), ("pumpkin_stem", "pumpkin_seeds") })
            {
                var c = Add(crop, M.Plant, BlockShape.Crop); c.DropKey = drop; c.NoItem = true;
            }
            CarrotCrop = Get("carrot_crop");
            Add("moss_block", M.Dirt); Add("moss_carpet", M.Plant, BlockShape.Carpet);
            Add("pale_moss_block", M.Dirt); Add("pale_moss_carpet", M.Plant, BlockShape.Carpet);
            // Melons drop 3 to 7 "melon_slice". They are Wood material but made non-flammable.
            var melon = Add("melon", M.Wood); melon.DropKey = "melon_slice"; melon.DropMin = 3; melon.DropMax = 7; melon.Flammable = false;
            var pumpkin = Add("pumpkin", M.Wood); Tiles(pumpkin, "pumpkin_side", "pumpkin_top"); pumpkin.Flammable = false;
            // The carved face is on front only. Side, top and bottom stay pumpkin.
            CarvedPumpkin = Add("carved_pumpkin", M.Wood); Tiles(CarvedPumpkin, "pumpkin_side", "pumpkin_top", front: "carved_pumpkin");
            JackOLantern = Light(Add("jack_o_lantern", M.Wood), 3000f, 15f); Tiles(JackOLantern, "pumpkin_side", "pumpkin_top", front: "jack_o_lantern");
            // All three pumpkins face only horizontally and do not burn.
            foreach (var b in new[] { pumpkin, CarvedPumpkin, JackOLantern }) { b.Directional = true; b.FacingIncludesVertical = false; b.Flammable = false; }
            // Hay uses Leaves material for the hoe, the break times and flammability, but is drawn
            // opaque.
            var hay = Add("hay_block", M.Leaves); Tiles(hay, "hay_block_side", "hay_block_top"); hay.Render = RenderKind.Opaque;
            Add("honeycomb_block", M.Soft);
            Honey = Add("honey_block", M.Soft); Honey.Sound = "slime"; Honey.Render = RenderKind.Translucent;
            Add("slime", M.Soft, name: "Slime Block", tile: "slime_block").Sound = "slime";
            Add("sponge", M.Soft); Add("dried_kelp_block", M.Leaves).Render = RenderKind.Opaque;
            // Cobweb is a Plant-material block broken with a sword.
            Add("cobweb", M.Plant, BlockShape.Plant).Tool = ToolKind.Sword;

            // colours
            foreach (var c in Dyes.Colors)
            {
                // Each colour adds nine blocks in this order: wool, carpet, bed, banner, concrete,
                // terracotta, stained glass, pane and shulker box. Wool, carpet and banner share
                // the "<colour>_wool" texture.
                Add(Dyes.Wool(c), M.Wool, name: Title(c) + " Wool", tile: c + "_wool");
                Add(c + "_carpet", M.Wool, BlockShape.Carpet, tile: c + "_wool");
                Add(c + "_bed", M.Wool, BlockShape.Bed).Directional = true;
                Add(c + "_banner", M.Wood, BlockShape.Banner, tile: c + "_wool").Directional = true;
                Add(c + "_concrete", M.Stone); Add(c + "_terracotta", M.Stone);
                Add(c + "_stained_glass", M.Glass); Add(c + "_stained_glass_pane", M.Glass, BlockShape.Pane, tile: c + "_stained_glass");
                // Coloured shulker boxes share the "shulker_box" texture. IsChest matches them by
                // their key suffix.
                Add(c + "_shulker_box", M.Stone, tile: "shulker_box");
            }
            Add("terracotta", M.Stone); Add("shulker_box", M.Stone);
            OminousBanner = Add("ominous_banner", M.Wood, BlockShape.Banner, tile: "white_wool"); OminousBanner.Directional = true;

            // fluids, fire and portals
            Water = Add("water", M.Tech, BlockShape.Water); Water.Render = RenderKind.Translucent;
            // Lava keeps the Cutout render that Add gives non-solid shapes. Water is switched to
            // Translucent on the line above.
            Lava = Light(Add("lava", M.Tech, BlockShape.Lava, tile: "lava_still"), 3000f, 15f);
            // Only the top and side are renamed. Bottom and front keep the "water" texture that
            // Add gave them.
            Water.TileTop = "water_still"; Water.TileSide = "water_flow";
            Fire = Light(Add("fire", M.Tech, BlockShape.Fire, tile: "fire_0"), 3000f, 15f);
            // Soul fire is dimmer and shorter-ranged than fire and has its own colour.
            SoulFire = Light(Add("soul_fire", M.Tech, BlockShape.Fire, tile: "soul_fire_0"), 2000f, 10f);
            SoulFire.LightColor = new Color(0.45f, 0.85f, 1f);
            NetherPortal = Light(Add("nether_portal", M.Tech, BlockShape.Portal), 1500f, 11f);
            NetherPortal.LightColor = new Color(0.6f, 0.3f, 1f);
            // Only water and lava become explosion-proof. Fire, soul fire and the portal are set
            // to false explicitly.
            foreach (var b in new[] { Water, Lava, Fire, SoulFire, NetherPortal }) b.ExplosionProof = b == Water || b == Lava;

            // light
            Torch = Light(Add("torch", M.Plant, BlockShape.Torch), 2500f, 14f); Torch.Directional = true;
            // Color is a struct, so the soul torch gets its own copy of soul fire's colour, and
            // the soul lantern below does too.
            Light(Add("soul_torch", M.Plant, BlockShape.Torch), 1800f, 10f).LightColor = SoulFire.LightColor;
            Light(Add("lantern", M.Metal, BlockShape.Lantern), 3000f, 15f);
            Light(Add("soul_lantern", M.Metal, BlockShape.Lantern), 2000f, 10f).LightColor = SoulFire.LightColor;
            // Both lanterns take tier 2 from Metal material and are reset to tier 0 here.
            foreach (var b in new[] { Get("lantern"), Get("soul_lantern") }) b.HarvestTier = 0;

            // redstone
            RedstoneTorch = Light(Add("redstone_torch", M.Plant, BlockShape.Torch), 800f, 7f);
            // The redstone torch keeps the face it was placed on, like the plain torch.
            RedstoneTorch.LightColor = new Color(1f, 0.25f, 0.15f); RedstoneTorch.Directional = true;
            RedstoneLamp = Light(Add("redstone_lamp", M.Glass), 4000f, 15f);
            // The lamp starts as Glass material, then drops itself and is drawn opaque.
            RedstoneLamp.DropsNothing = false; RedstoneLamp.Render = RenderKind.Opaque;
            // Redstone dust is a flat Carpet-shaped plant with an explicit name and the
            // "redstone_dust_dot" texture.
            var dust = Add("redstone_dust", M.Plant, BlockShape.Carpet, "Redstone Dust", "redstone_dust_dot");
            // Each part keeps its face, needs no tier and breaks in 0.5. Weighted plates are Metal
            // and the rest Stone. The plain button and plate use the "stone" texture. Repeater and
            // comparator are flat Carpet shapes, and the daylight detector is a Slab.
            foreach (var (k, shape) in new[] { ("lever", BlockShape.Button), ("button", BlockShape.Button), ("pressure_plate", BlockShape.Plate),
                ("light_weighted_pressure_plate", BlockShape.Plate), ("heavy_weighted_pressure_plate", BlockShape.Plate),
                ("repeater", BlockShape.Carpet), ("comparator", BlockShape.Carpet), ("tripwire_hook", BlockShape.Button),
                ("daylight_detector", BlockShape.Slab) })
            {
                var d = Add(k, k.Contains("weighted") ? M.Metal : M.Stone, shape, tile: k == "button" || k == "pressure_plate" ? "stone" : null);
                d.Directional = true; d.HarvestTier = 0; d.HandTime = d.PickTime = 0.5f;
            }
            // Note block and target are Wood material and have no facing. Observer and both
            // pistons are Stone material and directional.
            foreach (var k in new[] { "observer", "piston", "sticky_piston", "note_block", "target" })
                Add(k, k == "note_block" || k == "target" ? M.Wood : M.Stone).Directional = k != "note_block" && k != "target";
            // The piston head is a block with no item of its own.
            Add("piston_head", M.Stone, BlockShape.PistonHead).NoItem = true;
            TNT = Add("tnt", M.Plant); Tiles(TNT, "tnt_side", "tnt_top", "tnt_bottom"); TNT.Render = RenderKind.Opaque; TNT.Flammable = true;
            // Get(k) would be null for any key not registered above, and the assignment would then
            // throw. This list has to come after every block it names.
            foreach (var k in new[] { "lever", "button", "pressure_plate", "light_weighted_pressure_plate", "heavy_weighted_pressure_plate",
                "repeater", "comparator", "tripwire_hook", "daylight_detector", "observer", "piston", "sticky_piston", "note_block",
                "target", "redstone_torch", "redstone_lamp", "redstone_dust", "redstone_block", "tnt" })
                Get(k).IsRedstoneComponent = true;
            dust.HarvestTier = 0;

            // machines and storage
            Chest = Add("chest", M.Wood); Chest.Directional = true; Chest.FacingIncludesVertical = false;
            // Trapped, ender and copper chests are only marked Directional. Unlike the plain
            // chest, their FacingIncludesVertical is left as the definition starts.
            Add("trapped_chest", M.Wood).Directional = true;
            Add("ender_chest", M.Hard).Directional = true;
            Add("copper_chest", M.Metal).Directional = true;
            Furnace = Add("furnace", M.Stone); Furnace.Directional = true; Furnace.FacingIncludesVertical = false;
            Tiles(Furnace, "furnace_side", "furnace_top", front: "furnace_front");
            Hopper = Add("hopper", M.Metal, BlockShape.Hopper); Hopper.Directional = true;
            Dropper = Add("dropper", M.Stone); Dispenser = Add("dispenser", M.Stone); Crafter = Add("crafter", M.Stone);
            // Dropper, dispenser and crafter all keep a facing and count as redstone components.
            foreach (var b in new[] { Dropper, Dispenser, Crafter }) { b.Directional = true; b.IsRedstoneComponent = true; }
            Composter = Add("composter", M.Wood, BlockShape.Basin);
            Cauldron = Add("cauldron", M.Metal, BlockShape.Basin);
            // The brewing stand gives faint light over range 1 and needs tier 1 instead of Metal
            // material's 2.
            BrewingStand = Light(Add("brewing_stand", M.Metal, BlockShape.BrewingStand), 300f, 1f);
            BrewingStand.HarvestTier = 1;
            // The lectern faces only horizontally.
            Lectern = Add("lectern", M.Wood, BlockShape.Lectern); Lectern.Directional = true; Lectern.FacingIncludesVertical = false;
            Loom = Add("loom", M.Wood, BlockShape.Table); Loom.Directional = true;
            Jukebox = Add("jukebox", M.Wood);
            // This is the block whose last-touched slot ShelfLastSlot tracks.
            ChiseledBookshelf = Add("chiseled_bookshelf", M.Wood, BlockShape.Shelf); ChiseledBookshelf.Directional = true;
            // Hard material already makes the enchanting table explosion-proof.
            EnchantingTable = Light(Add("enchanting_table", M.Hard, BlockShape.Table), 700f, 7f);
            EnchantingTable.ExplosionProof = true;
            Add("smithing_table", M.Wood, BlockShape.Table);
            Anvil = Add("anvil", M.Metal, BlockShape.Anvil);
            ChippedAnvil = Add("chipped_anvil", M.Metal, BlockShape.Anvil);
            DamagedAnvil = Add("damaged_anvil", M.Metal, BlockShape.Anvil);
            // All anvils fall, face only horizontally and survive explosions.
            foreach (var b in new[] { Anvil, ChippedAnvil, DamagedAnvil }) { b.Gravity = true; b.Directional = true; b.FacingIncludesVertical = false; b.ExplosionProof = true; }
            // Soft material normally drops, but the decorated pot is set to drop nothing.
            DecoratedPot = Add("decorated_pot", M.Soft, BlockShape.Pot); DecoratedPot.DropsNothing = true;
            Add("flower_pot", M.Soft, BlockShape.Pot);
            Add("bell", M.Metal, BlockShape.Lantern);
            Add("iron_door", M.Metal, BlockShape.Door, tile: "iron_door_bottom"); Add("iron_trapdoor", M.Metal, BlockShape.Trapdoor);

            // rails
            Rail = Add("rail", M.Metal, BlockShape.Rail);
            // The powered rail has no static field and is fetched by key in the loop below.
            Add("powered_rail", M.Metal, BlockShape.Rail);
            DetectorRail = Add("detector_rail", M.Metal, BlockShape.Rail);
            ActivatorRail = Add("activator_rail", M.Metal, BlockShape.Rail);
            // Every rail needs no tier and breaks in 0.7. All but the plain Rail count as redstone
            // components.
            foreach (var b in new[] { Rail, Get("powered_rail"), DetectorRail, ActivatorRail })
            { b.HarvestTier = 0; b.HandTime = b.PickTime = 0.7f; b.IsRedstoneComponent = b != Rail; }

            // copper: each line ages through its four stages; every stage has a waxed twin
            foreach (var (first, stem, shape) in new[] { ("copper_block", "copper", BlockShape.Solid), ("cut_copper", "cut_copper", BlockShape.Solid),
                ("cut_copper_stairs", "cut_copper_stairs", BlockShape.Stairs), ("cut_copper_slab", "cut_copper_slab", BlockShape.Slab),
                ("chiseled_copper", "chiseled_copper", BlockShape.Solid), ("copper_grate", "copper_grate", BlockShape.Solid),
                ("copper_bulb", "copper_bulb", BlockShape.Solid), ("copper_door", "copper_door", BlockShape.Door),
                ("copper_trapdoor", "copper_trapdoor", BlockShape.Trapdoor), ("lightning_rod", "lightning_rod", BlockShape.Chain) })
            {
                // Holds the four keys of one ageing line. Stage 0 is the first key itself, and
                // stages 1 to 3 are the Copper.Stages prefix plus the stem.
                var line = new string[4];
                for (int i = 0; i < 4; i++)
                {
                    line[i] = i == 0 ? first : Copper.Stages[i] + stem;
                    // The name is the stage name plus the title of the first key or the stem.
                    // Stairs and slabs are textured from the same stage's cut_copper, and
                    // everything else from its own key.
                    var d = Add(line[i], M.Metal, shape, name: Copper.StageNames[i] + Title(i == 0 ? first : stem),
                        tile: shape == BlockShape.Stairs || shape == BlockShape.Slab ? Copper.Stages[i] + "cut_copper" : null);
                    // These lines replace Metal material's break times with the copper ones for
                    // both plain and waxed blocks.
                    d.HarvestTier = 2; d.HandTime = 15f; d.PickTime = 1.15f;
                    // Bulbs dim with age, from 4000 at stage 0 down to 800 at stage 3, always with
                    // range 15.
                    if (stem == "copper_bulb") { Light(d, new[] { 4000f, 3000f, 1800f, 800f }[i], 15f); d.IsRedstoneComponent = true; }
                    if (stem == "copper_grate") d.Render = RenderKind.Cutout;
                    // The waxed twin is added right after each stage, so plain and waxed ids
                    // alternate. Passing only TileSide gives every face of the twin that one
                    // texture.
                    var waxed = Add("waxed_" + line[i], M.Metal, shape, name: "Waxed " + d.Name, tile: d.TileSide);
                    waxed.HarvestTier = 2; waxed.HandTime = 15f; waxed.PickTime = 1.15f;
                    // Light and the redstone flag are copied from the plain stage. A bulb's waxed
                    // twin therefore lights at the same strength.
                    waxed.LightIntensity = d.LightIntensity; waxed.LightRange = d.LightRange; waxed.IsRedstoneComponent = d.IsRedstoneComponent;
                    // Each stage key is paired with its waxed key in Copper, except for the rod.
                    if (stem != "lightning_rod") Copper.AddWaxed(line[i], waxed.Key);
                }
                // The rod is only ever the plain lightning_rod, the one Copper sends strikes to: it neither ages nor takes wax.
                if (stem != "lightning_rod") Copper.AddLine(line);
            }
            // Stage 0 of the rod line keeps the plain "lightning_rod" key, so this field is the
            // unaged, unwaxed rod.
            LightningRod = Get("lightning_rod");

            // the ship's own hull, cut out of the roof
            ShipPlating = Add("ship_plating", M.Metal, name: "Ship Plating", tile: "iron_block");

            // texture names that differ from the key: (key, side, top, bottom, front)
            foreach (var (k, side, top, bottom, front) in new (string, string, string, string, string)[] {
                ("hopper", "hopper_outside", "hopper_top", null, null), ("composter", "composter_side", "composter_top", "composter_bottom", null),
                ("cauldron", "cauldron_side", "cauldron_top", "cauldron_bottom", null), ("lectern", "lectern_sides", "lectern_top", "oak_planks", "lectern_front"),
                ("loom", "loom_side", "loom_top", "loom_bottom", "loom_front"), ("jukebox", "jukebox_side", "jukebox_top", null, null),
                ("crafting_table", "crafting_table_side", "crafting_table_top", "oak_planks", "crafting_table_front"),
                ("chest", "oak_planks", null, null, null), ("trapped_chest", "oak_planks", null, null, null), ("barrel", "barrel_side", "barrel_top", "barrel_bottom", null),
                ("dispenser", "furnace_side", "furnace_top", null, "dispenser_front"), ("dropper", "furnace_side", "furnace_top", null, "dropper_front"),
                ("crafter", "crafter_east", "crafter_top", "crafter_bottom", "crafter_north"), ("bookshelf", "bookshelf", "oak_planks", null, null),
                ("chiseled_bookshelf", "chiseled_bookshelf_side", "chiseled_bookshelf_top", null, "chiseled_bookshelf_empty"),
                ("enchanting_table", "enchanting_table_side", "enchanting_table_top", "enchanting_table_bottom", null),
                ("smithing_table", "smithing_table_side", "smithing_table_top", "smithing_table_bottom", "smithing_table_front"),
                ("anvil", "anvil", "anvil_top", null, null), ("chipped_anvil", "anvil", "chipped_anvil_top", "anvil", null),
                ("damaged_anvil", "anvil", "damaged_anvil_top", "anvil", null), ("observer", "observer_side", "observer_top", null, "observer_front"),
                ("piston", "piston_side", "piston_top", "piston_bottom", null), ("sticky_piston", "piston_side", "piston_top_sticky", "piston_bottom", null),
                ("target", "target_side", "target_top", null, null), ("daylight_detector", "daylight_detector_side", "daylight_detector_top", null, null),
                ("redstone_lamp", "redstone_lamp_on", null, null, null), ("copper_door", "copper_door_bottom", null, null, null),
                ("dirt_path", "dirt_path_side", "dirt_path_top", "dirt", null), ("farmland", "dirt", "farmland", "dirt", null),
                ("podzol", "podzol_side", "podzol_top", "dirt", null), ("mycelium", "mycelium_side", "mycelium_top", "dirt", null),
                ("wheat_crop", "wheat_stage7", null, null, null), ("carrot_crop", "carrots_stage3", null, null, null),
                ("potato_crop", "potatoes_stage3", null, null, null), ("beetroot_crop", "beetroots_stage3", null, null, null),
                ("nether_wart_crop", "nether_wart_stage2", null, null, null), ("sweet_berry_bush", "sweet_berry_bush_stage3", null, null, null),
                ("cactus", "cactus_side", "cactus_top", "cactus_bottom", null), ("melon", "melon_side", "melon_top", null, null),
                ("honey_block", "honey_block_side", "honey_block_top", "honey_block_bottom", null), ("tall_grass", "tall_grass_top", null, null, null),
                ("smooth_quartz", "quartz_block_bottom", null, null, null), ("smooth_sandstone", "sandstone_top", null, null, null),
                ("smooth_red_sandstone", "red_sandstone_top", null, null, null), ("sandstone", "sandstone", "sandstone_top", "sandstone_bottom", null),
                ("red_sandstone", "red_sandstone", "red_sandstone_top", "red_sandstone_bottom", null), ("smooth_stone", "smooth_stone", null, null, null),
                ("hay_block", "hay_block_side", "hay_block_top", null, null), ("brewing_stand", "brewing_stand", "brewing_stand_base", null, null) })
                Tiles(Get(k), side, top, bottom, front);
        }
    }
}
