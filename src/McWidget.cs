using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LethalMinecraft;

// Minecraft's GUI widget textures turned into point-filtered, scaled
// sprites (cached by path, size and scale) for our buttons and sliders.

public static class McWidget
{
    /// <summary>
    /// Keyed by path, size and scale, so each texture is built once per combination.
    /// </summary>
    static readonly Dictionary<string, Sprite> made = new();

    // one bitmap of w x h source pixels: the border rows/columns kept 1:1,
    // the middle repeated from the texture's own middle span - a 9-slice
    // with fixed border corners. s = one source pixel in screen pixels.
    public static Sprite Sprite(string path, int border, int w, int h, int s)
    {
        // With border 1, size 150 and a 20-pixel source: t 0 maps to 0, t 149 to 19, and t 25 to 1
        // + 24 % 18 = 7.
        int Map(int t, int size, int srcSize)
        {
            if (t < border) return t;
            if (t >= size - border) return srcSize - (size - t);
            int span = srcSize - 2 * border;
            // A source with no middle span repeats its first inner column.
            return span > 0 ? border + (t - border) % span : border;
        }

        string key = $"{path}:{w}x{h}@{s}";
        if (made.TryGetValue(key, out var hit)) return hit;

        var tex = McAssets.Available ? McAssets.LoadTexture(path) : null;
        // Missing art returns null without caching, so a later call tries again. Callers fall back
        // to a flat colour.
        if (tex == null) return null;

        // Alpha-only textures carry their shape in alpha and are turned into opaque gray.
        bool gray = tex.format == TextureFormat.Alpha8;
        var src = tex.GetPixels32();
        int sw = tex.width, sh = tex.height;

        var t2 = new Texture2D(w * s, h * s, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };
        var outp = new Color32[w * s * h * s];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // y and x count from the top-left, while Texture2D rows start at the bottom, so
                // the source row is flipped.
                var p = src[(sh - 1 - Map(y, h, sh)) * sw + Map(x, w, sw)];
                if (gray) p = new Color32(p.a, p.a, p.a, 255);
                for (int ry = 0; ry < s; ry++)
                    for (int rx = 0; rx < s; rx++)
                        outp[((h - 1 - y) * s + ry) * w * s + x * s + rx] = p;
            }
        t2.SetPixels32(outp);
        t2.Apply();

        // One pixel per unit, so the sprite's size equals its pixel size.
        return made[key] = UnityEngine.Sprite.Create(t2, new Rect(0, 0, t2.width, t2.height), new Vector2(0.5f, 0.5f), 1f);
    }
}
