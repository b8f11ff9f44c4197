/*
 * Runs server-side composter and cauldron use. A composter's level rises one step per successful
 * roll until 7, a callback scheduled 20 ticks later turns 7 into the ready state 8, and harvesting
 * resets it to 0. ServerUse picks the action from the block and the held item. Every state change
 * is broadcast as an op and followed by Redstone.MarkDirty, so comparators reading ComparatorLevel
 * see the new value.
 */
using System.Collections.Generic;
using UnityEngine;
using static LethalMinecraft.ModItems;

namespace LethalMinecraft
{
    // The composter: each compostable has its own chance to raise the level; at 7 it readies 20
    // ticks later; one use then harvests bone meal and resets.
    public static class Composting
    {
        /// <summary>
        /// Counts every add that landed, including missed rolls that still consumed an item.
        /// </summary>
        public static int Composted;
        public static int BoneMealMade;

        /// <summary>
        /// Per-item odds of raising the level, compared against Random.value; items absent here
        /// cannot be composted at all.
        /// </summary>
        public static readonly Dictionary<string, float> Chance = new Dictionary<string, float>
        {
            ["wheat_seeds"] = 0.3f, ["pumpkin_seeds"] = 0.3f, ["leaves"] = 0.3f,
            ["vine"] = 0.5f, ["sugar_cane"] = 0.5f,
            ["wheat"] = 0.65f, ["carrot"] = 0.65f, ["potato"] = 0.65f, ["apple"] = 0.65f,
            ["pumpkin"] = 0.65f, ["carved_pumpkin"] = 0.65f, ["nether_wart"] = 0.65f,
            ["baked_potato"] = 0.85f, ["hay_block"] = 0.85f,
            ["golden_carrot"] = 1f,
        };

        // True when the add landed - even a missed roll, which still uses the item.
        public static bool ServerAdd(BlockKey k, string key)
        {
            var w = BlockWorld.Instance;
            var b = w?.Get(k);
            // The lookup tries ItemData.Base(key) first and falls back to the raw key when Base
            // yields null.
            if (b == null || b.Data.Def != Blocks.Composter || key == null
                || !Chance.TryGetValue(ItemData.Base(key) ?? key, out float p)) return false;
            // The level lives in the low four bits.
            int s = b.Data.State & 15;
            // At 7 (ripening) or 8 (ready) nothing more goes in, and returning false leaves the
            // held item unconsumed.
            if (s >= 7) return false;
            var c = w.WorldCenter(k);
            // With wheat at 0.65, a roll of 0.4 raises the level while 0.7 misses, yet both fall
            // through to the sound, the count and true.
            if (Random.value < p)
            {
                s++;
                var data = b.Data;
                data.State = (byte)s;
                BlockNet.ServerBroadcastOp(Op.State(k, data));
                Redstone.MarkDirty();
                // Only the step that reaches 7 schedules ripening.
                if (s == 7)
                {
                    // ripens 20 ticks later: bone meal ready to take
                    Redstone.Schedule(20, () =>
                    {
                        // The block is fetched again because it may have been broken, replaced or
                        // changed during the 20 ticks; anything but a composter still at 7 cancels
                        // the ripening.
                        var fb = BlockWorld.Instance?.Get(k);
                        if (fb == null || fb.Data.Def != Blocks.Composter || (fb.Data.State & 15) != 7) return;
                        var d2 = fb.Data;
                        d2.State = 8;
                        BlockNet.ServerBroadcastOp(Op.State(k, d2));
                        BlockNet.ServerSound(BlockWorld.Instance.WorldCenter(k), "bonemeal", 0.8f, 0.8f);
                        Redstone.MarkDirty();
                    });
                }
            }
            // Runs on hit and miss alike.
            BlockNet.ServerSound(c, "dig.grass", 0.6f, 1.2f);
            Composted++;
            return true;
        }

        // the ready state's one use: the bone meal's item key, or null
        public static string ServerTakeBoneMeal(BlockKey k)
        {
            var w = BlockWorld.Instance;
            var b = w?.Get(k);
            // Harvest is possible only from state 8; any other level yields null and changes
            // nothing.
            if (b == null || b.Data.Def != Blocks.Composter || (b.Data.State & 15) != 8) return null;
            var data = b.Data;
            data.State = 0;
            BlockNet.ServerBroadcastOp(Op.State(k, data));
            Redstone.MarkDirty();
            BoneMealMade++;
            return "bone_meal";
        }

