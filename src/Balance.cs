using System.Collections.Generic;

namespace LethalMinecraft
{
    /// <summary>Game-balance settings: whether gear wears out and how fast, and what the store sells.</summary>
    public static class Balance
    {
        public static bool ToolDurability = true;
        /// <summary>Scales every tool's and armour piece's number of uses.</summary>
        public static float DurabilityMultiplier = 1f;
        /// <summary>Item key → store price in credits; filled as the items are registered.</summary>
        public static readonly Dictionary<string, int> ShopItems = new Dictionary<string, int>();
    }
}
