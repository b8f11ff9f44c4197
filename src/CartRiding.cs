/*
 * Keeps the local player seated in a minecart and turns their movement input into push requests.
 * Cart holds the ride state: the LateUpdate postfix pins the player just above the cart each
 * frame, while the prefixes block jumping and turn crouching into a BlockNet request. GetOut
 * clears that state and drops the player beside the cart.
 */
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;

namespace LethalMinecraft
{
    /// Minecarts: you ride in one, moving pushes it the way you look, crouching gets you out.
    [HarmonyPatch]
    public static class CartRiding
    {
        /// The cart the local player rides in.
        public static MinecartAI Cart;

        private static UnityEngine.InputSystem.InputAction move;

        public static void GetOut()
        {
            PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
            MinecartAI cart = Cart;
            // Cart is cleared before the player check, so the ride ends even without a local
            // player; the local copy still gives the drop spot.
            Cart = null;
            if (p == null) return;
            p.disableMoveInput = false;
            // Drops the player 1.2 units to the cart's right and 0.3 up, beside it rather than
            // inside.
            if (cart != null) p.TeleportPlayer(cart.transform.position + cart.transform.right * 1.2f + Vector3.up * 0.3f);
        }

        /// Crouching asks to get out of the cart
        [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed"), HarmonyPrefix]
        static bool CrouchOut(PlayerControllerB __instance)
        {
            if (Cart == null || __instance != GameNetworkManager.Instance?.localPlayerController) return true;
            BlockNet.RequestAnimal(Cart.NetworkObjectId);
            // Returning false skips the game's own crouch.
            return false;
        }

        /// No jumping while riding
        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed"), HarmonyPrefix]
        static bool NoJump(PlayerControllerB __instance)
            => Cart == null || __instance != GameNetworkManager.Instance?.localPlayerController;

        /// LateUpdate so nothing puts them back after, the cart moves them instead of the walking
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
        static void Sit(PlayerControllerB __instance)
        {
            PlayerControllerB p = __instance;
            MinecartAI cart = Cart;
            if (cart == null || p != GameNetworkManager.Instance?.localPlayerController) return;
            // A dead cart or a dead rider ends the ride here.
            if (cart.isEnemyDead || p.isPlayerDead) { GetOut(); return; }
            p.disableMoveInput = true;
            p.transform.position = cart.transform.position + Vector3.up * 0.25f;
            p.fallValue = 0; p.fallValueUncapped = 0;
            // The Move action is looked up once and cached; if the lookup throws, input reads as
            // zero and the lookup is tried again next frame.
            if (move == null) try { move = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move"); } catch { }
            Vector2 v = move != null ? move.ReadValue<Vector2>() : Vector2.zero;

            if (v.sqrMagnitude > 0.1f && Time.time >= nextPush
                && !p.inSpecialMenu && !p.isTypingChat)
            {
                // Pushes are limited to one every 0.1 seconds.
                nextPush = Time.time + 0.1f;
                Transform cam = p.gameplayCamera.transform;
                // Camera axes are flattened onto the ground, so looking up or down doesn't tilt
                // the push; input (0,1) pushes along flat forward.
                Vector3 d = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized
                          * v.y + Vector3.ProjectOnPlane(cam.right, Vector3.up).normalized * v.x;
                BlockNet.RequestCartPush(cart.NetworkObjectId, d);
            }
        }
        /// <summary>
        /// Starts at 0, so the first push goes through at once.
        /// </summary>
        static float nextPush;
    }
}
