using System;

namespace LethalMinecraft
{
    /// <summary>The crossbow's state: what it is loaded with and how worn it is, packed into the item's data
    /// alongside its enchantments. Pure numbers.</summary>
    public static class CrossbowData
    {
        /// <summary>
        /// Rocket's value 4 doesn't fit the two load bits at 11–12, so it gets bit 10 instead. The
        /// other loads store their enum value there.
        /// </summary>
        public enum Load : byte { None, Arrow, Slowness, Poison, Rocket }

        /// <summary>How far along it's come. A bit of its own marks a rocket; the other loads sit above the wear bits.</summary>
        public const int WearBits = 11, RocketBit = 1 << 10, WearMask = RocketBit - 1, MaxWear = WearMask;
        public static int WearOf(int data) => Enchants.UsesOf(data) & WearMask;
        /// <summary>
        /// When the rocket bit is set, the load bits are ignored.
        /// </summary>
        public static Load LoadOf(int data) =>
            (Enchants.UsesOf(data) & RocketBit) != 0 ? Load.Rocket : (Load)((Enchants.UsesOf(data) >> WearBits) & 3);
        public static int EnchOf(int data) => Enchants.EnchOf(data);
        /// <summary>
        /// Wear is clamped to 0–1023. Example: wear 5 with Slowness gives 5 | 2&lt;&lt;11 = 4101,
        /// and with Rocket gives 5 | 1024 = 1029.
        /// </summary>
        public static int Data(int wear, Load load, int ench = 0) =>
            Enchants.Data((Math.Max(0, Math.Min(wear, MaxWear))) | (load == Load.Rocket ? RocketBit : (int)load << WearBits), ench);

        /// <summary>The ammunition item a dose is made of, as stored in a player's pouch.</summary>
        public static string ArrowKey(Load l) => l switch { Load.Poison => "arrow_poison", Load.Slowness => "arrow_slowness", Load.Arrow => "arrow", _ => null };
        /// <summary>
        /// Matching is on the item type only. Unknown keys give None, and Rocket is never returned
        /// here.
        /// </summary>
        public static Load LoadFor(string arrowKey) => ItemData.TypeOf(arrowKey) switch
        { "arrow" => Load.Arrow, "arrow_slowness" => Load.Slowness, "arrow_poison" => Load.Poison, _ => Load.None };

        /// <summary>Ticks to hold LB down before it's loaded.</summary>
        public static int ChargeTicks(int quickCharge) => (int)Math.Floor(Enchants.CrossbowChargeSeconds(quickCharge) * 20f);

        /// <summary>The spread, one entry per bolt — vanilla: straight, or fanned -10°/0°/+10° under Multishot.</summary>
        public static float[] ShotAngles(bool multishot) => multishot ? new float[] { 0, -10, 10 } : new float[] { 0 };

        /// <summary>What a crossbow breaks into: maxUses less a roll bounded by a first roll, kept below maxUses and
        /// floored at zero — so it always leaves at least one shot.</summary>
        public static int DroppedWear(int maxUses, double u1, double u2)
        {
            if (maxUses <= 3) return 0;                                  // no room for the clamp bounds below
            // u1 and u2 are expected in [0,1). Example: maxUses 10 and u1 0.5 give t = 3, then u2
            // 0.9 gives support 3, and the result is 7.
            int t = (int)(u1 * Math.Max(maxUses - 3, 1));                // floor(nextDouble × (spread − 1)), spread 4
            int support = (int)(u2 * (1 + t));                           // floor(nextDouble × (t + 1))
            // A support of 0 would give maxUses, so the result is held to maxUses − 1.
            return Math.Max(0, Math.Min(maxUses - 1, maxUses - support));
        }
    }
}
