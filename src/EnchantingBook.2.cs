/*
 * Animates a floating, opening book above a table, on 0.05-second logic ticks with per-frame
 * blending. Attach adds the component at most once per object, and Start builds the shared meshes
 * and seven child parts. Update runs Tick to turn the book toward the nearest live player within 3
 * local units and open it, or to spin and close it otherwise. Pose then places every part by
 * interpolating from each value's previous tick copy (oRot, oOpen, oFlip) to its current one.
 */
using System;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LethalMinecraft
{
    public class EnchantingBook : MonoBehaviour
    {
        /// <summary>
        /// Built by the first instance's Start and reused by every later book.
        /// </summary>
        static Material mat;
        static Mesh[] meshes;
        static readonly System.Random Rng = new System.Random();
        readonly Transform[] parts = new Transform[7];
        /// <summary>
        /// Each o-prefixed field holds the previous tick's value of its partner; time counts ticks.
        /// </summary>
        float time, rot, oRot, tRot, open, oOpen, flip, oFlip, flipT, flipA, tickLeft;

        public static void Attach(GameObject table)
        {
            if (table == null || table.GetComponent<EnchantingBook>() != null) return;
            table.AddComponent<EnchantingBook>();
        }

        void Start()
        {
            if (mat == null)
            {
                // Falls back to the second path when the first texture fails to load.
                string bookTex = McAssets.LoadTexture("entity/enchantment/enchanting_table_book") != null
                    ? "entity/enchantment/enchanting_table_book" : "entity/enchanting_table_book";
                mat = EntityModels.Material("LMC_EnchantingBook", bookTex, new Color(0.45f, 0.30f, 0.20f), true);
                // Arguments are a texture origin in pixels, then a box corner and size in
                // sixteenths of a unit; parts 5 and 6 share identical geometry.
                meshes = new[]
                {
                    Box(0, 0, -6, -5, -0.005f, 6, 10, 0.005f), Box(16, 0, 0, -5, -0.005f, 6, 10, 0.005f),
                    Box(12, 0, -1, -5, 0, 2, 10, 0.005f), Box(0, 10, 0, -4, -0.99f, 5, 8, 1),
                    Box(12, 10, 0, -4, -0.01f, 5, 8, 1), Box(24, 10, 0, -4, 0, 5, 8, 0.005f), Box(24, 10, 0, -4, 0, 5, 8, 0.005f)
                };
            }
            Transform root = (new GameObject("LMC_EnchantingBook")).transform;
            root.SetParent(transform, false);
            for (int i = 0; i < parts.Length; i++)
            {
                // The table's layer is copied so the parts render alongside it.
                GameObject go = new GameObject("part" + i) { layer = gameObject.layer };
                go.transform.SetParent(root, false);
                go.AddComponent<MeshFilter>().sharedMesh = meshes[i];
                Renderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                Atlas.NoDecals(r);
                parts[i] = go.transform;
            }
            // Target equals current rotation, so the first tick starts with no turn.
            tRot = rot = oRot = (float)(Rng.NextDouble() * Math.PI * 2.0);
            Pose(0f);
        }

        static Mesh Box(int u, int v, float x0, float y0, float z0, float w, float h, float d)
        {
            float x1 = x0 + w, y1 = y0 + h, z1 = z0 + d;
            Vector3 p000 = new Vector3(x0, y0, z0), p100 = new Vector3(x1, y0, z0), p110 = new Vector3(x1, y1, z0), p010 = new Vector3(x0, y1, z0);
            Vector3 p001 = new Vector3(x0, y0, z1), p101 = new Vector3(x1, y0, z1), p111 = new Vector3(x1, y1, z1), p011 = new Vector3(x0, y1, z1);
            // These mark the box's unfolded net on the texture: with u=0, v=0, w=6, h=10, d=0.005,
            // the top and bottom faces use rows 0 to 0.005 and the sides use rows 0.005 to 10.005.
            float l = u, ll = u + d, lw = u + d + w, lww = u + d + w + w, lwd = u + d + w + d, lwdw = u + d + w + d + w, top = v, tm = v + d, te = v + d + h;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 dd, float u1, float v1, float u2, float v2)
            {
                int bi = verts.Count;
                // Vertices are mirrored on Z and divided by 16, turning pixel units into world
                // units.
                foreach (var v0 in new[] { a, b, c, dd }) verts.Add(new Vector3(v0.x, v0.y, -v0.z) / 16f);
                // Pixels map onto a 64 by 32 texture, and V is flipped because pixel rows count
                // downward.
                uvs.Add(new Vector2(u2 / 64f, 1f - v1 / 32f));
                uvs.Add(new Vector2(u1 / 64f, 1f - v1 / 32f));
                uvs.Add(new Vector2(u1 / 64f, 1f - v2 / 32f));
                uvs.Add(new Vector2(u2 / 64f, 1f - v2 / 32f));
                tris.AddRange(new[] { bi, bi + 1, bi + 2, bi, bi + 2, bi + 3 });
            }
            Quad(p101, p001, p000, p100, ll, top, lw, tm);
            Quad(p110, p010, p011, p111, lw, tm, lww, top);
            Quad(p000, p001, p011, p010, l, tm, ll, te);
            Quad(p100, p000, p010, p110, ll, tm, lw, te);
            Quad(p101, p100, p110, p111, lw, tm, lwd, te);
            Quad(p001, p101, p111, p011, lwd, tm, lwdw, te);
            Mesh m = new Mesh { name = "LMC_BookPart" };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        void Update()
        {
            if (parts[0] == null) return;
            tickLeft -= Time.deltaTime;
            int guard = 0;
            // At most four ticks run per frame. If a 0.3-second frame drives tickLeft to -0.25,
            // four ticks leave -0.05, and the next line resets it rather than catching up.
            while (tickLeft <= 0f && guard++ < 4) { tickLeft += 0.05f; Tick(); }
            if (tickLeft <= 0f) tickLeft = 0.05f;
            // Fraction of the current tick elapsed, so tickLeft 0.02 gives 0.6.
            Pose(1f - tickLeft / 0.05f);
        }

        void Tick()
        {
            // Saved before any change so Pose can blend from them.
            oOpen = open;
            oRot = rot;
            Vector3? nearest = null;
            float best = 3f;
            StartOfRound s = StartOfRound.Instance;
            if (s != null) foreach (PlayerControllerB p in s.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                // Distances are in the table's local space, so its scale changes the 3-unit reach.
                Vector3 d = transform.InverseTransformPoint(p.transform.position);
                float m = d.magnitude;
                if (m <= best) { best = m; nearest = d; }
            }
            if (nearest != null)
            {
                tRot = Mathf.Atan2(-nearest.Value.z, nearest.Value.x);
                open += 0.1f;
                // Only while barely open, or on a 1-in-40 roll, flipT shifts by -3 to 3, retried
                // until it moves.
                if (open < 0.5f || Rng.Next(40) == 0) { float before = flipT; do { flipT += Rng.Next(4) - Rng.Next(4); } while (before == flipT); }
            }
            else
            {
                tRot += 0.02f;
                open -= 0.1f;
            }
            rot = Wrap(rot);
            tRot = Wrap(tRot);
            // Moves 40% of the shortest signed gap. For rot 3.0 and tRot -3.0, the gap -6.0 wraps
            // to about 0.28.
            rot += Wrap(tRot - rot) * 0.4f;
            open = Mathf.Clamp01(open);
            time += 1f;
            oFlip = flip;
            // flip chases flipT by at most 0.2 per tick, smoothed through flipA.
            float d2 = Mathf.Clamp((flipT - flip) * 0.4f, -0.2f, 0.2f);
            flipA += (d2 - flipA) * 0.9f;
            flip += flipA;
        }

        /// <summary>
        /// Returns an angle in [-π, π), whatever the input's size.
        /// </summary>
        static float Wrap(float a)
        {
            while (a >= Mathf.PI) a -= Mathf.PI * 2f;
            while (a < -Mathf.PI) a += Mathf.PI * 2f;
            return a;
        }

        void Pose(float pt)
        {
            float t = time + pt;
            float rr = oRot + Wrap(rot - oRot) * pt;
            float f = Mathf.Lerp(oFlip, flip, pt);
            // The offsets put the two pages half a cycle apart. Scaling maps Frac 0.1875 to 0.8125
            // onto 0 to 1, holding the page flat outside that span.
            float pg1 = Mathf.Clamp01(Frac(f + 0.25f) * 1.6f - 0.3f);
            float pg2 = Mathf.Clamp01(Frac(f + 0.75f) * 1.6f - 0.3f);
            float o = Mathf.Lerp(oOpen, open, pt);
            // Bobs around height 0.35 by ±0.01, yaws to -rr and tilts 80° about Z.
            Matrix4x4 mb = T(0, 0.35f + Mathf.Sin(t * 0.1f) * 0.01f, 0) * RY(-rr) * RZ(Mathf.PI * 80f / 180f);
            // Half-angle of the open book, near 1.25 radians when fully open and 0 when closed.
            float a2 = (Mathf.Sin(t * 0.02f) * 0.1f + 1.25f) * o;
            float sway = Mathf.Sin(a2) / 16f;
            Set(0, mb * T(0, 0, -0.0625f) * RY(Mathf.PI + a2));
            Set(1, mb * T(0, 0, 0.0625f) * RY(-a2));
            Set(2, mb * RY(Mathf.PI / 2));
            Set(3, mb * T(sway, 0, 0) * RY(a2));
            Set(4, mb * T(sway, 0, 0) * RY(-a2));
            // As pg1 runs from 0 to 1, the page swings from a2 to -a2.
            Set(5, mb * T(sway, 0, 0) * RY(a2 - a2 * 2 * pg1));
            Set(6, mb * T(sway, 0, 0) * RY(a2 - a2 * 2 * pg2));
        }

        static float Frac(float x) { return x - Mathf.Floor(x); }

        void Set(int i, Matrix4x4 mc)
        {
            // Conjugating by a Z mirror converts the matrix into Unity space, matching the vertex
            // mirroring in Box.
            Matrix4x4 z = Matrix4x4.Scale(new Vector3(1, 1, -1));
            Matrix4x4 m = z * mc * z;
            parts[i].localPosition = m.GetColumn(3);
            parts[i].localRotation = m.rotation;
        }

        static Matrix4x4 T(float x, float y, float z) { return Matrix4x4.Translate(new Vector3(x, y, z)); }
        /// <summary>
        /// Rotation about Y. RZ below rotates about Z.
        /// </summary>
        static Matrix4x4 RY(float a) { float c = Mathf.Cos(a), s = Mathf.Sin(a); Matrix4x4 m = Matrix4x4.identity; m.m00 = c; m.m02 = s; m.m20 = -s; m.m22 = c; return m; }
        static Matrix4x4 RZ(float a) { float c = Mathf.Cos(a), s = Mathf.Sin(a); Matrix4x4 m = Matrix4x4.identity; m.m00 = c; m.m01 = -s; m.m10 = s; m.m11 = c; return m; }
    }
}
