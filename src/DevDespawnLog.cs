/*
 * Harmony prefix on NetworkObject.Despawn that, in dev mode, logs the item name, id, scrap flag
 * and a stack trace for each grabbable object despawned within 15 seconds of LevelLoadedAt.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace LethalMinecraft
{
    /// <summary>[DevMode] Log a stack trace for any item despawned within 15 s of level load.</summary>
    [HarmonyPatch(typeof(NetworkObject), nameof(NetworkObject.Despawn))]
    internal static class DevDespawnLog
    {
        /// <summary>
        /// At -100 the check never passes until a level load sets it.
        /// </summary>
        public static float LevelLoadedAt = -100;
        private static void Prefix(NetworkObject __instance)
        {
            if (!Plugin.DevMode.Value || Time.time - LevelLoadedAt > 15f) return;
            var g = __instance.GetComponent<GrabbableObject>();
            if (g == null) return;
            Plugin.Log.LogWarning($"[dev] despawn {g.itemProperties?.itemName} id {__instance.NetworkObjectId} scrap={g.itemProperties?.isScrap}\n{Environment.StackTrace}");
        }
    }
}
