/*
 * Replaces the game's mouse-wheel hotbar handling with a Harmony prefix that steps through item
 * slots itself, optionally in reversed direction, and then skips the game's handler. When the
 * prefix lets the game's handler run instead (terminal menu open or a slot method not found), a
 * transpiler on that same handler swaps its second context ReadValue call for Read, so the
 * direction setting still applies there.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace LethalMinecraft
{
    [HarmonyPatch]
    public static class HotbarScroll
    {
        /// <summary>
        /// Grows by the step count on each scroll Wheel handles; nothing here resets it.
        /// </summary>
        public static int Switched;

        /// <summary>
        /// Resolved once by reflection; if either lookup yields null, Wheel falls back to the
        /// game's handler.
        /// </summary>
        private static readonly MethodInfo switchTo = AccessTools.Method(
            typeof(PlayerControllerB), "SwitchToItemSlot");
        private static readonly MethodInfo switchRpc = AccessTools.Method(
            typeof(PlayerControllerB), "SwitchItemSlotsServerRpc");

        /// <summary>
        /// Takes the context by reference so it fits the stack shape of the instance call it
        /// replaces, which passes the struct by address; negates the value when the Minecraft-style
        /// option is on.
        /// </summary>
        private static float Read(ref InputAction.CallbackContext c)
        {
            float raw = c.ReadValue<float>();
            return Plugin.MinecraftScroll != null && Plugin.MinecraftScroll.Value ? -raw : raw;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
        [HarmonyPrefix]
        private static bool Wheel(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            PlayerControllerB p = __instance;
            // Returning true runs the game's handler, for example in the terminal; every later
            // exit returns false and suppresses it.
            if (p == null || switchTo == null || switchRpc == null || p.inTerminalMenu) return true;
            if (!context.performed || !p.IsOwner || !p.isPlayerControlled || p.isPlayerDead)
                return false;
            if (p.isGrabbingObjectAnimation || p.throwingObject || p.inSpecialMenu || p.isTypingChat
                    || (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen))
                return false;
            if (p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer.itemProperties != null
                    && p.currentlyHeldObjectServer.itemProperties.twoHanded)
                return false;
            float roll = context.ReadValue<float>();
            // Ignores near-zero wheel noise without switching.
            if (Mathf.Abs(roll) < 0.01f) return false;

            // With the option on, scrolling down (a negative roll) moves forward, otherwise
            // scrolling up does.
            bool forward = Plugin.MinecraftScroll != null && Plugin.MinecraftScroll.Value ? roll < 0f : roll > 0f;
            // Step count comes from the raw mouse delta in 120-unit notches: y = 240 gives 2
            // steps, while no mouse or a small delta rounds to 0 and is clamped up to 1.
            int steps = Mathf.Clamp(Mathf.RoundToInt(Mathf.Abs(
                Mouse.current != null ? Mouse.current.scroll.y.ReadValue() : 0f) / 120f), 1, 9);
            int count = p.ItemSlots.Length;
            for (int i = 0; i < steps; i++)
            {
                // Wraps around the slots: with 4 slots, forward from 3 gives 0 and backward from 0
                // gives (0 - 1 + 4) % 4 = 3.
                int next = forward ? (p.currentItemSlot + 1) % count
                                   : (p.currentItemSlot - 1 + count) % count;
                switchTo.Invoke(p, new object[] { next, null });
                // Each step switches locally and then sends the server the direction, so both
                // sides move one slot per step.
                switchRpc.Invoke(p, new object[] { forward });
            }
            if (p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer.itemProperties != null
                    && p.currentlyHeldObjectServer.itemProperties.grabSFX != null)
                p.itemAudio.PlayOneShot(p.currentlyHeldObjectServer.itemProperties.grabSFX, 0.6f);
            p.timeSinceSwitchingSlots = 0f;
            Switched += steps;
            return false;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Flip(IEnumerable<CodeInstruction> code)
        {
            MethodInfo mine = AccessTools.Method(typeof(HotbarScroll), nameof(Read));
            int seen = 0;
            foreach (CodeInstruction codeline in code)
            {
                // Counts ReadValue calls on the callback context and rewrites only the second one;
                // the first stays as the game wrote it.
                if ((codeline.opcode == OpCodes.Call || codeline.opcode == OpCodes.Callvirt)
                        && codeline.operand is MethodInfo called && called.Name == "ReadValue"
                        && called.DeclaringType == typeof(InputAction.CallbackContext) && ++seen == 2)
                {
                    codeline.opcode = OpCodes.Call;
                    codeline.operand = mine;
                }
                yield return codeline;
            }
            if (seen < 2) // patch declines against an unknown game.
                Plugin.Log.LogWarning("HotbarScroll: the game's scroll code changed; the wheel keeps the game's direction");
        }
    }
}
