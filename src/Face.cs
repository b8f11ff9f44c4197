namespace LethalMinecraft
{
    /// <summary>Face indices as BlockKey.Offset takes them.</summary>
    public enum Face { Down = 0, Up = 1, South = 2, North = 3, West = 4, East = 5 }
}
