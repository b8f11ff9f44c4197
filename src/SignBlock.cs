using System;
using UnityEngine;

namespace LethalMinecraft
{
    // Draws a sign's text into a small texture on a quad just off each face.
    // It uses a mesh quad instead of TextMesh, so nothing here depends on a
    // font.
    public class SignBlock : MonoBehaviour
    {
        /// <summary>
        /// Identifies the block this component draws for; Refresh looks the block up again each
        /// time.
        /// </summary>
        public BlockKey Key;

        GameObject front, back;
        Texture2D   frontTex, backTex;
        static Material baseMat;

        // Adds the text component to a block's object, or reuses the one
        // already there, and redraws it.
        public static void Attach(BlockInstance b)
        {
            // Does nothing for a block that has no game object yet.
            if (b?.Go == null)
            {
                return;
            }
            // Reusing the existing component means a second Attach only updates Key and redraws,
            // without stacking another component.
            var s = b.Go.GetComponent<SignBlock>() ?? b.Go.AddComponent<SignBlock>();
            s.Key = b.Key;
            s.Refresh();
        }

        // Places and sizes both text quads for standing, wall and hanging
        // signs, then redraws them.
        public void Refresh()
        {
            // If the block is no longer in the world, the quads are left as they were.
            var b = BlockWorld.Instance?.Get(Key);
            if (b == null)
            {
                return;
            }
            var def = b.Data.Def;
            bool hanging = Signs.IsHanging(def);
            // A hanging sign counts as wall-mounted unless Facing is 0, and any other sign unless
            // Facing is 1.
            bool wall = !(b.Data.Facing == (hanging ? 0 : 1));

            // If this is null, both faces get no lines and colour 0, so both quads end up hidden.
            var text = Signs.Of(Key);

            float px;
            Vector3 pos;
            if (hanging)
            {
                px = 0.0140625f;
                pos = new Vector3(0f, -0.195f, 0.073f);
            }
            else if (wall)
            {
                px = 1f / 96f;
                pos = new Vector3(0f, 0.0208f, 0.3908f);
            }
            else
            {
                px = 1f / 96f;
                pos = new Vector3(0f, 0.3333f, 0.0467f);
            }

            // Three spare columns at each end give the text some room.
            int w = Signs.MaxWidth(def) + 6;
            int lineH = hanging ? 9 : 10;
            // There are four rows of lines, giving 36 pixels for hanging signs and 40 otherwise.
            int h = lineH * Signs.Lines;

            // On a non-hanging wall sign both quads sit on the positive z side, the back one
            // 0.0934 further out. On the other signs, front and back mirror each other across z=0.
            Side(ref front, ref frontTex, "Front", text?.Front, text != null ? text.FrontColor : (byte)0, w, h, lineH, px, new Vector3(pos.x, pos.y, wall && !hanging ? pos.z : -pos.z), true);
            Side(ref back,  ref backTex,  "Back",  text?.Back,  text != null ? text.BackColor  : (byte)0, w, h, lineH, px, new Vector3(pos.x, pos.y, wall && !hanging ? pos.z + 0.0934f : pos.z), false);
        }

        // One face of the sign. The back one is yawed round to face the other
        // way.
        void Side(ref GameObject go, ref Texture2D tex, string name, string[] lines, byte color,
            int w, int h, int lineH, float px, Vector3 pos, bool faceFront)
        {
            // With nothing to show, the quad is hidden rather than destroyed, so its object and
            // texture are reused later.
            if (lines == null || !Array.Exists(lines, l => !string.IsNullOrEmpty(l)))
            {
                if (go != null)
                {
                    go.SetActive(false);
                }
                return;
            }

            if (go == null)
            {
                go = new GameObject("LMC_SignText" + name) { layer = gameObject.layer };
                go.transform.SetParent(transform, false);
                var mf = go.AddComponent<MeshFilter>();
                // A unit square in the z=0 plane.
                var m = new Mesh();
                m.vertices  = new[] { new Vector3(-.5f,-.5f,0), new Vector3(.5f,-.5f,0), new Vector3(-.5f,.5f,0), new Vector3(.5f,.5f,0) };
                m.uv        = new[] { new Vector2(0,0), new Vector2(1,0), new Vector2(0,1), new Vector2(1,1) };
                // This winding makes the quad one-sided, so the back face needs its own quad
                // turned 180 degrees.
                m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                m.RecalculateNormals();
                m.RecalculateBounds();
                mf.sharedMesh = m;
                var mr = go.AddComponent<MeshRenderer>();
                Atlas.NoDecals(mr);
            }
            go.SetActive(true);

            // A new texture is made only when the size changes; otherwise the old one is redrawn
            // in place.
            if (tex == null || tex.width != w || tex.height != h)
            {
                // Point-filtered so the upscaled text stays crisp.
                tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            }

            // A new array is all zero, which is fully transparent, so only the glyph pixels show.
            var pixels = new Color32[w * h];
            var col = Signs.TextColor(color);
            // This loop expects lines to have at least four entries.
            for (int l = 0; l < Signs.Lines; l++)
            {
                string line = lines[l] ?? "";
                if (line.Length == 0)
                {
                    continue;
                }
                // Each line is centred on its advance width.
                int width = Mathf.RoundToInt(McFont.Width(line));
                // Integer halving puts an odd spare pixel on the right: w 96 and width 41 give x
                // 27. Line l starts at row l*lineH+1, so the third line starts at row 21 when
                // lineH is 10.
                McFont.Blit(pixels, w, h, line, (w - width) / 2, l * lineH + 1, col);
            }
            tex.SetPixels32(pixels);
            tex.Apply();

            var r = go.GetComponent<MeshRenderer>();
            // The base material is copied only when the quad is not already showing this texture.
            if (r.sharedMaterial == null || r.sharedMaterial.mainTexture != tex)
            {
                if (baseMat == null)
                {
                    baseMat = Atlas.MakeLit("LMC_SignTextBase", true, false, false);
                }
                var mat = new Material(baseMat);
                mat.SetTexture("_BaseColorMap", tex);
                mat.mainTexture = tex;
                r.sharedMaterial = mat;
            }
            go.transform.localPosition = pos;
            go.transform.localRotation = faceFront ? Quaternion.identity : Quaternion.Euler(0, 180, 0);
            // One texel spans px units, so a 96-pixel texture at 1/96 gives a quad one unit wide.
            go.transform.localScale = new Vector3(w * px, h * px, 1f);
        }

        void OnDestroy()
        {
            if (frontTex != null) Destroy(frontTex);
            if (backTex != null) Destroy(backTex);
        }
    }
}
