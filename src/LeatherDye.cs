/*
 * Stores, reads and mixes dye colours for leather armour and horse armour, and turns a stored
 * colour into visuals. A colour is packed as 0xRRGGBB into the item's enchant data through
 * Enchants, and a negative value means no colour. Mix computes a new colour from dyes, With writes
 * it into a key, and ServerWash clears it on the server. Tint, Texture and ItemPixels bake a
 * tinted 16×16 item image. IconFor (horse armour) and ApplyModel turn that image into sprites,
 * meshes and materials cached by type and colour, so each combination is baked once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    // Dyeable leather: the colour lives in the item's enchant data. Untinted leather renders
    // as-is; a custom colour gets a model and icon baked once per colour and item type and cached.
    public static class LeatherDye
    {
        /// <summary>
        /// Colour shown for leather that has no stored colour; ShownColor falls back to it.
        /// </summary>
        public const int Default = 0xA06540;
        public const string HorseKey = "leather_horse_armor";   // dyeable, but never trimmed

        /// <summary>
        /// Running count of successful washes, incremented only by ServerWash.
        /// </summary>
        public static int Washed;

        /// <summary>
        /// Horse-armour icons keyed "type/rgb"; failed bakes are stored as null so they are not
        /// retried.
        /// </summary>
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        public static bool Dyeable(string key)
        {
            // A key with no readable type is never dyeable and horse armour always is; any other
            // type must be armour whose Armor data names leather as its material.
            string t = ItemData.TypeOf(key);
            if (t == null) return false;
            if (t == HorseKey) return true;
            Armor.Data d = Armor.Get(t);
            return d != null && d.Material == "leather";
        }
        public static int ColorOf(string key)
        {
            // -1 is the undyed marker: returned for a null key and checked as "< 0" by every
            // caller here.
            if (key == null) return -1;
            return Enchants.ColorOf(Enchants.EnchOf(ItemData.Of(key)));
        }
        public static int ShownColor(string key)
        {
            int c = ColorOf(key);
            return c >= 0 ? c : Default;
        }

        // Null when the colour can't be stored in the item's data.
        public static string With(string key, int color)
        {
            // The uses part of the raw data is carried over unchanged; only the colour inside the
            // enchant part is replaced.
            int raw = ItemData.Of(key);
            int ench = Enchants.WithColor(Enchants.EnchOf(raw), color);
            // A negative result from WithColor means the colour could not be stored, so no new key
            // is built.
            return ench < 0 ? null : ItemData.With(key, Enchants.Data(Enchants.UsesOf(raw), ench));
        }

        // Leather-cauldron rule: the current colour counts as one more dye of equal weight,
        // and the mean is rescaled so its brightest channel matches the mean intensity of the inputs.
        public static int Mix(int current, IEnumerable<int> dyeIndexes)
        {
            // Sums each channel and each input's brightest channel; n counts inputs, so an undyed
            // item (current < 0) adds nothing.
            int r = 0, g = 0, b = 0, intensity = 0, n = 0;
            void Add(int h)
            {
                int hr = (h >> 16) & 255, hg = (h >> 8) & 255, hb = h & 255;
                intensity += Mathf.Max(hr, Mathf.Max(hg, hb)); r += hr; g += hg; b += hb; n++;
            }
            if (current >= 0) Add(current);
            // Dye indexes outside 0–15 are clamped to the nearest end of the colour table rather
            // than failing.
            foreach (int d in dyeIndexes) Add((int)BannerDesigns.DiffuseColors[Mathf.Clamp(d, 0, 15)]);
            // No current colour and no dyes: current is returned unchanged, so -1 stays -1.
            if (n == 0) return current;
            r /= n; g /= n; b /= n;
            float meanI = intensity / (float)n;
            int max = Mathf.Max(r, Mathf.Max(g, b));
            // Example: inputs (128,64,32) and (0,0,200) average to (64,32,116); mean intensity is
            // (128+200)/2 = 164, and scaling by 164/116 gives (90,45,164). An all-black average
            // (max 0) is left as is.
            if (max > 0) { r = (int)(r * meanI / max); g = (int)(g * meanI / max); b = (int)(b * meanI / max); }
            return (r << 16) | (g << 8) | b;
        }

        // Pure pixel math: base pixels × rgb with alpha kept; visible overlay pixels stay untinted.
        public static Color32[] Tint(Color32[] basePx, Color32[] overlay, int rgb)
        {
            byte tr = (byte)((rgb >> 16) & 255), tg = (byte)((rgb >> 8) & 255), tb = (byte)(rgb & 255);
            Color32[] o = new Color32[basePx.Length];
            for (int i = 0; i < o.Length; i++)
            {
                Color32 p = basePx[i];
                // Integer multiply, then divide by 255: a base red of 200 under tint red 128
                // becomes 200*128/255 = 100. An overlay pixel wins only when the overlay reaches
                // that index and its alpha exceeds 20; otherwise the base is tinted and keeps its
                // own alpha.
                o[i] = overlay != null && i < overlay.Length && overlay[i].a > 20 ? overlay[i] : new Color32((byte)(p.r * tr / 255), (byte)(p.g * tg / 255), (byte)(p.b * tb / 255), p.a);
            }
            return o;
        }

        /// <summary>
        /// Tints the loaded base texture in place and returns it, so the caller owns it and must
        /// destroy it. The overlay is used only when its size matches the base, and it is always
        /// destroyed here. If reading the pixels throws, the base comes back untinted.
        /// </summary>
        public static Texture2D Texture(string basePath, string overlayPath, int rgb)
        {
            Texture2D src = McAssets.LoadTexture(basePath);
            if (src == null) return null;
            Texture2D over = overlayPath != null ? McAssets.LoadTexture(overlayPath) : null;
            Color32[] px;
            Color32[] overPx = null;
            try
            {
                px = src.GetPixels32();
                if (over != null && over.width == src.width && over.height == src.height) overPx = over.GetPixels32();
            }
            catch
            {
                if (over != null) UnityEngine.Object.Destroy(over);
                return src;
            }
            if (over != null) UnityEngine.Object.Destroy(over);
            src.SetPixels32(Tint(px, overPx, rgb));
            src.filterMode = FilterMode.Point; src.Apply();
            return src;
        }

        public static Color32[] ItemPixels(string type, int rgb)
        {
            Texture2D t = Texture("item/" + type, "item/" + type + "_overlay", rgb);
            if (t == null) return null;
            // Only a 16×16 result is accepted; any other size yields null, and the temporary
            // texture is destroyed either way.
            Color32[] px = t.width == 16 && t.height == 16 ? t.GetPixels32() : null;
            UnityEngine.Object.Destroy(t);
            return px;
        }

        // Inventory icon for a dyed item, cached per colour; armour goes through the trim icons.
        public static Sprite IconFor(string key)
        {
            if (key == null) return null;
            if (ItemData.TypeOf(key) == HorseKey)   // no trim layer → tint the item sprite whole
            {
                int rgb0 = ColorOf(key);
                if (rgb0 < 0) return null;
                string path = HorseKey + "/" + rgb0;
                if (icons.TryGetValue(path, out Sprite h)) return h;
                Color32[] hp = ItemPixels(HorseKey, rgb0);
                // The cache entry is written even when baking failed, storing null. The rect
                // assumes SpriteIconPx returns a 128×128 texture.
                return icons[path] = hp == null ? null : Sprite.Create(Atlas.SpriteIconPx(hp),
                    new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100);
            }
            return ArmorTrims.IconFor(key);
        }

        // Untinted items get the plain extruded atlas sprite; dyed ones a baked mesh and materials.
        public static bool ApplyModel(GrabbableObject g, bool glint)
        {
            // Only armour and horse armour resolve a key; anything else, or a non-dyeable key,
            // leaves the model untouched and returns false.
            string key = g is ArmorItem ai ? Crafting.KeyOf(ai) : g is LeatherHorseArmorItem hi ? Crafting.KeyOf(hi) : null;
            if (key == null || !Dyeable(key)) return false;
            Transform mt = g.transform.Find("model");
            MeshFilter mf = mt?.GetComponent<MeshFilter>();
            MeshRenderer mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
            // Needs a child named "model" that carries both a MeshFilter and a MeshRenderer.
            if (mr == null) return false;
            int rgb = ColorOf(key);
            string iconType = ItemData.TypeOf(key);
            // Undyed: falls back to the iron ingot tile when the atlas has no tile for this type.
            if (rgb < 0) { mf.sharedMesh = MeshBuilder.ExtrudedSprite(Atlas.Tiles.ContainsKey("item_" + iconType) ? "item_" + iconType : "item_iron_ingot"); mr.sharedMaterial = glint ? Glint.GlowMaterial : Atlas.Cutout; return true; }
            string id = iconType + "/" + rgb;
            // Rebakes when the cached mesh has been destroyed, since a destroyed Unity object
            // compares equal to null.
            if (!models.TryGetValue(id, out var mm) || mm.Item1 == null)
            {
                Color32[] px = ItemPixels(iconType, rgb);
                if (px == null) return false;
                Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                Material Copy(Material from)
                {
                    Material m = new Material(from) { name = "LMC_dyed_" + id, mainTexture = tex };
                    if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", tex);
                    // Both materials share the one texture; the emissive map is replaced only if
                    // the source material already had one.
                    if (m.HasProperty("_EmissiveColorMap") && m.GetTexture("_EmissiveColorMap") != null) m.SetTexture("_EmissiveColorMap", tex);
                    return m;
                }
                tex.SetPixels32(px); tex.Apply();
                models[id] = mm = (MeshBuilder.ExtrudedPixels(px, new Rect(0, 0, 1, 1), "LMC_dyed_" + id), Copy(Atlas.Cutout), Copy(Glint.GlowMaterial));
            }
            // The cached mesh and materials are shared by every object with this type and colour.
            mf.sharedMesh = mm.Item1; mr.sharedMaterial = glint ? mm.Item3 : mm.Item2;
            return true;
        }
        static readonly Dictionary<string, (Mesh, Material, Material)> models = new Dictionary<string, (Mesh, Material, Material)>();

        // Server: strip the colour and drop the cauldron a level.
        public static bool ServerWash(GameNetcodeStuff.PlayerControllerB p, BlockKey k, int level)
        {
            // Only cauldron levels 1–3 can wash. Nothing changes until WithColor succeeds, so a
            // failure leaves the item and the cauldron as they were.
            GrabbableObject held = p != null ? p.currentlyHeldObjectServer : null;
            if (level < 1 || level > 3 || held == null) return false;
            if (held is ArmorItem ai && ColorOf(Crafting.KeyOf(ai)) >= 0)
            {
                int e = Enchants.WithColor(ai.Ench, -1);
                if (e < 0) return false;
                ai.Ench = e;
            }
            else if (held is LeatherHorseArmorItem hi && ColorOf(Crafting.KeyOf(hi)) >= 0)
            {
                int e = Enchants.WithColor(hi.Ench, -1);
                if (e < 0) return false;
                hi.Ench = e;
            }
            else return false;
            // Syncs the item data, refreshes the model with its current glint, and only then
            // lowers the cauldron and counts the wash.
            BlockNet.ServerItemData(held);
            ApplyModel(held, Glint.Of(held));
            Composting.SetCauldron(k, level - 1);
            Washed++;
            return true;
        }
    }
}
