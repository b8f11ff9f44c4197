/*
 * Keeps vine blocks on the moon, server side only. Some seconds after a level is generated it
 * hangs short columns off tree trunks near the ship. Every 15 seconds, any vine with air below it
 * may extend one block down. When a tree is felled, the vines hugging that trunk are removed. Each
 * pass collects its changes as block ops and sends them in one broadcast, while Grown and Placed
 * count the blocks added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// Vines that grow downward over time and hang off the moon's trees.
/// </summary>
[HarmonyPatch]
public static class Vines
{
    /// <summary>
    /// Column height at which growth stops; ServerPopulate places at most 5, so growth supplies the
    /// rest.
    /// </summary>
    public const int MaxLength = 8;

    public static int Grown;
    public static int Placed;

    static float nextGrow;

    /// <summary>
    /// Overrides the grow chance when zero or more.
    /// </summary>
    public static float DevGrowChance = -1f;

    /// <summary>
    /// Every vine with air under it gets a chance to grow down one block.
    /// </summary>
    public static void ServerTick(BlockWorld world)
    {
        if (!BlockNet.IsServer || Blocks.Vine == null) return;
        if (Time.time < nextGrow) return;
        nextGrow = Time.time + 15f;

        // At the default 0.125 per 15-second pass, an eligible vine waits on average 8 passes,
        // about two minutes, before extending.
        float chance = DevGrowChance >= 0f ? DevGrowChance : 0.125f;

        var ops = new List<Op>();
        foreach (KeyValuePair<BlockKey, BlockInstance> pair in world.Blocks)
        {
            if (pair.Value.Data.Def != Blocks.Vine) continue;
            BlockKey under = pair.Key.Offset(0);
            if (world.Has(under)) continue;
            if (UnityEngine.Random.value >= chance) continue;
            if (ServerLogic.Obstructed(under, 0.6f)) continue;

            // Counts this vine plus the unbroken vines above it. A vine with 6 vines stacked above
            // gives 7 and still grows, while 7 above gives 8 and stops.
            int length = 1;
            BlockKey up = pair.Key.Offset(1);
            while (length <= MaxLength)
            {
                BlockInstance u = world.Get(up);
                if (u == null || u.Data.Def != Blocks.Vine) break;
                length++;
                up = up.Offset(1);
            }

            // A full column stops growing.
            if (length < MaxLength)
                ops.Add(Op.Set(under, new BlockData(Blocks.Vine.Id, pair.Value.Data.Facing, 0)));
        }
        if (ops.Count == 0) return;
        Grown += ops.Count;
        BlockNet.ServerBroadcastOps(ops);
    }

    /// <summary>
    /// Hangs short vines off the sides of trees near the ship.
    /// </summary>
    public static int ServerPopulate(int maxColumns = 12)
    {
        BlockWorld world = BlockWorld.Instance;
        if (world == null || Blocks.Vine == null || !world.WorldFrameAvailable) return 0;

        float scale = BlockWorld.S;
        int columns = 0;
        var ops = new List<Op>();
        Vector3 ship = StartOfRound.Instance.elevatorTransform.position;

        // Candidate trunks are colliders named as trees, taller than 4 units, under 3 units wide
        // on both axes, centred above y = −100 and within 160 units of the ship. They are shuffled
        // so the column cap does not favour the same trees each round.
        List<Collider> trees = UnityEngine.Object.FindObjectsOfType<Collider>()
            .Where(c => c != null && c.enabled && !c.isTrigger && IsTree(c.transform)
                && c.bounds.size.y > 4f && c.bounds.size.x < 3f && c.bounds.size.z < 3f
                && c.bounds.center.y > -100f
                && Vector3.Distance(c.bounds.center, ship) < 160f)
            .OrderBy(_ => UnityEngine.Random.value)
            .ToList();

        // Keys claimed in this pass; queued ops reach the world only with the final broadcast, so
        // this keeps two columns from overlapping.
        var taken = new HashSet<BlockKey>();
        foreach (Collider c in trees)
        {
            if (columns >= maxColumns) break;
            // Each shuffled tree has a 40 percent chance of getting a column.
            if (UnityEngine.Random.value > 0.4f) continue;

            Bounds b = c.bounds;
            Vector3 side = (new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })[UnityEngine.Random.Range(0, 4)];
            // Starts 2.5 blocks above the trunk's bottom on one random side, half a block beyond
            // its wider horizontal extent, so the vine sits against the bark and not inside it.
            Vector3 at = new Vector3(b.center.x, b.min.y + scale * 2.5f, b.center.z) + side * (Mathf.Max(b.extents.x, b.extents.z) + scale * 0.5f);
            BlockKey key = Ground.KeyOf(Ground.CellOf(at));
            if (taken.Contains(key)) continue;

            byte facing = Faces.FromVectorHorizontal(side);
            // Integer Random.Range excludes its maximum, so columns are 2 to 5 blocks long and
            // stop early at the first occupied, claimed or obstructed cell.
            int length = UnityEngine.Random.Range(2, 6);
            int dropped = 0;
            for (int i = 0; i < length; i++)
            {
                BlockKey k = key.Offset(new Vector3Int(0, -i, 0));
                if (world.Has(k) || taken.Contains(k) || ServerLogic.Obstructed(k, 0.6f)) break;
                ops.Add(Op.Set(k, new BlockData(Blocks.Vine.Id, facing, 0)));
                taken.Add(k);
                dropped++;
            }
            if (dropped > 0)
            {
                columns++;
                Placed += dropped;
            }
        }

        if (ops.Count > 0) BlockNet.ServerBroadcastOps(ops);
        return columns;
    }

    static float landed = -100f;

    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
    [HarmonyPostfix]
    static void Landed(RoundManager __instance)
    {
        if (Blocks.Vine == null || !BlockNet.IsServer || TerrainCarver.AtCompany || !Landing.Once(ref landed)) return;
        __instance.StartCoroutine(PopulateLater());
    }

    static IEnumerator PopulateLater()
    {
        // Waits 9 seconds after generation; an exception is logged as a warning and leaves the
        // count at 0.
        yield return new WaitForSeconds(9f);
        int n = 0;
        try { n = ServerPopulate(); }
        catch (Exception e) { Plugin.Log.LogWarning("vines: " + e.Message); }
        if (n > 0) Plugin.Log.LogInfo($"[vines] {n} columns on the moon's trees");
    }

    /// <summary>Felled trees take their vines with them.</summary>
    [HarmonyPatch(typeof(RoundManager), "DestroyTreeAtPosition")]
    [HarmonyPrefix]
    static void TreeFelled(Vector3 pos, float range)
    {
        if (!BlockNet.IsServer || Blocks.Vine == null) return;
        BlockWorld world = BlockWorld.Instance;
        if (world == null) return;

        try
        {
            // As a prefix this runs before the game's own method, so the query sees the trees as
            // they were when the call was made; only thin colliders named as trees count.
            List<Bounds> felled = UnityEngine.Physics.OverlapSphere(pos, range,
                    1 << 25, QueryTriggerInteraction.Ignore)
                .Where(c => c != null && IsTree(c.transform) && c.bounds.size.x < 3f && c.bounds.size.z < 3f)
                .Select(c => c.bounds)
                .ToList();
            if (felled.Count == 0) return;

            var ops = new List<Op>();
            foreach (BlockInstance inst in world.Blocks.Values)
            {
                if (inst.Data.Def != Blocks.Vine) continue;
                Vector3 p = world.WorldCenter(inst.Key);
                foreach (Bounds b in felled)
                {
                    Bounds grown = b;
                    // Bounds.Expand grows the size, so adding two blocks widens each side by one
                    // block, and a vine centred within that margin of a felled trunk is removed.
                    grown.Expand(BlockWorld.S * 2f);
                    if (grown.Contains(p)) { ops.Add(Op.Remove(inst.Key, true)); break; }
                }
            }
            if (ops.Count > 0) BlockNet.ServerBroadcastOps(ops);
        }
        catch (Exception e) { Plugin.Log.LogWarning("vines on a felled tree: " + e.Message); }
    }

    static bool IsTree(Transform t)
    {
        // Checks the transform and at most two ancestors, ignoring case.
        for (int i = 0; i < 3 && t != null; i++, t = t.parent)
            if (t.name.ToLower().Contains("tree")) return true;
        return false;
    }
}
