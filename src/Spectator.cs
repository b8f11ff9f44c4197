/*
 * Turns chosen players into spectators: the server builds a set of client ids and sends all of it,
 * and each client replaces its copy in Receive. Harmony prefixes on the player's Update let the
 * local spectator fly with collision off, and other prefixes skip jump, crouch, item and interact
 * input for the local spectator. Spectators also skip damage and death on their owning client and
 * are never targetable by enemies. Each client's LateUpdate postfix hides the bodies and name tags
 * of other living spectators and shows them again once they stop.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalMinecraft
{
    // Noclip drops the local spectator's own body onto a physics layer that ignores everything,
    // which removes its collision both ways (it bumps nothing and nothing bumps it). Fly then
    // drives the player through the game's movement code via fallValue and externalForces.
    [HarmonyLib.HarmonyPatch]
    public static class Spectator
    {
        /// <summary>
        /// Horizontal fly speed added to externalForces; FastSpeed replaces it while Sprint is
        /// held.
        /// </summary>
        public const float Speed = 9f;
        public const float FastSpeed = 20f;
        /// <summary>
        /// The fallValue while climbing or descending; Space gives +8, Ctrl gives -8, and both
        /// together cancel to 0.
        /// </summary>
        public const float Vertical = 8f;

        /// <summary>
        /// Client ids of the current spectators; on clients it is replaced as a whole by Receive.
        /// </summary>
        private static readonly HashSet<ulong> spectators = new HashSet<ulong>();

        /// <summary>
        /// Input actions cached by FindActions; each may stay null if lookup fails, so every use
        /// checks it first.
        /// </summary>
        private static InputAction jump, crouch, sprint;
        /// <summary>
        /// noclip records whether the body is on the noclip layer. layerSet makes the 32
        /// IgnoreLayerCollision calls run only once.
        /// </summary>
        private static bool noclip, layerSet;
        private const int NoclipLayer = 31;

        public static bool Is(ulong clientId)
        {
            return spectators.Contains(clientId);
        }

        public static bool Is(PlayerControllerB p)
        {
            // A null player counts as not spectating, so patches can pass whatever the game hands
            // them.
            return p != null && spectators.Contains(p.actualClientId);
        }

        // Whether the local client is spectating.
        public static bool Local
        {
            get
            {
                return NetworkManager.Singleton != null
                    && spectators.Contains(NetworkManager.Singleton.LocalClientId);
            }
        }

        public static IEnumerable<ulong> All { get { return spectators; } }

        public static void Reset()
        {
            spectators.Clear();
        }

        // Sends the whole updated set rather than a single change.
        public static void ServerSet(ulong clientId, bool on)
        {
            // The current set is copied, so the local set stays as it is until the server's
            // broadcast comes back through Receive.
            var next = new HashSet<ulong>(spectators);
            if (on) next.Add(clientId);
            else next.Remove(clientId);
            BlockNet.ServerSpectators(next);
        }

        public static void Receive(IEnumerable<ulong> ids)
        {
            spectators.Clear();
            foreach (var id in ids) spectators.Add(id);
        }

        private static PlayerControllerB LocalPlayer
        {
            get
            {
                return GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController
                    : null;
            }
        }

        // Resolved once, lazily.
        private static void FindActions()
        {
            // Once jump is found the lookup is skipped; an exception is swallowed, leaving the
            // actions null.
            if (jump != null) return;
            try
            {
                var a = IngamePlayerSettings.Instance.playerInput.actions;
                jump = a.FindAction("Jump", false);
                crouch = a.FindAction("Crouch", false);
                sprint = a.FindAction("Sprint", false);
            }
            catch { }
        }

        // Fly: Space climbs, Ctrl descends. Gravity is cancelled by setting fallValue each frame.
        // Stamina is kept full.
        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyLib.HarmonyPrefix]
        static void Fly(PlayerControllerB __instance)
        {
            PlayerControllerB player = __instance;
            // Only the local player's controller is driven; prefixes on other players' Update do
            // nothing.
            if (player != LocalPlayer) return;

            // Flight needs this client to be spectating and its player to be alive and controlled,
            // so dying or leaving spectate drops it at once.
            bool fly = Local && !player.isPlayerDead && player.isPlayerControlled;

            // Swaps the body's layer on every transition.
            if (fly != noclip)
            {
                if (!layerSet)
                {
                    // Layer 31 is told to ignore every layer, including itself, so the body
                    // neither hits nor is hit by anything.
                    for (int layer = 0; layer < 32; layer++)
                        Physics.IgnoreLayerCollision(NoclipLayer, layer, true);
                    layerSet = true;
                }
                if (fly)
                {
                    // The body's current layer is saved here so leaving flight puts back exactly
                    // that layer.
                    normalLayer = player.gameObject.layer;
                    player.gameObject.layer = NoclipLayer;
                }
                else
                {
                    player.gameObject.layer = normalLayer;
                }
                noclip = fly;
            }

            if (!fly) return;

            FindActions();
            // Flight input is ignored while chat, the terminal, a slot screen or the quick menu is
            // open, but gravity stays cancelled and the player hovers.
            bool blocked = player.isTypingChat || player.inTerminalMenu || SlotScreen.AnyOpen
                           || (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen);

            float v = 0f;
            if (!blocked && jump != null && jump.IsPressed()) v += Vertical;    // Space
            if (!blocked && crouch != null && crouch.IsPressed()) v -= Vertical;  // Ctrl

            player.fallValue = v;       // vertical velocity
            // The uncapped fall value is zeroed too, so no falling builds up while height comes
            // from fallValue.
            player.fallValueUncapped = 0f;
            player.isFallingNoJump = false; // no fall damage now that we control height
            player.takingFallDamage = false;

            // Horizontal: move along the camera facing.
            Vector2 move = player.moveInputVector;
            // A small threshold filters stick drift; below 0.1 in length there is no horizontal
            // push.
            if (!blocked && move.sqrMagnitude > 0.01f)
            {
                Transform cam = player.gameplayCamera.transform;
                // Input is mapped onto the camera's axes, so looking up while pressing forward
                // also climbs.
                Vector3 dir = cam.right * move.x + cam.forward * move.y;
                bool fast = sprint != null && sprint.IsPressed();
                // Clamping keeps diagonals from being faster: input (1,1) gives a direction of
                // length about 1.41, clamped to 1, so the push is 9 or 20 at sprint.
                player.externalForces += Vector3.ClampMagnitude(dir, 1f) * (fast ? FastSpeed : Speed);
            }

            player.sprintMeter = 1f;
            player.isExhausted = false;
        }

        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed")]
        [HarmonyLib.HarmonyPrefix]
        static bool NoCrouch(PlayerControllerB __instance)
        {
            // Returning false skips the game's crouch while the local player is spectating, so
            // Ctrl is free for descending.
            return !Local || __instance != LocalPlayer; // Ctrl descends while flying
        }

        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
        [HarmonyLib.HarmonyPrefix]
        static bool NoJump(PlayerControllerB __instance)
        {
            // Returning false skips the game's jump while spectating, so Space only climbs.
            return !Local || __instance != LocalPlayer; // Space climbs while flying
        }

        // While spectating, the local player can't use, grab, drop or interact with items.
        private static bool Hands(PlayerControllerB p) { return p != LocalPlayer || !Local; }

        /// <summary>
        /// Each of these prefixes returns Hands, so the original input handler runs unless the
        /// local player is spectating.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
        [HarmonyLib.HarmonyPrefix]
        static bool NoActivateItem(PlayerControllerB __instance) { return Hands(__instance); }
        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "ItemSecondaryUse_performed")]
        [HarmonyLib.HarmonyPrefix]
        static bool NoSecondaryUse(PlayerControllerB __instance) { return Hands(__instance); }
        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "ItemTertiaryUse_performed")]
        [HarmonyLib.HarmonyPrefix]
        static bool NoTertiaryUse(PlayerControllerB __instance) { return Hands(__instance); }
        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
        [HarmonyLib.HarmonyPrefix]
        static bool NoInteract(PlayerControllerB __instance) { return Hands(__instance); }
        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "Discard_performed")]
        [HarmonyLib.HarmonyPrefix]
        static bool NoDiscard(PlayerControllerB __instance) { return Hands(__instance); }
        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "QEItemInteract_performed")]
        [HarmonyLib.HarmonyPrefix]
        static bool NoQEInteract(PlayerControllerB __instance) { return Hands(__instance); }
        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "UseUtilitySlot_performed")]
        [HarmonyLib.HarmonyPrefix]
        static bool NoUtilitySlot(PlayerControllerB __instance) { return Hands(__instance); }
        /// <summary>
        /// Runs before other prefixes so that grabbing is stopped as early as possible.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPriority(Priority.First)]
        static bool NoGrab(PlayerControllerB __instance) { return Hands(__instance); }

        // Spectators take no damage and can't be killed on their own client.
        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPriority(Priority.First)]
        static bool NoDamage(PlayerControllerB __instance)
        {
            // Only the owning client's copy is skipped; on other clients the original method still
            // runs for this player.
            return !__instance.IsOwner || !Is(__instance);
        }

        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPriority(Priority.First)]
        static bool NoKill(PlayerControllerB __instance)
        {
            return !__instance.IsOwner || !Is(__instance);
        }

        // Hostiles can't see or target them.
        [HarmonyLib.HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.PlayerIsTargetable))]
        [HarmonyLib.HarmonyPostfix]
        static void NotTargetable(PlayerControllerB playerScript, ref bool __result)
        {
            // Only turns true into false, so targets the game already rejects stay rejected.
            if (__result && Is(playerScript)) __result = false;
        }

        /// <summary>
        /// Renderers this code disabled, by client id, so only those are turned back on.
        /// </summary>
        private static readonly Dictionary<ulong, List<Renderer>> hiddenBy = new Dictionary<ulong, List<Renderer>>();
        /// <summary>
        /// Time.time before which the next hiding pass for that client is skipped.
        /// </summary>
        private static readonly Dictionary<ulong, float> nextSweep = new Dictionary<ulong, float>();
        /// <summary>
        /// The local body's layer before noclip, restored when flight ends.
        /// </summary>
        private static int normalLayer = 3;

        // Hides other spectators' renderers and name tags, sweeping again every half second,
        // and restores what it hid once they stop spectating.
        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        [HarmonyLib.HarmonyPostfix]
        static void Visibility(PlayerControllerB __instance)
        {
            PlayerControllerB player = __instance;
            // The local player is never hidden, even while spectating.
            if (player == null || player == LocalPlayer) return;

            ulong id = player.actualClientId;
            bool hide = Is(player) && !player.isPlayerDead && player.isPlayerControlled;

            List<Renderer> renderers;
            hiddenBy.TryGetValue(id, out renderers);

            if (hide)
            {
                if (renderers == null)
                {
                    renderers = new List<Renderer>();
                    hiddenBy[id] = renderers;
                    // A sweep time of zero makes the first pass run at once.
                    nextSweep[id] = 0f;
                }
                if (Time.time < nextSweep[id]) return;
                // For example, a pass at 10.2 seconds skips until 10.7, which catches renderers
                // enabled or added after the first pass.
                nextSweep[id] = Time.time + 0.5f;

                // Renderers only; the object itself stays in place.
                foreach (Renderer renderer in player.GetComponentsInChildren<Renderer>())
                {
                    // Renderers that are already off are left alone and not recorded, so restoring
                    // never turns on something the game hid itself.
                    if (!renderer.enabled) continue;
                    renderer.enabled = false;
                    renderers.Add(renderer);
                }
                if (player.usernameCanvas != null) player.usernameCanvas.enabled = false;
            }
            else if (renderers != null)
            {
                // Renderers destroyed since hiding are skipped by the null check.
                foreach (Renderer renderer in renderers)
                    if (renderer != null) renderer.enabled = true;
                // Removing the entry means a later hide starts a new list and sweeps at once.
                hiddenBy.Remove(id);
                if (player.usernameCanvas != null) player.usernameCanvas.enabled = true;
            }
        }
    }
}
