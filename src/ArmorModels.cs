using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LethalMinecraft
{
    /// <summary>Worn-armour skins for the mob models, and the faint self-light the models carry.</summary>
    public static class ArmorModels
    {
        /// <summary>Emission (EV100) that keeps models readable in the unlit facility.</summary>
        public const float AmbientEV = 4f;

        private static readonly Dictionary<(string, int, int, int, bool, int), Material> mats =
            new Dictionary<(string, int, int, int, bool, int), Material>();

        // Plain colours for a missing sheet.
        private static readonly Dictionary<string, Color> fallback = new Dictionary<string, Color>
        {
            ["leather"] = new Color(0.63f, 0.4f, 0.25f), ["copper"] = new Color(0.75f, 0.45f, 0.3f),
            ["golden"] = new Color(0.95f, 0.8f, 0.25f), ["chainmail"] = new Color(0.55f, 0.55f, 0.58f),
            ["iron"] = new Color(0.8f, 0.8f, 0.8f), ["diamond"] = new Color(0.4f, 0.85f, 0.85f),
            ["netherite"] = new Color(0.3f, 0.28f, 0.3f),
        };

        /// <summary>
        /// The sheet of one armour material: layer 2 is the leggings sheet, 1 the rest; a trim
        /// (pattern, trim material, both 0 for none) laid on; glint makes it shimmer; color is the
        /// leather dye (-1 undyed).
        /// </summary>
        public static Material MaterialFor(string material, int layer, int pattern, int trimMaterial, bool glint, int color)
        {
            var key = (material, layer, pattern, trimMaterial, glint, color);
            if (mats.TryGetValue(key, out var ready) && ready != null) return ready;
            string sheet = "entity/equipment/" + (layer == 2 ? "humanoid_leggings/" : "humanoid/") + (material == "golden" ? "gold" : material);
            Texture2D tex = color >= 0 ? LeatherDye.Texture(sheet, sheet + "_overlay", color) : McAssets.LoadTexture(sheet);
            var trimmed = ArmorTrims.OnArmor(tex, material, layer, pattern, trimMaterial);
            if (trimmed != null) { Object.Destroy(tex); tex = trimmed; }
            Color plain = color >= 0 ? new Color((color >> 16 & 255) / 255f, (color >> 8 & 255) / 255f, (color & 255) / 255f)
                : fallback.TryGetValue(material, out var c) ? c : Color.gray;
            var m = EntityModels.Material("LMC_Armor_" + material + "_" + layer, tex, plain);
            if (glint) HDMaterial.SetEmissiveColor(m, Glint.Tint);
            return mats[key] = m;
        }
    }
}
