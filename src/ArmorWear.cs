/*
 * Stores armour wear as a step from 0 to 15 in bits 9 to 12 of an item's uses word, leaving the
 * low nine bits untouched. Max derives durability from slot and material. Damage and WithDamage
 * convert between that durability and a step, and Wear adds steps by chance and reports a break
 * when the step would reach 16.
 */
using UnityEngine;

namespace LethalMinecraft
{
    // How worn any piece of armour is.
    //
    // It is kept inside the item data, in the high bits of the uses number, in steps of
    // sixteenths.
    public static class ArmorWear
    {
        /// <summary>
        /// LowMask is 511, the bits that WithStep keeps.
        /// </summary>
        public const int Shift = 9, Steps = 16, LowMask = (1 << Shift) - 1;
        public static int Broken;

        /// <summary>
        /// Indexed by the armour's Slot.
        /// </summary>
        private static readonly int[] BaseOf = { 11, 16, 15, 13 };   // head body legs feet

        private static int Multiplier(string material)
        {
            switch (material)
            {
                case "leather": return 5;
                case "copper": return 11;
                case "chainmail":
                case "iron": return 15;
                case "golden": return 7;
                case "diamond": return 33;
                case "netherite": return 37;
                case "turtle": return 25;
                default: return 0;
            }
        }

        public static int Max(string key)
        {
            var d = Armor.Get(key);
            if (d == null || !Balance.ToolDurability || ItemData.Is(key, "elytra"))
                return 0;
            int m = Multiplier(d.Material);
            // An iron chestplate gives 16 × 15 = 240 at a multiplier of 1. The result is 0 when
            // durability is off, for elytra, or for unknown materials.
            return m <= 0 ? 0 : Mathf.Max(1, Mathf.RoundToInt(BaseOf[d.Slot] * m
                * Balance.DurabilityMultiplier));
        }

        public static int StepOf(string key)
        {
            return (Enchants.UsesOf(ItemData.Of(key)) >> Shift) & (Steps - 1);
        }

        public static int Damage(string key)
        {
            int max = Max(key);
            // For example, step 8 of a max of 240 gives 120.
            return max <= 0 ? 0 : Mathf.RoundToInt(StepOf(key) * max / (float)Steps);
        }

        private static string WithStep(string key, int step)
        {
            var data = ItemData.Of(key);
            int uses = Enchants.UsesOf(data) & LowMask
                | (Mathf.Clamp(step, 0, Steps - 1) << Shift);
            return ItemData.With(key, Enchants.Data(uses, Enchants.EnchOf(data)));
        }

        public static string WithDamage(string key, int damage, bool chance = false)
        {
            int max = Max(key);
            if (max <= 0)
                return key;
            float need = Mathf.Max(0, damage) * (float)Steps / max;
            int d = chance
                ? Mathf.FloorToInt(need) + (Random.value < need - Mathf.Floor(need) ? 1 : 0)
                : Mathf.CeilToInt(need - 0.001f);
            return WithStep(key, d);
        }

        public static string Wear(string key, int points, out bool broke)
        {
            broke = false;
            int max = Max(key);
            if (max <= 0 || points <= 0)
                return key;
            float need = points * (float)Steps / max;
            // The fraction is rolled as a chance: 10 points on a max of 240 gives 0.67, so a 67%
            // chance of one step.
            int add = Mathf.FloorToInt(need) + (Random.value < need - Mathf.Floor(need) ? 1 : 0);
            if (add <= 0)
                return key;
            int step = StepOf(key) + add;
            if (step >= Steps)
            {
                broke = true;
                return null;
            }
            return WithStep(key, step);
        }
    }
}
