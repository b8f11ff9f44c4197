using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    // Shearing a Minecraft beehive (the vanilla "Hive" thing): one shot with shears yields 3
    // honeycomb, once per hive per round.
    public static class Honeycomb
    {
        public const string HiveName = "Hive";
        static readonly HashSet<ulong> taken = new HashSet<ulong>();
        public static int Sheared;

        // The Minecraft beehive the player's aiming at, if any (held hives don't count).
        public static GrabbableObject AimedHive(PlayerControllerB p)
        {
            var cam = p.gameplayCamera.transform;
            // Hits are walked nearest first, so the closest unheld hive wins over any behind it.
            foreach (var h in Physics.RaycastAll(cam.position, cam.forward, 4f, 64, QueryTriggerInteraction.Collide)
                                     .OrderBy(h => h.distance))
            {
                var g = h.collider.GetComponentInParent<GrabbableObject>();
                if (g != null && !g.isHeld && g.itemProperties != null && g.itemProperties.itemName == HiveName) return g;
            }
            return null;
        }

        /// <summary>Server: shear the hive if the shearer holds shears within reach; each hive once per round.</summary>
        public static void ServerShear(ulong sender, ulong hiveId)
        {
            var p = ServerLogic.PlayerFor(sender);
            if (p == null || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(hiveId, out var netObj)) return;
            var hive = netObj.GetComponent<GrabbableObject>();
            if (hive == null || hive.itemProperties == null || hive.itemProperties.itemName != HiveName || hive.isHeld) return;
            if (!(p.currentlyHeldObjectServer is ToolItem tool) || tool.Kind != ToolKind.Shears) return;
            // The server allows 5 units, a little more than the 4-unit aim ray.
            if (Vector3.Distance(p.transform.position, hive.transform.position) > 5f) return;
            // Add fails on a repeat, so each hive id pays out once until Reset; it is marked even
            // if no honeycomb item is registered.
            if (!taken.Add(hiveId)) return;
            if (ModItems.ByKey.TryGetValue("honeycomb", out var comb))
                ModItems.ServerSpawnStack(comb, 3, hive.transform.position + Vector3.up * 0.4f);
            BlockNet.ServerSound(hive.transform.position, "sheep.shear", 0.8f, 1.2f);
            // Creative players shear without wearing down the shears.
            if (!GameModes.IsCreative(p.actualClientId)) tool.ServerUse(1);
            Sheared++;
        }

        /// <summary>
        /// This must run each round, or sheared hives stay spent.
        /// </summary>
        public static void Reset() { taken.Clear(); }
    }
}
