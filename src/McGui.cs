using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LethalMinecraft;

/// <summary>
/// GuiScreen's coordinate system: pixels at fit-to-screen scale (Minecraft's scaleFactor).
/// Everything places boxes in those pixels, so the overlay reads like the game's own GUI.
/// </summary>
public static class McGui
{
    /// <summary>
    /// Whole-number scale, never below 1: 1920x1080 gives min(6, 4) = 4, so Width is 480 and Height
    /// 270.
    /// </summary>
    public static int Scale => Mathf.Max(1, Mathf.Min(Screen.width / 320, Screen.height / 240));
    public static int Width => Mathf.CeilToInt((float)Screen.width / Scale);
    public static int Height => Mathf.CeilToInt((float)Screen.height / Scale);

    /// <summary>A full-screen overlay canvas at the given sort order.</summary>
    public static RectTransform NewCanvas(string name, int order, out Canvas canvas)
    {
        var go = new GameObject(name);
        // Survives scene loads; the caller owns destroying it.
        UnityEngine.Object.DontDestroyOnLoad(go);
        canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = order;
        var scaler = go.AddComponent<CanvasScaler>();
        // Kept at 1 because Box multiplies by Scale itself; a scaling canvas would scale twice.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        scaler.scaleFactor = 1f;
        go.AddComponent<GraphicRaycaster>();
        var root = new GameObject("Root", typeof(RectTransform)).GetComponent<RectTransform>();
        root.SetParent(go.transform, false);
        root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
        root.offsetMin = root.offsetMax = Vector2.zero;
        return root;
    }

    /// <summary>A box <paramref name="w"/>x<paramref name="h"/> Minecraft pixels at (<paramref name="x"/>,
    /// <paramref name="y"/>): top-left origin, y growing down, like every GuiScreen.</summary>
    public static RectTransform Box(RectTransform parent, string name, float x, float y, float w, float h)
    {
        var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        // Read on each call, so boxes made before a resolution change keep the old scale.
        int s = Scale;
        rt.anchoredPosition = new Vector2(x * s, -y * s);
        rt.sizeDelta = new Vector2(w * s, h * s);
        return rt;
    }

    /// <summary>Dim the whole screen.</summary>
    public static Image Dim(RectTransform root)
    {
        var img = new GameObject("Dim", typeof(RectTransform)).AddComponent<Image>();
        var rt = img.rectTransform;
        rt.SetParent(root, false);
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        img.color = new Color(0.063f, 0.063f, 0.063f, 0.75f);
        return img;
    }

    /// <summary>Blit a region of a Minecraft texture (u, v, uw, vh) at the given size,
    /// in Minecraft (top-left origin) units.</summary>
    public static RawImage Blit(RectTransform parent, Texture2D tex, float x, float y, float dw, float dh,
        float u, float v, float uw, float vh, float texW, float texH)
    {
        var img = Box(parent, "Blit", x, y, dw, dh).gameObject.AddComponent<RawImage>();
        img.raycastTarget = false;
        if (tex == null) { img.color = new Color(0.6f, 0.45f, 0.25f); return img; }
        tex.filterMode = FilterMode.Point;
        img.texture = tex;
        // v counts from the top but uvRect from the bottom: v = 66, vh = 20 on a 256 texture gives
        // a bottom of 1 - 86/256 ≈ 0.664.
        img.uvRect = new Rect(u / texW, 1f - (v + vh) / texH, uw / texW, vh / texH);
        return img;
    }

