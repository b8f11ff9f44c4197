namespace LethalMinecraft
{
    /// <summary>Which atlas material draws a block.</summary>
    public enum RenderKind { Opaque, Cutout, Translucent }
}
