/*
 * Scales explosion damage to the local player by distance and line of sight, and while Ours is set
 * it stops the game's own KillPlayer and DamagePlayer for the owning player. Apply measures
 * distance in block units and counts open rays to three body heights.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
namespace LethalMinecraft;
[HarmonyPatch] public static class BlastDamage {
    public static bool Ours; public static int LastDamage = -1; public static float LastDistance = -1;
    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer"), HarmonyPrefix, HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool NoGameKill(PlayerControllerB __instance) => !Ours || !__instance.IsOwner;
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer"), HarmonyPrefix, HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool NoGameDamage(PlayerControllerB __instance) => !Ours || !__instance.IsOwner;
    public static void Apply(Vector3 center, float power) {
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || player.isPlayerDead || !player.isPlayerControlled || power <= 0) return;
        float S = BlockWorld.S;
        Vector3 torso = player.transform.position; float dist = Vector3.Distance(center, torso + Vector3.up * (.5f * S)) / S; LastDistance = dist;
        float R = 2f * power; if (dist >= R) { LastDamage = 0; return; }
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault & ~(1 << 3); int open = 0;
        // Each unblocked ray to the feet, torso or head height adds a third to the damage factor.
        foreach (float h in new[] { .15f, .5f * S, 1.6f }) if (!Physics.Linecast(center, torso + Vector3.up * h, mask, QueryTriggerInteraction.Ignore)) open++;
        float f = (1 - dist / R) * (open / 3f);
        if (f <= 0) { LastDamage = 0; return; }
        // Example: power 4 gives R 8; at distance 4 with all three rays open, f is 0.5 and damage
        // is round(((0.25+0.5)/2*7*8+1)*5) = 110.
        int dmg = Mathf.RoundToInt(((f * f + f) / 2f * 7f * R + 1f) * 5f);
        LastDamage = dmg;
        player.DamagePlayer(dmg, true, true, CauseOfDeath.Blast, 0, false, (torso - center).normalized * 10f);
    }
}
