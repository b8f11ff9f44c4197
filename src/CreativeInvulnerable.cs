/*
 * Harmony patches on the player's own instance keep a creative player from taking damage or dying,
 * except for certain deaths with no body, and let the server drop a leaving client's per-client
 * state.
 */
using HarmonyLib;
using Unity.Netcode;
using Unity.Netcode.Components;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft;
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class CreativeInvulnerable
{
    /// <summary>
    /// Returning false from a prefix skips the original method.
    /// </summary>
    [HarmonyPatch("DamagePlayer")]
    [HarmonyPrefix]
    static bool Damage(PlayerControllerB __instance) =>
        !__instance.IsOwner || !GameModes.IsCreative(__instance);

    /// <summary>
    /// Creative death still goes through without a body below y = -300 by gravity or unknown cause,
    /// or by unknown cause inside the factory.
    /// </summary>
    [HarmonyPatch("KillPlayer")]
    [HarmonyPrefix]
    static bool Kill(PlayerControllerB __instance, bool spawnBody, CauseOfDeath causeOfDeath) =>
        !__instance.IsOwner || !GameModes.IsCreative(__instance)
        || (!spawnBody && (causeOfDeath == CauseOfDeath.Gravity || causeOfDeath == CauseOfDeath.Unknown)
                       && __instance.transform.position.y < -300f)
        || (!spawnBody && causeOfDeath == CauseOfDeath.Unknown && __instance.isInsideFactory);

    [HarmonyPatch(typeof(StartOfRound), "OnClientDisconnect")]
    [HarmonyPostfix]
    static void Left(ulong clientId)
    {
        // Only the server clears the leaving client's mode, armor and storage entries.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            GameModes.ServerForget(clientId);
            Armor.ServerForget(clientId);
            Storage.ServerForget(clientId);
        }
    }
}
