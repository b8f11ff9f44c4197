using System;
using System.Collections.Generic;
using UnityEngine;
using static EntityModels;

namespace LethalMinecraft;

/// Minecraft banner block model - a pole with a hanging cloth 40x42 (the pack's
/// banner_base), tiled 16px from uv rows 0..41. The cloth sways at its bar.
public static class Banners
{
    public const string OminousKey = "ominous_banner";

    /// The ominous banner's texture.
    public static Texture2D Texture => TextureFor(BannerDesigns.OminousSpec);

    /// Minecraft's default "Ominous Banner" pattern.
    private static readonly (string Layer, uint Color)[] Ominous =
    {
        ("base", BannerDesigns.DiffuseColors[0]), ("rhombus", BannerDesigns.DiffuseColors[9]), ("stripe_bottom", BannerDesigns.DiffuseColors[8]),
        ("stripe_center", BannerDesigns.DiffuseColors[7]), ("border", BannerDesigns.DiffuseColors[8]), ("stripe_middle", BannerDesigns.DiffuseColors[15]),
        ("half_horizontal", BannerDesigns.DiffuseColors[8]), ("circle", BannerDesigns.DiffuseColors[8]), ("border", BannerDesigns.DiffuseColors[15]),
    };

    private static readonly Dictionary<string, Texture2D> texs = new();
    private static readonly Dictionary<string, Material> mats = new();

    /// The 40x42 cloth (banner_base's bottom 41 rows) - every spec composites its dye
    /// colors over this blank base, kept CPU side so the item icons can be tiled from it.
    public static Texture2D TextureFor(string spec)
    {
        // A null spec means the ominous design, and the spec string is also the cache key.
        spec ??= BannerDesigns.OminousSpec;
        // A destroyed Unity texture compares equal to null, so a cached texture that was destroyed
        // is built again.
        if (texs.TryGetValue(spec, out var ready) && ready != null) return ready;
        var basef = McAssets.LoadTexture("entity/banner/banner_base");
        if (basef == null) return null;
        var px = basef.GetPixels();
        int w = basef.width, h = basef.height;
        // The base is loaded fresh on every build and freed once its pixels are copied.
        UnityEngine.Object.Destroy(basef);
        var (baseColor, layers) = BannerDesigns.Parse(spec);
        // Dyes are clamped to 0..15, so an out-of-range number picks the nearest dye instead of
        // throwing. The "base" layer goes first, so the base dye covers the whole cloth before any
        // pattern.
        var stack = new List<(string, uint)> { ("base", BannerDesigns.DiffuseColors[Mathf.Clamp(baseColor, 0, 15)]) };
        foreach (var (layer, color) in layers) stack.Add((layer, BannerDesigns.DiffuseColors[Mathf.Clamp(color, 0, 15)]));
        foreach (var (layer, dye) in stack)
        {
            var overlay = McAssets.LoadTexture("entity/banner/" + layer);
            // The pixel index below uses the base's width, so an overlay of another size is
            // skipped rather than read out of range. A missing pattern texture is skipped the same
            // way.
            if (overlay == null || overlay.width != w || overlay.height != h)
            { if (overlay != null) UnityEngine.Object.Destroy(overlay); continue; }
            var opx = overlay.GetPixels();
            UnityEngine.Object.Destroy(overlay);
            var tint = new Color(((dye >> 16) & 255) / 255f, ((dye >> 8) & 255) / 255f, (dye & 255) / 255f);
            // GetPixels rows run bottom-up, so the top 41 rows are y = h-41 .. h-1. Only columns
            // 0..41 are painted.
            for (int y = h - 41; y < h; y++)
                for (int x = 0; x < 42; x++)
                {
                    var o = opx[y * w + x];
                    // Fully transparent overlay pixels leave the cloth as it was.
                    if (o.a <= 0f) continue;
                    // The game's coverage shader: tinted color fully over the cloth, at
                    // its overlay alpha - NOT per-channel multiplication, which crushes
                    // any layer texture with darker pixels (the stripes got swallowed).
                    px[y * w + x] = Color.Lerp(px[y * w + x],
                        new Color(o.r * tint.r, o.g * tint.g, o.b * tint.b, 1f), o.a);
                }
        }
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
        tex.name = "LMC_Banner_" + spec;
        tex.SetPixels(px); tex.Apply();
        texs[spec] = tex;
        return tex;
    }

    public static Material Material => MaterialFor(BannerDesigns.OminousSpec);

