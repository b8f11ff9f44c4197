// Stand-in for the High Definition Render Pipeline and the core render pipeline types (UnityEngine.Rendering, UnityEngine.Rendering.HighDefinition, UnityEditor.Rendering.HighDefinition).
using UnityEngine;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    // Material helpers: they set the material properties of the same names.
    public static class HDMaterial
    {
        /// <summary>
        /// Empty in this stub, so no shader keywords or passes are set up from the material's
        /// properties, unlike HDRP, where this call does that setup.
        /// </summary>
        public static void ValidateMaterial(Material material) { }
        public static void SetEmissiveColor(Material material, Color value) => material.SetColor("_EmissiveColor", value);
        public static void SetUseEmissiveIntensity(Material material, bool value) => material.SetFloat("_UseEmissiveIntensity", value ? 1f : 0f);
        public static void SetEmissiveIntensity(Material material, float intensity, UnityEditor.Rendering.HighDefinition.EmissiveIntensityUnit unit)
        {
            material.SetFloat("_EmissiveIntensity", intensity);
            material.SetFloat("_EmissiveIntensityUnit", (float)unit);
        }
        public static void SetSurfaceType(Material material, bool transparent) => material.SetFloat("_SurfaceType", transparent ? 1f : 0f);
    }
    public class HDAdditionalLightData : MonoBehaviour
    {
        public bool affectsVolumetric { get; set; } = true;
        public bool shadowsEnabled { get; set; }
        public void EnableShadows(bool enabled) => shadowsEnabled = enabled;
    }
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public bool hasPersistentHistory;
        public LayerMask volumeLayerMask = 1;
        public Transform volumeAnchorOverride;
    }
}

namespace UnityEditor.Rendering.HighDefinition
{
    public enum EmissiveIntensityUnit { Nits = 0, EV100 = 1 }
}
