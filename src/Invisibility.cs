using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Invisible players: some mobs can't target them at all, others only within a range set by
    /// the armor pieces worn. Other clients hide the invisible players' bodies and name tags.</summary>
    [HarmonyPatch]
    public static class Invisibility
    {
        public static int Fooled;
        /// <summary>
        /// Keyed by actualClientId.
        /// </summary>
        private static readonly HashSet<ulong> invisible = new HashSet<ulong>();
        public static bool Of(PlayerControllerB p) => p != null && invisible.Contains(p.actualClientId);
        /// <summary>
        /// Adding or removing twice changes nothing.
        /// </summary>
        public static void Set(ulong client, bool on) { if (on) invisible.Add(client); else invisible.Remove(client); }
        public static void Reset() => invisible.Clear();

        /// <summary>The range within which partly fooled mobs still see an invisible player: 35 times the
        /// share of the four armor slots filled, at least a tenth of it.</summary>
        public static float SeenWithin(PlayerControllerB p)
        {
            // Anything other than a string[] counts as no armor.
            int filled = Armor.Of(p.actualClientId) is string[] worn ? System.Linq.Enumerable.Count(worn, k => k != null) : 0;
            // With 0 pieces the range is 3.5 units, with 2 it is 17.5, and with 4 it is 35.
            return 35f * Mathf.Max(filled / 4f, 0.1f);
        }

        private enum Kind { Sees, Partly, Fooled }

        /// <summary>Forest giants are always fooled; spiders, masked players, creepers and the mod's own mobs
        /// are fooled beyond the armor range; all others still see the player.</summary>
        private static Kind KindOf(EnemyAI e)
        {
            if (e is ForestGiantAI) return Kind.Fooled;
            if (e is SandSpiderAI || e is MaskedPlayerEnemy || e is CreeperAI || e is MinecraftMobAI) return Kind.Partly;
            return Kind.Sees;
        }

        public static bool HiddenFrom(EnemyAI e, PlayerControllerB p)
        {
            if (e == null || !Of(p)) return false;
            switch (KindOf(e))
            {
                case Kind.Sees: return false;
                // This compares raw world distance, not blocks.
                case Kind.Partly: return Vector3.Distance(e.transform.position, p.transform.position) > SeenWithin(p);
                default: return true;
            }
        }

        /// <summary>
        /// Returning false skips the original with the result set to false. Returning true leaves
        /// visible players to the original check.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "PlayerIsTargetable")]
        [HarmonyPrefix]
        private static bool Targetable(EnemyAI __instance, PlayerControllerB playerScript, ref bool __result)
        {
            if (!HiddenFrom(__instance, playerScript)) return true;
            __result = false;
            // This counts each refused check, not each mob.
            Fooled++;
            return false;
        }

        /// <summary>Hides the models and name tags of the other players who are invisible and alive, and
        /// shows them again otherwise.</summary>
        public static void UpdateBodies()
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            if (round == null) return;
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                // The local player's own body is never hidden here.
                if (p == null || p == local) continue;
                // Dead invisible players are shown again.
                bool hidden = Of(p) && !p.isPlayerDead;
                Renderer[] rs = new[] { p.thisPlayerModel, p.thisPlayerModelLOD1, p.thisPlayerModelLOD2 };
                // Renderers and name tags are only written when their state differs.
                foreach (Renderer r in rs) if (r != null && r.enabled == hidden) r.enabled = !hidden;
                if (p.usernameCanvas != null && p.usernameCanvas.gameObject.activeSelf == hidden)
                    p.usernameCanvas.gameObject.SetActive(!hidden);
            }
        }

    }
}
