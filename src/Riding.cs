/*
 * Lets the local player ride a HorseAI and replaces the hotbar's mouse-wheel handling. Mount
 * stores the horse in a shared static, and every Riding patch acts only for the local player while
 * it is set. Each frame the Update prefix Steer swaps the horse's NavMeshAgent for a
 * CharacterController through Ride, reads move, sprint and jump input, and steps velocity at a
 * fixed 20 ticks per second before moving the body; the LateUpdate postfix Sit then pins the
 * player to the seat. Dismount and Unride give the agent back. HotbarScroll steps slots itself,
 * one per wheel notch, and flips the direction when MinecraftScroll is set.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace LethalMinecraft
{
    [HarmonyPatch]
    public static class Riding
    {
        /// <summary>
        /// Non-null while the local player is mounted; every patch in this class checks it first.
        /// All state below is static, so it supports a single local rider.
        /// </summary>
        public static HorseAI Horse;
        /// <summary>
        /// Looked up once, on the first steering frame; if the lookup throws they stay null,
        /// movement input reads as zero and jump never charges.
        /// </summary>
        private static InputAction move, sprint, jump;

        /// <summary>
        /// The CharacterController that moves the horse while it is driven; null whenever no horse
        /// is being driven.
        /// </summary>
        private static CharacterController body;
        /// <summary>
        /// Measured in blocks per tick; it becomes world units per frame only at the Move call.
        /// </summary>
        private static Vector3 vel;
        private static float cooldownUntil;
        /// <summary>
        /// Fractional 20 Hz tick accumulator; at 60 fps each frame adds 0.333, so a tick runs about
        /// every third frame.
        /// </summary>
        private static float ticks;

        /// <summary>
        /// -1 means not charging. It grows by 20 per second while jump is held, so it reaches 10
        /// after half a second.
        /// </summary>
        private static float charge = -1f;
        /// <summary>
        /// Jumps, LastJumpScale and LastJumpTop are only written here; LastJumpTop is the peak
        /// height above the takeoff point jumpFrom.
        /// </summary>
        public static int Jumps;
        public static float LastJumpScale;
        public static float LastJumpTop;
        private static float jumpFrom;

        public static bool Airborne => body != null && body.enabled && !body.isGrounded;
        public static string Debug => body == null ? "body=none"
            : $"body={body.enabled} grounded={body.isGrounded} vel={vel.x:F3},{vel.y:F3},{vel.z:F3} flags={body.collisionFlags} agent={Horse != null && Horse.agent != null && Horse.agent.enabled}";

        /// <summary>
        /// Does nothing without a local player. On the owner the agent's path is cleared so the
        /// horse stops walking; the body takes over on the next Steer.
        /// </summary>
        public static void Mount(HorseAI h)
        {
            if (GameNetworkManager.Instance?.localPlayerController == null)
                return;
            Horse = h;
            if (h.IsOwner && h.agent != null && h.agent.isOnNavMesh)
                h.agent.ResetPath();
            Sounds.Play("horse.idle", h.transform.position + Vector3.up * 2f, 0.7f, 1f, 20f);
        }

        /// <summary>
        /// Takes the horse before Unride, because Horse is cleared right after. The rider is
        /// dropped 1.6 units to the horse's right, moved onto the nav mesh if a point lies within 3
        /// units, and lifted 0.1. A null reason shows no toast.
        /// </summary>
        public static void Dismount(string why)
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            var h = Horse;
            Unride(h);
            Horse = null;
            if (me == null)
                return;
            me.disableMoveInput = false;
            if (h != null)
            {
                var off = h.transform.position + h.transform.right * 1.6f;
                if (NavMesh.SamplePosition(off, out var hit, 3f, NavMesh.AllAreas))
                    off = hit.position;
                me.TeleportPlayer(off + Vector3.up * 0.1f);
            }
            if (why != null)
                McHud.Toast(why);
        }

        // ---------- mounting ----------
        [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed"), HarmonyPrefix]
        static bool CrouchOff(PlayerControllerB __instance)
        {
            // For the local rider, crouching asks BlockNet to act on the horse and skips the
            // game's crouch; other players keep the normal behaviour.
            if (Horse == null || __instance != GameNetworkManager.Instance?.localPlayerController)
                return true;
            BlockNet.RequestHorse(Horse, 1);
            return false;
        }

        /// <summary>
        /// Skips the game's jump for the local rider, because Steer reads the jump action itself to
        /// charge the horse's leap.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed"), HarmonyPrefix]
        static bool NoJump(PlayerControllerB __instance) =>
            Horse == null || __instance != GameNetworkManager.Instance?.localPlayerController;

        // ---------- riding ----------
        [HarmonyPatch(typeof(PlayerControllerB), "Update"), HarmonyPrefix]
        static void Steer(PlayerControllerB __instance)
        {
            var p = __instance;
            var h = Horse;
            if (h == null || p != GameNetworkManager.Instance?.localPlayerController)
                return;
            // A dead horse or dead player ends the ride locally; the request goes out only while
            // the player is still alive.
            if (h.isEnemyDead || p.isPlayerDead || !p.isPlayerControlled)
            {
                Unride(h);
                Horse = null;
                p.disableMoveInput = false;
                if (!p.isPlayerDead)
                    BlockNet.RequestHorse(h, 1);
                return;
            }
            // The game no longer moves the player, because Sit places it, and clearing the fall
            // values stops the seat movement from causing fall damage.
            p.disableMoveInput = true;
            p.fallValue = 0f;
            p.fallValueUncapped = 0f;
            p.takingFallDamage = false;

            // A rider who does not own the horse, or an unsaddled horse, cannot be driven. Horse
            // stays set, so Sit still keeps the rider on the horse wherever its owner moves it.
            if (!h.IsOwner || !h.Saddled || h.agent == null)
            {
                Unride(h);
                return;
            }
            if (move == null)
            {
                try { var a = IngamePlayerSettings.Instance.playerInput.actions; move = a.FindAction("Move"); sprint = a.FindAction("Sprint"); jump = a.FindAction("Jump"); }
                catch { }
            }
            // Input is ignored while chatting, in the terminal or with a SlotScreen open.
            bool free = !p.isTypingChat && !p.inTerminalMenu && !SlotScreen.AnyOpen;
            Vector2 mv = move != null && free ? move.ReadValue<Vector2>() : Vector2.zero;
            // Only the camera's yaw is used, so looking up or down does not shrink or tilt the
            // direction.
            Vector3 cam = Quaternion.Euler(0f, p.gameplayCamera.transform.eulerAngles.y, 0f) * new Vector3(mv.x, 0f, mv.y);
            cam = Vector3.ClampMagnitude(cam, 1f);
            // World units per second: 8.5 walking or 13 sprinting, scaled by the horse's
            // SpeedFactor.
            float speed = (sprint != null && sprint.IsPressed() ? 13f : 8.5f) * h.SpeedFactor;

            Ride(h, p);
            float S = BlockWorld.S;
            bool grounded = body.isGrounded;
            // Charging needs the key held on the ground after the cooldown. The else branch fires
            // as soon as any of these fails, so leaving the ground also ends the charge, but it
            // jumps only if still grounded.
            if (jump != null && free && jump.IsPressed() && grounded && Time.time >= cooldownUntil)
            {
                if (charge < 0f)
                    charge = 0f;
                charge += Time.deltaTime * 20f;
            }
            else if (charge >= 0f)
            {
                int c = Mathf.FloorToInt(charge);
                charge = -1f;
                // Strength peaks at a hold of about half a second and falls off after it. c=5
                // gives s=0.5, pct 50, scale 0.4+0.4×50/90≈0.62. c=10 gives 0.8+0.2=1.0, so scale
                // is 1. c=20 gives 0.8+2/11×0.1≈0.818, pct 81, scale 0.76. A tap gives c=0 and the
                // minimum scale of 0.4.
                float s = (c < 10 ? c * 0.1f : 0.8f + 2f / (c - 9) * 0.1f);
                int pct = Mathf.FloorToInt(s * 100f);
                float scale = pct >= 90 ? 1f : 0.4f + 0.4f * pct / 90f;
                if (grounded)
                {
                    vel.y = h.JumpStrength * scale;
                    // Pushing forward adds a forward push of up to 0.4 blocks per tick.
                    if (mv.y > 0.1f)
                    {
                        vel.x += h.transform.forward.x * 0.4f * scale;
                        vel.z += h.transform.forward.z * 0.4f * scale;
                    }
                    cooldownUntil = Time.time + 0.5f;
                    Jumps++; LastJumpScale = scale; jumpFrom = h.transform.position.y; LastJumpTop = 0f;
                    Sounds.Play("horse.jump", h.transform.position + Vector3.up * 1f, 0.4f, 1f, 16f);
                    // Marks the horse airborne for this frame, so the tick loop keeps the new
                    // upward speed instead of pinning it to -0.08.
                    grounded = false;
                }
            }
            // Converts units per second into blocks per tick: divide by the block size, then by 20
            // ticks.
            Vector3 target = cam * speed / S / 20f;

            ticks += Time.deltaTime * 20f;
            int guard = 0;
            // At most four ticks run in one frame, so a long frame cannot set off a burst of
            // steps.
            while (ticks >= 1f && guard++ < 4)
            {
                ticks -= 1f;
                // On the ground the horse holds a small downward speed of -0.08 so the controller
                // stays grounded. In the air each tick removes 0.08 and keeps 98%, so a jump at
                // 0.5 becomes (0.5-0.08)×0.98≈0.41.
                vel.y = grounded && vel.y <= 0f ? -0.08f : (vel.y - 0.08f) * 0.98f;
                if (grounded && vel.y <= 0f)
                {
                    // Grounded steering is instant. Airborne speed moves only 9% toward the target
                    // each tick, so momentum carries through a jump.
                    vel.x = target.x;
                    vel.z = target.z;
                }
                else
                {
                    vel.x = vel.x * 0.91f + target.x * 0.09f;
                    vel.z = vel.z * 0.91f + target.z * 0.09f;
                }
            }
            if (ticks >= 1f) ticks = 0f;            // catch-up had to bound; do not erupt next frame

            // Uses grounded from before the move, which the jump code may already have set to
            // false.
            bool wasAirborne = !grounded;
            body.Move(vel * S * 20f * Time.deltaTime); // 0.5 per tick is 10 blocks/s
            if (!body.isGrounded)
                LastJumpTop = Mathf.Max(LastJumpTop, h.transform.position.y - jumpFrom);
            else if (wasAirborne && vel.y < -0.2f)
                Sounds.Play("horse.land", h.transform.position, 0.4f, 1f, 16f);
            // Striking a ceiling removes upward speed, so the horse does not stay pressed against
            // it.
            if ((body.collisionFlags & CollisionFlags.Above) != 0 && vel.y > 0f)
                vel.y = 0f;
            // The threshold keeps cam non-zero, so LookRotation never gets a zero vector.
            if (mv.y > 0.1f || Mathf.Abs(mv.x) > 0.1f)
                h.transform.rotation = Quaternion.Slerp(h.transform.rotation, Quaternion.LookRotation(cam), Time.deltaTime * 8f);
        }

        /// <summary>
        /// Returns at once if this horse's body is already active, so calling it every frame sets
        /// things up only once. The agent is turned off so it does not fight the controller's
        /// moves. Colliders on the horse and on every player are ignored, so neither the rider nor
        /// other players block it. vel, ticks and charge start fresh.
        /// </summary>
        private static void Ride(HorseAI h, PlayerControllerB p)
        {
            if (body != null && body.gameObject == h.gameObject && body.enabled)
                return;
            float S = BlockWorld.S;
            if (h.agent.enabled)
            {
                if (h.agent.isOnNavMesh) h.agent.ResetPath();
                h.agent.enabled = false;
            }
            h.moveTowardsDestination = false;
            body = h.GetComponent<CharacterController>() ?? h.gameObject.AddComponent<CharacterController>();
            body.radius = 0.5f;
            body.height = 2f;
            body.center = new Vector3(0f, 1f, 0f);        // bottom flush at transform.position.y
            // Lets the horse walk up a single block step, with a small margin.
            body.stepOffset = 1f * S + 0.05f;
            body.slopeLimit = 50f;
            body.skinWidth = 0.05f;
            // Zero, so the small per-frame moves at high frame rates are not dropped.
            body.minMoveDistance = 0f;
            body.enabled = true;
            foreach (var c in h.GetComponentsInChildren<Collider>(true))
                if (c != body) Physics.IgnoreCollision(body, c);
            foreach (var q in StartOfRound.Instance.allPlayerScripts)
                if (q != null)
                    foreach (var c in q.GetComponentsInChildren<Collider>(true))
                        Physics.IgnoreCollision(body, c);
            vel = Vector3.zero;
            ticks = 0f;
            charge = -1f;
        }

        /// <summary>
        /// Clears body first, so nothing reads the controller after it is turned off. Only the
        /// owner gets its agent back: the horse is moved to the nav mesh within three blocks, and
        /// Warp then matches the agent to the transform. If no point is found the agent comes back
        /// at the current spot and may be off the mesh.
        /// </summary>
        private static void Unride(HorseAI h)
        {
            if (body == null)
                return;
            var b = body;
            body = null;
            if (b != null)
                b.enabled = false;
            if (h == null || h.agent == null || !h.IsOwner)
                return;
            if (NavMesh.SamplePosition(h.transform.position, out var hit, 3f * BlockWorld.S, h.agent.areaMask))
                h.transform.position = hit.position;
            h.agent.enabled = true;
            if (h.agent.isOnNavMesh)
                h.agent.Warp(h.transform.position);
        }

        // After the game's own update, so the rider stays on the seat.
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
        static void Sit(PlayerControllerB __instance)
        {
            var p = __instance;
            var h = Horse;
            if (h == null || p != GameNetworkManager.Instance?.localPlayerController)
                return;
            p.transform.position = h.transform.TransformPoint(HorseAI.Seat);
            p.fallValue = 0f;
            p.fallValueUncapped = 0f;
        }
    }

    [HarmonyPatch]
    public static class HotbarScroll
    {
        public static int Switched;
        /// <summary>
        /// Looked up once by name; if either is missing, Wheel leaves everything to the game's own
        /// handler.
        /// </summary>
        static readonly MethodInfo switchTo = AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot");
        static readonly MethodInfo switchRpc = AccessTools.Method(typeof(PlayerControllerB), "SwitchItemSlotsServerRpc");

        /// <summary>
        /// Takes the context by ref, because the instance call it replaces has the struct's address
        /// on the stack.
        /// </summary>
        static float Read(ref InputAction.CallbackContext c)
        {
            float d = c.ReadValue<float>();
            return Plugin.MinecraftScroll != null && Plugin.MinecraftScroll.Value ? -d : d;
        }

        /// <summary>
        /// Returns true only with no player, missing methods or an open terminal; only then does
        /// the game's handler, changed by Flip, run. In every other case it swallows the event.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed"), HarmonyPrefix]
        static bool Wheel(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            var p = __instance;
            if (p == null || switchTo == null || switchRpc == null || p.inTerminalMenu)
                return true;
            if (!context.performed || !p.IsOwner || !p.isPlayerControlled || p.isPlayerDead)
                return false;
            if (p.isGrabbingObjectAnimation || p.throwingObject || p.inSpecialMenu || p.isTypingChat
                || (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen))
                return false;
            // A two-handed item blocks slot switching, as in the base game.
            if (p.currentlyHeldObjectServer != null
                && p.currentlyHeldObjectServer.itemProperties != null
                && p.currentlyHeldObjectServer.itemProperties.twoHanded)
                return false;
            float scroll = context.ReadValue<float>();
            if (Mathf.Abs(scroll) < 0.01f)
                return false;
            bool forward = Plugin.MinecraftScroll != null && Plugin.MinecraftScroll.Value ? scroll < 0f : scroll > 0f;
            // The mouse's raw wheel delta divided by 120 gives the number of steps: 240 makes two.
            // The count is held between 1 and 9, and with no mouse it is 1.
            int clicks = Mathf.Clamp(Mathf.RoundToInt(Mathf.Abs(Mouse.current != null ? Mouse.current.scroll.y.ReadValue() : 0f) / 120f), 1, 9);
            int size = p.ItemSlots.Length;
            for (int i = 0; i < clicks; i++)
            {
                // Wraps around: stepping back from slot 0 of four slots gives 3.
                int slot = forward ? (p.currentItemSlot + 1) % size : (p.currentItemSlot - 1 + size) % size;
                // Switches locally, then sends the direction so the server follows, once for each
                // step.
                switchTo.Invoke(p, new object[] { slot, null });
                switchRpc.Invoke(p, new object[] { forward });
            }
            if (p.currentlyHeldObjectServer != null
                && p.currentlyHeldObjectServer.itemProperties != null
                && p.currentlyHeldObjectServer.itemProperties.grabSFX != null)
                p.itemAudio.PlayOneShot(p.currentlyHeldObjectServer.itemProperties.grabSFX, 0.6f);
            // Resets the game's slot timer and counts the steps in Switched.
            p.timeSinceSwitchingSlots = 0f;
            Switched += clicks;
            return false;
        }

        // Points the game's second wheel sample at the optionally flipped one.
        [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed"), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Flip(IEnumerable<CodeInstruction> code)
        {
            // Works during PatchAll. It replaces only the second ReadValue call on a
            // CallbackContext in the game's handler; the first and any later calls are left
            // unchanged.
            var mine = AccessTools.Method(typeof(HotbarScroll), nameof(Read));
            int seen = 0;
            foreach (var insn in code)
            {
                if ((insn.opcode == OpCodes.Call || insn.opcode == OpCodes.Callvirt)
                        && insn.operand is MethodInfo m && m.Name == "ReadValue"
                        && m.DeclaringType == typeof(InputAction.CallbackContext)
                        && ++seen == 2)
                {
                    // Read is static, so the call must be a plain Call, not Callvirt.
                    insn.opcode = OpCodes.Call;
                    insn.operand = mine;
                }
                yield return insn;
            }
            // With fewer than two matches nothing was replaced, and the game's fallback path keeps
            // its own direction.
            if (seen < 2)
                Plugin.Log.LogWarning("HotbarScroll: the game's scroll code changed; the wheel keeps the game's direction");
        }
    }
}
