/*
 * Throws ender pearls for the local player only, one pearl in flight at a time. Update spots a new
 * press of the place button while a pearl is held, takes one from the hand outside creative, and
 * starts a flight with a visible sphere. Each frame Fly steps the pearl under gravity and raycasts
 * along the step, while Land removes the sphere and, when given a player, teleports and hurts
 * them. A flight with no landing point, a timeout or the player's death ends with no teleport.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Throwing ender pearls: use one from the hand and it flies under gravity; where it lands the
    /// thrower is teleported and hurt a little, and now and then an endermite is left behind.
    /// </summary>
    public class EnderPearls : MonoBehaviour
    {
        /// <summary>
        /// Launch speed and gravity in units per second, a 1-second wait between throws, and at
        /// most 6 seconds of flight.
        /// </summary>
        private const float Speed = 22f, Gravity = 9f, Cooldown = 1f, MaxFlight = 6f;
        private bool wasHeld;
        private float readyAt;
        private Vector3 pos, vel;
        /// <summary>
        /// Below zero means no pearl in flight; otherwise the seconds flown so far.
        /// </summary>
        private float flying = -1f;
        private GameObject shown;

        private void Update()
        {
            PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
            // A dead or absent player ends any flight with no teleport.
            if (p == null || p.isPlayerDead) { Land(null, default); return; }
            if (flying >= 0f) Fly(p);
            // The place button follows the left-click setting, and only the frame it goes down
            // counts as a throw.
            bool held = (Plugin.PlaceWithLeftClick.Value ? DevServer.LmbHeld : Builder.RmbHeld) && Builder.CanAct(p);
            bool pressed = held && !wasHeld;
            wasHeld = held;
            if (!pressed || flying >= 0f || Time.time < readyAt || p.currentlyHeldObjectServer is not StackItem s
                || s.ItemKey != "ender_pearl" || s.Count <= 0) return;
            // Outside creative the throw needs a pearl taken from the held slot.
            if (!GameModes.LocalCreative && Inventory.Take(p, p.currentItemSlot, 1) == null) return;
            readyAt = Time.time + Cooldown;
            Transform cam = p.gameplayCamera.transform;
            pos = cam.position + cam.forward * 0.5f;
            // Starts half a unit ahead of the camera, with a small upward lift on top of the aim.
            vel = cam.forward * Speed + Vector3.up * 1.5f;
            flying = 0f;
            shown = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The sphere has no collider, so only the raycast decides where the pearl lands.
            Destroy(shown.GetComponent<Collider>());
            shown.transform.localScale = Vector3.one * (0.25f * BlockWorld.S);
            shown.GetComponent<MeshRenderer>().sharedMaterial = Atlas.Opaque;
            shown.transform.position = pos;
            Sounds.Play("throw", pos, 0.5f, 0.5f, 16f);
        }

        private void Fly(PlayerControllerB p)
        {
            float dt = Time.deltaTime;
            flying += dt;
            vel += Vector3.down * (Gravity * dt);
            Vector3 step = vel * dt;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer);
            // Casts a little past the frame's step so fast pearls don't slip through thin
            // surfaces; hitting the thrower is ignored and the pearl moves on.
            if (Physics.Raycast(pos, step.normalized, out RaycastHit hit, step.magnitude + 0.05f, mask, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<PlayerControllerB>() != p)
            { Land(p, hit.point + hit.normal * 0.3f); return; }
            pos += step;
            if (shown != null) shown.transform.position = pos;
            // A pearl still flying after 6 seconds is dropped with no teleport.
            if (flying > MaxFlight) Land(null, default);
        }

        private void Land(PlayerControllerB p, Vector3 at)
        {
            if (shown != null) Destroy(shown);
            shown = null;
            // Calls with nothing in flight only clear the sphere, so the death check above is
            // harmless each frame.
            if (flying < 0f) return;
            flying = -1f;
            if (p == null) return;
            p.TeleportPlayer(at);
            Sounds.Play("teleport", at, 1f, 1f, 16f);
            // The block game's five points of damage, at five times its health.
            if (!GameModes.LocalCreative) p.DamagePlayer(25, true, true, CauseOfDeath.Unknown, 0, false, Vector3.zero);
            // Endermites are only spawned by the host, and only when the setting is on.
            if (BlockNet.IsServer && Plugin.Endermites.Value) EndermiteAI.ServerMaybeSpawn(at);
        }
    }
}
