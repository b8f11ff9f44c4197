/*
 * McChat shows chat lines in the game's font. Add lazily builds an overlay canvas and then makes a
 * line with a dark background, drawing each coloured part after the last. The newest line goes at
 * index 0, and the list keeps at most ten. Layout stacks the lines upward from a box near the
 * bottom-left corner. Tick fades each line and removes it once its life has passed, then lays out
 * the rest again.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft
{
    // A chat box drawn with the game's own font (McFont), the way Minecraft's chat is
    // the game's letters. Each line sits on a half-transparent black box; a new line
    // pushes the older ones up, and each line fades out after a while.

    public static class McChat
    {
        public static readonly Color White = Color.white, Green = new Color(1f / 3f, 1f, 1f / 3f), Purple = new Color(2f / 3f, 0f, 2f / 3f);

        const float Life = 10f, LineH = 9f, Width = 320f;

        static GameObject root;
        static RectTransform box;
        static readonly List<Line> lines = new List<Line>();
        public static int Added;
        public static string LastText = "";

        // whole-number pixel scale against a 360 px reference height
        static float Scale { get { return Mathf.Max(1f, Mathf.Round(Screen.height / 360f)); } }

        // Each part of a line is a set of the game's glyphs; the whole line is one box.
        public static void Add(params (string, Color)[] parts)
        {
            Build();
            // If McFont is not ready, Build leaves root null and the line is dropped, not queued.
            if (root == null) return;
            float s = Scale;
            var obj = new GameObject("line", typeof(RectTransform));
            obj.transform.SetParent(box, false);
            var line = new Line { Born = Time.unscaledTime, Rt = (RectTransform)obj.transform };
            line.Rt.anchorMin = line.Rt.anchorMax = new Vector2(0, 0);
            line.Rt.pivot = new Vector2(0, 0);
            line.Rt.sizeDelta = new Vector2(332f * s, LineH * s);
            line.Bg = obj.AddComponent<Image>();
            line.Bg.raycastTarget = false;
            line.Bg.color = new Color(0, 0, 0, 0.5f);
            float x = 4f;
            var sb = new StringBuilder();
            foreach (var p in parts)
            {
                sb.Append(p.Item1);
                // x moves on by what Draw returns, so each part starts where the one before it
                // ended.
                x += McFont.Draw(line.Rt, p.Item1, p.Item2, s, x, 1f, line.Glyphs, line.Cols, true);
            }
            // LastText keeps only the plain joined text, with no colours.
            LastText = sb.ToString();
            // Index 0 is drawn at the bottom, so older lines move up one row each time.
            lines.Insert(0, line);
            Added++;
            if (lines.Count > 10) // the oldest ones scroll off the top
            {
                Object.Destroy(lines[lines.Count - 1].Rt.gameObject);
                lines.RemoveAt(lines.Count - 1);
            }
            Layout();
        }

        static void Layout()
        {
            float s = Scale;
            box.anchoredPosition = new Vector2(0, 40 * s);
            for (int i = 0; i < lines.Count; i++) lines[i].Rt.anchoredPosition = new Vector2(0, i * LineH * s);
        }

        public static void Tick()
        {
            if (lines.Count == 0) return;
            // The loop runs backwards so that RemoveAt does not skip the next line.
            for (int n = lines.Count - 1; n >= 0; n--)
            {
                var line = lines[n];
                float age = Time.unscaledTime - line.Born;
                if (age >= Life || line.Rt == null)
                {
                    if (line.Rt != null) Object.Destroy(line.Rt.gameObject);
                    lines.RemoveAt(n);
                    continue;
                }
                // With Life at 10 this is clamp01(10 - age): full until age 9, then falling to 0
                // over the last second; at age 9.5 it is 0.5, squared to 0.25.
                float a = Mathf.Clamp01((1f - age / Life) * Life);
                a *= a; // hold, then drop
                line.Bg.color = new Color(0f, 0f, 0f, 0.5f * a);
                for (int i = 0; i < line.Glyphs.Count; i++)
                {
                    // The stored colour gives back the glyph's own RGB; only its alpha is
                    // replaced.
                    var col = line.Cols[i];
                    col.a = a;
                    line.Glyphs[i].color = col;
                }
            }
            // Laying out again closes the gaps left by removed lines.
            Layout();
        }

        static void Build()
        {
            if (root != null) return;
            if (!McFont.Ready) return;
            root = new GameObject("LMC_McChat", typeof(RectTransform));
            // The canvas outlives scene loads, and the root check means Build creates it once.
            Object.DontDestroyOnLoad(root);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 6;
            var boxObj = new GameObject("box", typeof(RectTransform));
            boxObj.transform.SetParent(root.transform, false);
            box = (RectTransform)boxObj.transform;
            box.anchorMin = box.anchorMax = new Vector2(0, 0);
            box.pivot = new Vector2(0, 0);
            box.sizeDelta = new Vector2(1, 1);
        }

        class Line
        {
            public float Born;
            public RectTransform Rt;
            public Image Bg;
            /// <summary>
            /// Tick reads Glyphs and Cols by the same index, so McFont.Draw has to keep them the
            /// same length and order.
            /// </summary>
            public List<Image> Glyphs = new List<Image>();
            public List<Color> Cols = new List<Color>();
        }
    }
}
