using System.Collections.Generic;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEditor.Rendering.HighDefinition;

/// <summary>
/// Mob models made of textured boxes the block game's way: each part is a box of whole model
/// pixels, its faces cut from the skin in the usual unfolded layout at (u, v), and a material
/// per skin.
/// </summary>
public static class EntityModels
{
    private static readonly Dictionary<(float, float, float, int, int, float, float, float), Mesh> meshes =
        new Dictionary<(float, float, float, int, int, float, float, float), Mesh>();

    /// <summary>
    /// A box part centred at center (model pixels) of the given size, skin corner (u, v), scale
    /// world units per model pixel, px skin texels per model pixel; layer -1 takes the parent's.
    /// </summary>
    public static GameObject Part(Transform parent, string name, Vector3 center, Vector3 size, int u, int v, float scale,
        Material m, int layer = -1, float px = 1f)
    {
        var go = new GameObject(name) { layer = layer < 0 ? parent.gameObject.layer : layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center * scale;
        // A skin-less material maps onto a 64x64 sheet.
        Texture tex = m != null ? m.mainTexture : null;
        float tw = (tex != null ? tex.width : 64) / px, th = (tex != null ? tex.height : 64) / px;
        var key = (size.x, size.y, size.z, u, v, tw, th, scale);
        if (!meshes.TryGetValue(key, out var mesh) || mesh == null)
        {
            float w = size.x, h = size.y, d = size.z;
            // Skin regions (x, y from the top, width, height) in MeshBuilder.Sides order.
            var regions = new[]
            {
                (u + d, v + d, w, h), (u + 2 * d + w, v + d, w, h),
                (u, v + d, d, h), (u + d + w, v + d, d, h),
                (u + d, v, w, d), (u + d + w, v, w, d),
            };
            var l = new MeshBuilder.Lists();
            MeshBuilder.Box(l, 0, Vector3.zero, size * scale, f =>
            {
                var (x, y, rw, rh) = regions[f];
                return new Rect(x / tw, 1f - (y + rh) / th, rw / tw, rh / th);
            });
            meshes[key] = mesh = MeshBuilder.ToMesh(l, "LMC_Part_" + name);
        }
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = m;
        return go;
    }

    public static Material Material(string name, string texture, Color fallback, bool cutout = true)
        => Material(name, McAssets.LoadTexture(texture), fallback, cutout);

    /// <summary>
    /// A skin material, lightly self-lit after its own colours so mobs read in the dark; without
    /// the skin it is plain fallback colour (a clear fallback draws nothing).
    /// </summary>
    public static Material Material(string name, Texture2D tex, Color fallback, bool cutout = true)
    {
        var m = Atlas.MakeLit(name, cutout);
        Color c = fallback;
        if (tex != null)
        {
            tex.filterMode = FilterMode.Point;
            m.mainTexture = tex;
            m.SetTexture("_BaseColorMap", tex);
            m.SetTexture("_EmissiveColorMap", tex);
            c = Color.white;
        }
        m.SetColor("_BaseColor", c);
        m.color = c;
        HDMaterial.SetUseEmissiveIntensity(m, true);
        HDMaterial.SetEmissiveColor(m, c);
        HDMaterial.SetEmissiveIntensity(m, ArmorModels.AmbientEV, EmissiveIntensityUnit.EV100);
        HDMaterial.ValidateMaterial(m);
        return m;
    }

    /// <summary>A skin with a second layer (collar, cracks) tinted and laid over it; null without the base skin.</summary>
    public static Texture2D Layered(string basePath, string overlayPath, Color tint)
    {
        var b = McAssets.LoadTexture(basePath);
        if (b == null) return null;
        var o = McAssets.LoadTexture(overlayPath);
        if (o == null) return b;
        var px = b.GetPixels();
        var opx = o.GetPixels();
        int w = b.width, h = b.height;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // An overlay of another size is sampled nearest-neighbour.
                var c = opx[y * o.height / h * o.width + x * o.width / w];
                if (c.a <= 0f) continue;
                var under = px[y * w + x];
                px[y * w + x] = new Color(Mathf.Lerp(under.r, c.r * tint.r, c.a), Mathf.Lerp(under.g, c.g * tint.g, c.a),
                    Mathf.Lerp(under.b, c.b * tint.b, c.a), Mathf.Max(under.a, c.a));
            }
        Object.Destroy(o);
        b.SetPixels(px);
        b.Apply();
        return b;
    }

    /// <summary>A dye's colour (0-15, the block game's order).</summary>
    public static Color DyeColor(byte dye)
    {
        uint c = BannerDesigns.DiffuseColors[dye & 15];
        return new Color((c >> 16 & 255) / 255f, (c >> 8 & 255) / 255f, (c & 255) / 255f);
    }

    /// <summary>A sword or axe in the fist of an arm hanging down from its pivot, blade forward.</summary>
    public static GameObject HeldWeapon(Transform arm, float k, string tile, string name)
    {
        var t = new GameObject(name) { layer = arm.gameObject.layer }.transform;
        t.SetParent(arm, false);
        t.localPosition = new Vector3(0f, -11f, 1f) * k;
        // The sprite's diagonal (handle low left, tip high right) turned to point ahead.
        t.localRotation = Quaternion.Euler(0f, -90f, -45f);
        t.localScale = Vector3.one * (0.9f * k / 0.0805f);
        var s = new GameObject("Sprite") { layer = t.gameObject.layer };
        s.transform.SetParent(t, false);
        // The grip, low left on the sprite, sits in the fist.
        s.transform.localPosition = new Vector3(4.5f, 4.5f, 0f) / 16f;
        s.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.ExtrudedSprite(Atlas.Tiles.ContainsKey(tile) ? tile : "item_pickaxe");
        var r = s.AddComponent<MeshRenderer>();
        r.sharedMaterial = Atlas.Cutout;
        Atlas.NoDecals(r);
        return t.gameObject;
    }
}
