using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Cuts the level's own geometry away where ground is dug: the triangles of an object's
    /// meshes (and its mesh collider) that lie in a cut box are dropped. Each object keeps its
    /// original meshes, so the ship can be restored, and a hidden copy of its original collider,
    /// so depth can still be measured against the ground as it was.
    /// </summary>
    public static class TerrainCarver
    {
        /// <summary>Boxes cut from one object, named by its path in the scene.</summary>
        public class Cut
        {
            public string Path;
            public Vector3[] Mins, Maxs;
        }

        class Carved
        {
            public GameObject Go;
            public Mesh[] Render;      // original meshes of the object's filters, in order
            public Mesh Collider;      // original collider mesh
            public GameObject Shadow;  // the original collider, kept for RayOriginal
        }

        /// <summary>Layer of the hidden originals: no mask the game or the mod uses contains it.</summary>
        const int ShadowLayer = 31;
        public static readonly List<Cut> Cuts = new List<Cut>();
        static readonly Dictionary<string, Carved> carved = new Dictionary<string, Carved>();

        /// <summary>True on the company's moon, where nothing is dug or spawned.</summary>
        public static bool AtCompany
        {
            get { var lv = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null; return lv != null && lv.levelID == 3; }
        }

        public static string PathOf(GameObject go)
        {
            var s = go.name;
            for (var t = go.transform.parent; t != null; t = t.parent) s = t.name + "/" + s;
            return s;
        }

        public static GameObject FindByPath(string path)
        {
            if (carved.TryGetValue(path, out var c) && c.Go != null) return c.Go;
            return GameObject.Find(path.Contains("/") ? "/" + path : path);
        }

        /// <summary>Carves a cut out of its object; with record it is kept in Cuts.</summary>
        public static void Apply(Cut cut, bool record)
        {
            var go = FindByPath(cut.Path);
            if (go == null || cut.Mins == null) return;
            var c = Remember(cut.Path, go);
            var filters = go.GetComponentsInChildren<MeshFilter>();
            for (int i = 0; i < filters.Length && i < c.Render.Length; i++)
                if (filters[i].sharedMesh != null) filters[i].sharedMesh = Without(filters[i].sharedMesh, filters[i].transform, cut);
            var mc = go.GetComponent<MeshCollider>();
            if (mc != null && mc.sharedMesh != null) mc.sharedMesh = Without(mc.sharedMesh, mc.transform, cut);
            if (record) Cuts.Add(cut);
        }

        /// <summary>Carves world boxes out of every level object they touch, recording the cuts.</summary>
        public static void CarveBoxes(List<Bounds> boxes)
        {
            var byPath = new Dictionary<string, (GameObject, List<Bounds>)>();
            foreach (var b in boxes)
                foreach (var col in Physics.OverlapBox(b.center, b.extents * 0.98f, Quaternion.identity, LevelMask, QueryTriggerInteraction.Ignore))
                {
                    if (!IsLevel(col)) continue;
                    var p = PathOf(col.gameObject);
                    if (!byPath.TryGetValue(p, out var e)) byPath[p] = e = (col.gameObject, new List<Bounds>());
                    e.Item2.Add(b);
                }
            foreach (var kv in byPath)
            {
                var list = kv.Value.Item2;
                var cut = new Cut { Path = kv.Key, Mins = new Vector3[list.Count], Maxs = new Vector3[list.Count] };
                for (int i = 0; i < list.Count; i++) { cut.Mins[i] = list[i].min; cut.Maxs[i] = list[i].max; }
                Apply(cut, true);
            }
        }

        /// <summary>Puts the ship's own objects back as they were and forgets their cuts.</summary>
        public static void RestoreShip()
        {
            var ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            if (ship == null) return;
            var gone = new List<string>();
            foreach (var kv in carved)
            {
                var c = kv.Value;
                if (c.Go == null || !c.Go.transform.IsChildOf(ship)) continue;
                var filters = c.Go.GetComponentsInChildren<MeshFilter>();
                for (int i = 0; i < filters.Length && i < c.Render.Length; i++) filters[i].sharedMesh = c.Render[i];
                var mc = c.Go.GetComponent<MeshCollider>();
                if (mc != null) mc.sharedMesh = c.Collider;
                if (c.Shadow != null) Object.Destroy(c.Shadow);
                gone.Add(kv.Key);
            }
            foreach (var p in gone) carved.Remove(p);
            Cuts.RemoveAll(cut => gone.Contains(cut.Path));
        }

        /// <summary>Forgets the cuts of a level that is gone; the ship's stay.</summary>
        public static void Reset()
        {
            var ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            var gone = new List<string>();
            foreach (var kv in carved)
                if (kv.Value.Go == null || ship == null || !kv.Value.Go.transform.IsChildOf(ship))
                {
                    if (kv.Value.Shadow != null) Object.Destroy(kv.Value.Shadow);
                    gone.Add(kv.Key);
                }
            foreach (var p in gone) carved.Remove(p);
            Cuts.RemoveAll(cut => !carved.ContainsKey(cut.Path));
        }

        /// <summary>
        /// A ray against the level as it was before any digging, blocks, players and mobs left
        /// out. outside is true when the first surface is met from its front, so the origin is in
        /// the open rather than inside the ground.
        /// </summary>
        public static bool RayOriginal(Vector3 origin, Vector3 dir, float maxDist, out float dist, out bool outside, out RaycastHit hit)
        {
            dist = 0f; outside = false; hit = default;
            bool back = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            var hits = Physics.RaycastAll(origin, dir, maxDist, LevelMask | (1 << ShadowLayer), QueryTriggerInteraction.Ignore);
            Physics.queriesHitBackfaces = back;
            bool found = false;
            foreach (var h in hits)
            {
                if (h.collider == null || (found && h.distance >= hit.distance)) continue;
                if (h.collider.gameObject.layer != ShadowLayer && (!IsLevel(h.collider) || carved.ContainsKey(PathOf(h.collider.gameObject))))
                    continue;
                hit = h; found = true;
            }
            if (!found) return false;
            dist = hit.distance;
            outside = Vector3.Dot(hit.normal, dir) < 0f;
            return true;
        }

        public static int LevelMask => StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << 25) : 1;

        /// <summary>Level geometry: not a block, player, mob or item.</summary>
        static bool IsLevel(Collider c) =>
            c.GetComponentInParent<BlockRef>() == null && c.GetComponentInParent<PlayerControllerB>() == null
            && c.GetComponentInParent<EnemyAI>() == null && c.GetComponentInParent<GrabbableObject>() == null;

        static Carved Remember(string path, GameObject go)
        {
            if (carved.TryGetValue(path, out var c)) return c;
            var filters = go.GetComponentsInChildren<MeshFilter>();
            c = new Carved { Go = go, Render = new Mesh[filters.Length] };
            for (int i = 0; i < filters.Length; i++) c.Render[i] = filters[i].sharedMesh;
            var mc = go.GetComponent<MeshCollider>();
            if (mc != null && mc.sharedMesh != null)
            {
                c.Collider = mc.sharedMesh;
                c.Shadow = new GameObject("LMC_Original_" + go.name) { layer = ShadowLayer };
                c.Shadow.transform.SetPositionAndRotation(go.transform.position, go.transform.rotation);
                c.Shadow.transform.localScale = go.transform.lossyScale;
                c.Shadow.AddComponent<MeshCollider>().sharedMesh = mc.sharedMesh;
            }
            carved[path] = c;
            return c;
        }

        /// <summary>A copy of the mesh without the triangles whose centre lies in a cut box.</summary>
        static Mesh Without(Mesh m, Transform t, Cut cut)
        {
            // A mesh the engine keeps only on the GPU can't be cut.
            if (!m.isReadable) return m;
            var v = m.vertices;
            var copy = Object.Instantiate(m);
            copy.name = m.name;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                var tri = m.GetTriangles(s);
                var kept = new List<int>(tri.Length);
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    var c = t.TransformPoint((v[tri[i]] + v[tri[i + 1]] + v[tri[i + 2]]) / 3f);
                    bool inside = false;
                    for (int b = 0; b < cut.Mins.Length && !inside; b++)
                        inside = c.x >= cut.Mins[b].x && c.x <= cut.Maxs[b].x && c.y >= cut.Mins[b].y && c.y <= cut.Maxs[b].y
                            && c.z >= cut.Mins[b].z && c.z <= cut.Maxs[b].z;
                    if (!inside) { kept.Add(tri[i]); kept.Add(tri[i + 1]); kept.Add(tri[i + 2]); }
                }
                copy.SetTriangles(kept, s);
            }
            return copy;
        }
    }
}
