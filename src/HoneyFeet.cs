/*
 * Slows a grounded player's movement speed and jump force while the block under them is honey, and
 * restores the saved values when they step off. Tick rechecks at most every 0.1 seconds, and
 * static state records whether the slowdown is applied and what to restore.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    // Client-side: a honey-looking block underfoot gives a Minecraft-style gooey stride.
    public static class HoneyFeet
    {
        public static float SpeedFactor = 0.4f;
        public static float JumpFactor = 0.6f;

        static bool on;
        static float next;
        /// <summary>
        /// -1 marks values not yet saved, and restoring skips them.
        /// </summary>
        static float normalSpeed = -1f, normalJump = -1f;

        public static bool On => on;

        public static void Tick(PlayerControllerB p)
        {
            if (p == null) return;
            if (Time.time >= next)
            {
                next = Time.time + 0.1f;
                bool sticky = false;
                if (p.thisController != null && p.thisController.isGrounded &&
                    Physics.Raycast(p.transform.position + Vector3.up * 0.3f, Vector3.down,
                                    out RaycastHit h, 0.6f, 1 << BlockWorld.SolidLayer, QueryTriggerInteraction.Ignore))
                {
                    var b = h.collider.GetComponent<BlockRef>();
                    sticky = b != null && BlockWorld.Instance?.DefAt(b.Key) == Blocks.Honey;
                }
                if (sticky && !on)
                {
                    // Values are saved only on entering honey, so ticks on honey never compound
                    // the factors; for example, a speed of 5 becomes 2.
                    normalSpeed = p.movementSpeed; normalJump = p.jumpForce;
                    p.movementSpeed = normalSpeed * SpeedFactor;
                    p.jumpForce = normalJump * JumpFactor;
                }
                else if (!sticky && on)
                {
                    if (normalSpeed > 0f) p.movementSpeed = normalSpeed;
                    if (normalJump > 0f) p.jumpForce = normalJump;
                }
                on = sticky;
            }
        }
    }
}
