/*
 * Builds bare, render-only copies of item prefabs and fits them to a fixed size for drawing icons.
 * MakeHeld copies the prefab's transform tree and keeps only its meshes and materials. Frame then
 * measures every mesh under a stage, and it rescales and recentres the stage's direct children so
 * their largest side equals the requested size.
 */
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Bare look-alikes of item prefabs, for drawing their icons.</summary>
    public static class ItemModels
    {
        /// <summary>
        /// A copy of the prefab's visible meshes and materials under parent, none of its
        /// behaviour, on the layer the icon camera sees.
        /// </summary>
        public static GameObject MakeHeld(GameObject prefab, Transform parent)
        {
            if (prefab == null) return null;
            int layer = LayerMask.NameToLayer("SpawnedItemsDoNotClear");
            // If the layer name is not defined, the copy takes the parent's layer.
            var root = Copy(prefab.transform, parent, layer < 0 ? parent.gameObject.layer : layer);
            root.localPosition = Vector3.zero;
            return root.gameObject;
        }

        private static Transform Copy(Transform src, Transform parent, int layer)
        {
            var t = new GameObject(src.name) { layer = layer }.transform;
            t.SetParent(parent, false);
            t.localPosition = src.localPosition;
            t.localRotation = src.localRotation;
            t.localScale = src.localScale;
            var mf = src.GetComponent<MeshFilter>();
            var mr = src.GetComponent<MeshRenderer>();
            // Only objects that have both a mesh filter and an enabled renderer get visible parts,
            // and these reuse the source's shared mesh and materials.
            if (mf != null && mr != null && mr.enabled)
            {
                t.gameObject.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                t.gameObject.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
            }
            for (int i = 0; i < src.childCount; i++)
                if (src.GetChild(i).gameObject.activeSelf) Copy(src.GetChild(i), t, layer);
            return t;
        }

        /// <summary>Centres the stage's models on it and scales them so their largest side is fill.</summary>
        public static void Frame(GameObject stage, float fill)
        {
            var st = stage.transform;
            bool any = false;
            Bounds b = default;
            foreach (var mf in stage.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0 to 2 of c pick the sign on x, y and z, so c = 5 gives the corner at
                    // +x, -y, +z.
                    var corner = mb.center + Vector3.Scale(mb.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    var p = st.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            if (!any) return;
            float big = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            // With a largest side of 2 and fill 1, s is 0.5; a model of zero size keeps scale 1.
            float s = big > 0f ? fill / big : 1f;
            for (int i = 0; i < st.childCount; i++)
            {
                var c = st.GetChild(i);
                // Children are moved so the centre of the bounds lands on the stage origin, then
                // scaled about that point.
                c.localPosition = (c.localPosition - b.center) * s;
                c.localScale *= s;
            }
        }
    }
}
