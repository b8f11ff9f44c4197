using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Box and quad meshes: block models on atlas tiles (one block = one unit, centred on the
    /// origin; submesh 0 lit, 1 glowing), sprites extruded one pixel thick, and the faces the
    /// entity parts are made of.
    /// </summary>
    public static class MeshBuilder
    {
        public class Lists
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            public readonly List<int>[] T = { new List<int>(), new List<int>() };
        }

        /// <summary>The six faces of a box as (normal, right, up) seen from outside: front (+z), back, +x, -x, top, bottom.</summary>
        public static readonly (Vector3 n, Vector3 r, Vector3 u)[] Sides =
        {
            (Vector3.forward, Vector3.left, Vector3.up), (Vector3.back, Vector3.right, Vector3.up),
            (Vector3.right, Vector3.forward, Vector3.up), (Vector3.left, Vector3.back, Vector3.up),
            (Vector3.up, Vector3.left, Vector3.back), (Vector3.down, Vector3.left, Vector3.forward),
        };

        private static readonly Dictionary<string, Mesh> sprites = new Dictionary<string, Mesh>();
        private static readonly Dictionary<(BlockDef, int, int), Mesh> blocks = new Dictionary<(BlockDef, int, int), Mesh>();

        /// <summary>A quad centred on c with half-extents r and u, its image on uv (clockwise from the front).</summary>
        public static void Face(Lists l, int sub, Vector3 c, Vector3 r, Vector3 u, Rect uv)
        {
            int i = l.V.Count;
            l.V.Add(c - r - u); l.V.Add(c - r + u); l.V.Add(c + r + u); l.V.Add(c + r - u);
            // x + width, not xMax: a negative width mirrors the image.
            float x0 = uv.x, x1 = uv.x + uv.width, y0 = uv.y, y1 = uv.y + uv.height;
            l.Uv.Add(new Vector2(x0, y0)); l.Uv.Add(new Vector2(x0, y1));
            l.Uv.Add(new Vector2(x1, y1)); l.Uv.Add(new Vector2(x1, y0));
            l.T[sub].AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }

        /// <summary>A box's six faces, face f (in Sides order) showing uvOf(f).</summary>
        public static void Box(Lists l, int sub, Vector3 center, Vector3 size, Func<int, Rect> uvOf)
        {
            Vector3 h = size / 2f;
            for (int f = 0; f < 6; f++)
            {
                var (n, r, u) = Sides[f];
                Face(l, sub, center + Vector3.Scale(n, h), r * Mathf.Abs(Vector3.Dot(r, h)), u * Mathf.Abs(Vector3.Dot(u, h)), uvOf(f));
            }
        }

        public static Mesh ToMesh(Lists l, string name, int subs = 1)
        {
            var m = new Mesh { name = name };
            m.SetVertices(l.V);
            m.SetUVs(0, l.Uv);
            m.subMeshCount = subs;
            for (int s = 0; s < subs; s++) m.SetTriangles(l.T[s], s);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// A square pixel image (rows bottom-up) as a sprite one unit wide and one pixel thick:
        /// front and back quads on uv, and a side wall wherever an opaque pixel meets a clear one.
        /// </summary>
        public static Mesh ExtrudedPixels(Color32[] px, Rect uv, string name)
        {
            var l = new Lists();
            int n = Mathf.RoundToInt(Mathf.Sqrt(px.Length));
            float p = 1f / n, d = 1f / 32f;
            Face(l, 0, new Vector3(0, 0, -d), Vector3.right * 0.5f, Vector3.up * 0.5f, uv);
            Face(l, 0, new Vector3(0, 0, d), Vector3.left * 0.5f, Vector3.up * 0.5f, new Rect(uv.x + uv.width, uv.y, -uv.width, uv.height));
            bool Solid(int x, int y) => x >= 0 && y >= 0 && x < n && y < n && px[y * n + x].a > 127;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    if (!Solid(x, y)) continue;
                    var c = new Vector3((x + 0.5f) * p - 0.5f, (y + 0.5f) * p - 0.5f, 0);
                    // The walls take the pixel's own colour: a point in its middle.
                    var mid = new Rect(uv.x + (x + 0.5f) * p * uv.width, uv.y + (y + 0.5f) * p * uv.height, 0, 0);
                    if (!Solid(x + 1, y)) Face(l, 0, c + Vector3.right * p / 2, Vector3.forward * d, Vector3.up * p / 2, mid);
                    if (!Solid(x - 1, y)) Face(l, 0, c + Vector3.left * p / 2, Vector3.back * d, Vector3.up * p / 2, mid);
                    if (!Solid(x, y + 1)) Face(l, 0, c + Vector3.up * p / 2, Vector3.left * p / 2, Vector3.back * d, mid);
                    if (!Solid(x, y - 1)) Face(l, 0, c + Vector3.down * p / 2, Vector3.left * p / 2, Vector3.forward * d, mid);
                }
            return ToMesh(l, name);
        }

        /// <summary>An atlas tile as an extruded sprite (the blank cell for an unknown tile), made once per tile.</summary>
        public static Mesh ExtrudedSprite(string tile)
        {
            tile ??= "";
            if (sprites.TryGetValue(tile, out var m) && m != null) return m;
            return sprites[tile] = ExtrudedPixels(Atlas.Pixels(tile), Atlas.Uv(tile), "LMC_Sprite_" + tile);
        }

        /// <summary>
        /// A block's model on its atlas tiles, turned by facing (quarter turns about y). extra is
        /// the connection mask of walls, fences and panes (1 +z, 2 -z, 4 +x, 8 -x, 16 a wall's
        /// post) and the animation frame of fire.
        /// </summary>
        public static Mesh For(BlockDef def, int facing = 0, int extra = 0)
        {
            if (blocks.TryGetValue((def, facing, extra), out var ready) && ready != null) return ready;
            var l = new Lists();
            int sub = def.LightIntensity > 0f ? 1 : 0;
            string side = def.TileSide ?? def.TileTop, top = def.TileTop ?? side, bottom = def.TileBottom ?? top, front = def.TileFront ?? side;
            // Face f of a box inside the block shows the part of its tile the box covers.
            void Part(Vector3 c, Vector3 s)
            {
                Box(l, sub, c, s, f =>
                {
                    var (n, r, u) = Sides[f];
                    Rect t = Atlas.Uv(f == 0 ? front : f == 4 ? top : f == 5 ? bottom : side);
                    float hr = Mathf.Abs(Vector3.Dot(r, s)) / 2f, hu = Mathf.Abs(Vector3.Dot(u, s)) / 2f;
                    float r0 = Vector3.Dot(c, r) - hr + 0.5f, u0 = Vector3.Dot(c, u) - hu + 0.5f;
                    return new Rect(t.x + r0 * t.width, t.y + u0 * t.height, 2f * hr * t.width, 2f * hu * t.height);
                });
            }
            // Two quads crossing on the diagonals, seen from both sides.
            void Cross(Rect uv)
            {
                foreach (var r in new[] { new Vector3(0.5f, 0, 0.5f), new Vector3(0.5f, 0, -0.5f) })
                {
                    Face(l, sub, Vector3.zero, r, Vector3.up * 0.5f, uv);
                    Face(l, sub, Vector3.zero, -r, Vector3.up * 0.5f, uv);
                }
            }
            // A flat picture on the plane through c, seen from both sides.
            void Flat(Vector3 c, Vector3 r, Vector3 u, Rect uv)
            {
                Face(l, sub, c, r, u, uv);
                Face(l, sub, c, -r, u, new Rect(uv.x + uv.width, uv.y, -uv.width, uv.height));
            }
            const float P = 1f / 16f;
            // The arms towards each connected side: (bit, direction).
            var arms = new[] { (1, Vector3.forward), (2, Vector3.back), (4, Vector3.right), (8, Vector3.left) };
            void Arms(float width, float y0, float y1)
            {
                foreach (var (bit, dir) in arms)
                    if ((extra & bit) != 0)
                    {
                        var across = new Vector3(Mathf.Abs(dir.z), 0, Mathf.Abs(dir.x)) * width;
                        Part(dir * 0.25f + Vector3.up * ((y0 + y1) / 2f - 0.5f), across + new Vector3(Mathf.Abs(dir.x), 0, Mathf.Abs(dir.z)) * 0.5f + Vector3.up * (y1 - y0));
                    }
            }
            if (def == Blocks.Fire) Cross(Atlas.Uv(side, extra));
            else switch (def.Shape)
            {
                case BlockShape.Sapling: case BlockShape.Plant: case BlockShape.Crop: case BlockShape.Cane: case BlockShape.Cluster:
                    Cross(Atlas.Uv(side)); break;
                case BlockShape.Rail: Flat(Vector3.down * (0.5f - P), Vector3.left * 0.5f, Vector3.back * 0.5f, Atlas.Uv(top)); break;
                case BlockShape.Ladder: Flat(Vector3.forward * (0.5f - P), Vector3.left * 0.5f, Vector3.up * 0.5f, Atlas.Uv(front)); break;
                case BlockShape.Slab: Part(Vector3.down * 0.25f, new Vector3(1, 0.5f, 1)); break;
                case BlockShape.Carpet: Part(Vector3.down * (0.5f - P / 2), new Vector3(1, P, 1)); break;
                case BlockShape.Layer: Part(Vector3.down * (0.5f - P), new Vector3(1, 2 * P, 1)); break;
                case BlockShape.Path: case BlockShape.Farmland: Part(Vector3.down * (P / 2), new Vector3(1, 1 - P, 1)); break;
                case BlockShape.Trapdoor: Part(Vector3.down * (0.5f - 1.5f * P), new Vector3(1, 3 * P, 1)); break;
                case BlockShape.Door: Part(Vector3.forward * (0.5f - 1.5f * P), new Vector3(1, 1, 3 * P)); break;
                case BlockShape.Stairs:
                    Part(Vector3.down * 0.25f, new Vector3(1, 0.5f, 1));
                    Part(new Vector3(0, 0.25f, 0.25f), new Vector3(1, 0.5f, 0.5f));
                    break;
                case BlockShape.Fence:
                    Part(Vector3.zero, new Vector3(4 * P, 1, 4 * P));
                    Arms(2 * P, 6 * P, 9 * P);
                    Arms(2 * P, 12 * P, 15 * P);
                    break;
                case BlockShape.Wall:
                    if ((extra & 16) != 0 || (extra & 15) == 0) Part(Vector3.zero, new Vector3(8 * P, 1, 8 * P));
                    Arms(6 * P, 0, 14 * P);
                    break;
                case BlockShape.Pane:
                    Part(Vector3.zero, new Vector3(2 * P, 1, 2 * P));
                    Arms(2 * P, 0, 1);
                    break;
                default: Part(Vector3.zero, Vector3.one); break;
            }
            var q = Quaternion.Euler(0, 90f * facing, 0);
            for (int i = 0; i < l.V.Count; i++) l.V[i] = q * l.V[i];
            return blocks[(def, facing, extra)] = ToMesh(l, "LMC_Block_" + def.Key, 2);
        }
    }
}
