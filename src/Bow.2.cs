/*
 * Implements a drawable bow for the local player. The per-frame Hold call accumulates DrawTime
 * while use is held, poses and re-sprites the bow mesh, and on release converts the draw into a
 * power and fires. Shoot takes one arrow from the inventory (except in creative mode), adds random
 * spread and sends the shot request through BlockNet. ServerShot re-checks the shooter's held item
 * and caps the speed before spawning the arrow. A Harmony prefix on the player update reads the
 * same DrawTime to slow walking while drawing or eating.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using UnityEngine;

namespace LethalMinecraft
{
    // Bows: hold use to draw, release to fire an arrow from the inventory. Drawing (or eating) slows the player.
    [HarmonyPatch]
    public static class Bow
    {
        public const string Key = "bow", ArrowKey = "arrow";
        public static readonly string[] ArrowKeys = { "arrow", "arrow_slowness", "arrow_poison" };
        public const float FullDraw = 1f, MinPower = 0.1f, FullSpeed = 45f, Gravity = 12f, Spread = 0.0172275f;
        public static Vector3 DrawPos = new Vector3(-0.2f, 0.08f, 0f), DrawRot = new Vector3(0f, -35f, 0f);
        public static float DrawTime;
        public static int Shots;
        // Server config: -1 defer to the local config, 0 off, 1 on.
        public static int DevOn = -1, DevRecover = -1;
        /// <summary>
        /// A negative server value falls back to the local config; any other value means on only
        /// when it is exactly 1.
        /// </summary>
        public static bool On => DevOn < 0 ? Plugin.PlayerBows.Value : DevOn == 1;
        public static bool Recover => DevRecover < 0 ? Plugin.ArrowsRecoverable.Value : DevRecover == 1;

        // Full draw is one second with the squared ease.
        public static float Power(float t) { float x = t / FullDraw; x = (x * x + x * 2f) / 3f; return Mathf.Min(1f, x); }

        /// <summary>
        /// The last sprite stage applied (-1 is rest, 0–2 are the pulling stages), so the mesh is
        /// rebuilt only when the stage changes.
        /// </summary>
        private static int frame = -1;
        /// <summary>
        /// The transform that was last posed, kept so that Release can put it back to rest.
        /// </summary>
        private static Transform posed;

        // Slows the local player's grounded movement while drawing a bow or eating.
        [HarmonyPatch(typeof(PlayerControllerB), "Update"), HarmonyPrefix]
        private static void UseSlowdown(PlayerControllerB __instance)
        {
            var p = __instance;
            if (p != GameNetworkManager.Instance?.localPlayerController || (DrawTime <= 0f && !Survival.EatingNow)) return;
            if (!p.thisController.isGrounded) return;
            var input = p.moveInputVector;
            if (input.sqrMagnitude < 0.01f) return;
            var push = p.transform.right * input.x + p.transform.forward * input.y;
            push.y = 0f;
            p.sprintMultiplier = 1f;
            // This pushes against the input direction at 0.8 of movement speed, leaving about a
            // fifth of normal walking speed; sprinting is cancelled by resetting the multiplier.
            p.externalForces += Vector3.ClampMagnitude(push, 1f) * p.movementSpeed * -0.8f;
        }

        // A potion arrow's effect name → the one status if it has one, none for the plain kind.
        private static Potions.Effect EffectOf(string key) => key switch
        {
            "arrow_slowness" => Potions.Effect.Slowness,
            "arrow_poison" => Potions.Effect.Poison,
            _ => Potions.Effect.None
        };

        public static void Hold(PlayerControllerB p, StackItem bow, bool useHeld)
        {
            // Releasing without ever holding leaves DrawTime at 0, so nothing fires.
            if (useHeld) DrawTime += Time.deltaTime;
            else if (DrawTime > 0f)
            {
                // Power eases as (x² + 2x) / 3. For example, 0.5 s gives (0.25 + 1) / 3 ≈ 0.42,
                // and 1 s or more gives 1. About 0.14 s is needed to reach MinPower, so shorter
                // taps are dropped.
                float power = Power(DrawTime);
                DrawTime = 0f;
                if (power >= MinPower) Shoot(p, power);
            }

            // Draw pose: lerped in over the first 0.15 seconds so the bow rises into the hand instead of snapping.
            var mesh = bow.GetComponentInChildren<MeshFilter>()?.transform;
            if (mesh != null)
            {
                float pull = DrawTime > 0f ? Mathf.Clamp01(DrawTime / 0.15f) : 0f;
                mesh.localPosition = DrawPos * pull;
                mesh.localRotation = Quaternion.Euler(DrawRot * pull);
                posed = mesh;
            }

            // Stages follow the hold time: below 0.65 s is stage 0, below 0.9 s is stage 1, and
            // from 0.9 s on is stage 2.
            int want = DrawTime <= 0f ? -1 : DrawTime < 0.65f ? 0 : DrawTime < 0.9f ? 1 : 2;
            if (want == frame) return;
            frame = want;
            string tile = want < 0 ? "item_bow" : "item_bow_pulling_" + want;
            var f = bow.GetComponentInChildren<MeshFilter>();
            // The sprite mesh is swapped only if the atlas has that tile, so a missing stage keeps
            // the current mesh.
            if (f != null && Atlas.Tiles.ContainsKey(tile)) f.sharedMesh = MeshBuilder.ExtrudedSprite(tile);
        }

        // Resets the draw and restores the bow's rest pose.
        public static void Release()
        {
            DrawTime = 0f;
            frame = -1;
            if (posed != null) { posed.localPosition = Vector3.zero; posed.localRotation = Quaternion.identity; posed = null; }
        }

        private static void Shoot(PlayerControllerB p, float power)
        {
            if (!On) { HudTip("Bows are turned off on this server."); return; }
            var effect = Potions.Effect.None;
            if (!GameModes.IsCreative(p))
            {
                // The first inventory slot holding arrows.
                int slot = -1;
                for (int i = 0; i < p.ItemSlots.Length; i++)
                    if (p.ItemSlots[i] is StackItem arrows && Array.IndexOf(ArrowKeys, arrows.ItemKey) >= 0 && Inventory.CountIn(p, i) > 0)
                    { slot = i; break; }
                if (slot < 0) { HudTip("No arrows."); return; }
                // The key is read before Take removes the arrow.
                effect = EffectOf(((StackItem)p.ItemSlots[slot]).ItemKey);
                Inventory.Take(p, slot, 1);
            }
            var cam = p.gameplayCamera.transform;
            Vector3 dir = cam.forward;
            // Gaussian spread on each axis (Box–Muller), then normalized — a cone around the view direction.
            dir = (dir + new Vector3(Gauss(), Gauss(), Gauss()) * Spread).normalized;
            // From just ahead of the eyes, offset right and down; speed scales with the draw power.
            BlockNet.RequestBowShot(cam.position + cam.forward * 0.5f + cam.right * MinPower - cam.up * MinPower,
                dir * FullSpeed * power, (byte)effect);
            Shots++;
        }

        /// <summary>
        /// This is a Box–Muller transform that returns a standard normal sample. The sample is
        /// scaled by Spread in Shoot.
        /// </summary>
        private static float Gauss() { float u1 = 1f - UnityEngine.Random.value, u2 = UnityEngine.Random.value;
            return Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Cos(2f * Mathf.PI * u2); }
        /// <summary>
        /// DisplayTip failures are swallowed, so a missing HUD never interrupts a shot.
        /// </summary>
        private static void HudTip(string s) { try { HUDManager.Instance.DisplayTip("Bow", s, isWarning: false, useSave: false, prefsKey: "LMC_Bow"); } catch { } }

        // Server: a client's shot — validated against the held item, speed capped.
        public static void ServerShot(ulong sender, Vector3 from, Vector3 vel, byte effect = 0)
        {
            var p = ServerLogic.PlayerFor(sender);
            if (p == null || !On) return;
            var held = p.currentlyHeldObjectServer as StackItem;
            if (held == null || held.ItemKey != Key) return;
            // A 5% tolerance is allowed: speeds up to 47.25 pass unchanged, but a client sending
            // 50 is cut down to exactly 45.
            if (vel.magnitude > FullSpeed * 1.05f) vel = vel.normalized * FullSpeed;
            BlockNet.ServerArrow(from, vel, sender, effect);
        }
    }
}