        // Using a composter or cauldron: take ready bone meal, add a compostable, or fill and
        // empty a cauldron with bottles.
        public static void ServerUse(ulong sender, BlockKey k)
        {
            var w = BlockWorld.Instance;
            var b = w?.Get(k);
            var p = ServerLogic.PlayerFor(sender);
            if (b == null || p == null) return;
            var held = p.currentlyHeldObjectServer as StackItem;
            // Bone meal drops 0.6 block above the composter's center.
            var pos = w.WorldCenter(k) + Vector3.up * (BlockWorld.S * 0.6f);
            if (b.Data.Def == Blocks.Composter)
            {
                // A ready composter is harvested first, so the held item is left alone on that
                // use.
                if ((b.Data.State & 15) == 8)
                {
                    // The stack spawns only if a "bone_meal" item is registered.
                    if (ServerTakeBoneMeal(k) != null && ModItems.ByKey.TryGetValue("bone_meal", out var bone))
                        ModItems.ServerSpawnStack(bone, 1, pos);
                    return;
                }
                // One item is used up only when ServerAdd accepts it.
                if (held != null && held.Count > 0 && ServerAdd(k, held.ItemKey)) held.ServerUseUp(p, 1);
                return;
            }
            if (b.Data.Def == Blocks.Cauldron)
            {
                // Read unmasked: 0 to 3 is water and 4 is lava, which both branches exclude.
                int lvl = b.Data.State;
                // A bottle draws one water potion and lowers the level, for example 3 to 2.
                if (held != null && held.ItemKey == "glass_bottle" && lvl >= 1 && lvl <= 3)
                {
                    held.ServerUseUp(p, 1);
                    Inventory.ServerSpawnFor(sender, "potion_water", 1, true);
                    SetCauldron(k, lvl - 1);
                }
                else if (held != null && held.ItemKey == "potion_water" && lvl < 3)
                {
                    held.ServerUseUp(p, 1);
                    // Creative players get no empty bottle back.
                    if (!GameModes.IsCreative(p)) Inventory.ServerSpawnFor(sender, "glass_bottle", 1, true);
                    SetCauldron(k, lvl + 1);
                }
            }
        }

        /// <summary>
        /// Writes the state as given without a range check, so callers keep it within 0 to 3; it
        /// does nothing on a block that is not a cauldron.
        /// </summary>
        public static void SetCauldron(BlockKey k, int state)
        {
            var w = BlockWorld.Instance;
            var b = w?.Get(k);
            if (b == null || b.Data.Def != Blocks.Cauldron) return;
            var data = b.Data;
            data.State = (byte)state;
            BlockNet.ServerBroadcastOp(Op.State(k, data));
            BlockNet.ServerSound(w.WorldCenter(k), "bucket.empty", 0.5f, 1.2f);
            Redstone.MarkDirty();
        }

        // The comparator's read of the small vessels: the composter's 0-8, 0-3 of a cauldron's water,
        // 3 of lava. Other blocks read as -1.
        public static int ComparatorLevel(BlockInstance b)
        {
            if (b.Data.Def == Blocks.Composter) return b.Data.State & 15;
            // Lava (state 4) reads as a full 3; water reads from its low two bits.
            if (b.Data.Def == Blocks.Cauldron) return b.Data.State == 4 ? 3 : b.Data.State & 3;
            return -1;
        }

        public static string HoverTip(BlockInstance b)
        {
            if (b.Data.Def == Blocks.Composter)
            {
                int s = b.Data.State & 15;
                // A composter at 7 still shows "7/7" until it ripens to 8.
                return s == 8 ? "Composter - take the bone meal : [E]"
                    : $"Composter ({s}/7) - compost : [E]";
            }
            if (b.Data.Def == Blocks.Cauldron)
                return b.Data.State == 4 ? "Cauldron (lava)" : $"Cauldron (water {b.Data.State & 3}/3) : [E]";
            return null;
        }
    }
}
