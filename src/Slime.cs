/*
 * Defines the Slime as a cube mob built on the magma cube behaviour, in three sizes that differ
 * only in CubeSize. Register creates the big, medium and small enemy types in turn and keeps them
 * in static fields, so Smaller can name the next size down. Each size draws its model through
 * BuildModel, scaled to its size, and all three share two cached materials.
 */
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;
using BepInEx.Configuration;
using Unity.Netcode;
using LethalLib.Modules;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace LethalMinecraft;

// Minecraft's Slime: a large cube that splits into medium slimes when it
// dies, and those into small ones.
public class SlimeAI : MagmaCubeAI
{
    public static EnemyType Big, Medium, Small;
    static Material outer, inner;

    protected override string Sound => "slime";
    protected override float ChaseSpeed => 3.6f;
    /// <summary>
    /// Worked through: CubeSize 4 deals 20, 2 deals 10, and 1 deals nothing.
    /// </summary>
    protected override int Damage => CubeSize == 4 ? 20 : (CubeSize == 2 ? 10 : 0);
    protected override EnemyType Smaller => CubeSize == 4 ? Medium : Small;
    protected override string SmallDrop => "slime_ball";
    protected override int SmallDropCount => Random.Range(0, 3);
    protected override int BigDropCount => 0; // the slime balls fall from the splits

    public static void Register()
    {
        // A rarity of zero or less registers none of the three types, so Big, Medium and Small
        // stay null.
        if (Plugin.SlimeRarity.Value <= 0) return;
        Big = MinecraftMobAI.Register<SlimeAI>("Slime", "Slime", "Splits when killed",
            Plugin.SlimeRarity.Value, 4, 2.8f, 3, 1.4f, b => BuildModel(b, 4), false,
            size: 2.8f, anywhere: true);
        MoonSpawns.Boost(Big, "March", Plugin.SlimeMarchMultiplier.Value);
        // Medium and Small are registered with a rarity of 0, unlike Big.
        Medium = MinecraftMobAI.Register<SlimeMediumAI>("SlimeMedium", "Slime", "Splits when killed",
            0, 2, 1.4f, 8, 1.4f, b => BuildModel(b, 2), false,
            size: 1.4f, anywhere: true);
        Small = MinecraftMobAI.Register<SlimeSmallAI>("SlimeSmall", "Slime", "Small",
            0, 1, 0.7f, 16, 1.4f, b => BuildModel(b, 1), false,
            size: 0.7f, anywhere: true);
    }

    // entity/slime/slime.png: the inner core, the eyes and the mouth, and a
    // translucent outer cube.
    static void BuildModel(Transform parent, int size)
    {
        // One texture pixel in model units: size 4 gives S/8, size 2 gives S/16 and size 1 gives
        // S/32.
        float grid = 1f / 16f * BlockWorld.S * size * 0.5f;
        // The materials are static, so the first model built creates them and every later slime
        // reuses them.
        if (inner == null) inner = EntityModels.Material("LMC_Slime", "entity/slime/slime", new Color(0.35f, 0.7f, 0.3f), false);
        if (outer == null)
        {
            // The outer material is switched to a transparent surface and then validated, and it
            // goes in render queue 3000.
            outer = EntityModels.Material("LMC_SlimeOuter", "entity/slime/slime",
                new Color(0.4f, 0.8f, 0.35f, 0.6f), false);
            outer.SetFloat("_AlphaCutoffEnable", 0);
            global::UnityEngine.Rendering.HighDefinition.HDMaterial.SetSurfaceType(outer, true);
            outer.SetFloat("_SurfaceType", 1);
            outer.SetFloat("_BlendMode", 0);
            global::UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(outer);
            outer.renderQueue = 3000;
        }
        EntityModels.Part(parent, "Core", new Vector3(0, 4, 0), new Vector3(6, 6, 6), 0, 16, grid, inner, 19, 1f);
        EntityModels.Part(parent, "EyeR", new Vector3(-2.25f, 5, 2.5f), new Vector3(2, 2, 2), 32, 0, grid, inner, 19, 1f);
        EntityModels.Part(parent, "EyeL", new Vector3(2.25f, 5, 2.5f), new Vector3(2, 2, 2), 32, 4, grid, inner, 19, 1f);
        EntityModels.Part(parent, "Mouth", new Vector3(0.5f, 2.5f, 3), new Vector3(1, 1, 1), 32, 8, grid, inner, 19, 1f);
        // The 8-unit outer cube shares the core's centre and encloses the 6-unit core.
        EntityModels.Part(parent, "Outer", new Vector3(0, 4, 0), new Vector3(8, 8, 8), 0, 0, grid, outer, 19, 1f);
    }
}

public class SlimeMediumAI : SlimeAI
{
    protected override int CubeSize => 2;
}

public class SlimeSmallAI : SlimeAI
{
    /// <summary>
    /// With CubeSize 1, Damage comes out as 0 and Smaller resolves to Small.
    /// </summary>
    protected override int CubeSize => 1;
}
