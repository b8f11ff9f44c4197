using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;

namespace LethalMinecraft;

/// <summary>
/// A tamed cat near its owner may leave a small gift shortly after landing:
/// rabbit hide or foot, raw chicken, a feather, rotten flesh, string or,
/// rarely, phantom membrane.
/// </summary>
[HarmonyPatch]
public static class CatGifts
{
    // item key and weight
    static readonly (string, int)[] Table =
    {
        ("rabbit_hide", 10), ("rabbit_foot", 10),
        ("raw_chicken", 10), ("feather", 10), ("rotten_flesh", 10),
        ("string", 10),
        ("phantom_membrane", 2),
    };

    static float landed = -100f;

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
    [HarmonyPostfix]
    static void Landed(RoundManager __instance)
    {
        // Server only, and only when cats are registered.
        if (CatAI.Type == null || !BlockNet.IsServer || !Landing.Once(ref landed)) return;
        __instance.StartCoroutine(Later());
    }

    static IEnumerator Later()
    {
        // Gifts come 20 seconds after the level finishes generating.
        yield return new WaitForSeconds(20f);
        ServerGive();
    }

    /// <summary>
    /// A negative value keeps the default 70%. Values from 0 to 1 replace it.
    /// </summary>
    public static float DevChance = -1f;

    /// <summary>Gives each tamed cat near its owner a chance to drop a gift. Returns how many were given.</summary>
    public static int ServerGive()
    {
        int n = 0;
        if (RoundManager.Instance == null) return 0;
        // Iterates a copy of the spawned list.
        foreach (var o in RoundManager.Instance.SpawnedEnemies.ToList())
        {
            if (o is not CatAI c || c.isEnemyDead || !c.Tamed) continue;
            var p = c.OwnerPlayer;
            if (p == null || p.isPlayerDead || Vector3.Distance(p.transform.position, c.transform.position) > 16f * BlockWorld.S) continue;
            // 70% chance unless overridden
            if (Random.value >= (DevChance >= 0 ? DevChance : 0.7f)) continue;
            int sum = Table.Sum(t => t.Item2);
            // Weights sum to 62. Each common item has a 10/62 (about 16%) chance and phantom
            // membrane 2/62 (about 3%). The roll is below the sum, so the loop always picks.
            int roll = Random.Range(0, sum);
            var pick = Table[0];
            foreach (var t in Table)
            {
                roll -= t.Item2;
                if (roll < 0) { pick = t; break; }
            }
            // The gift is dropped 0.6 in front of the cat and 0.3 up.
            ModItems.ServerSpawnPlainKeyedOrStack(pick.Item1, c.transform.position + c.transform.forward * 0.6f + Vector3.up * 0.3f);
            CatAI.Gifts++; n++;
            Plugin.Log.LogInfo($"[cat] a morning gift: {pick.Item1}");
        }
        return n;
    }
}
