/*
 * Small static helpers: one clears hide flags across an object hierarchy, the other sets and
 * checks the local holder's equippedUsableItemQE state and throw readiness.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    public static class SpawnFix
    {
        public static void Clear(GameObject go)
        {
            // The true argument includes inactive children, and the results include the root
            // itself, so every object in the hierarchy is reset.
            foreach (Transform child in go.GetComponentsInChildren<Transform>(true))
                child.gameObject.hideFlags = HideFlags.None;
        }
    }

    public static class QKey
    {
        public static void InHand(GrabbableObject g, bool held)
        {
            // Only the owning client changes the flag, and only when the holder is the local
            // player.
            if (g.IsOwner && g.playerHeldBy != null)
            {
                if (g.playerHeldBy == GameNetworkManager.Instance?.localPlayerController)
                    g.playerHeldBy.equippedUsableItemQE = held;
            }
        }

        /// <summary>
        /// False while no player holds it, it is not the holder's current item, a grab animation
        /// plays or any slot screen is open.
        /// </summary>
        public static bool CanThrow(GrabbableObject g) => g.IsOwner &&
            g.playerHeldBy != null && g.playerHeldBy.currentlyHeldObjectServer == g
                && !g.playerHeldBy.isGrabbingObjectAnimation && !SlotScreen.AnyOpen;
    }
}