    public static Material MaterialFor(string spec)
    {
        spec ??= BannerDesigns.OminousSpec;
        if (mats.TryGetValue(spec, out var ready) && ready != null) return ready;
        // The material is made once per spec, and the assignment both stores it and returns it.
        return mats[spec] = EntityModels.Material("LMC_Banner_" + spec, TextureFor(spec), new Color(0.85f, 0.85f, 0.85f), cutout: false);
    }

    /// A banner model (px metres per pixel): standing = pole up the parent's +y,
    /// wall = bar + cloth hanging down its -z. The cloth sways on its bar.
    public static GameObject Build(Transform parent, bool standing, float px, string name = "LMC_Banner", string spec = null)
    {
        var root = new GameObject(name) { layer = parent.gameObject.layer };
        root.transform.SetParent(parent, false);
        var mat = MaterialFor(spec);
        if (standing) Part(root.transform, "Pole", new Vector3(0f, 21f, 0f), new Vector3(2f, 42f, 2f), 44, 0, px, mat, root.layer);
        Part(root.transform, "Bar", standing ? new Vector3(0f, 43f, 0f) : new Vector3(0f, 19.5f, -10.5f), new Vector3(20f, 2f, 2f), 0, 42, px, mat, root.layer);
        var cloth = new GameObject("Cloth") { layer = root.layer }.transform;
        cloth.SetParent(root.transform, false);
        // The cloth pivot sits at the bar, so the sway rotates the flag about the bar. The flag
        // hangs 20px (half its 40px height) below the pivot.
        cloth.localPosition = (standing ? new Vector3(0f, 44f, 0f) : new Vector3(0f, 20.5f, -10.5f)) * px;
        Part(cloth, "Flag", new Vector3(0f, -20f, 1.5f), new Vector3(20f, 40f, 1f), 0, 0, px, mat, root.layer);
        cloth.gameObject.AddComponent<BannerSway>();
        return root;
    }

    /// A standing ominous banner riding a head: an anchor on the head, scaled by k.
    public static GameObject BuildOnHead(Transform head, float k)
    {
        var anchor = new GameObject("Banner") { layer = head.gameObject.layer }.transform;
        anchor.SetParent(head, false);
        anchor.localPosition = new Vector3(0f, 6.5f, -4.375f) * k;
        Build(anchor, true, k * 0.625f);
        return anchor.gameObject;
    }

    /// The banner's tileable 16px face: the cloth scaled into the middle half of the
    /// tile, one strip of the texture along the last row.
    public static Color32[] Tile(int size, string spec = null)
    {
        var tex = TextureFor(spec);
        if (tex == null) return null;
        var px = new Color32[size * size];
        // For size 16, pw = 8 and hoff = 4, so the cloth fills columns 4..11.
        int pw = size / 2, hoff = (size - pw) / 2;
        // The cloth, scaled flat into the middle columns; the rest stays transparent.
        for (int y = 0; y < size - 1; y++)
            for (int x = 0; x < pw; x++)
            {
                // This maps x 0..pw-1 onto texture columns 1..20; with pw 8, x = 7 gives 1 + 140/8
                // = 18.
                int tx = 1 + x * 20 / pw;
                // Image row 0 is the cloth's top: y = 0 gives 1 + 14*40/15 = 38, and y = 14 gives
                // 1. Below, the row is flipped because GetPixel counts from the bottom.
                int ty = 1 + (size - 2 - y) * 40 / (size - 1);
                px[y * size + hoff + x] = tex.GetPixel(tx, tex.height - 1 - ty);
            }
        // Last row: a strip from texture row 43.
        for (int x = hoff - 1; x < hoff + pw + 1; x++)
        {
            // This runs one column wider on each side than the cloth; for size 16 that is x =
            // 3..12.
            int tx = 4 + x % 8;
            px[(size - 1) * size + x] = tex.GetPixel(tx, tex.height - 1 - 43);
        }
        return px;
    }
}

/// The banner swaying in its sway frequency (MC BannerModel.setupAnim).
public class BannerSway : MonoBehaviour
{
    private float offset;
    /// <summary>
    /// The phase comes from the world position at Start, so neighbouring banners sway out of step.
    /// </summary>
    private void Start() { var p = transform.position; offset = Mathf.Repeat((p.x * 7f) + (p.y * 9f) + (p.z * 13f), 100f); }
    private void Update()
    {
        // t runs 0..1 once every 5 seconds (100 / 20).
        float t = Mathf.Repeat(offset + (Time.time * 20f), 100f) / 100f;
        // The tilt swings between -0.0225π and -0.0025π, so it always leans slightly one way.
        transform.localRotation = PillagerAI.McRot((-0.0125f + 0.01f * Mathf.Cos(Mathf.PI * 2f * t)) * Mathf.PI, 0f, 0f);
    }
}
