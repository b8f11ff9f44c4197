/*
 * Builds a seven-piece book model from cuboid meshes and animates it above its GameObject.
 * MakeParts creates the shared material and meshes once, then one child transform per part.
 * PoseParts places those parts from a base matrix, an open angle and two page-sweep fractions. The
 * component runs fixed 0.05 s ticks that turn the book toward the nearest live player within 3
 * units and open it. Each frame then interpolates between the last two ticks. LecternBook reuses
 * MakeParts and PoseParts to build a static pose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    // Animated book floating above an enchanting table.
    public class EnchantingBook : MonoBehaviour
    {
        /// <summary>
        /// Shared by every book and used for the starting heading and for page-flip targets.
        /// </summary>
        static readonly System.Random Rng = new System.Random();
        static Material mat;
        static Mesh[] meshes;
        readonly Transform[] parts = new Transform[7];
        /// <summary>
        /// Each o-prefixed field keeps the value from the previous tick so Pose can interpolate.
        /// tRot is the heading being approached, flipT the flip target, and flipA the damped flip
        /// velocity.
        /// </summary>
        float time, rot, oRot, tRot, open, oOpen, flip, oFlip, flipT, flipA;
        /// <summary>
        /// Seconds left until the next tick is due.
        /// </summary>
        float tickLeft;

        // Cuboid mesh from a 64x32 skin template (1/16 scale, pixel UVs, V down).
        static Mesh Box(int u, int v, float x0, float y0, float z0, float w, float h, float d)
        {
            // Faces follow the box-skin layout: top and bottom sit in the row at v, and the four
            // sides sit in the row starting at v+d. For example, Box(0,10,…,5,8,1) gives u1=1,
            // u2=6, u3=11, u4=12, u5=17, vd=11 and vh=19.
            float x1 = x0 + w, y1 = y0 + h, z1 = z0 + d;
            var c = new[] {
                new Vector3(x0,y0,z0), new Vector3(x1,y0,z0), new Vector3(x1,y1,z0), new Vector3(x0,y1,z0),
                new Vector3(x0,y0,z1), new Vector3(x1,y0,z1), new Vector3(x1,y1,z1), new Vector3(x0,y1,z1) };
            float u0=u, u1=u+d, u2=u+d+w, u3=u+d+w+w, u4=u+d+w+d, u5=u+d+w+d+w, v0=v, vd=v+d, vh=v+d+h;
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            void Quad(Vector3 a, Vector3 b, Vector3 c2, Vector3 e, float uu1, float vv1, float uu2, float vv2)
            {
                int i = verts.Count;
                // Z is negated to flip handedness, and dividing by 16 turns pixels into units.
                foreach (var q in new[] { a, b, c2, e }) verts.Add(new Vector3(q.x, q.y, -q.z) / 16f);
                // UVs are divided by the 64x32 template size, and V is flipped because template
                // rows count down from the top.
                uvs.Add(new Vector2(uu2 / 64f, 1f - vv1 / 32f)); uvs.Add(new Vector2(uu1 / 64f, 1f - vv1 / 32f));
                uvs.Add(new Vector2(uu1 / 64f, 1f - vv2 / 32f)); uvs.Add(new Vector2(uu2 / 64f, 1f - vv2 / 32f));
                tris.AddRange(new[] { i, i+1, i+2, i, i+2, i+3 });
            }
            Quad(c[5],c[4],c[0],c[1], u1,v0,u2,vd);
            Quad(c[2],c[3],c[7],c[6], u2,vd,u3,v0);
            Quad(c[0],c[4],c[7],c[3], u0,vd,u1,vh);
            Quad(c[1],c[0],c[3],c[2], u1,vd,u2,vh);
            Quad(c[5],c[1],c[2],c[6], u2,vd,u4,vh);
            Quad(c[4],c[5],c[6],c[7], u4,vd,u5,vh);
            var m = new Mesh { name = "LMC_BookPart" };
            m.SetVertices(verts); m.SetUVs(0, uvs); m.SetTriangles(tris, 0); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        public static Transform MakeParts(Transform parent, string name, Transform[] parts)
        {
            if (mat == null)
            {
                mat = EntityModels.Material("LMC_EnchantingBook",
                    McAssets.LoadTexture("entity/enchantment/enchanting_table_book") != null
                        ? "entity/enchantment/enchanting_table_book" : "entity/enchanting_table_book",
                    new Color(0.45f, 0.3f, 0.2f),
                    true);
                // Two thin 6x10 plates, a 2x10 strip, two 5x8x1 blocks and two identical 5x8
                // sheets. Their order is the index that PoseParts positions.
                meshes = new[] {
                    Box(0,0, -6f,-5f,-0.005f, 6,10,0.005f),
                    Box(16,0, 0f,-5f,-0.005f, 6,10,0.005f),
                    Box(12,0, -1f,-5f,0, 2,10,0.005f),
                    Box(0,10, 0f,-4f,-0.99f, 5,8,1),
                    Box(12,10, 0f,-4f,-0.01f, 5,8,1),
                    Box(24,10, 0f,-4f,0, 5,8,0.005f),
                    Box(24,10, 0f,-4f,0, 5,8,0.005f) };
            }
            var holder = new GameObject(name).transform;
            holder.SetParent(parent, false);
            // The caller's array is filled in place, and its length sets how many children are
            // made, so it must not exceed the seven meshes.
            for (int i = 0; i < parts.Length; i++)
            {
                var g = new GameObject("part" + i) { layer = parent.gameObject.layer };
                g.transform.SetParent(holder, false);
                g.AddComponent<MeshFilter>().sharedMesh = meshes[i];
                Renderer r = g.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                Atlas.NoDecals(r);
                parts[i] = g.transform;
            }
            return holder;
        }

        public static void PoseParts(Transform[] parts, Matrix4x4 bas, float f, float f3, float f4)
        {
            // Both page blocks and both sheets slide sideways by sin(f)/16 as the book opens.
            float pageOff = Mathf.Sin(f) / 16f;
            Set(parts, 0, bas * T(0, 0, -0.0625f) * RY(Mathf.PI + f));
            Set(parts, 1, bas * T(0, 0, 0.0625f) * RY(-f));
            Set(parts, 2, bas * RY(Mathf.PI / 2));
            Set(parts, 3, bas * T(pageOff, 0, 0) * RY(f));
            Set(parts, 4, bas * T(pageOff, 0, 0) * RY(-f));
            // A sweep of 0 gives angle f (matching part 3), 1 gives -f (matching part 4), and 0.5
            // stands the sheet upright.
            Set(parts, 5, bas * T(pageOff, 0, 0) * RY(f - f * 2 * f3));
            Set(parts, 6, bas * T(pageOff, 0, 0) * RY(f - f * 2 * f4));
        }

        static void Set(Transform[] parts, int i, Matrix4x4 mc)
        {
            // Conjugating by a z flip converts the matrix into Unity's mirrored space, matching
            // the negated z in Box. Only position and rotation are applied.
            Matrix4x4 zs = Matrix4x4.Scale(new Vector3(1, 1, -1));
            Matrix4x4 g = zs * mc * zs;
            parts[i].localPosition = g.GetColumn(3);
            parts[i].localRotation = g.rotation;
        }

        // Column-vector (Minecraft) transforms.
        static Matrix4x4 T(float x, float y, float z) => Matrix4x4.Translate(new Vector3(x, y, z));
        static Matrix4x4 RY(float a) { float c = Mathf.Cos(a), s = Mathf.Sin(a); var m = Matrix4x4.identity; m.m00 = c; m.m02 = s; m.m20 = -s; m.m22 = c; return m; }
        static Matrix4x4 RZ(float a) { float c = Mathf.Cos(a), s = Mathf.Sin(a); var m = Matrix4x4.identity; m.m00 = c; m.m01 = -s; m.m10 = s; m.m11 = c; return m; }

        public static void Attach(GameObject table)
        {
            // Does nothing for a null table or one that already has a book, so repeated calls are
            // harmless.
            if (table == null || table.GetComponent<EnchantingBook>() != null) return;
            table.AddComponent<EnchantingBook>();
        }

        void Start()
        {
            MakeParts(transform, "LMC_EnchantingBook", parts);
            // A random starting heading keeps neighbouring tables from facing the same way.
            tRot = rot = oRot = (float)(Rng.NextDouble() * Mathf.PI * 2);
            Pose(0f);
        }

        void Update()
        {
            if (parts[0] == null) return;
            // 0.05s tick accumulator, max 4 ticks/frame.
            tickLeft -= Time.deltaTime;
            // Runs at most four ticks per frame. For example, with tickLeft 0.03 and a 0.12 s
            // frame, tickLeft drops to -0.09, two ticks run, and it ends at 0.01.
            for (int n = 0; tickLeft <= 0f && n++ < 4; tickLeft += 0.05f) Tick();
            // If still behind after four ticks, the remaining lag is dropped instead of being
            // caught up later.
            if (tickLeft <= 0f) tickLeft = 0.05f;
            // The fraction of the current tick already elapsed; tickLeft 0.01 gives 0.8.
            Pose(1f - tickLeft / 0.05f);
        }

        void Tick()
        {
            oOpen = open;
            oRot = rot;
            Vector3? near = null;
            // Distances are measured in the table's local space, and only the nearest player
            // within 3 counts.
            float best = 3f;
            var sor = StartOfRound.Instance;
            if (sor != null) foreach (var pl in sor.allPlayerScripts)
            {
                if (pl == null || !pl.isPlayerControlled || pl.isPlayerDead) continue;
                Vector3 rel = transform.InverseTransformPoint(pl.transform.position);
                float d = rel.magnitude;
                if (d <= best) { best = d; near = rel; }
            }
            if (near.HasValue)
            {
                // Heading in the local XZ plane, with z negated for the mirrored space.
                tRot = Mathf.Atan2(-near.Value.z, near.Value.x);
                open += 0.1f;
                // While the book is under half open, or on a 1-in-40 roll, the flip target shifts
                // by a nonzero step between -3 and 3.
                if (open < 0.5f || Rng.Next(40) == 0)
                {
                    float f3 = flipT;
                    do { flipT += Rng.Next(4) - Rng.Next(4); } while (f3 == flipT);
                }
            }
            else { tRot += 0.02f; open -= 0.1f; }
            rot = Wrap(rot); tRot = Wrap(tRot);
            // Moves 40% of the wrapped gap each tick, always taking the shorter way around.
            rot += Wrap(tRot - rot) * 0.4f;
            open = Mathf.Clamp01(open);
            time += 1f;
            oFlip = flip;
            // The pull toward the flip target is clamped to ±0.2, then the velocity eases toward
            // it by 90%.
            float ta = Mathf.Clamp((flipT - flip) * 0.4f, -0.2f, 0.2f);
            flipA += (ta - flipA) * 0.9f;
            flip += flipA;
        }

        /// <summary>
        /// Normalises an angle to the range [-π, π).
        /// </summary>
        static float Wrap(float a) { while (a >= Mathf.PI) a -= Mathf.PI * 2f; while (a < -Mathf.PI) a += Mathf.PI * 2f; return a; }

        void Pose(float pt)
        {
            float time = this.time + pt;
            // Wrapping the difference stops the interpolation from spinning the long way when rot
            // crosses ±π.
            float dr = Wrap(rot - oRot);
            float r = oRot + dr * pt;
            float h = Mathf.Lerp(oFlip, flip, pt);
            // The two sheets sweep half a cycle apart. At h=0, Frac(0.25)·1.6−0.3 = 0.1 and
            // Frac(0.75)·1.6−0.3 = 0.9.
            float fa = Mathf.Clamp01((Frac(h + 0.25f) * 1.6f) - 0.3f);
            float fb = Mathf.Clamp01((Frac(h + 0.75f) * 1.6f) - 0.3f);
            float o = Mathf.Lerp(oOpen, open, pt);
            // Bobs at 0.35 ± 0.01, turns by -r, and tilts by 1.3962634 rad, which is 80°.
            Matrix4x4 bas = T(0f, 0.35f + Mathf.Sin(time * 0.1f) * 0.01f, 0f) * RY(-r) * RZ(1.3962634f);
            // The open angle swings between 1.15 and 1.35 rad and is scaled by openness.
            float f = (Mathf.Sin(time * 0.02f) * 0.1f + 1.25f) * o;
            PoseParts(parts, bas, f, fa, fb);
        }

        static float Frac(float x) => x - Mathf.Floor(x);
    }
}
