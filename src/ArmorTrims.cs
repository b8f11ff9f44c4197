/*
 * Handles armor trims. It keeps the tables of trim patterns and materials, and spawns trim
 * templates as facility loot based on the moon and interior. It stores a piece's trim in the low
 * bits of its item data, computes smithing results, and recolours trim textures onto worn armor
 * sheets and inventory icons. Result calls With to write the pattern and material indices, and Of
 * reads them back. Describe, OnArmor and IconFor all work from the pair that Of returns. Palettes
 * and icons are cached in static dictionaries for the life of the process, and failed loads are
 * cached too.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;
public static class ArmorTrims {
    /// <summary>
    /// Index 0 is null, so a stored pattern of 0 means no trim. Indices are stored in 5 bits, so
    /// the 18 patterns fit under the limit of 31.
    /// </summary>
    public static readonly string[] Patterns = {
        null, "sentry", "dune", "coast", "wild", "ward", "eye", "vex", "tide", "snout",
        "rib", "spire", "wayfinder", "shaper", "silence", "raiser", "host", "flow", "bolt", };
    /// <summary>
    /// Index 0 is null, meaning no material. Indices are stored in 4 bits (MaterialMask 15), so the
    /// 11 materials fit.
    /// </summary>
    public static readonly string[] Materials = {
        null, "iron", "copper", "gold", "lapis", "emerald", "diamond", "netherite",
        "redstone", "amethyst", "quartz", "resin", };
    /// <summary>
    /// Maps a smithing addition's item key to a material name. Both ore scrap items count as
    /// materials, and emerald is reachable only through its ore.
    /// </summary>
    public static readonly ItemData.TypeMap<string> MaterialItems = new ItemData.TypeMap<string> {
        ["iron_ingot"] = "iron", ["copper_ingot"] = "copper", ["gold_ingot"] = "gold",
        ["lapis_lazuli"] = "lapis", ["diamond"] = "diamond",
        ["scrap_diamond_ore"] = "diamond", ["scrap_emerald_ore"] = "emerald",
        ["netherite_ingot"] = "netherite",
        ["redstone_dust"] = "redstone", ["quartz"] = "quartz", ["resin_brick"] = "resin",
        ["amethyst_shard"] = "amethyst", };

    /// <summary>
    /// The static constructor reads only the pattern name of each entry, to build Templates.
    /// </summary>
    public static readonly (string, string[])[] AllTemplates = {
        ("sentry", new[]{ "cobblestone" }), ("dune", new[]{ "sandstone" }),
        ("coast", new[]{ "cobblestone" }), ("wild", new[]{ "mossy_cobblestone" }),
        ("ward", new[]{ "cobbled_deepslate" }), ("eye", new[]{ "stone_bricks" }),
        ("vex", new[]{ "cobblestone" }), ("tide", null),
        ("snout", new[]{ "blackstone" }), ("rib", new[]{ "netherrack" }),
        ("spire", new[]{ "quartz_block" }),
        ("wayfinder", new[]{ "bricks" }), ("shaper", new[]{ "bricks" }),
        ("silence", new[]{ "cobbled_deepslate" }), ("raiser", new[]{ "bricks" }),
        ("host", new[]{ "bricks" }),
        ("flow", new[]{ "blaze_rod" }), ("bolt", new[]{ "copper_block", "waxed_copper_block" }), };
    /// <summary>
    /// ServerSpawnLoot increments Found and sets LastFound for every template it spawns.
    /// </summary>
    public static int Found;
    public static string LastFound = "-";
    // Template item key to its pattern name.
    public static readonly ItemData.TypeMap<string> Templates = new ItemData.TypeMap<string>();
    /// <summary>
    /// For example, "sentry" gives "sentry_armor_trim_smithing_template".
    /// </summary>
    public static string TemplateKey(string pattern) => pattern + "_armor_trim_smithing_template";

    private static readonly string[] trimmable = { "leather", "copper", "chainmail", "golden", "iron", "diamond", "netherite" };
    /// <summary>
    /// The pattern sits in bits 0 to 4 and the material in bits 5 to 8. Together they fill the low
    /// 9 bits that Of and With mask with 511.
    /// </summary>
    private const int PatternBits = 5;
    private const int MaterialMask = 15;

    /// <summary>Trim templates that can turn up on a moon and interior, with each one's drop chance per round.</summary>
    public static List<(string pattern, float chance)> TemplatesHere(string moon, string interior) {
        // The moon name is lowercased before substring matching, but the interior is not, so
        // "Level3" and "Level2" match case-sensitively.
        moon = (moon ?? "").ToLowerInvariant(); interior = interior ?? "";
        bool sub(params string[] ms) { foreach (var m in ms) if (moon.Contains(m)) return true; return false; }
        var all = new List<(string, float)>();
        if (sub("assurance", "offense")) all.Add(("dune", 0.33f));
        if (sub("vow", "adamance"))      all.Add(("wild", 0.33f));
        if (sub("march")) { all.Add(("coast", 0.33f)); all.Add(("tide", 0.12f)); }
        if (sub("embrion"))              all.Add(("eye", 0.33f));
        if (sub("artifice", "titan"))    all.Add(("spire", 0.33f));
        // Each of these four templates gets its own 10% roll.
        if (sub("rend", "dine", "experimentation"))
            foreach (var c in new[]{ "wayfinder", "shaper", "raiser", "host" }) all.Add((c, 0.10f));
        if (interior.Contains("Level3"))  { all.Add(("ward", 0.25f)); all.Add(("silence", 0.06f)); }
        if (interior.Contains("Level2"))  all.Add(("vex", 0.25f));
        // Flow and bolt are added on every moon and interior, at 4% each.
        all.Add(("flow", 0.04f)); all.Add(("bolt", 0.04f));
        return all;
    }

    // Spawns this round's templates at random scrap spawn points in the facility.
    public static void ServerSpawnLoot() {
        try {
            var ri = RoundManager.Instance; var som = StartOfRound.Instance;
            if (ri == null || som == null || som.currentLevel == null) return;
            var spawns = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>();
            if (spawns.Length == 0) return;
            // Falls back to an empty interior name when the dungeon index is out of range or has
            // no flow, so only the moon-based and universal templates apply.
            var interior = ri.currentDungeonType >= 0 && ri.currentDungeonType < ri.dungeonFlowTypes.Length
                && ri.dungeonFlowTypes[ri.currentDungeonType].dungeonFlow != null
                ? ri.dungeonFlowTypes[ri.currentDungeonType].dungeonFlow.name : "";
            // The seed comes from the map seed, so the same seed and template list give the same
            // rolls and spawn points.
            var rng = new System.Random(som.randomMapSeed + 244);
            foreach (var (pattern, chance) in TemplatesHere(som.currentLevel.PlanetName, interior)) {
                // A template spawns only when the roll is under its chance. For example, with 0.33
                // a roll of 0.2 spawns it and 0.5 skips it.
                if (rng.NextDouble() >= chance) continue;
                // A template with no registered item is skipped before any spawn point is drawn,
                // so it does not shift the later rolls.
                if (!ModItems.ByKey.TryGetValue(TemplateKey(pattern), out var def)) continue;
                ModItems.ServerSpawnStack(def, 1,
                    spawns[rng.Next(spawns.Length)].transform.position + UnityEngine.Vector3.up * 0.3f);
                Found++; LastFound = pattern;
                Plugin.Log.LogInfo("[trims] a " + pattern + " template in the facility");
            }
        } catch (Exception e) { Plugin.Log.LogError("trim template loot: " + e); }
    }
    /// <summary>
    /// Fills Templates from AllTemplates so template item keys can be looked up to their pattern
    /// names.
    /// </summary>
    static ArmorTrims() { foreach (var (pattern, _) in AllTemplates) Templates[TemplateKey(pattern)] = pattern; }

    public static bool Trimmable(string key) {
        var def = Armor.Get(key);
        // Only pieces whose armor definition has one of the listed materials can carry a trim.
        // Unknown keys return false.
        return def != null && Array.IndexOf(trimmable, def.Material) >= 0;
    }
    public static bool IsTemplate(string key) => Templates.ContainsKey(key);
    public static bool IsMaterial(string key) => MaterialItems.ContainsKey(key);

    /// <summary>The pattern and material riding on a trimmed piece (0 and 0 when it has none).</summary>
    public static (int pattern, int material) Of(string key) {
        if (!Trimmable(key)) return (0, 0);
        // Worked example: coast (3) in diamond (6) is stored as 3 | 6<<5 = 195. Then 195 & 31 = 3
        // and (195 >> 5) & 15 = 6.
        int u = Enchants.UsesOf(ItemData.Of(key)) & 511;
        int p = u & 31, m = (u >> PatternBits) & MaterialMask;
        // An index of 0 or one past the end of either table reads as untrimmed rather than
        // throwing later on lookup.
        if (p <= 0 || p >= Patterns.Length || m <= 0 || m >= Materials.Length) return (0, 0);
        return (p, m);
    }
    public static string With(string key, int pattern, int material) {
        int d = ItemData.Of(key);
        int e = Enchants.EnchOf(d);
        // Clears only the 9 trim bits, keeping the other uses bits and the enchantment value, then
        // ORs in the new pair. This assumes pattern is under 32 and material under 16.
        int u = (Enchants.UsesOf(d) & ~511) | pattern | (material << PatternBits);
        return ItemData.With(key, Enchants.Data(u, e));
    }
    /// <summary>Smithing result: the piece with this template's pattern in that material's colour. Null when an input
    /// is missing, the piece can't take it, or it already wears that exact combination.</summary>
    public static string Result(string template, string item, string addition) {
        if (template == null || item == null || addition == null) return null;
        if (!Templates.TryGetValue(template, out string pattern) || !Trimmable(item)
            || !MaterialItems.TryGetValue(addition, out string material)) return null;
        int p = Array.IndexOf(Patterns, pattern), m = Array.IndexOf(Materials, material);
        // Returns null when the piece already has this exact pattern and material, so smithing has
        // nothing to do. A different pattern or material overwrites the old trim.
        if (Of(item) == (p, m)) return null;
        return With(item, p, m);
    }

    /// <summary>
    /// Capitalises each underscore-separated word. For example, "wayfinder" gives "Wayfinder".
    /// </summary>
    private static string Title(string s) => string.Join(" ", Array.ConvertAll(s.Split('_'), w => char.ToUpper(w[0]) + w.Substring(1)));
    public static string Describe(string key) {
        var (p, m) = Of(key);
        // For example, coast in diamond reads "Coast Armor Trim, Diamond Material". Returns null
        // when the piece has no trim.
        return p <= 0 ? null : Title(Patterns[p]) + " Armor Trim, " + Title(Materials[m]) + " Material";
    }

    // A material matching the armor's own metal uses the darker variant of its palette.
    public static string PaletteFor(int material, string armorMaterial) {
        // For example, diamond on diamond armor gives "diamond_darker", and gold on "golden" armor
        // gives "gold_darker". Leather and chainmail always get the plain palette.
        var m = Materials[material];
        var armor = armorMaterial == "golden" ? "gold" : armorMaterial;
        return m == armor && (armor == "iron" || armor == "copper" || armor == "gold"
            || armor == "diamond" || armor == "netherite") ? m + "_darker" : m;
    }

    private static readonly Dictionary<string, Color32[]> palettes = new Dictionary<string, Color32[]>();
    private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
    /// <summary>
    /// Caches the palette's pixel array per name, null included, so a missing palette file is
    /// looked up only once. The loaded texture is destroyed after its pixels are read.
    /// </summary>
    private static Color32[] Palette(string name) {
        if (palettes.TryGetValue(name, out var p)) return p;
        var t = McAssets.LoadTexture("palettes/" + name);
        p = t != null ? t.GetPixels32() : null;
        if (t != null) UnityEngine.Object.Destroy(t);
        return palettes[name] = p;
    }

    // A trim layer recoloured per material: each pixel matching a base palette colour takes the
    // material palette's colour at the same index, keeping its own alpha.
    public static Color32[] Paletted(string texture, string palette, out int w, out int h) {
        w = h = 0;
        // The base palette is loaded once on first use and shared by every recolour.
        if (basePalette == null) basePalette = Palette("trim_base");
        var colors = Palette("trim/" + palette);
        var t = McAssets.LoadTexture(texture);
        if (t == null || basePalette == null || colors == null) {
            if (t != null) UnityEngine.Object.Destroy(t);
            return null;
        }
        w = t.width; h = t.height;
        var px = t.GetPixels32();
        UnityEngine.Object.Destroy(t);
        for (int i = 0; i < px.Length; i++) {
            if (px[i].a == 0) continue;
            // Matches on RGB only and takes the first matching index. Pixels that match no entry,
            // or only entries past the end of the shorter palette, keep their colour.
            for (int j = 0; j < basePalette.Length && j < colors.Length; j++) {
                if (basePalette[j].r != px[i].r || basePalette[j].g != px[i].g || basePalette[j].b != px[i].b) continue;
                var c = colors[j]; c.a = px[i].a; px[i] = c; break;
            }
        }
        return px;
    }
    private static Color32[] basePalette;
    /// <summary>
    /// Blends the overlay onto the under pixels in place, sampling it nearest-neighbour at the
    /// under size. For example, with a 64x32 under and a 128x64 over, pixel (x,y) reads over at
    /// (2x,2y). Colour is lerped by the overlay's alpha, and the result keeps the higher of the two
    /// alphas.
    /// </summary>
    private static void Lay(Color32[] under, int w, int h, Color32[] over, int ow, int oh) {
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
            var o = over[(y * oh / h) * ow + x * ow / w];
            if (o.a == 0) continue;
            var u = under[y * w + x]; float a = o.a / 255f;
            under[y * w + x] = new Color32(
                (byte)(u.r + (o.r - u.r) * a), (byte)(u.g + (o.g - u.g) * a), (byte)(u.b + (o.b - u.b) * a),
                (byte)Mathf.Max((int)u.a, (int)o.a));
        }
    }

    /// <summary>An armor sheet with its trim layer laid on top in the material's palette.</summary>
    public static Texture2D OnArmor(Texture2D armor, string armorMaterial, int layer, int pattern, int material) {
        if (armor == null || pattern <= 0 || material <= 0) return null;
        // Layer 2 uses the leggings trim sheet, and any other layer uses the main humanoid sheet.
        var over = Paletted("trims/entity/" + (layer == 2 ? "humanoid_leggings" : "humanoid") + "/" + Patterns[pattern],
            PaletteFor(material, armorMaterial), out int ow, out int oh);
        if (over == null) return null;
        Color32[] px;
        try { px = armor.GetPixels32(); } catch { return null; } // a texture without read access
        Lay(px, armor.width, armor.height, over, ow, oh);
        // Returns a new texture that the caller owns. The input armor texture is left unchanged.
        var outTex = new Texture2D(armor.width, armor.height, TextureFormat.RGBA32, false) {
            filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        outTex.SetPixels32(px);
        outTex.Apply();
        return outTex;
    }

    /// <summary>Trimmed or dyed pieces' inventory icon: the base piece's sprite (dyed for leather) under the trim
    /// layer trims/items/&lt;piece&gt;_trim in the material's palette. Cached per combination; null for untouched pieces.</summary>
    public static Sprite IconFor(string key) {
        var (p, m) = Of(key);
        var def = Armor.Get(key);
        // The colour is -1 when the piece is not leather or, as the check below implies, when it
        // has no dye.
        int color = def != null && def.Material == "leather" ? LeatherDye.ColorOf(key) : -1;
        // Untrimmed, undyed pieces get null so the caller keeps the normal icon.
        if (def == null || p <= 0 && color < 0) return null;
        // The cache key combines the piece, pattern, material and dye colour, so each distinct
        // combination is built once.
        var id = def.Key + "/" + p + "/" + m + "/" + color;
        if (icons.TryGetValue(id, out var hit)) return hit;
        Color32[] over = null; int ow = 0, oh = 0;
        if (p > 0) over = Paletted("trims/items/" + Armor.PieceKeys[def.Slot] + "_trim",
            PaletteFor(m, def.Material), out ow, out oh);
        var baseTex = def.Material == "leather"
            ? LeatherDye.Texture("item/" + def.Key, "item/" + def.Key + "_overlay", LeatherDye.ShownColor(key))
            : McAssets.LoadTexture("item/" + def.Key);
        if ((p > 0 && over == null) || baseTex == null) {
            if (baseTex != null) UnityEngine.Object.Destroy(baseTex);
            // Failed builds are cached as null so they are not retried on every lookup.
            return icons[id] = null;
        }
        var px = baseTex.GetPixels32();
        int w = baseTex.width, h = baseTex.height;
        UnityEngine.Object.Destroy(baseTex);
        if (over != null) Lay(px, w, h, over, ow, oh);
        // 16 by 16 icons are handed to Atlas.SpriteIconPx, and the sprite takes a 128 by 128 rect
        // of what it returns.
        if (w == 16 && h == 16) return icons[id] = Sprite.Create(Atlas.SpriteIconPx(px),
            new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        t.SetPixels32(px); t.Apply();
        // Setting pixels per unit to the width makes the sprite one unit wide, whatever the
        // texture size.
        return icons[id] = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), w);
    }
}
