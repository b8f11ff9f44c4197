using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEditor.Rendering.HighDefinition;

namespace LethalMinecraft
{
    /// <summary>
    /// Every block and item texture packed into one atlas of 16x16 cells: the blocks' own tiles
    /// (bare names, textures/block) and, from the jar, all of textures/block and textures/item
    /// ("item_" + name). An animated strip takes one cell per frame. Without the jar every tile
    /// the blocks name is a blank placeholder cell.
    /// </summary>
    public static class Atlas
    {
        public class Tile { public int Cell, Frames; }

        private const int Px = 16, Cols = 64;
        public static readonly Dictionary<string, Tile> Tiles = new Dictionary<string, Tile>();
        public static readonly Texture2D Texture;
        public static readonly Material Opaque, Cutout, Emissive, CutoutEmissive;
        public static readonly int FireFrames;
        private static readonly Color32[] px;
        private static readonly int width, height;
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        static Atlas()
        {
            // Cell 0 is the blank placeholder for anything missing, tile "".
            var cells = new List<Color32[]> { Blank() };
            Tiles[""] = new Tile { Cell = 0, Frames = 1 };
            void Add(string key, string path)
            {
                if (key == null || Tiles.ContainsKey(key)) return;
                var frames = Frames(McAssets.LoadTexture(path));
                Tiles[key] = new Tile { Cell = cells.Count, Frames = frames.Count };
                cells.AddRange(frames);
            }
            foreach (var d in Blocks.All)
                if (d != null)
                    foreach (var t in new[] { d.TileTop, d.TileBottom, d.TileSide, d.TileFront }) Add(t, "block/" + t);
            foreach (var n in McAssets.Textures("block")) Add(n, "block/" + n);
            foreach (var n in McAssets.Textures("item")) Add("item_" + n, "item/" + n);

            width = Cols * Px;
            height = (cells.Count + Cols - 1) / Cols * Px;
            px = new Color32[width * height];
            for (int i = 0; i < cells.Count; i++)
            {
                int cx = i % Cols * Px, cy = i / Cols * Px;
                for (int y = 0; y < Px; y++)
                    for (int x = 0; x < Px; x++) px[(cy + y) * width + cx + x] = cells[i][y * Px + x];
            }
            Texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            { name = "LMC_Atlas", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Texture.SetPixels32(px);
            Texture.Apply();

            Opaque = Textured(MakeLit("LMC_AtlasOpaque"), false);
            Cutout = Textured(MakeLit("LMC_AtlasCutout", true), false);
            Emissive = Textured(MakeLit("LMC_AtlasEmissive", false, false, true), true);
            CutoutEmissive = Textured(MakeLit("LMC_AtlasCutoutEmissive", true, false, true), true);
            var fire = Blocks.Fire;
            FireFrames = fire != null && Tiles.TryGetValue(fire.TileSide ?? fire.TileTop ?? "", out var ft) ? ft.Frames : 0;
        }

        private static Color32[] Blank() => Enumerable.Repeat(new Color32(255, 255, 255, 255), Px * Px).ToArray();

        // A texture's frames (a vertical strip of squares, first frame on top), each scaled to one
        // cell; a missing texture gives one blank cell.
        private static List<Color32[]> Frames(Texture2D t)
        {
            if (t == null) return new List<Color32[]> { Blank() };
            var src = t.GetPixels32();
            int w = t.width, h = t.height;
            Object.Destroy(t);
            int n = h > w && h % w == 0 ? h / w : 1, fh = h / n;
            var list = new List<Color32[]>();
            for (int k = 0; k < n; k++)
            {
                // Rows run bottom-up, so the top frame holds the last rows.
                int y0 = (n - 1 - k) * fh;
                var c = new Color32[Px * Px];
                for (int y = 0; y < Px; y++)
                    for (int x = 0; x < Px; x++) c[y * Px + x] = src[(y0 + y * fh / Px) * w + x * w / Px];
                list.Add(c);
            }
            return list;
        }

        private static Material Textured(Material m, bool glows)
        {
            m.mainTexture = Texture;
            m.SetTexture("_BaseColorMap", Texture);
            if (glows) m.SetTexture("_EmissiveColorMap", Texture);
            return m;
        }

        /// <summary>The atlas UV rect of a tile's frame; the blank cell for an unknown tile.</summary>
        public static Rect Uv(string tile, int frame = 0)
        {
            int cell = tile != null && Tiles.TryGetValue(tile, out var t) ? t.Cell + Mathf.Abs(frame) % t.Frames : 0;
            return new Rect(cell % Cols * Px / (float)width, cell / Cols * Px / (float)height, Px / (float)width, Px / (float)height);
        }

        /// <summary>A tile's first frame, 16x16, rows bottom-up; blank for an unknown tile.</summary>
        public static Color32[] Pixels(string tile)
        {
            int cell = tile != null && Tiles.TryGetValue(tile, out var t) ? t.Cell : 0;
            int cx = cell % Cols * Px, cy = cell / Cols * Px;
            var c = new Color32[Px * Px];
            for (int y = 0; y < Px; y++)
                for (int x = 0; x < Px; x++) c[y * Px + x] = px[(cy + y) * width + cx + x];
            return c;
        }

        /// <summary>A lit material: alpha-clipped, drawn from both sides, glowing.</summary>
        public static Material MakeLit(string name, bool cutout = false, bool doubleSided = false, bool emissive = false)
        {
            var m = new Material(Shader.Find("HDRP/Lit")) { name = name };
            if (cutout)
            {
                m.SetFloat("_AlphaCutoffEnable", 1f);
                m.SetFloat("_AlphaCutoff", 0.5f);
                m.EnableKeyword("_ALPHATEST_ON");
            }
            if (doubleSided)
            {
                m.SetFloat("_DoubleSidedEnable", 1f);
                m.SetFloat("_CullMode", 0f);
                m.EnableKeyword("_DOUBLESIDED_ON");
            }
            if (emissive)
            {
                HDMaterial.SetUseEmissiveIntensity(m, true);
                HDMaterial.SetEmissiveColor(m, Color.white);
                HDMaterial.SetEmissiveIntensity(m, ArmorModels.AmbientEV + 7f, EmissiveIntensityUnit.EV100);
            }
            HDMaterial.ValidateMaterial(m);
            return m;
        }

        /// <summary>Keeps the facility's decals (blood, scorch) off the renderer's materials.</summary>
        public static void NoDecals(Renderer r)
        {
            if (r == null) return;
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                m.EnableKeyword("_DISABLE_DECALS");
                m.SetFloat("_SupportDecals", 0f);
            }
        }

