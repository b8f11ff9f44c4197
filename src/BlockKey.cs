using System;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// One block cell: the frame it lives in (0 the moon's world, 1 the ship, 250 the storage of
    /// a cart or llama), the grid's height above the whole cell in thousandths of a block, and
    /// the cell.
    /// </summary>
    public readonly struct BlockKey : IEquatable<BlockKey>
    {
        public readonly byte Frame;
        public readonly short YOff;
        public readonly Vector3Int Pos;

        public BlockKey(byte frame, short yOff, Vector3Int pos)
        {
            Frame = frame; YOff = yOff; Pos = pos;
        }

        /// <summary>The neighbour across a face (0 down, 1 up, 2 +z, 3 -z, 4 -x, 5 +x).</summary>
        public BlockKey Offset(int face) => new BlockKey(Frame, YOff, Pos + Faces.Dir[face]);
        public BlockKey Offset(Vector3Int d) => new BlockKey(Frame, YOff, Pos + d);

        public bool Equals(BlockKey o) => Frame == o.Frame && YOff == o.YOff && Pos == o.Pos;
        public override bool Equals(object o) => o is BlockKey k && Equals(k);
        public override int GetHashCode() => ((Pos.x * 73856093) ^ (Pos.y * 19349663) ^ (Pos.z * 83492791)) + Frame * 31 + YOff * 7919;
        public static bool operator ==(BlockKey a, BlockKey b) => a.Equals(b);
        public static bool operator !=(BlockKey a, BlockKey b) => !a.Equals(b);
        public override string ToString() => $"{Frame}/{YOff}/{Pos}";
    }
}
