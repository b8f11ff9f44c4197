/*
 * Grows saplings into trees and decays unsupported natural leaves, all on the server. ServerTick
 * rolls a random chance for each growth-enabled sapling, and each successful roll goes through
 * Advance: the first success sets state bit 1 and a later one calls TryGrow. TryGrow asks TreeGen
 * for a layout, sees the world through CellAt, and broadcasts the result as one batch of ops. When
 * a log or leaf is removed, ServerBlockRemoved queues nearby natural leaves with a random due
 * time. ServerTick later rechecks those leaves with NearLog, removes the ones still unsupported
 * and feeds each removal back into ServerBlockRemoved, so decay spreads outward.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace LethalMinecraft;

public static class Saplings
{
    /// <summary>
    /// With dt = 0.05 the per-tick chance is 0.05 / 240 ≈ 0.0002, so a stage takes about 240
    /// seconds on average.
    /// </summary>
    public const float StageSeconds = 240f; // average seconds per growth stage
    /// <summary>
    /// State bit on leaves placed by tree growth; only leaves with this bit are ever queued or
    /// removed by decay.
    /// </summary>
    public const int Natural = 1;
    /// <summary>
    /// State bit on mangrove saplings made by tree growth; these never grow or take bone meal, and
    /// they pop off when the leaf above them decays.
    /// </summary>
    public const int Hanging = 2;

    /// <summary>
    /// Running totals, incremented in TryGrow and in the decay loop; nothing here resets them.
    /// </summary>
    public static int TreesGrown, Decayed;

    /// <summary>
    /// Scratch list refilled every tick, so that Advance, which changes blocks, never runs while
    /// w.Blocks is being enumerated.
    /// </summary>
    private static readonly List<BlockKey> growing = new List<BlockKey>();
    /// <summary>
    /// Mirrors the positions in decayQueue so the same leaf is never queued twice.
    /// </summary>
    private static readonly HashSet<BlockKey> queued = new HashSet<BlockKey>();
    private static readonly List<(BlockKey, float)> decayQueue = new List<(BlockKey, float)>();

    private static BlockWorld W => BlockWorld.Instance;

    public static bool IsSapling(BlockDef d) => d != null && d.Shape == BlockShape.Sapling;
    public static bool IsLeaves(BlockDef d)
    {
        if (d == null) return false;
        foreach (var w in Blocks.Woods) if (ReferenceEquals(w.Leaves, d)) return true;
        return false;
    }
    private static bool DirtLike(BlockDef d) => ReferenceEquals(d, Blocks.Dirt) || ReferenceEquals(d, Blocks.Grass) || ReferenceEquals(d, Blocks.Farmland) || ReferenceEquals(d, Blocks.Mud) || ReferenceEquals(d, Blocks.MuddyMangroveRoots);

    /// needs a dirt-like block below, or dirt/grass terrain when no block is there.
    public static bool CanStand(BlockKey k)
    {
        var w = W; if (w == null) return false;
        // Offset(0) is treated as the cell directly below, here and elsewhere in this class.
        var below = k.Offset(0);
        var bd = w.DefAt(below);
        if (DirtLike(bd)) return true;
        if (bd == null && Ground.MaterialUnder(k) is { } ug)
            return ReferenceEquals(ug, Blocks.Dirt) || ReferenceEquals(ug, Blocks.Grass);
        return false;
    }

    /// every growth-enabled sapling advances with chance dt/StageSeconds per tick: first it is marked
    /// as grown once, on the next advance it turns into a tree. Then due leaf decays are processed.
    public static void ServerTick(float dt)
    {
        var w = W; if (w == null) return;
        growing.Clear();
        foreach (var kv in w.Blocks)
        {
            var d = kv.Value.Data;
            if (!IsSapling(d.Def) || (d.State & Hanging) != 0) continue; // not growth-enabled
            // Each sapling gets its own roll, so several can advance in the same tick.
            if (UnityEngine.Random.value < dt / StageSeconds) growing.Add(kv.Key);
        }
        foreach (var k in growing) Advance(k);
        // pending natural-decay leaf removals
        for (int i = decayQueue.Count - 1; i >= 0; i--)
        {
            if (decayQueue[i].Item2 > Time.time) continue;
            var p = decayQueue[i].Item1; decayQueue.RemoveAt(i); queued.Remove(p);
            var b = w.Get(p);
            // The block is looked up again because it may have been broken or replaced since it
            // was queued.
            if (b == null || !IsLeaves(b.Data.Def) || (b.Data.State & Natural) == 0) continue; // already changed/player-placed
            if (NearLog(p)) continue; // a log reconnected → keep
            var opsD = new List<Op> { Op.Remove(p, true) };
            var below = p.Offset(0);
            var bI = w.Get(below);
            // A hanging sapling under the decayed leaf loses its support, so it pops off as an
            // item in the same broadcast.
            if (bI != null && IsSapling(bI.Data.Def) && (bI.Data.State & Hanging) != 0)
                ServerLogic.PopOff(below, bI.Data, opsD, dropItem: true);
            BlockNet.ServerBroadcastOps(opsD);
            ServerLeafDrop(b.Data.Def, w.WorldCenter(p), null);
            Decayed++;
            // Feeding the removal back in queues the leaves around it, so a whole canopy decays
            // step by step.
            ServerBlockRemoved(p, b.Data.Def);
        }
    }

    private static void Advance(BlockKey k)
    {
        var inst = W.Get(k); if (inst == null || !IsSapling(inst.Data.Def)) return;
        // Bit 1 is the grown-once mark. If TryGrow later fails, for example with no room or no
        // dark-oak square, the mark stays and every later advance retries the growth.
        if ((inst.Data.State & 1) == 0)
        {
            var data = inst.Data; data.State |= 1;
            BlockNet.ServerBroadcastOps(new List<Op> { Op.State(k, data) });
            return;
        }
        TryGrow(k, inst.Data.Def);
    }

    /// bone meal on a growing sapling: plays a sound and advances it one stage with 45% chance.
    public static bool ServerBoneMeal(BlockKey k)
    {
        var inst = W?.Get(k);
        if (inst == null || !IsSapling(inst.Data.Def) || (inst.Data.State & Hanging) != 0) return false;
        BlockNet.ServerSound(W.WorldCenter(k), "bonemeal", 1f, 0.8f);
        // Returns true even when the 45% roll fails, because the sound has already played.
        if (UnityEngine.Random.value < 0.45f) Advance(k);
        return true;
    }

    // ---------------------------------- tree itself -------------------------------
    // classifies a cell in the tree's frame: terrain or obstructed space → solid, free space → air,
    // leaves/saplings/plants/water → replaceable, logs → log, mud and mangrove roots → mud.
    private static TreeGen.Cell CellAt(BlockKey frameKey, Vector3Int p)
    {
        var w = W;
        var k = new BlockKey(frameKey.Frame, frameKey.YOff, p);
        var d = w.DefAt(k);
        if (d == null)
        {
            // In frame 0 with no block present, undug terrain counts as solid so trees don't grow
            // into the ground.
            if (frameKey.Frame == 0 && Ground.IsUndugGround(k)) return TreeGen.Cell.Solid;
            return ServerLogic.Obstructed(k, 0.8f) ? TreeGen.Cell.Solid : TreeGen.Cell.Air;
        }
        if (IsLeaves(d) || IsSapling(d) || ReferenceEquals(d, Blocks.Vine) || d.Shape == BlockShape.Crop ||
            d.Shape == BlockShape.Cane || ReferenceEquals(d, Blocks.Water)) return TreeGen.Cell.Replaceable;
        if (Blocks.IsPillar(d)) return TreeGen.Cell.Log;
        if (ReferenceEquals(d, Blocks.Mud) || ReferenceEquals(d, Blocks.MuddyMangroveRoots) || ReferenceEquals(d, Blocks.MangroveRoots)) return TreeGen.Cell.Mud;
        // Any other block is solid, so the generated tree has to fit around it.
        return TreeGen.Cell.Solid; // cobble etc. — don't punch holes
    }

    /// grows the sapling into a tree of its wood kind; dark oak needs a 2x2 of saplings. The saplings
    /// are replaced by the tree and grass below them becomes dirt.
    public static bool TryGrow(BlockKey k, BlockDef sapling)
    {
        var w = W;
        var pal = System.Linq.Enumerable.FirstOrDefault(Blocks.Woods, x => ReferenceEquals(x.Sapling, sapling));
        if (w == null || pal == null) return false;
        var origin = k;
        var replaced = new List<BlockKey> { k };
        if (ReferenceEquals(pal, Blocks.DarkOak))
        {
            bool got = false;
            // Tries the four 2x2 squares that contain k. For k at (5,5) with dx = -1 and dz = 0,
            // the corners are (4,5), (5,5), (4,6) and (5,6), and origin becomes (4,5).
            for (int dx = 0; dx >= -1 && !got; dx--)
            for (int dz = 0; dz >= -1 && !got; dz--)
            {
                var corners = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(new[] {
                    new Vector3Int(dx,0,dz), new Vector3Int(dx+1,0,dz), new Vector3Int(dx,0,dz+1), new Vector3Int(dx+1,0,dz+1) },
                    o => new BlockKey(k.Frame, k.YOff, k.Pos + o)));
                if (System.Linq.Enumerable.All(corners, q => ReferenceEquals(w.DefAt(q), sapling)))
                { origin = corners[0]; replaced = corners; got = true; }
            }
            if (!got) return false;
        }
        // The saplings being replaced are reported as air so TreeGen may put the trunk on them.
        var skip = new HashSet<Vector3Int>(System.Linq.Enumerable.Select(replaced, s => s.Pos));
        // Seeds from Unity's random so each growth gives a different shape.
        var parts = TreeGen.Grow(pal.Key, origin.Pos, new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)),
            p => skip.Contains(p) ? TreeGen.Cell.Air : CellAt(origin, p));
        // A null result means the tree did not fit; nothing has changed yet, so the sapling stays
        // as it was.
        if (parts == null) return false;
        var ops = new List<Op>();
        // The sapling removals come before the tree's Set ops in the same batch.
        foreach (var s in replaced) ops.Add(Op.Remove(s, false));
        foreach (var pl in parts)
        {
            var k2 = new BlockKey(origin.Frame, origin.YOff, pl.Pos);
            BlockData data;
            switch (pl.Part)
            {
                // The three log parts differ only in the second BlockData value.
                case TreeGen.Part.Log: data = new BlockData(pal.Log.Id, 1, 0); break;
                case TreeGen.Part.LogX: data = new BlockData(pal.Log.Id, 5, 0); break;
                case TreeGen.Part.LogZ: data = new BlockData(pal.Log.Id, 2, 0); break;
                // Only the leaves get the Natural bit, which is what lets them decay later.
                case TreeGen.Part.Leaves: data = new BlockData(pal.Leaves.Id, 1, Natural); break;
                case TreeGen.Part.Roots: data = new BlockData(Blocks.MangroveRoots.Id, 1, 0); break;
                case TreeGen.Part.MuddyRoots: data = new BlockData(Blocks.MuddyMangroveRoots.Id, 1, 0); break;
                case TreeGen.Part.Vine: data = new BlockData(Blocks.Vine.Id, pl.Facing, 0); break;
                // Every other part becomes a hanging mangrove sapling.
                default: data = new BlockData(Blocks.Mangrove.Sapling.Id, 1, Hanging); break;
            }
            ops.Add(Op.Set(k2, data));
        }
        foreach (var s in replaced)
        {
            // Grass under each replaced sapling becomes dirt, which keeps dark-oak squares
            // consistent.
            var under = s.Offset(0);
            if (ReferenceEquals(w.DefAt(under), Blocks.Grass))
                ops.Add(Op.Set(under, new BlockData(Blocks.Dirt.Id, 1, 0)));
        }
        BlockNet.ServerBroadcastOps(ops);
        TreesGrown++;
        Plugin.Log.LogInfo($"[trees] a {pal.Key} tree grew at {origin.Pos}: {parts.Count} blocks");
        return true;
    }

    // ---------------------------------- leaves -------------------------------
    // removing a log or leaves only queues decay checks for nearby natural leaves (0.5-8s later);
    // connectivity is re-checked when they are due.
    public static void ServerBlockRemoved(BlockKey k, BlockDef def)
    {
        // Only removing a pillar or a leaf can cut a leaf's support.
        if (!Blocks.IsPillar(def) && !IsLeaves(def)) return;
        var w = W;
        // Scans a 15x15x15 cube, 3375 cells, around the removed block.
        for (int dx = -7; dx <= 7; dx++)
        for (int dy = -7; dy <= 7; dy++)
        for (int dz = -7; dz <= 7; dz++)
        {
            var p = new BlockKey(k.Frame, k.YOff, k.Pos + new Vector3Int(dx, dy, dz));
            var b = w.Get(p);
            // Leaves that still reach a log are skipped now; queued leaves are checked again when
            // they come due, since a log may have been placed or broken in between.
            if (b != null && IsLeaves(b.Data.Def) && (b.Data.State & Natural) != 0 && !queued.Contains(p) && !NearLog(p))
            { decayQueue.Add((p, Time.time + UnityEngine.Random.Range(0.5f, 8f))); queued.Add(p); }
        }
    }

    /// leaves are supported if a log is reachable within 6 steps through a chain of leaves.
    private static bool NearLog(BlockKey start)
    {
        // A breadth-first search by layers. The start cell itself is not tested, only its
        // neighbours.
        var w = W; var seen = new HashSet<BlockKey> { start }; var frontier = new List<BlockKey> { start };
        for (int d = 1; d <= 6 && frontier.Count > 0; d++)
        {
            var next = new List<BlockKey>();
            foreach (var c in frontier)
                for (int i = 0; i < 6; i++)
                {
                    var n = c.Offset(i); if (!seen.Add(n)) continue;
                    // Empty cells and any block other than leaves or pillars end the chain.
                    var nd = w.DefAt(n); if (nd == null) continue;
                    if (Blocks.IsPillar(nd)) return true;
                    // Leaves found at step 6 are not expanded, but a log at step 6 still counts,
                    // so the reach is exactly 6.
                    if (IsLeaves(nd) && d < 6) next.Add(n);
                }
            frontier = next;
        }
        return false;
    }

    /// leaf-break yield: shears drop the leaves block; otherwise 5% sapling (never for mangrove),
    /// 2% one or two sticks, 0.5% apple for oak/dark-oak leaves.
    public static bool ServerLeafDrop(BlockDef leaves, Vector3 at, PlayerControllerB breaker)
    {
        if (!IsLeaves(leaves)) return false;
        // Shears drop the leaves block itself and skip every other drop.
        if (breaker?.currentlyHeldObjectServer is ToolItem t && t.Kind == ToolKind.Shears)
        { ServerLogic.SpawnDrop(leaves, at); return true; }
        // First cannot fail here, because IsLeaves above already found a matching wood.
        var pal = System.Linq.Enumerable.First(Blocks.Woods, x => ReferenceEquals(x.Leaves, leaves));
        float chance = ReferenceEquals(pal, Blocks.Mangrove) ? 0f : 0.05f;
        if (UnityEngine.Random.value < chance && ModItems.ByKey.TryGetValue(pal.Sapling.Key, out var s))
            ModItems.ServerSpawnStack(s, 1, at);
        // Range(1, 3) on ints excludes 3, so the stack is one or two sticks.
        if (UnityEngine.Random.value < 0.02f && ModItems.ByKey.TryGetValue("stick", out var st))
            ModItems.ServerSpawnStack(st, UnityEngine.Random.Range(1, 3), at);
        // The three rolls are independent, so one break can drop a sapling, sticks and an apple
        // together.
        if ((ReferenceEquals(pal, Blocks.Oak) || ReferenceEquals(pal, Blocks.DarkOak)) && UnityEngine.Random.value < 0.005f && ModItems.ByKey.TryGetValue("apple", out var ap))
            ModItems.ServerSpawnStack(ap, 1, at);
        return true;
    }
}
