using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEditor.Rendering.HighDefinition;

namespace LethalMinecraft
{
    /// <summary>The enchantment shimmer: enchanted items show their sprite with a violet glow.</summary>
    public static class Glint
    {
        public static readonly Color Tint = new Color(0.55f, 0.3f, 1f);
        private static Material glow;

        /// <summary>The atlas cutout material glowing violet.</summary>
        public static Material GlowMaterial
        {
            get
            {
                if (glow != null) return glow;
                glow = new Material(Atlas.Cutout) { name = "LMC_Glint" };
                glow.SetTexture("_EmissiveColorMap", Atlas.Texture);
                HDMaterial.SetUseEmissiveIntensity(glow, true);
                HDMaterial.SetEmissiveColor(glow, Tint);
                HDMaterial.SetEmissiveIntensity(glow, ArmorModels.AmbientEV + 7f, EmissiveIntensityUnit.EV100);
                HDMaterial.ValidateMaterial(glow);
                return glow;
            }
        }

        /// <summary>Whether the item carries any enchantment.</summary>
        public static bool Of(GrabbableObject g) => g is ToolItem t ? Enchants.Any(t.Ench)
            : g is ArmorItem a ? Enchants.Any(a.Ench)
            : g is LeatherHorseArmorItem h && Enchants.Any(h.Ench);

        /// <summary>Shows the item's sprite model with or without the glint, as its enchantments say.</summary>
        public static void ApplyModel(GrabbableObject g)
        {
            if (g == null) return;
            bool glint = Of(g);
            // Dyed pieces have their own baked model and materials.
            if (LeatherDye.ApplyModel(g, glint)) return;
            var mr = g.transform.Find("model")?.GetComponent<MeshRenderer>();
            if (mr != null) mr.sharedMaterial = glint ? GlowMaterial : Atlas.Cutout;
        }
    }
}
