using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Makes players step up stairs and bottom slabs. While such a block is just ahead of the player the
    /// CharacterController's stepOffset is raised to about half a block; elsewhere the original offset is kept.</summary>
    public static class StairsStep
    {
        private static float nextCheck;
        private static bool near;
        public static bool Near => near;

        public static void Tick(PlayerControllerB p)
        {
            CharacterController cc = p != null ? p.thisController : null;
            if (cc == null) return;
            // The controller's first stepOffset is taken as the normal value and is restored away
            // from stairs.
            if (normal < 0) normal = cc.stepOffset;
            if (Time.time >= nextCheck)
            {
                // The overlap runs at most ten times a second; between checks the last result
                // stands.
                nextCheck = Time.time + 0.1f;
                near = false;
                int n = Physics.OverlapSphereNonAlloc(p.transform.position + Vector3.up * 0.35f + p.transform.forward * 0.4f,
                    0.75f, hits, 1 << BlockWorld.SolidLayer, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n && !near; i++)
                {
                    BlockRef r = hits[i].GetComponentInParent<BlockRef>();
                    BlockInstance b = r != null ? BlockWorld.Instance?.Get(r.Key) : null;
                    if (b == null) continue;
                    // Only slabs with the low two state bits clear count, the bottom slabs.
                    if (b.Data.Def.Shape == BlockShape.Stairs || (b.Data.Def.Shape == BlockShape.Slab && (b.Data.State & 3) == 0)) near = true;
                }
            }
            // Half a block plus a small margin, unless a dev override is set.
            float want = near ? Mathf.Max(normal, DevWant > 0 ? DevWant : BlockWorld.S * 0.5f + 0.08f) : normal;
            // It is raised only while grounded, but lowered at any time once no such block is
            // near.
            if (!Mathf.Approximately(cc.stepOffset, want) && (cc.isGrounded || !near)) cc.stepOffset = want;
        }

        private static float normal = -1f;
        public static float DevWant = -1f;
        /// <summary>
        /// Only 16 colliders are checked per query; any beyond that are skipped.
        /// </summary>
        private static readonly Collider[] hits = new Collider[16];
    }
}
