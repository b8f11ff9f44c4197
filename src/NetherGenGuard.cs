/*
 * Runs a Nether generation step with the LethalLevelLoader dungeon-generator prefix switched off,
 * then puts back any EntranceTeleport entranceId the step changed. Run applies the Harmony patch
 * once and snapshots the entrances. It raises Generating for the patched prefix to read, and
 * restores the ids in finally, so they come back even if generate throws.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Держит входы целыми, пока генерируется Незер: на это время пропускает подготовку
    /// подземелья LethalLevelLoader, а после возвращает входам прежние entranceId,
    /// если генерация их сдвинула.
    /// </summary>
    public static class NetherGenGuard
    {
        /// <summary>
        /// Read by SkipWhileNether; true only while Run's generate call is executing.
        /// </summary>
        public static bool Generating;
        public static int Restored;
        public static int SkippedLll;
        static bool patched;

        static void PatchLll()
        {
            if (patched) return;
            // Set before the lookup, so a LethalLevelLoader method that is not found is never
            // searched for again.
            patched = true;
            var m = HarmonyLib.AccessTools.Method("LethalLevelLoader.Patches:DungeonGeneratorGenerate_Prefix");
            if (m == null) return;
            new HarmonyLib.Harmony("belnolor.lethalcraft.nethergen").Patch(m,
                prefix: new HarmonyLib.HarmonyMethod(typeof(NetherGenGuard), "SkipWhileNether"));
            Plugin.Log.LogInfo("LethalLevelLoader found: its dungeon preparation is skipped while the Nether generates");
        }
        static bool SkipWhileNether()
        {
            if (!Generating) return true;
            SkippedLll++;
            // A Harmony prefix that returns false skips the method it patches, here the
            // LethalLevelLoader prefix itself.
            return false;
        }

        public static void Run(System.Action generate)
        {
            PatchLll();
            var ent = new List<(EntranceTeleport e, int id)>();
            foreach (var e in Object.FindObjectsOfType<EntranceTeleport>())
                ent.Add((e, e.entranceId));
            Generating = true;
            try { generate(); }
            finally
            {
                Generating = false;
                foreach (var p in ent)
                {
                    var e = p.e;
                    // Destroyed entrances compare equal to null in Unity; entrances whose ids did
                    // not change are left alone and not counted.
                    if (e == null || e.entranceId == p.id) continue;
                    e.entranceId = p.id;
                    e.exitScript = null;
                    Restored++;
                }
            }
        }

        public static string Describe()
            => "skippedLll=" + SkippedLll + " restored=" + Restored + " lllPatched=" + patched;
    }
}
