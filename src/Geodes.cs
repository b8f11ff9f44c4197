using GameNetcodeStuff;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft;

// Geodes in the level terrain: each candidate is checked once against the
// level, and geodes that were met are opened by the server.
// Reset on terrain (re)build.
public static class Geodes
{
    /// <summary>
    /// This holds the verdict per geode, keyed by (RX, RY, RZ), so Why runs at most once for each
    /// until Reset.
    /// </summary>
    static readonly Dictionary<(int, int, int), bool> usable = new();
    static readonly List<Vector3Int> met = new();
    public static int Opened;

    public static void Reset()
    {
        usable.Clear();
        met.Clear();
        GeodeGen.Reset();
    }

    // per level, so each moon gets its own geodes
    public static int Salt
    {
        get
        {
            SelectableLevel lv = StartOfRound.Instance != null
                ? StartOfRound.Instance.currentLevel : null;
            // levelID + 1 keeps the first level apart from 0, which is used when no level is
            // loaded.
            return lv != null ? lv.levelID + 1 : 0;
        }
    }

    public static GeodeGen.Geode At(Vector3Int c)
    {
        var g = GeodeGen.Containing(c.x, c.y, c.z, Salt);
        if (g == null)
        {
            return null;
        }
        var id = (g.RX, g.RY, g.RZ);
        if (!usable.TryGetValue(id, out var ok))
        {
            // Rejections are cached too, so a refused geode is never rechecked before Reset.
            usable[id] = ok = Check(g);
        }
        return ok ? g : null;
    }

    // why this geode may not materialize, or null if it is good. One upward ray
    // and one overlap box.
    public static string Why(GeodeGen.Geode g)
    {
        if (TerrainCarver.AtCompany)
        {
            return "the Company";
        }
        var o = Ground.Center(new Vector3Int(g.CX, g.CY, g.CZ));
        if (NetherGround.InRegion(o))
        {
            return "the Nether";
        }
        // The cell 13 below the center must not be the world's boundary.
        if (Ground.IsBoundary(new Vector3Int(g.CX, g.CY - GeodeGen.Reach - 1, g.CZ)))
        {
            return "below the world's floor";
        }
        // depth comes from the original level geometry, not from generated blocks
        if (!TerrainCarver.RayOriginal(o, Vector3.up, 600f,
            out var d, out var outside, out _))
        {
            return "open sky above";
        }
        if (outside)
        {
            return "in open space";
        }
        // d is in world units. The geode needs at least 24 blocks of original geometry above its
        // center.
        if (d / BlockWorld.S < GeodeGen.MinBelow)
        {
            return $"only {d / BlockWorld.S:F0} blocks down";
        }
        // any foreign collider within 13 blocks of the center rules the geode out
        float half = 13f * BlockWorld.S;
        foreach (var col in Physics.OverlapBox(o, Vector3.one * half,
            Quaternion.identity, 33554689, QueryTriggerInteraction.Ignore))
        {
            // Mod blocks, items, players and enemies don't count; any other collider does.
            if (col != null && col.GetComponentInParent<BlockRef>() == null
                && col.GetComponentInParent<GrabbableObject>() == null
                && col.GetComponentInParent<PlayerControllerB>() == null
                && col.GetComponentInParent<EnemyAI>() == null)
            {
                return $"near {col.name}";
            }
        }
        return null;
    }

    static bool Check(GeodeGen.Geode g)
    {
        string why;
        // A throwing check yields its message as the reason, so the geode is refused and cached as
        // refused.
        try { why = Why(g); } catch (System.Exception e) { why = e.Message; }
        if (Plugin.DevMode.Value)
        {
            Plugin.Log.LogInfo($"[dev] geode at {g.CX},{g.CY},{g.CZ}: {why ?? "kept"}");
        }
        return why == null;
    }

    public static GeodeGen.Layer LayerAt(Vector3Int c) => At(c)?.At(c.x, c.y, c.z) ?? GeodeGen.Layer.None;
    public static bool IsHollow(Vector3Int c) => LayerAt(c) == GeodeGen.Layer.Air;

    public static BlockDef MaterialAt(Vector3Int c)
    {
        var g = At(c);
        if (g == null)
        {
            return null;
        }
        switch (g.At(c.x, c.y, c.z))
        {
            case GeodeGen.Layer.Amethyst: return Blocks.AmethystBlock;
            case GeodeGen.Layer.Budding: return Blocks.BuddingAmethyst;
            case GeodeGen.Layer.Calcite: return Blocks.Calcite;
            case GeodeGen.Layer.Basalt: return Blocks.SmoothBasalt;
            default: return null;
        }
    }

    public static void Met(Vector3Int c)
    {
        // Only hollow cells of usable geodes are recorded, each once.
        if (!met.Contains(c) && IsHollow(c))
        {
            met.Add(c);
        }
    }

    // server: met geodes open their undug hollow cells, their budding shell
    // stands as blocks, and buds whose budding block still stands become block data.
    public static void ServerOpenMet(System.Action<List<Vector3Int>> open)
    {
        if (met.Count == 0)
        {
            return;
        }
        // Distinct merges a geode reached through several met cells, so it opens once per call.
        var geodes = met.Select(At).Where(g => g != null).Distinct().ToList();
        met.Clear();
        var world = BlockWorld.Instance;
        foreach (var g in geodes)
        {
            var cells = g.Hollow.Select(h => new Vector3Int(h.Item1, h.Item2, h.Item3))
                .Where(c => !Ground.IsDug(c)).ToList();
            // A geode whose hollow is already fully dug places no buds and is not counted.
            if (cells.Count == 0)
            {
                continue;
            }
            open(cells);
            // Its budding shell beside the hollow stands as blocks, the way dug-to ore does, to bear and grow buds.
            var shell = g.Hollow.SelectMany(h => Enumerable.Range(0, 6).Select(f => Ground.KeyOf(new Vector3Int(h.Item1, h.Item2, h.Item3)).Offset(f)))
                .Distinct().Where(k => LayerAt(k.Pos) == GeodeGen.Layer.Budding && !world.Has(k) && Ground.IsUndugGround(k))
                .Select(k => Op.Set(k, new BlockData(Blocks.BuddingAmethyst.Id, 1, 0))).ToList();
            if (shell.Count > 0)
            {
                BlockNet.ServerBroadcastOps(shell);
            }
            var buds = new List<Op>();
            foreach (var b in g.Buds)
            {
                var k = Ground.KeyOf(new Vector3Int(b.X, b.Y, b.Z));
                // A bud goes only into an empty cell whose budding block, opposite its face, still
                // stands.
                if (!world.Has(k)
                    && world.DefAt(k.Offset(Faces.Opposite(b.Face))) == Blocks.BuddingAmethyst)
                {
                    buds.Add(Op.Set(k, new BlockData(
                        Amethyst.BudOf(b.Stage).Id, b.Face, 0)));
                }
            }
            if (buds.Count > 0)
            {
                BlockNet.ServerBroadcastOps(buds);
            }
            Opened++;
            if (Plugin.DevMode.Value)
            {
                Plugin.Log.LogInfo($"[dev] geode at {g.CX},{g.CY},{g.CZ} opened: "
                    + $"{cells.Count} cells, {buds.Count} buds");
            }
        }
    }
}
