using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
namespace LethalMinecraft;
// Dev log for item despawns: in [dev] mode a NetworkObject.Despawn of an item is
// logged with its stack, so a vanished item's cause can be traced.
[HarmonyPatch(typeof(NetworkObject), "Despawn")]
internal static class DevDespawnLog
{
    // Only despawns within the first 15 seconds after this time are logged.
    public static float LevelLoadedAt = -100f;
    static void Prefix(NetworkObject __instance)
    {
        // The default -100 keeps the 15 s window closed until a load time is set.
        if (!Plugin.DevMode.Value || Time.time - LevelLoadedAt > 15f)
            return;
        // Only despawns of grabbable items are logged.
        var go = __instance.GetComponent<GrabbableObject>();
        if (go == null)
            return;
        Plugin.Log.LogWarning($"[dev] despawn {go.itemProperties?.itemName} id {__instance.NetworkObjectId} scrap={go.itemProperties?.isScrap}\n{System.Environment.StackTrace}");
    }
}
