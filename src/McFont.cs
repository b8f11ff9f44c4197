/*
 * Loads the Minecraft font texture once, cuts it into 256 glyph sprites and measures each glyph's
 * advance from its rightmost opaque column. Every public member calls Load first, and if the
 * texture is missing, Blit and Draw draw nothing. Blit copies glyph texels into a caller's pixel
 * buffer, while Draw builds one UI Image per glyph through One, with an optional shadow.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft;

/// <summary>
/// The Minecraft jar's own font/ascii.png, a 16x16 grid of glyphs. Each glyph advances
/// by its ink width rather than a fixed cell width.
/// </summary>
public static class McFont
{
    /// <summary>
    /// Indexed by character code; entries stay null for glyphs with no ink.
    /// </summary>
    static readonly Sprite[] glyph = new Sprite[256];
    static readonly int[] advance = new int[256];
    static Texture2D ascii;
    /// <summary>
    /// Set before loading, so a missing texture is tried only once.
    /// </summary>
    static bool tried;

    public static bool Ready { get { Load(); return ascii != null; } }

    static void Load()
    {
        if (tried) return;
        tried = true;
        ascii = McAssets.Available ? McAssets.LoadTexture("font/ascii") : null;
        if (ascii == null)
        {
            Plugin.Log.LogWarning("Minecraft font: no font/ascii.png in the Minecraft jar");
            return;
        }
        ascii.filterMode = FilterMode.Point;

        // Cell size in texels: a 128-wide texture gives 8, a 256-wide one gives 16.
        int g = ascii.width / 16;
        var px = ascii.GetPixels32();
        for (int i = 0; i < 256; i++)
        {
            int cx = i % 16, cy = i / 16;
            int x0 = cx * g;
            // Texture rows run bottom-up, so grid row 0 sits at the top: height 128 and g 8 give
            // y0 = 120.
            int y0 = ascii.height - (cy + 1) * g;

            // The ink's right edge.
            int ink = 0;
            // Scans columns right to left and stops at the first one holding any non-transparent
            // texel.
            for (int x = g - 1; x >= 0 && ink == 0; x--)
                for (int y = 0; y < g; y++)
                    if (px[(y0 + y) * ascii.width + x0 + x].a > 0) { ink = x + 1; break; }

            // The ink width in 8-pixel cell units, and one for spacing.
            advance[i] = i == 32 ? 4 : ink == 0 ? 0 : Mathf.RoundToInt(ink * 8f / g) + 1;

            // Advance example: with g 16 and ink 11, 88/16 = 5.5 rounds to 6, plus 1 gives 7.
            if (ink > 0)
                glyph[i] = Sprite.Create(ascii, new Rect(x0, y0, g, g), new Vector2(0, 1), g);
        }
    }

    /// <summary>Draws text into a pixel buffer.</summary>
    public static void Blit(Color32[] px, int w, int h, string text, int x, int yTop, Color32 col)
    {
        Load();
        if (ascii == null) return;
        int g = ascii.width / 16;
        var font = ascii.GetPixels32();
        foreach (char ch in text)
        {
            // Codes above 255 are drawn as '?'.
            int c = ch < 256 ? ch : '?';
            int cx = c % 16, cy = c / 16;
            // Each of the 8x8 output pixels samples texel gx*g/8, so a 16-texel cell takes every
            // second texel.
            int x0 = cx * g, y0 = ascii.height - (cy + 1) * g;
            // 8x8 on screen, written top-down into a bottom-up buffer.
            for (int py = 0; py < 8; py++)
                for (int gx = 0; gx < 8; gx++)
                    if (font[(y0 + g - 1 - py * g / 8) * ascii.width + x0 + gx * g / 8].a != 0)
                    {
                        // The buffer is bottom-up, so rows are flipped, and pixels outside w by h
                        // are skipped.
                        int dx = x + gx, dy = h - 1 - (yTop + py);
                        if (dx >= 0 && dx < w && dy >= 0 && dy < h) px[dy * w + dx] = col;
                    }
            x += advance[c];
        }
    }

    public static float Width(string s)
    {
        Load();
        float w = 0;
        // Includes each glyph's trailing spacing pixel.
        foreach (char ch in s) w += advance[ch < 256 ? ch : '?'];
        return w;
    }

    /// <summary>
    /// Draw text, one UI Image per glyph.
    /// </summary>
    public static float Draw(RectTransform parent, string text, Color col, float scale,
        float x, float y, List<Image> into = null, List<Color> cols = null, bool shadow = true)
    {
        Load();
        float x0 = x;
        if (ascii == null) return 0;
        foreach (char ch in text)
        {
            int c = ch < 256 ? ch : '?';
            if (glyph[c] == null) { x += advance[c]; continue; }
            // Drawn first so it sits behind, one pixel right and down, at quarter brightness.
            if (shadow) One(parent, c, x + 1, y + 1, new Color(col.r * .25f, col.g * .25f, col.b * .25f, col.a), scale, into, cols);
            One(parent, c, x, y, col, scale, into, cols);
            x += advance[c];
        }
        // Unscaled font pixels; callers multiply by scale.
        return x - x0;
    }

    static void One(RectTransform parent, int c, float x, float y, Color col, float s,
        List<Image> into, List<Color> cols)
    {
        var go = new GameObject("g", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x * s, -y * s);
        rt.sizeDelta = new Vector2(8 * s, 8 * s);
        var img = go.AddComponent<Image>();
        img.sprite = glyph[c];
        img.color = col;
        img.raycastTarget = false;
        into?.Add(img);
        cols?.Add(col);
    }
}
