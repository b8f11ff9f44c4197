using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft
{
    public static class NetherPortal
    {
        /// <summary>
        /// Lights a portal in the obsidian frame around k (k one of the two bottom cells inside it,
        /// the frame along x or z; the corners may be missing); false when there is none. On the
        /// moon the Nether is made then, with a portal standing ready where this one leads.
        /// </summary>
        public static bool ServerTryLight(BlockKey k)
        {
            var w = BlockWorld.Instance;
            if (w == null || k.Frame != 0) return false;
            BlockKey Key(Vector3Int c) => new BlockKey(k.Frame, k.YOff, c);
            bool Empty(Vector3Int c) => !w.Has(Key(c)) && !(k.YOff == Ground.GridYOff && Ground.IsSolidCell(c));
            for (int axis = 0; axis < 2; axis++)
                for (int shift = 0; shift < 2; shift++)
                {
                    var across = axis == 0 ? Vector3Int.right : new Vector3Int(0, 0, 1);
                    var o = k.Pos - across * shift;
                    var box = new List<Vector3Int>();
                    var inside = new List<Vector3Int>();
                    NetherLinks.Frame(o, axis, box, inside);
                    bool Corner(Vector3Int c)
                    {
                        int i = axis == 0 ? c.x - o.x : c.z - o.z, y = c.y - o.y;
                        return (i == -1 || i == 2) && (y == -1 || y == 3);
                    }
                    if (!inside.All(Empty) || !box.All(c => Corner(c) || w.DefAt(Key(c)) == Blocks.Obsidian)) continue;
                    var ops = inside.Select(c => Op.Set(Key(c), new BlockData(Blocks.NetherPortal.Id, 1, (byte)axis))).ToList();
                    BlockNet.ServerBroadcastOps(ops);
                    var at = w.WorldCenter(Key(o));
                    BlockNet.ServerSound(at, "portal.trigger", 1, 0.6f);
                    Plugin.Log.LogInfo($"[portal] lit at {o} along {(axis == 0 ? "x" : "z")}");
                    if (!NetherFortress.Contains(at))
                    {
                        NetherFortress.Ensure();
                        if (NetherLinks.ArrivalFor(at, out _, out _, out var fo, out var fa, out var build) && build)
                            NetherLinks.ServerBuild(fo, fa);
                    }
                    return true;
                }
            return false;
        }
    }
}
