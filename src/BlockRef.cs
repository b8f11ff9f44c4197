using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Names the block a collider belongs to, so a ray hit leads back to its cell.</summary>
    public class BlockRef : MonoBehaviour
    {
        public BlockKey Key;
    }
}