    static Sprite Sliced(string path, int border = 3)
    {
        var tex = McAssets.Available ? McAssets.LoadTexture(path) : null;
        if (tex == null) return null;
        tex.filterMode = FilterMode.Point;
        // The border is proportional to a 200-wide texture: 3 texels at width 200, 6 at width 400.
        float b = border * tex.width / 200f;
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), 100,
            0, SpriteMeshType.FullRect, new Vector4(b, b, b, b));
    }

    /// <summary>A flat sprite button (gui/sprites/*.png) in Minecraft pixels,
    /// with the game's _highlighted variant swapped in while hovered.</summary>
    public static Button SpriteButton(RectTransform parent, string sprite,
        float x, float y, float w, float h, Action onClick)
    {
        var rt = Box(parent, "Sprite " + sprite, x, y, w, h);
        var img = rt.gameObject.AddComponent<Image>();
        var tex = McAssets.Available ? McAssets.LoadTexture("gui/sprites/" + sprite) : null;
        var b = rt.gameObject.AddComponent<Button>();
        b.targetGraphic = img;
        // A null onClick only fails when clicked.
        b.onClick.AddListener(() => onClick());
        // Without the texture the button still works, as a plain tinted box.
        if (tex == null) { img.color = new Color(.5f, .3f, .2f); return b; }
        tex.filterMode = FilterMode.Point;
        img.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f));
        // Without a _highlighted variant the Button keeps its default colour-tint transition.
        var hi = McAssets.LoadTexture("gui/sprites/" + sprite + "_highlighted");
        if (hi != null)
        {
            hi.filterMode = FilterMode.Point;
            b.transition = Selectable.Transition.SpriteSwap;
            var s = b.spriteState;
            s.highlightedSprite = Sprite.Create(hi, new Rect(0, 0, hi.width, hi.height), new Vector2(.5f, .5f));
            b.spriteState = s;
        }
        return b;
    }

    /// <summary>GuiButton: the game's sliced widget/button sprite, the MC font centred on it.</summary>
    public static Button Button(RectTransform parent, string label,
        float x, float y, float w, float h, Action onClick)
    {
        // Cached after the first success; while the sprite fails to load, every call tries again.
        if (button == null)
        {
            button = Sliced("gui/sprites/widget/button", 3);
            buttonHi = Sliced("gui/sprites/widget/button_highlighted", 3);
            buttonOff = Sliced("gui/sprites/widget/button_disabled", 3);
        }
        var rt = Box(parent, "Button " + label, x, y, w, h);
        var img = rt.gameObject.AddComponent<Image>();
        int s = Scale;
        if (button != null)
        {
            img.sprite = button;
            img.type = Image.Type.Sliced;
            // pixelsPerUnit scales into the rect: the PNG's border texels must land on
            // Minecraft's 1px border at any button size.
            img.pixelsPerUnitMultiplier = button.texture.width / (200f * s);
        }
        else img.color = new Color(.4f, .4f, .4f);
        var b = rt.gameObject.AddComponent<Button>();
        b.targetGraphic = img;
        if (buttonHi != null)
        {
            b.transition = Selectable.Transition.SpriteSwap;
            var st = b.spriteState;
            st.highlightedSprite = buttonHi;
            st.selectedSprite = button;
            st.pressedSprite = buttonHi;
            st.disabledSprite = buttonOff;
            b.spriteState = st;
        }
        b.onClick.AddListener(() => onClick());
        // SetLabel finds this child by the name "Label"; it covers the whole button.
        Box(rt, "Label", 0, 0, w, h);
        // Changing interactable does not recolour the label; SetLabel has to be called again.
        SetLabel(b, label);
        return b;
    }

    /// <summary>Redraws a button's label: white while enabled, the game's
    /// 0xFFA0A0A0 while disabled.</summary>
    public static void SetLabel(Button b, string label)
    {
        var label_ = (RectTransform)b.transform.Find("Label");
        if (label_ == null) return;
        // Destroy takes effect at frame end, so old glyphs remain children until then.
        Clear(label_);
        int s = Scale;
        // Converts back using the current Scale, so a scale change since creation shifts the
        // centring.
        float bw = label_.sizeDelta.x / s, bh = label_.sizeDelta.y / s;
        var col = b.interactable ? Color.white : new Color(.627f, .627f, .627f);
        McFont.Draw(label_, label, col, s,
            Mathf.Floor((bw - McFont.Width(label)) / 2f), Mathf.Floor((bh - 8f) / 2f));
    }

    static Sprite button, buttonHi, buttonOff;

    /// <summary>GuiScreen.drawString on a box, at a Minecraft-pixel origin, optionally
    /// scaled. Returns the drawn width in Minecraft pixels.</summary>
    public static float Text(RectTransform parent, string text, float x, float y, Color col,
        bool shadow, float scale = 1f)
    {
        float s = Scale * scale;
        // Dividing the origin by scale keeps it in Minecraft pixels while the glyphs grow: scale 2
        // and x = 10 draw at font x 5 times Scale * 2. The returned width is multiplied back into
        // Minecraft pixels.
        return McFont.Draw(parent, text, col, s, x / scale, y / scale, shadow: shadow) * scale;
    }

    /// <summary>splitStringWidth: the word-wrapped lines, as ranges into <paramref name="s"/>.</summary>
    public static List<(int start, int len)> Wrap(string s, float width)
    {
        var lines = new List<(int start, int len)>();
        int i = 0;
        while (true)
        {
            int nl = s.IndexOf('\n', i);
            int end = nl < 0 ? s.Length : nl;
            int start = i;
            while (true)
            {
                float w = 0;
                int j = start, brk = -1;
                for (; j < end; j++)
                {
                    float cw = McFont.Width(s[j].ToString());
                    // At least one character per line even if it alone is wider than width, so the
                    // loop always advances.
                    if (w + cw > width && j > start) break;
                    if (s[j] == ' ') brk = j;
                    w += cw;
                }
                // The rest of the segment fits; an empty string or a trailing '\n' adds a
                // zero-length line.
                if (j >= end) { lines.Add((start, end - start)); break; }
                // Breaks at the last space that fit and drops that space; with no space, the word
                // is cut mid-way.
                if (brk >= start) { lines.Add((start, brk - start)); start = brk + 1; }
                else { lines.Add((start, j - start)); start = j; }
            }
            if (nl < 0) break;
            i = nl + 1;
        }
        return lines;
    }

    /// <summary>MC's editing cursor, on for 300ms of every 600.</summary>
    public static bool CursorOn(float since) => (int)((Time.unscaledTime - since) * 1000) / 300 % 2 == 0;

    /// <summary>A vertical text cursor bar, one scaled pixel wide, spanning the line height.</summary>
    public static void Bar(RectTransform parent, float x, float y, float lineH, Color col, float scale = 1f)
    {
        // Starts one scaled pixel above y and runs one pixel past the line, lineH + 1 tall.
        var cur = Box(parent, "Cursor", x, y - scale, scale, (lineH + 1) * scale).gameObject.AddComponent<Image>();
        cur.color = col;
        cur.raycastTarget = false;
    }

    public static void Clear(Transform t)
    {
        for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
    }
}
