using HarmonyLib;

namespace LethalMinecraft;

/// <summary>Dev mode only: every generated floor is this interior, so an
/// overhauled shape can be played through without RNG. Negative = off.</summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
internal static class DevInterior
{
    public static int Force = -1;

    private static IntWithRarity[] saved;

    private static void Prefix(RoundManager __instance)
    {
        // Cleared first so the postfix never restores a list left over from an earlier call.
        saved = null;
        if (Force < 0 || !Plugin.DevMode.Value || __instance.currentLevel == null)
        {
            return;
        }

        saved = __instance.currentLevel.dungeonFlowTypes;
        // A single entry with rarity 1 leaves Force as the only interior that can be picked.
        __instance.currentLevel.dungeonFlowTypes = new[] { new IntWithRarity(Force, 1, null) };
    }

    private static void Postfix(RoundManager __instance)
    {
        if (saved != null && __instance.currentLevel != null)
        {
            __instance.currentLevel.dungeonFlowTypes = saved;
        }

        saved = null;
    }
}
