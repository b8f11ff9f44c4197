/*
 * Maps face numbers to unit cell offsets and back; the faces pair up as 0/1, 2/3 and 4/5, so a
 * face's opposite differs only in its lowest bit.
 */
using UnityEngine;

namespace LethalMinecraft
{
    public static class Faces
    {
        public static readonly Vector3Int[] Dir =
        {
            Vector3Int.down, Vector3Int.up, new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1),
            Vector3Int.left, Vector3Int.right
        };

        /// <summary>
        /// Flipping bit 0 turns 3 (North, -z) into 2 (South, +z).
        /// </summary>
        public static byte Opposite(byte f) => (byte)(f ^ 1);

        /// <summary>The side face (2..5) a horizontal vector points along most.</summary>
        public static byte FromVectorHorizontal(Vector3 v)
        {
            if (Mathf.Abs(v.x) > Mathf.Abs(v.z)) return (byte)(v.x < 0 ? 4 : 5);
            // A tie between |x| and |z| falls through to here, so (1, 0, 1) gives 2.
            return (byte)(v.z < 0 ? 3 : 2);
        }
    }
}
