using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The current in placed water: flowing water (state 1-7, the distance from its source)
    /// pushes toward the neighbours that are further from the source, and falls where it
    /// spills down.
    /// </summary>
    public static class WaterFlow
    {
        /// <summary>Direction and strength (0 to 1) of the current at a point, in world space.</summary>
        public static Vector3 FlowAt(Vector3 at)
        {
            var w = BlockWorld.Instance;
            if (w == null || Blocks.Water == null) return Vector3.zero;
            foreach (int frame in new[] { 1, 0 })
            {
                var local = w.ToFrameLocal(frame, at) / BlockWorld.S;
                var k = new BlockKey((byte)frame, frame == 0 ? Ground.GridYOff : (short)0,
                    new Vector3Int(Mathf.FloorToInt(local.x), Mathf.FloorToInt(local.y - (frame == 0 ? Ground.GridYOff / 1000f : 0f)), Mathf.FloorToInt(local.z)));
                var b = w.Get(k);
                if (b == null || b.Data.Def != Blocks.Water) continue;
                int level = b.Data.State & 15;
                var flow = Vector3.zero;
                for (int f = 2; f < 6; f++)
                {
                    var n = w.Get(k.Offset(f));
                    int nl = n == null ? 8 : n.Data.Def == Blocks.Water ? n.Data.State & 15 : -1;
                    if (nl < 0) continue;
                    flow += (Vector3)Faces.Dir[f] * (nl - level);
                }
                if (level > 0 && w.DefAt(k.Offset(0)) == null) flow += Vector3.down * 4f;
                if (flow.sqrMagnitude < 0.0001f) return Vector3.zero;
                return w.FrameDirToWorld(frame, flow.normalized);
            }
            return Vector3.zero;
        }
    }
}
