using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>Which placed water or lava block, if any, holds a point of the world.</summary>
public static class WaterSwim
{
    private static readonly List<BlockInstance> fluids = new List<BlockInstance>();
    private static int listed = -1;

    /// <summary>True when the point is inside a water block, which is given back.</summary>
    public static bool WaterCellAt(Vector3 p, out BlockInstance cell) =>
        FluidCellAt(p, out cell) && cell.Data.Def == Blocks.Water;

    /// <summary>True when the point is inside a water or lava block, which is given back.</summary>
    public static bool FluidCellAt(Vector3 p, out BlockInstance cell)
    {
        cell = null;
        BlockWorld w = BlockWorld.Instance;
        if (w == null) return false;
        // The fluid blocks are listed once a frame, however many asks come.
        if (listed != Time.frameCount)
        {
            listed = Time.frameCount;
            fluids.Clear();
            foreach (BlockInstance b in w.Blocks.Values)
                if (b.Data.Def == Blocks.Water || b.Data.Def == Blocks.Lava) fluids.Add(b);
        }
        foreach (BlockInstance b in fluids)
        {
            // The point in the block's own frame, in blocks from its centre.
            Vector3 d = w.ToFrameLocalDir(b.Key.Frame, p - w.WorldCenter(b.Key)) / BlockWorld.S;
            if (Mathf.Abs(d.x) <= 0.5f && Mathf.Abs(d.y) <= 0.5f && Mathf.Abs(d.z) <= 0.5f)
            {
                cell = b;
                return true;
            }
        }
        return false;
    }
}
