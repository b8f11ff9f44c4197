using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Text;
using HarmonyLib;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The ship's roof can be dug while the ship has landed. The cuts that strike the
    /// ship are kept as ship-local boxes, so they travel with the ship and are carved
    /// out again wherever it is.
    /// </summary>
    [HarmonyPatch]
    public static class ShipRoof
    {
        /// <summary>
        /// The host decides from its own config. A client never reads the config and goes by
        /// HostAllows.
        /// </summary>
        public static bool On { get { return BlockNet.IsServer ? Plugin.DigShipRoof.Value : HostAllows; } }
        public static bool HostAllows;

        static bool Landed
        {
            get
            {
                StartOfRound sor = StartOfRound.Instance;
                // Digging ends as soon as the ship starts to leave, not only once it is back in
                // orbit.
                return sor != null && !sor.inShipPhase && sor.shipHasLanded && !sor.shipIsLeaving;
            }
        }

        /// <summary>
        /// Part of the ship itself - the hull's own mesh collider ("ShipInside") or
        /// anything under the light post.
        /// </summary>
        public static bool IsPart(GameObject go)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (go == null || sor == null || sor.elevatorTransform == null || !go.transform.IsChildOf(sor.elevatorTransform))
                return false;
            if (go.name == "ShipInside" && go.GetComponent<MeshCollider>() != null)
                return true;
            // The walk stops at the ship's transform, so anything at any depth under the light
            // post counts.
            for (Transform t = go.transform; t != null && t != sor.elevatorTransform; t = t.parent)
                if (t.name == "ShipLightsPost")
                    return true;
            return false;
        }

        /// <summary>Diggable - only on the ship itself, once it has put down.</summary>
        public static bool Diggable(GameObject go)
        {
            return On && Landed && IsPart(go);
        }

        /// <summary>
        /// The light post's renderers that have no collider of their own.
        /// </summary>
        public static IEnumerable<MeshRenderer> Fittings()
        {
            if (!On || !Landed || Post == null)
                yield break;
            foreach (MeshRenderer r in Post.GetComponentsInChildren<MeshRenderer>())
                if (r.GetComponent<Collider>() == null)
                    yield return r;
        }

        public static IEnumerable<MeshCollider> PostColliders()
        {
            // Inactive colliders are included.
            return Post != null ? Post.GetComponentsInChildren<MeshCollider>(true) : Enumerable.Empty<MeshCollider>();
        }

        static Transform post;
        static int folded;
        static Transform Post
        {
            get
            {
                StartOfRound sor = StartOfRound.Instance;
                // Unity's == treats a destroyed transform as null, so the post is looked up again
                // after it is destroyed.
                if (post == null && sor != null && sor.elevatorTransform != null)
                    post = sor.elevatorTransform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "ShipLightsPost");
                return post;
            }
        }

        /// <summary>
        /// The room inside the ship - the game's own inner room bounds, or, where those
        /// are missing or flat, a box measured from the ship's position.
        /// </summary>
        static Bounds Room()
        {
            StartOfRound sor = StartOfRound.Instance;
            Bounds b = sor.shipInnerRoomBounds != null ? sor.shipInnerRoomBounds.bounds : new Bounds();
            // A height of 1 or less counts as missing. The default Bounds has zero size. The
            // fallback's offset is added in world axes, so the ship's rotation is not applied to
            // it.
            if (b.size.y > 1f)
                return b;
            return new Bounds(sor.elevatorTransform.position + new Vector3(1.4f, 2.3f, -6.7f), new Vector3(17.5f, 5.3f, 7f));
        }

        /// <summary>
        /// Whether a cell at this centre may be cut out of the hull - always above the
        /// room, never below its top, and between the two only within its footprint.
        /// </summary>
        public static bool CellOk(GameObject go, Vector3 center)
        {
            // Only the hull mesh is limited. A null object and any other part are always allowed.
            if (go == null || go.name != "ShipInside")
                return true;
            Bounds room = Room();
            float h = Plugin.S * 0.5f;
            // The cell lies wholly above the room's top, allowing 0.05 of overlap. With h half of
            // Plugin.S, Plugin.S at 1 and the top at 10, a centre at 10.45 passes, because its
            // bottom is at 9.95.
            if (center.y - h >= room.max.y - 0.05f)
                return true;
            // A centre at or below the top is never allowed. Past this point the centre is above
            // the top but the cell dips into the room, so the cell must sit wholly inside the
            // room's x and z footprint.
            if (center.y <= room.max.y)
                return false;
            return center.x - h >= room.min.x && center.x + h <= room.max.x && center.z - h >= room.min.z && center.z + h <= room.max.z;
        }

        /// <summary>
        /// Takes the cuts made on the ship since the last fold and records them in
        /// ship-local space.
        /// </summary>
        static void Fold()
        {
            Transform sT = StartOfRound.Instance?.elevatorTransform;
            if (sT == null)
                return;
            List<TerrainCarver.Cut> cuts = TerrainCarver.Cuts;
            // Folded is the index of the first cut not yet taken into LocalCuts. A count above the
            // list's length means the cut list was emptied or shortened, so folding starts again
            // from the beginning.
            if (folded > cuts.Count) folded = 0;
            for (int ci = folded; ci < cuts.Count; ci++)
            {
                TerrainCarver.Cut cut = cuts[ci];
                GameObject go = TerrainCarver.FindByPath(cut.Path);
                if (go == null || !IsPart(go) || cut.Mins == null)
                    continue;
                List<(Vector3, Vector3)> list;
                if (!LocalCuts.TryGetValue(cut.Path, out list))
                    LocalCuts[cut.Path] = list = new List<(Vector3, Vector3)>();
                for (int i = 0; i < cut.Mins.Length; i++)
                {
                    // A rotation can swap the corners, so they are ordered again.
                    Vector3 a = sT.InverseTransformPoint(cut.Mins[i]), b = sT.InverseTransformPoint(cut.Maxs[i]);
                    list.Add((Vector3.Min(a, b), Vector3.Max(a, b)));
                }
            }
            // Moving past every cut, including the skipped ones, means each cut is folded only
            // once. Folding a cut twice would add its boxes twice.
            folded = cuts.Count;
        }

        /// <summary>
        /// Restores the ship and carves its kept cuts out of it again, back in world space
        /// where the ship now is.
        /// </summary>
        public static void Rebuild()
        {
            Transform sT = StartOfRound.Instance?.elevatorTransform;
            if (sT == null)
                return;
            // Carving starts from the restored ship, so only the kept cuts, at the ship's current
            // place, are cut out.
            TerrainCarver.RestoreShip();
            foreach (var kv in LocalCuts)
            {
                // A path that cannot be found now is skipped, but it stays in LocalCuts.
                if (kv.Value.Count == 0 || TerrainCarver.FindByPath(kv.Key) == null)
                    continue;
                Vector3[] mins = new Vector3[kv.Value.Count], maxs = new Vector3[kv.Value.Count];
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    Vector3 a = sT.TransformPoint(kv.Value[i].Item1), b = sT.TransformPoint(kv.Value[i].Item2);
                    // The corners are ordered again after the transform, for the same reason as in
                    // Fold.
                    mins[i] = Vector3.Min(a, b);
                    maxs[i] = Vector3.Max(a, b);
                }
                TerrainCarver.Apply(new TerrainCarver.Cut { Path = kv.Key, Mins = mins, Maxs = maxs }, false);
            }
        }

        /// <summary>
        /// When the ship leaves, the host removes the ship plating placed in the world,
        /// and the roof's cuts are folded and carved again.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        [HarmonyPostfix]
        static void OnShipLeave()
        {
            try
            {
                if (BlockNet.IsServer && BlockWorld.Instance != null)
                {
                    // Only the host removes plating. The change reaches the clients as broadcast
                    // ops.
                    List<Op> ops = BlockWorld.Instance.Blocks.Values.Where(b => b.Key.Frame == 0 && b.Data.Def == Blocks.ShipPlating).Select(b => Op.Remove(b.Key, false)).ToList();
                    if (ops.Count > 0)
                        BlockNet.ServerBroadcastOps(ops);
                }
                // Folding has to happen while the ship still stands where the cuts were made,
                // because the world corners are turned into ship-local ones through its current
                // transform.
                Fold();
                Rebuild();
                int kept = LocalCuts.Values.Sum(l => l.Count);
                if (kept > 0)
                    Plugin.Log.LogInfo($"[ship] the dug roof kept ({kept} cells)");
            }
            catch (Exception e) { Plugin.Log.LogError("Ship roof: " + e); }
        }

        /// <summary>
        /// On landing, the cuts made so far are counted as folded, and the kept roof is
        /// carved again where the ship now stands.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "OnShipLandedMiscEvents")]
        [HarmonyPostfix]
        static void OnLanded()
        {
            try
            {
                // Cuts already in the list were made before this landing, so they are marked as
                // folded. Only cuts made from now on will be folded into the ship.
                folded = TerrainCarver.Cuts.Count;
                if (LocalCuts.Count > 0)
                    Rebuild();
            }
            catch (Exception e) { Plugin.Log.LogError("Ship roof (landing): " + e); }
        }

        public static readonly Dictionary<string, List<(Vector3, Vector3)>> LocalCuts = new Dictionary<string, List<(Vector3, Vector3)>>();
        const string SaveKey = "LMC_ShipRoof_v1";

        public static void Save(string file)
        {
            Fold();
            // Each box is saved as six floats, min x, y, z and then max x, y, z. Load reads f[0]
            // to f[5] in the same order.
            var o = LocalCuts.ToDictionary(kv => kv.Key, kv => kv.Value.Select(b => new[] { b.Item1.x, b.Item1.y, b.Item1.z, b.Item2.x, b.Item2.y, b.Item2.z }).ToList());
            ES3.Save(SaveKey, JsonConvert.SerializeObject(o), file);
        }

        public static void Load(string file)
        {
            LocalCuts.Clear();
            // Cuts already in the list are counted as folded, so they cannot be folded in with the
            // loaded set.
            folded = TerrainCarver.Cuts.Count;
            // With no saved key the set stays empty and the ship is not rebuilt here.
            if (!ES3.KeyExists(SaveKey, file))
                return;
            foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, List<float[]>>>(ES3.Load<string>(SaveKey, file)))
                LocalCuts[kv.Key] = kv.Value.Select(f => (new Vector3(f[0], f[1], f[2]), new Vector3(f[3], f[4], f[5]))).ToList();
            Rebuild();
            Plugin.Log.LogInfo($"[ship] the dug roof loaded ({LocalCuts.Values.Sum(l => l.Count)} cells)");
        }

        /// <summary>The new-world path - the dug roof does not outlive the world being restarted.</summary>
        public static void Clear()
        {
            LocalCuts.Clear();
            folded = TerrainCarver.Cuts.Count;
            TerrainCarver.RestoreShip();
        }

        /// <summary>The cut set the host holds, for a join - each cut as two ship-local corners.</summary>
        public static void Write(ref FastBufferWriter w)
        {
            Fold();
            // Read must take these fields in the same order: the path count, then for each path
            // its string, its box count, and a min and max per box.
            w.WriteValueSafe(LocalCuts.Count);
            foreach (var kv in LocalCuts)
            {
                // With false the characters are written at full width, which matches the reader's
                // default.
                w.WriteValueSafe(kv.Key, false);
                w.WriteValueSafe(kv.Value.Count);
                foreach (var b in kv.Value)
                {
                    Vector3 mn = b.Item1, mx = b.Item2;
                    w.WriteValueSafe(ref mn);
                    w.WriteValueSafe(ref mx);
                }
            }
        }

        public static void Read(ref FastBufferReader r)
        {
            r.ReadValueSafe(out int n);
            Dictionary<string, List<(Vector3, Vector3)>> got = new Dictionary<string, List<(Vector3, Vector3)>>();
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out string path);
                r.ReadValueSafe(out int count);
                List<(Vector3, Vector3)> list = new List<(Vector3, Vector3)>();
                for (int j = 0; j < count; j++)
                {
                    r.ReadValueSafe(out Vector3 mn);
                    r.ReadValueSafe(out Vector3 mx);
                    list.Add((mn, mx));
                }
                got[path] = list;
            }
            // The host still reads the whole buffer, but it keeps its own set.
            if (BlockNet.IsServer)
                return;
            // The host's set replaces the local one; the ship is carved again only when
            // the set has changed.
            bool changed = got.Count != LocalCuts.Count || got.Any(kv => !LocalCuts.TryGetValue(kv.Key, out var l) || l.Count != kv.Value.Count);
            LocalCuts.Clear();
            foreach (var kv in got)
                LocalCuts[kv.Key] = kv.Value;
            // Cuts already in the list are marked as folded, so the next fold does not add them on
            // top of the host's set.
            folded = TerrainCarver.Cuts.Count;
            if (changed)
                Rebuild();
        }
    }
}
