/*
 * Holds the client ids set to creative in a single set, and any id not in it counts as survival.
 * Set adds or removes an id, ServerForget removes one, and Reset empties the set.
 */
using System.Collections.Generic;
using GameNetcodeStuff;

namespace LethalMinecraft
{
    /// <summary>Each player's game mode: survival unless set to creative.</summary>
    public static class GameModes
    {
        private static readonly HashSet<ulong> creative = new HashSet<ulong>();

        public static bool IsCreative(ulong clientId) => creative.Contains(clientId);

        /// <summary>
        /// A null player is never creative.
        /// </summary>
        public static bool IsCreative(PlayerControllerB p) => p != null && IsCreative(p.actualClientId);

        public static bool LocalCreative => IsCreative(GameNetworkManager.Instance?.localPlayerController);

        public static void Set(ulong clientId, bool on)
        {
            if (on) creative.Add(clientId); else creative.Remove(clientId);
        }

        public static void ServerForget(ulong clientId) => creative.Remove(clientId);

        public static void Reset() => creative.Clear();
    }
}
