using Unity.Netcode;

namespace LethalMinecraft;

// Stackable. The fluid lives in the key: one script for every bucket.
public class BucketItem : StackItem
{
    /// <summary>
    /// Any other key has no fluid, so Full is false.
    /// </summary>
    public BlockDef Fluid => ItemKey switch
    {
        "water_bucket" => Blocks.Water,
        "lava_bucket" => Blocks.Lava,
        _ => null,
    };
    public bool Full => Fluid != null;
}
