/*
 * Spawns drifting glyph particles from bookshelves that power enchanting tables near the local
 * player. A single object created by Ensure scans every block about every 0.05 s. For each
 * enchanting table within 16 units, each shelf returned by EnchantUI.PoweringShelves has a 1-in-16
 * chance to emit a glyph. Each glyph is its own GameObject, whose Glyph component carries it
 * toward the table over 1.5 to 2 seconds and then destroys it. Floated counts the glyphs spawned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    // Drifting enchanting glyphs from powered bookshelves — particle/sga_a..z,
    // floating up and curving toward the nearby table.
    public class TableGlyphs : MonoBehaviour
    {
        static TableGlyphs instance;
        static Mesh quad;
        static readonly List<Material> mats = new List<Material>();
        public static int Floated;

        public static void Ensure()
        {
            if (instance == null) instance = new GameObject("LMC_TableGlyphs").AddComponent<TableGlyphs>();
        }

        void Update()
        {
            tick += Time.deltaTime;
            // Time beyond 0.05 s is discarded, so at most one scan runs per frame.
            if (tick < 0.05f) return;
            tick = 0f;
            var world = BlockWorld.Instance;
            var player = GameNetworkManager.Instance?.localPlayerController;
            if (world == null || player == null) return;
            foreach (var b in world.Blocks.Values)
            {
                if (b.Data.Def != Blocks.EnchantingTable || b.Go == null) continue;
                Vector3 tab = world.WorldCenter(b.Key);
                if (Vector3.Distance(tab, player.transform.position) > 16f) continue;
                foreach (BlockKey shelf in EnchantUI.PoweringShelves(b.Key))
                    if (Random.value < 0.0625f)
                        Float(world.WorldCenter(shelf) + Vector3.up * BlockWorld.S * 0.5f, tab + Vector3.up * BlockWorld.S * 0.6f);
            }
        }
        float tick;

        static void Float(Vector3 from, Vector3 to)
        {
            // Materials are built on first use, one per sga letter texture that loads, and missing
            // letters are skipped.
            if (mats.Count == 0)
            {
                for (char c = 'a'; c <= 'z'; c++)
                {
                    var tex = McAssets.Available ? McAssets.LoadTexture("particle/sga_" + c) : null;
                    if (tex == null) continue;
                    tex.filterMode = FilterMode.Point;
                    var m = Atlas.MakeLit("LMC_Glyph", true, true, true);
                    m.SetTexture("_BaseColorMap", tex);
                    m.SetColor("_BaseColor", new Color(0.85f, 0.85f, 1f));
                    mats.Add(m);
                }
                // A null entry records that no texture loaded, so loading isn't retried and the
                // check below disables glyphs.
                if (mats.Count == 0) mats.Add(null);
            }
            if (mats[0] == null) return;
            if (quad == null)
            {
                quad = new Mesh { name = "LMC_GlyphQuad" };
                // A unit square centred on the origin, scaled to 0.12 per glyph.
                quad.SetVertices(new List<Vector3> { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) });
                quad.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
                quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
                quad.RecalculateBounds(); quad.RecalculateNormals();
            }
            var go = new GameObject("LMC_Glyph");
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mats[Random.Range(0, mats.Count)];
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var drift = go.AddComponent<Glyph>();
            // The start point is jittered ±0.3 horizontally and 0 to 0.6 upward.
            drift.from = from + new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(0f, 0.6f), Random.Range(-0.3f, 0.3f));
            drift.to = to;
            drift.life = Random.Range(1.5f, 2f);
            go.transform.localScale = Vector3.one * 0.12f;
            Floated++;
        }

        class Glyph : MonoBehaviour
        {
            public Vector3 from, to;
            public float life;
            float age;
            void Update()
            {
                age += Time.deltaTime;
                float t = age / life;
                if (t >= 1f) { Destroy(gameObject); return; }
                float e = 1f - (1f - t) * (1f - t); // ease out
                // The extra lift (1−t)·0.6·(1−e) starts at 0.6 and falls to 0, giving an arc that
                // settles onto the table. At t=0.5, e=0.75 and the lift is 0.075.
                transform.position = Vector3.Lerp(from, to, e) + Vector3.up * (1f - t) * 0.6f * (1f - e);
                Transform cam = Camera.main != null ? Camera.main.transform : null;
                // Keeps the quad turned to the camera, and skips this when no main camera exists.
                if (cam != null) transform.rotation = Quaternion.LookRotation(transform.position - cam.position);
            }
        }
    }
}
