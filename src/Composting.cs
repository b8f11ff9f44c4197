/*
 * Runs the server-side rules for composters and cauldrons, keeping each one's fill level in its
 * block state byte. ServerUse routes a player's use. On a composter it either takes out the bone
 * meal or composts the held item through ServerAdd and the Chance table. On a cauldron it tries a
 * leather wash, then a banner wash, then filling or pouring a bottle. Each state change is
 * broadcast with Op.State and followed by Redstone.MarkDirty, so clients and comparators reading
 * ComparatorLevel see it. ServerRainTick is polled, and in wet weather it raises uncovered
 * cauldrons one level at a time.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace LethalMinecraft;

// Composters: compostable items (chance per item) raise the level up to 7, then it ripens to 8 =
// bone meal to take out.
// Cauldrons: water levels (0 empty, 1-3 water, 4 lava); a glass bottle takes a level as a water
// potion, a water potion pours a level back in (bottle returned unless creative); banners and
// leather get washed; rain fills uncovered cauldrons.
public static class Composting
{
    /// <summary>
    /// Running totals: Composted counts every accepted item, even one whose roll did not raise the
    /// level. BoneMealMade counts each emptied composter, BannersWashed each washed banner and
    /// RainFills each rain-filled level. Nothing here reads or resets them.
    /// </summary>
    public static int Composted, BoneMealMade, BannersWashed, RainFills;

    // server: compost one item key into a composter (false = not compostable / full)
    public static bool ServerAdd(BlockKey k, string key)
    {
        BlockWorld w = BlockWorld.Instance;
        BlockInstance b = w?.Get(k);
        // Fails for anything that is not a composter, for a null key, or for an item key missing
        // from Chance.
        if (b == null || !ReferenceEquals(b.Data.Def, Blocks.Composter) || key == null || !Chance.TryGetValue(key, out float ch))
            return false;
        // The low nibble is the level, and 8 means ripe, so this check turns items away both while
        // ripening at 7 and while ripe at 8.
        int lvl = b.Data.State & 15;
        if (lvl >= 7)
            return false;
        Vector3 pos = w.WorldCenter(k);
        // The first item into an empty composter always adds a level. Later items roll against
        // their chance, so a 0.3 seed raises the level about three times in ten. A failed roll
        // still returns true, so the item is used up.
        if (lvl == 0 || Random.value < ch)
        {
            lvl++;
            var d = b.Data;
            d.State = (byte)lvl;
            BlockNet.ServerBroadcastOp(Op.State(k, d));
            Redstone.MarkDirty();
            // Reaching 7 queues the ripening through Redstone.Schedule with a delay of 20; the
            // composter stays at 7 until the callback runs.
            if (lvl == 7)
                Redstone.Schedule(20, () =>
                {
                    BlockInstance b = BlockWorld.Instance?.Get(k);
                    // Checks again when the callback runs: the block may have been removed,
                    // replaced or changed by then, and only a composter still at 7 moves to 8.
                    if (b == null || !ReferenceEquals(b.Data.Def, Blocks.Composter) || (b.Data.State & 15) != 7)
                        return;
                    var d = b.Data;
                    d.State = 8;
                    BlockNet.ServerBroadcastOp(Op.State(k, d));
                    BlockNet.ServerSound(BlockWorld.Instance.WorldCenter(k), "bonemeal", 0.8f, 0.8f);
                    Redstone.MarkDirty();
                });
        }
        // Plays on every accepted item, whether or not its roll raised the level.
        BlockNet.ServerSound(pos, "dig.grass", 0.6f, 1.2f);  // composting sound
        Composted++;
        return true;
    }

    // server: empty a full composter -> bone meal item to spawn at it (null = nothing to take)
    public static string ServerTakeBoneMeal(BlockKey k)
    {
        BlockInstance b = BlockWorld.Instance?.Get(k);
        // Only a ripe composter (8) can be emptied. This returns the item key and leaves spawning
        // the item to the caller.
        if (b == null || !ReferenceEquals(b.Data.Def, Blocks.Composter) || (b.Data.State & 15) != 8)
            return null;
        var d = b.Data;
        d.State = 0;
        BlockNet.ServerBroadcastOp(Op.State(k, d));
        Redstone.MarkDirty();
        BoneMealMade++;
        return "bone_meal";
    }

    // server: use a composter (compost the held item) / cauldron (drain / pour a water potion)
    public static void ServerUse(ulong sender, BlockKey k)
    {
        BlockWorld w = BlockWorld.Instance;
        BlockInstance b = w?.Get(k);
        PlayerControllerB p = ServerLogic.PlayerFor(sender);
        if (b == null || p == null)
            return;
        StackItem held = p.currentlyHeldObjectServer as StackItem;
        // Spawn point for taken bone meal: the block centre raised by 0.6 of a block size.
        Vector3 pos = w.WorldCenter(k) + Vector3.up * (BlockWorld.S * 0.6f);
        if (ReferenceEquals(b.Data.Def, Blocks.Composter))
        {
            if ((b.Data.State & 15) == 8)
            {
                // The composter is emptied even if no "bone_meal" item is registered; in that case
                // nothing spawns.
                if (ServerTakeBoneMeal(k) != null && ModItems.ByKey.TryGetValue("bone_meal", out var bm))
                    ModItems.ServerSpawnStack(bm, 1, pos);
                return;
            }
            // The held item is used up only when ServerAdd accepts it, so a full composter or an
            // item it cannot compost leaves the hand unchanged.
            if (held != null && held.Count > 0 && ServerAdd(k, held.ItemKey))
                held.ServerUseUp(p);
            return;
        }
        if (!ReferenceEquals(b.Data.Def, Blocks.Cauldron)) return;
        // Read unmasked: 4 (lava) fails both bottle checks below, so using a bottle on lava does
        // nothing.
        int lvl = b.Data.State;
        // Order matters: each wash returns on success, so one use performs at most one action, and
        // washing comes before bottle handling.
        if (LeatherDye.ServerWash(p, k, lvl)) return;
        if (ServerWashBanner(p, k, lvl)) return;
        // Filling a bottle lowers the level by one; for example, 3 becomes 2, and an empty
        // cauldron (0) refuses.
        if (held != null && held.ItemKey == "glass_bottle" && lvl >= 1 && lvl <= 3) // fill a glass bottle from the cauldron
        {
            held.ServerUseUp(p);
            Inventory.ServerSpawnFor(sender, "potion_water", 1, true);
            SetCauldron(k, lvl - 1);
        }
        else if (held != null && held.ItemKey == "potion_water" && lvl < 3) // pour a water potion back in
        {
            // Pouring raises the level by one, up to 3. Creative players get no empty bottle back.
            held.ServerUseUp(p);
            if (!GameModes.IsCreative(p)) Inventory.ServerSpawnFor(sender, "glass_bottle", 1, true);
            SetCauldron(k, lvl + 1);
        }
    }

    // server: cauldron water level (0 empty | 1-3 water | 4 lava): set + rebroadcast + effects + redstone
    public static void SetCauldron(BlockKey k, int state)
    {
        BlockWorld w = BlockWorld.Instance;
        BlockInstance b = w?.Get(k);
        // Does nothing if the block is gone or is no longer a cauldron, which covers delayed
        // callers.
        if (b == null || !ReferenceEquals(b.Data.Def, Blocks.Cauldron)) return;
        var d = b.Data;
        // The value is not range-checked. The callers here keep it within 0-4.
        d.State = (byte)state;
        BlockNet.ServerBroadcastOp(Op.State(k, d));
        // The same sound plays for every change: draining, pouring, washing and rain.
        BlockNet.ServerSound(w.WorldCenter(k), "bucket.empty", 0.5f, 1.2f);
        Redstone.MarkDirty();
    }

    // comparator levels: composter 0-8 | cauldron 0-3 (water) | lava counts as brimful
    public static int ComparatorLevel(BlockInstance b)
    {
        if (ReferenceEquals(b.Data.Def, Blocks.Composter)) return b.Data.State & 15;
        // Lava (4) reports 3. Otherwise the low two bits are used, so water levels 1-3 pass
        // through unchanged.
        if (ReferenceEquals(b.Data.Def, Blocks.Cauldron)) return b.Data.State == 4 ? 3 : b.Data.State & 3;
        // -1 means the block is neither a composter nor a cauldron.
        return -1;
    }

    /// <summary>
    /// Builds the interaction prompt for a composter or cauldron, or returns null for any other
    /// block.
    /// </summary>
    public static string HoverTip(BlockInstance b)
    {
        if (ReferenceEquals(b.Data.Def, Blocks.Composter))
        {
            int s = b.Data.State & 15;
            return s == 8 ? "Composter - take the bone meal : [E]" : $"Composter ({s}/7) - compost : [E]";
        }

        if (ReferenceEquals(b.Data.Def, Blocks.Cauldron))
            return b.Data.State == 4 ? "Cauldron (lava)" : $"Cauldron (water {b.Data.State & 3}/3) : [E]";
        return null;
    }

    // server: 1 pattern layer off a banner held over a WATER cauldron at level >= 1 (-1 level): a
    // 1-layer banner ends up as ITS BASE-COLORED WALL BANNER; more layers stay a banner minus the
    // top layer. The item's name is kept across the wash
    private static bool ServerWashBanner(PlayerControllerB p, BlockKey k, int level)
    {
        GrabbableObject held = p != null ? p.currentlyHeldObjectServer : null;
        // Only water levels 1-3 can wash; an empty cauldron or lava is refused here.
        if (level < 1 || level > 3 || held == null) return false;
        int id = BannerDesigns.IdOf(Crafting.KeyOf(held));
        // The design id comes from the held item's key. A non-positive id, or one with no
        // registered design, is not a patterned banner.
        if (id <= 0 || !BannerDesigns.Designs.TryGetValue(id, out string spec)) return false;
        var (baseCol, layers) = BannerDesigns.Parse(spec);
        // A banner needs a valid base colour and at least one layer to wash.
        if (baseCol < 0 || layers.Count == 0) return false;
        // Drops the last parsed layer, which is the top one.
        layers.RemoveAt(layers.Count - 1);
        // With no layers left the result is the base colour's wall-banner block key. Otherwise the
        // shortened spec is registered as a new design and wrapped as a patterned_banner item.
        string result = layers.Count == 0
            ? BannerDesigns.BlockKeyFor(baseCol)                                 // -> the wall banner (item -> block swap)
            : ItemData.With("patterned_banner", BannerDesigns.ServerRegister(BannerDesigns.Spec(baseCol, layers)));
        result = ItemData.WithName(result, ItemNames.IdOf(held));        // the item's name rides along
        // The held banner is taken before the result is spawned into the same slot,
        // currentItemSlot.
        BlockNet.ServerTakeHeld(held);
        Inventory.ServerSpawnFor(p.actualClientId, result, 1, true, p.currentItemSlot);
        // Each wash uses one level of water.
        SetCauldron(k, level - 1);
        BannersWashed++;
        return true;
    }

    // rain fills uncovered cauldrons: ~1.5 levels per day per block during rain/storms/floods, whole levels
    public static float DevRainChance = -1f;  // force chance/s (-1 auto)
    /// <summary>
    /// Time.time after which the next rain check may run, which limits checks to one per second.
    /// </summary>
    static float nextRain;
    public static void ServerRainTick()
    {
        // Also returns early when no cauldron block is registered.
        if (Time.time < nextRain || Blocks.Cauldron == null) return;
        nextRain = Time.time + 1f;
        SelectableLevel lvl = StartOfRound.Instance?.currentLevel;
        // Only Rainy, Stormy and Flooded weather fill cauldrons.
        if (lvl == null || (lvl.currentWeather != LevelWeatherType.Rainy && lvl.currentWeather != LevelWeatherType.Stormy && lvl.currentWeather != LevelWeatherType.Flooded))
            return;
        BlockWorld w = BlockWorld.Instance;
        if (w == null) return;
        TimeOfDay td = TimeOfDay.Instance;
        // Chance per second per cauldron is 1.5 divided by the day length, with a floor of 60
        // seconds. With totalTime 900 it is 1.5/900, about 0.0017, so over a 900-second day a
        // cauldron gains about 1.5 levels. Without a TimeOfDay the day length is taken as 900.
        float chance = DevRainChance >= 0 ? DevRainChance : 1.5f / Mathf.Max(60f, td != null ? td.totalTime : 900f); // per second per block
        // Loops over a snapshot of the block table taken with ToList.
        foreach (var kv in w.Blocks.ToList())
        {
            if (!ReferenceEquals(kv.Value.Data.Def, Blocks.Cauldron)) continue;
            int lv = kv.Value.Data.State & 15;
            // A level of 3 or more skips both full water and lava (4). Each remaining cauldron
            // gets one roll per check.
            if (lv >= 3 || Random.value >= chance) continue;
            Vector3 p = w.WorldCenter(kv.Key);
            // Skips blocks below y -100 and any cauldron with a collider or solid block within 200
            // units above it. The ray starts 0.55 of a block above the centre and points straight
            // up.
            if (p.y < -100f || Physics.Raycast(p + Vector3.up * (BlockWorld.S * 0.55f), Vector3.up, 200f, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore))
                continue;
            SetCauldron(kv.Key, lv + 1);
            RainFills++;
        }
    }

    // compost chance per item key
    public static readonly ItemData.TypeMap<float> Chance = new ItemData.TypeMap<float>
    {
        ["oak_sapling"] = 0.3f, ["spruce_sapling"] = 0.3f, ["birch_sapling"] = 0.3f, ["jungle_sapling"] = 0.3f,
        ["acacia_sapling"] = 0.3f, ["cherry_sapling"] = 0.3f, ["dark_oak_sapling"] = 0.3f, ["pale_oak_sapling"] = 0.3f,
        ["mangrove_propagule"] = 0.3f, ["poplar_sapling"] = 0.3f, ["mangrove_roots"] = 0.3f, ["oak_leaves"] = 0.3f,
        ["spruce_leaves"] = 0.3f, ["birch_leaves"] = 0.3f, ["jungle_leaves"] = 0.3f, ["acacia_leaves"] = 0.3f,
        ["cherry_leaves"] = 0.3f, ["dark_oak_leaves"] = 0.3f, ["pale_oak_leaves"] = 0.3f, ["mangrove_leaves"] = 0.3f,
        ["red_poplar_leaves"] = 0.3f, ["orange_poplar_leaves"] = 0.3f, ["yellow_poplar_leaves"] = 0.3f, ["azalea_leaves"] = 0.3f,
        ["short_grass"] = 0.3f, ["bush"] = 0.3f, ["red_shrub"] = 0.3f, ["firefly_bush"] = 0.3f,
        ["dry_short_grass"] = 0.3f, ["dry_tall_grass"] = 0.3f, ["seagrass"] = 0.3f, ["kelp"] = 0.3f,
        ["pink_petals"] = 0.3f, ["wildflowers"] = 0.3f, ["leaf_litter"] = 0.3f, ["moss_carpet"] = 0.3f,
        ["pale_moss_carpet"] = 0.3f, ["pale_hanging_moss"] = 0.3f, ["hanging_roots"] = 0.3f, ["small_dripleaf"] = 0.3f, ["cactus_flower"] = 0.3f,
        ["wheat_seeds"] = 0.3f, ["dried_kelp"] = 0.3f, ["pumpkin_seeds"] = 0.3f, ["melon_seeds"] = 0.3f,
        ["torchflower_seeds"] = 0.3f, ["pitcher_pod"] = 0.3f, ["beetroot_seeds"] = 0.3f, ["sweet_berries"] = 0.3f, ["glow_berries"] = 0.3f,
        ["leaves"] = 0.3f, ["grass"] = 0.3f,
        ["flowering_azalea_leaves"] = 0.5f, ["nether_sprouts"] = 0.5f, ["weeping_vines"] = 0.5f, ["twisting_vines"] = 0.5f, ["sugar_cane"] = 0.5f,
        ["cactus"] = 0.5f, ["vine"] = 0.5f, ["glow_lichen"] = 0.5f, ["tall_grass"] = 0.5f, ["dried_kelp_block"] = 0.5f, ["melon_slice"] = 0.5f,
        ["fern"] = 0.65f, ["azalea"] = 0.65f, ["sea_pickle"] = 0.65f, ["dandelion"] = 0.65f, ["open_eyeblossom"] = 0.65f, ["closed_eyeblossom"] = 0.65f,
        ["poppy"] = 0.65f, ["blue_orchid"] = 0.65f, ["allium"] = 0.65f, ["azure_bluet"] = 0.65f, ["red_tulip"] = 0.65f, ["orange_tulip"] = 0.65f,
        ["white_tulip"] = 0.65f, ["pink_tulip"] = 0.65f, ["oxeye_daisy"] = 0.65f, ["cornflower"] = 0.65f, ["lily_of_the_valley"] = 0.65f,
        ["wither_rose"] = 0.65f, ["spore_blossom"] = 0.65f, ["brown_mushroom"] = 0.65f, ["red_mushroom"] = 0.65f, ["shelf_mushroom"] = 0.65f,
        ["crimson_fungus"] = 0.65f, ["warped_fungus"] = 0.65f, ["crimson_roots"] = 0.65f, ["warped_roots"] = 0.65f, ["moss_block"] = 0.65f,
        ["pale_moss_block"] = 0.65f, ["big_dripleaf"] = 0.65f, ["pumpkin"] = 0.65f, ["carved_pumpkin"] = 0.65f, ["mushroom_stem"] = 0.65f,
        ["melon"] = 0.65f, ["lily_pad"] = 0.65f, ["sunflower"] = 0.65f, ["lilac"] = 0.65f, ["rose_bush"] = 0.65f, ["peony"] = 0.65f,
        ["large_fern"] = 0.65f, ["apple"] = 0.65f, ["wheat"] = 0.65f, ["cocoa_beans"] = 0.65f, ["nether_wart"] = 0.65f, ["carrot"] = 0.65f,
        ["potato"] = 0.65f, ["beetroot"] = 0.65f, ["shroomlight"] = 0.65f,
        ["flowering_azalea"] = 0.85f, ["torchflower"] = 0.85f, ["pitcher_plant"] = 0.85f, ["brown_mushroom_block"] = 0.85f,
        ["red_mushroom_block"] = 0.85f, ["hay_block"] = 0.85f, ["nether_wart_block"] = 0.85f, ["warped_wart_block"] = 0.85f, ["bread"] = 0.85f,
        ["straw_bed"] = 0.85f, ["cookie"] = 0.85f, ["baked_potato"] = 0.85f,
        ["cake"] = 1.0f, ["pumpkin_pie"] = 1.0f,
    };
}