        /// <summary>A 16x16 (or any square) icon blown up to 128x128, point-filtered.</summary>
        public static Texture2D SpriteIconPx(Color32[] icon)
        {
            const int S = 128;
            int n = Mathf.RoundToInt(Mathf.Sqrt(icon.Length));
            var big = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++) big[y * S + x] = icon[y * n / S * n + x * n / S];
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels32(big);
            t.Apply();
            return t;
        }

        /// <summary>A tile's inventory sprite, or null when the atlas has no such tile.</summary>
        public static Sprite IconFor(string tile)
        {
            if (tile == null || !Tiles.ContainsKey(tile)) return null;
            if (icons.TryGetValue(tile, out var s) && s != null) return s;
            return icons[tile] = Sprite.Create(SpriteIconPx(Pixels(tile)), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// The tile a block's item shows flat (plants, crops, rails, doors, signs...), or null
        /// when the item is the block's own little model.
        /// </summary>
        public static string FlatItemTile(BlockDef d)
        {
            switch (d.Shape)
            {
                case BlockShape.Sapling: case BlockShape.Plant: case BlockShape.Crop: case BlockShape.Cane:
                case BlockShape.Rail: case BlockShape.Ladder: case BlockShape.Cluster: case BlockShape.Door:
                case BlockShape.Sign: case BlockShape.HangingSign: case BlockShape.Lantern: case BlockShape.Chain:
                    string item = "item_" + (d.IconName ?? d.Key);
                    return Tiles.ContainsKey(item) ? item : d.TileSide ?? d.TileTop ?? item;
            }
            return null;
        }
    }
}
