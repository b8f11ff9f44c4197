namespace LethalMinecraft
{
    /// <summary>The frames blocks live in: the moon's world and the ship.</summary>
    public enum Frame { World = 0, Ship = 1 }
}
