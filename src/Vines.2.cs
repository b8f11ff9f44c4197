using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft;

[HarmonyPatch]
public static class Vines
{
    public const int MaxLength = 8;
    public static int Grown, Placed;
    private static float nextGrow;
    // Dev: chance per tick that a tip grows; a negative value uses the default.
    public static float DevGrowChance = -1f;

    public static void ServerTick(BlockWorld world)
    {
        if (!BlockNet.IsServer || Blocks.Vine == null || Time.time < nextGrow) return;
        // The timer is reset before scanning, so a tick that grows nothing still waits the full 15
        // seconds.
        nextGrow = Time.time + 15f;

        float p = DevGrowChance >= 0f ? DevGrowChance : 0.125f;
        var ops = new List<Op>();
        foreach (var kv in world.Blocks)
        {
            if (kv.Value.Data.Def != Blocks.Vine) continue;
            var below = kv.Key.Offset(0);
            // Only a vine with an empty cell under it can grow. The cheap checks run before
            // walking the strand.
            if (world.Has(below) || Random.value >= p || ServerLogic.Obstructed(below, 0.6f)) continue;
            // length so far — only the tip grows, and it stops at MaxLength
            int len = 1;
            // The walk stops one step past MaxLength, so a tall strand costs at most nine lookups.
            for (var k = kv.Key.Offset(1); len <= MaxLength; k = k.Offset(1))
                if (world.Get(k)?.Data.Def == Blocks.Vine) len++; else break;
            // A strand of MaxLength vines never grows, so a strand of 7 can grow once more to 8
            // and then stops.
            if (len >= MaxLength) continue;
            ops.Add(Op.Set(below, new BlockData(Blocks.Vine.Id, kv.Value.Data.Facing)));
        }
        if (ops.Count == 0) return;
        Grown += ops.Count;
        BlockNet.ServerBroadcastOps(ops);
    }

    // Dress a moon's forest: hang vines off the trees. Returns columns dressed.
    public static int ServerPopulate(int maxColumns = 12)
    {
        var world = BlockWorld.Instance;
        if (world == null || Blocks.Vine == null || !world.WorldFrameAvailable) return 0;
        float S = BlockWorld.S;
        int count = 0;
        var ops = new List<Op>();

        var ship = StartOfRound.Instance.elevatorTransform.position;
        var trees = Object.FindObjectsOfType<Collider>()
            .Where(c => c != null && c.enabled && !c.isTrigger && IsTree(c.transform)
                        && c.bounds.size.y > 4f && c.bounds.size.x < 3 && c.bounds.size.z < 3
                        && c.bounds.center.y > -100 && Vector3.Distance(c.bounds.center, ship) < 160f)
            .OrderBy(_ => Random.value).ToList();

        // Vines queued in ops are not in the world until the broadcast, so world.Has misses them.
        // This set keeps two columns from claiming the same cell.
        var used = new HashSet<BlockKey>();
        foreach (var c in trees)
        {
            if (count >= maxColumns) break;
            if (Random.value > 0.4f) continue; // not every tree wears vines
            var b = c.bounds;
            // an attachment point just outside the trunk, against the bark, a couple of blocks up from the base
            Vector3 dir = new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right }[Random.Range(0, 4)];
            var attach = Ground.KeyOf(Ground.CellOf(new Vector3(b.center.x, b.min.y + S * 2.5f, b.center.z)
                + dir * (Mathf.Max(b.extents.x, b.extents.z) + S * 0.5f)));
            if (used.Contains(attach)) continue;
            byte face = Faces.FromVectorHorizontal(dir); // away from the trunk

            // The integer overload excludes the upper bound, so each column is 2 to 5 blocks long.
            int len = Random.Range(2, 6);
            int placed = 0;
            for (int i = 0; i < len; i++)
            {
                var k = attach.Offset(new Vector3Int(0, -i, 0));
                // A column ends at the first taken or obstructed cell. A shorter column still
                // counts as dressed.
                if (world.Has(k) || used.Contains(k) || ServerLogic.Obstructed(k, 0.6f)) break;
                ops.Add(Op.Set(k, new BlockData(Blocks.Vine.Id, face)));
                used.Add(k);
                placed++;
            }
            if (placed > 0) { count++; Placed += placed; }
        }
        if (ops.Count > 0) BlockNet.ServerBroadcastOps(ops);
        return count;
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
    [HarmonyPostfix]
    private static void Landed(RoundManager __instance)
    {
        if (Blocks.Vine == null || !BlockNet.IsServer || TerrainCarver.AtCompany) return;
        __instance.StartCoroutine(PopulateLater());
    }

    private static IEnumerator PopulateLater()
    {
        yield return new WaitForSeconds(9f); // after the terrain is up
        int n = 0;
        try { n = ServerPopulate(); } catch (System.Exception e) { Plugin.Log.LogWarning("vines: " + e.Message); }
        if (n > 0) Plugin.Log.LogInfo($"[vines] {n} columns on the moon's trees");
    }

    // A collider whose object or one of its two nearest parents is named like a tree.
    private static bool IsTree(Transform t)
    {
        for (int i = 0; i < 3 && t != null; i++, t = t.parent)
            if (t.name.ToLower().Contains("tree")) return true;
        return false;
    }
}
