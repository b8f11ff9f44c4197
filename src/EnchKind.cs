namespace LethalMinecraft
{
    /// <summary>
    /// Enchantment ids. The numbers are stored in item data: 1..5 are the kinds the inline form
    /// packs directly, 6..8 the crossbow's three, whose codes Enchants special-cases.
    /// </summary>
    public enum EnchKind : byte
    {
        None = 0,
        Efficiency = 1, Unbreaking = 2, Sharpness = 3, Protection = 4, FeatherFalling = 5,
        QuickCharge = 6, Multishot = 7, Piercing = 8,
        FireProtection = 9, BlastProtection = 10, ProjectileProtection = 11, Thorns = 12,
        Respiration = 13, AquaAffinity = 14, DepthStrider = 15, Smite = 16, BaneOfArthropods = 17,
        Knockback = 18, FireAspect = 19, Looting = 20, SweepingEdge = 21, SilkTouch = 22, Fortune = 23,
        Power = 24, Punch = 25, Flame = 26, Infinity = 27, LuckOfTheSea = 28, Lure = 29, Mending = 30,
    }
}
