using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    // After the game picks where a dropped mod item lands, the landing spot is raised to the first
    // surface straight below the item when that surface is higher. Other items are left alone.
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.FallToGround))]
    static class FallOntoDefault
    {
        /// <summary>
        /// After the game sets where a dropped mod item lands, the landing spot is raised to the
        /// first surface straight below the item if that surface is higher.
        /// </summary>
        static void Postfix(GrabbableObject __instance, bool justSpawned)
        {
            if (justSpawned || __instance == null || __instance.itemProperties == null) return;

            var name = __instance.itemProperties.name;
            if (name == null || !name.StartsWith("LMC_")) return;

            Vector3 from = __instance.transform.position;
            RaycastHit hit;
            if (!Physics.Raycast(from, Vector3.down, out hit, 80f, 268437761,
                QueryTriggerInteraction.Ignore)) return;

            Vector3 rest = hit.point + __instance.itemProperties.verticalOffset * Vector3.up;

            Transform parent = __instance.transform.parent;
            // When the item has a parent, targetFloorPosition is in the parent's local space. It
            // is turned into world space for the comparison here and converted back when written.
            Vector3 now = parent != null
                ? parent.TransformPoint(__instance.targetFloorPosition)
                : __instance.targetFloorPosition;

            // The 0.01 margin leaves the spot alone unless the surface is clearly higher, so an
            // item already resting on it keeps its spot.
            if (rest.y <= now.y + 0.01f) return;

            __instance.targetFloorPosition = parent != null ? parent.InverseTransformPoint(rest) : rest;
        }
    }
}
