using System;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using LethalMinecraft;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Keeps the out-of-bounds trigger from acting on players inside the Nether fortress, and returns players
    /// who fall below the Nether to the ship.
    /// </summary>
    [HarmonyPatch]
    public static class NetherVoid
    {
        public static int Ignored;
        public static int Rescued;

        /// <summary>
        /// Skips the out-of-bounds handling for players and player ragdolls that are inside the Nether fortress.
        /// </summary>
        [HarmonyPatch(typeof(OutOfBoundsTrigger), "OnTriggerEnter")]
        [HarmonyPrefix]
        private static bool TriggerEnter(Collider other)
        {
            if (other == null || NetherFortress.Root == null) return true;
            if (!NetherFortress.Contains(other.transform.position)) return true;
            // Only the Player tag and tags starting with PlayerRagdoll are spared; items and other
            // colliders inside the fortress still get the normal handling.
            if (!other.CompareTag("Player") && !other.tag.StartsWith("PlayerRagdoll"))
                return true;
            Ignored++;
            // Returning false makes Harmony skip the original OnTriggerEnter, so the trigger does
            // nothing to this collider.
            return false;
        }

        public static void Tick(PlayerControllerB p)
        {
            if (p == null || p.isPlayerDead || !p.isPlayerControlled || NetherFortress.Root == null) return;
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.inShipPhase) return;
            float y = p.transform.position.y;
            // Only players in the band below the Nether are brought back.
            if (y >= -440f) return;
            // So only -1000 <= y < -440 qualifies: y = -500 is rescued, while -300 or -1200 is
            // not.
            if (y < -1000f) return;

            Rescued++;
            Plugin.Log.LogInfo($"[nether] {p.playerUsername} fell out of the Nether at {p.transform.position}: back to the ship");

            p.ResetFallGravity();
            p.TeleportPlayer(sor.outsideShipSpawnPosition.position, false, 0f, false, true);
            // The player, the networked inside state and every held item are all set to outside,
            // so nothing still counts as in the factory after the teleport.
            p.isInsideFactory = false;
            BlockNet.RequestInside(false);
            foreach (GrabbableObject g in p.ItemSlots)
                if (g != null) g.isInFactory = false;
        }

        /// <summary>
        /// Diagnostic summary: the counters, where loose items are, and every out-of-bounds trigger with its bounds.
        /// </summary>
        public static string Describe()
        {
            var sb = new StringBuilder($"ignored={Ignored} rescued={Rescued} ");
            int inNether = 0, byShip = 0, other = 0;
            var strays = new StringBuilder(); int n = 0;
            // Without a StartOfRound instance, distance to the ship is measured from the origin.
            Vector3 ship = StartOfRound.Instance ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
            foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (g.isHeld || g.isInShipRoom) continue;
                Vector3 p = g.transform.position;
                if (NetherFortress.Contains(p)) { inNether++; continue; }
                if (Vector3.Distance(p, ship) < 25f) { byShip++; continue; }
                // Every stray is counted, but only the first 12 are listed.
                other++; if (n++ < 12) strays.Append($"{g.itemProperties?.itemName}@{p.x:F0},{p.y:F0},{p.z:F0} ");
            }
            sb.Append($"items: nether={inNether} byShip={byShip} elsewhere={other} ({strays}) ");
            foreach (OutOfBoundsTrigger t in UnityEngine.Object.FindObjectsOfType<OutOfBoundsTrigger>())
            {
                Collider c = t.GetComponent<Collider>();
                if (c == null) { sb.Append($"[{t.name} no collider] "); continue; }
                var b = c.bounds;
                // True when the bounds overlap the y band from -440 to -340.
                bool near = b.max.y > -440f && b.min.y < -340f;
                sb.Append($"[{t.name} min={b.min} max={b.max} nether={near} enabled={c.enabled && t.gameObject.activeInHierarchy}] ");
            }
            return sb.ToString();
        }
    }
}
