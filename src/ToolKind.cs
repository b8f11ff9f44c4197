namespace LethalMinecraft
{
    /// <summary>What a tool is; also the tool a block wants to be harvested with.</summary>
    public enum ToolKind : byte { None, Pickaxe, Axe, Shovel, Hoe, Sword, Shears }
}
