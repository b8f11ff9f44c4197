using UnityEngine;

namespace LethalMinecraft
{
    public static class Patches
    {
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
