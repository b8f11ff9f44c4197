using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    [HarmonyPatch]
    public static class Patches
    {
        static float looted = -100f;

        /// <summary>Host: the mod's loot (a resin pile, trim templates, a name tag) joins the level's scrap spots once per landing.</summary>
        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc"), HarmonyPostfix]
        static void SpawnLoot()
        {
            if (!BlockNet.IsServer || TerrainCarver.AtCompany || !Landing.Once(ref looted)) return;
            Resin.ServerSpawnLoot();
            ArmorTrims.ServerSpawnLoot();
            NameTags.ServerSpawnLoot();
        }

        /// <summary>
        /// The crew is fired: the ship's blocks go on every peer, and the host lets its animals go
        /// and saves the empty ship.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "ResetShip"), HarmonyPostfix]
        static void Fired()
        {
            BlockWorld.Instance?.ClearFrame(1);
            if (!BlockNet.IsServer) return;
            ShipMobs.ServerFired();
            ShipPersistence.Save();
        }

        /// <summary>DevDespawnLog's window opens as each level is ready.</summary>
        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc"), HarmonyPostfix]
        static void LevelLoaded() => DevDespawnLog.LevelLoadedAt = Time.time;

        /// <summary>
        /// Creates the runtime once the game's session is up with a local player, and removes it
        /// when the session is gone, so the next session gets a fresh one.
        /// </summary>
        public static void EnsureRuntime()
        {
            var round = StartOfRound.Instance;
            bool up = round != null && GameNetworkManager.Instance != null
                && GameNetworkManager.Instance.localPlayerController != null;
            if (!up)
            {
                if (Runtime.Instance != null) Object.Destroy(Runtime.Instance.gameObject);
                return;
            }
            if (Runtime.Instance != null) return;
            var go = new GameObject("LMC_Runtime");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Runtime>();
        }
    }
}
