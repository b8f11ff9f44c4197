namespace LethalMinecraft
{
    /// <summary>The item facts the anvil's arithmetic needs, so AnvilLogic stays pure.</summary>
    public interface IAnvilItems
    {
        bool HasData(string key);
        int Damage(string key);
        int MaxUses(string key);
        bool RepairsWith(string key, string material);
        EnchTarget Target(string key);
        /// <summary>The key of the item with this damage and packed enchantment set.</summary>
        string Make(string key, int damage, int ench);
    }
}
