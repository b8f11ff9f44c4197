/*
 * Harmony prefixes log deaths and damage for the local owner's player and log ship departures, but
 * only while dev mode is on. The player prefixes return false when the shared God flag is set,
 * which makes Harmony skip the original kill or damage. The ship-leave prefix logs the time of
 * day, the dead and living player state, and a stack trace.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>DevMode: logs every player death and damage with its cause and
/// position (deaths with a stack trace). [god] skips kills + damage.</summary>
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class DevDeathLog
{
    /// <summary>
    /// Read by both player prefixes. When true, they return false and the original method does not
    /// run.
    /// </summary>
    public static bool God;

    [HarmonyPatch("KillPlayer")]
    [HarmonyPrefix]
    private static bool Kill(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
    {
        // Non-dev runs and non-owned players return true, so the original always runs for them and
        // God has no effect there.
        if (!Plugin.DevMode.Value || !__instance.IsOwner)
        {
            return true;
        }

        Plugin.Log.LogWarning(
            $"[dev] KillPlayer cause={causeOfDeath} pos={__instance.transform.position} god={God}\n"
            + System.Environment.StackTrace);
        return !God;
    }

    // The end of a run: which path takes you off the planet?
    [HarmonyPatch(typeof(StartOfRound), nameof(global::StartOfRound.ShipLeave))]
    [HarmonyPrefix]
    private static void Leaving(StartOfRound __instance)
    {
        if (!Plugin.DevMode.Value)
        {
            return;
        }

        // If the TimeOfDay instance is null, the log shows a time of -1.
        var t = TimeOfDay.Instance;
        Plugin.Log.LogWarning(
            $"[dev] ShipLeave: time={(t != null ? t.normalizedTimeOfDay : -1f):F3} "
            + $"allDead={__instance.allPlayersDead} living={__instance.livingPlayers}\n"
            + System.Environment.StackTrace);
    }

    /// <summary>
    /// Unlike the kill prefix, this one logs at info level and without a stack trace.
    /// </summary>
    [HarmonyPatch("DamagePlayer")]
    [HarmonyPrefix]
    private static bool Damage(PlayerControllerB __instance, int damageNumber, CauseOfDeath causeOfDeath,
        bool fallDamage)
    {
        if (!Plugin.DevMode.Value || !__instance.IsOwner)
        {
            return true;
        }

        Plugin.Log.LogInfo(
            $"[dev] DamagePlayer {damageNumber} cause={causeOfDeath} fall={fallDamage} "
            + $"pos={__instance.transform.position}");
        return !God;
    }
}
