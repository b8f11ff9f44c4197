using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>Resin clumps: thin patches on the faces of blocks, one state bit per face.</summary>
public static class Resin
{
    public const string Clump = "resin_clump";
    public static int PilesSpawned;

    public static bool IsClump(BlockDef d) => d != null && d == Blocks.ResinClump;
    /// <summary>
    /// Bit n stands for direction n (0 to 5); state 0b000101 has faces 0 and 2, so FaceCount gives
    /// 2.
    /// </summary>
    public static bool HasFace(byte state, int dir) => (state & (1 << dir)) != 0;
    public static int FaceCount(byte state) { int c = 0; for (int i = 0; i < 6; i++) if (HasFace(state, i)) c++; return c; }

    /// <summary>Whatever holds the clump: a block, terrain at grid height, or anything else
    /// obstructing the neighbouring cell.</summary>
    public static bool CanAttach(BlockKey k, int dir)
    {
        var world = BlockWorld.Instance;
        var n = k.Offset(dir);
        var other = world.Get(n);
        // A block in the neighbouring cell settles it either way: it holds only if solid.
        if (other != null) return other.Data.Def.Solid;
        // Terrain only counts in frame 0 at grid height.
        if (n.Frame == 0 && n.YOff == Ground.GridYOff && Ground.IsSolidCell(n.Pos)) return true;
        return ServerLogic.Obstructed(n, 0.8f);
    }

    /// <summary>Spread onto the block at <paramref name="k"/> across face <paramref name="dir"/>.</summary>
    public static bool ServerAddFace(BlockKey k, BlockInstance ex, int dir)
    {
        // Rejects out-of-range directions, faces already set and faces with nothing to hold them.
        if (ex == null || !IsClump(ex.Data.Def) || dir < 0 || dir > 5 || HasFace(ex.Data.State, dir) || !CanAttach(k, dir)) return false;
        var d = ex.Data;
        d.State |= (byte)(1 << dir);
        BlockNet.ServerBroadcastOp(Op.State(k, d));
        return true;
    }

    /// <summary>Lose face <paramref name="dir"/> (its support went); the last one out clears the block.</summary>
    public static bool ServerFaceGone(BlockKey k, BlockData d, int dir, List<Op> ops, bool drop)
    {
        if (!IsClump(d.Def)) return false;
        // That face held nothing.
        if (!HasFace(d.State, dir)) return true;
        byte s = (byte)(d.State & ~(1 << dir));
        var world = BlockWorld.Instance;
        // Losing the last face removes the whole block; otherwise only the state changes.
        if (s == 0) ops.Add(Op.Remove(k, fling: true));
        else { d.State = s; ops.Add(Op.State(k, d)); }
        // One clump drops for every face lost.
        if (drop) ServerLogic.SpawnDrop(d.Def, world.WorldCenter(k));
        return true;
    }

    /// <summary>Shed every face that lost its support (something got placed where one held). True when
    /// the block is still standing afterwards, its data already updated and ops queued.</summary>
    public static bool ServerCheckFaces(BlockKey k, BlockData d, List<Op> ops)
    {
        if (!IsClump(d.Def)) return false;
        for (int f = 0; f < 6; f++)
            if (HasFace(d.State, f) && !CanAttach(k, f))
            {
                ServerFaceGone(k, d, f, ops, drop: true);
                // Keeps d in step so the next face's state op builds on the faces already shed.
                d.State &= (byte)~(1 << f);
                // With no faces left, the remove op is already queued.
                if (d.State == 0) break;
            }
        return d.State != 0;
    }

    // A pile of clumps lands on one random scrap spot, on half of the maps.
    public static void ServerSpawnLoot()
    {
        try
        {
            var spots = Object.FindObjectsOfType<RandomScrapSpawn>();
            if (spots.Length == 0 || !ModItems.ByKey.TryGetValue(Clump, out var item)) return;
            // The same map seed always gives the same yes or no, spot and count.
            var rng = new System.Random(StartOfRound.Instance.randomMapSeed + 230);
            if (rng.Next(2) != 0) return; // half of maps have none
            var at = spots[rng.Next(spots.Length)].transform.position + Vector3.up*0.3f;
            // Next(3, 10) gives 3 to 9 clumps.
            if (ModItems.ServerSpawnStack(item, rng.Next(3, 10), at) != null) PilesSpawned++;
        }
        catch (System.Exception e) { Plugin.Log.LogError("Resin loot: " + e); }
    }
}
