using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>DevMode: logs every AudioSource one-shot/clip play with the
/// clip and host object, to pin down which generated sound belongs to
/// which in-game sound.</summary>
[HarmonyPatch]
internal static class DevSoundLog
{
    public static bool On;

    /// <summary>
    /// Only the (clip, volume) overload is hooked; the single-argument PlayOneShot is not logged.
    /// </summary>
    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), typeof(AudioClip), typeof(float))]
    [HarmonyPostfix]
    private static void Played(AudioSource __instance, AudioClip clip)
    {
        if (On && clip != null)
        {
            Plugin.Log.LogInfo($"[dev] sound {clip.name} on {__instance.gameObject.name}");
        }
    }

    /// <summary>
    /// The empty type array picks the parameterless Play overload, not Play(ulong).
    /// </summary>
    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.Play), new System.Type[] { })]
    [HarmonyPostfix]
    private static void PlayedClip(AudioSource __instance)
    {
        if (On && __instance.clip != null)
        {
            Plugin.Log.LogInfo($"[dev] sound {__instance.clip.name} on {__instance.gameObject.name} (play)");
        }
    }
}
