using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// <summary>
    /// When a client is handed the AI of a mob that is off the nav mesh, it only takes over the
    /// AI and keeps the agent disabled instead of running the base method, so the agent doesn't
    /// pull the body back onto the mesh.
    /// </summary>
    [HarmonyPatch]
    static class OffMeshAgents
    {
        /// <summary>
        /// Counts the times the base method was skipped.
        /// </summary>
        public static int Kept;
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetClientCalculatingAI))]
        [HarmonyPrefix]
        static bool Prefix(EnemyAI __instance, bool enable)
        {
            if (!enable) return true;            // handing AI BACK to the client runs normally, so the real method can do it
            // Any other mob, or one still on the mesh, runs the base method.
            if (__instance is not MinecraftMobAI m || !m.OffNavMesh) return true;
            __instance.isClientCalculatingAI = true;
            // The agent is disabled here because the base method is skipped.
            if (__instance.agent != null && __instance.agent.enabled) __instance.agent.enabled = false;
            Kept++;
            return false;
        }
    }
}
