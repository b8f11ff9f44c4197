using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Travel between the moon and the Nether through portals, for the local player: a moment in a
    /// portal's blocks takes them across. Also makes the Nether on this peer once a portal stands on
    /// the moon, drops it when the round ends, and catches falls below it.
    /// </summary>
    public class NetherTravel : MonoBehaviour
    {
        /// <summary>Seconds in a portal before it takes you, and before another can.</summary>
        const float Dwell = 1.5f, Rest = 3f;
        float inPortal, restUntil, nextLook;
        bool hasCameFrom;
        Vector3 cameFrom;

        void Update()
        {
            var bw = BlockWorld.Instance;
            if (bw == null) return;
            if (!bw.WorldFrameAvailable)
            {
                if (NetherFortress.Root != null) NetherFortress.Clear();
                hasCameFrom = false;
                return;
            }
            if (NetherFortress.Root == null && Time.time >= nextLook)
            {
                nextLook = Time.time + 1f;
                if (bw.Blocks.Values.Any(b => b.Key.Frame == 0 && b.Data.Def == Blocks.NetherPortal)) NetherFortress.Ensure();
            }
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p == null) return;
            NetherVoid.Tick(p);
            var portal = PortalAt(bw, p);
            if (portal == null || p.isPlayerDead || Time.time < restUntil) { inPortal = 0f; return; }
            if ((inPortal += Time.deltaTime) < Dwell) return;
            inPortal = 0f;
            restUntil = Time.time + Rest;
            Travel(p, portal);
        }

        /// <summary>The portal block at the player's feet or head, if any.</summary>
        static BlockInstance PortalAt(BlockWorld bw, PlayerControllerB p)
        {
            var c = Ground.CellOf(p.transform.position + Vector3.up * (0.2f * BlockWorld.S));
            for (int y = 0; y < 2; y++)
            {
                var b = bw.Get(Ground.KeyOf(c + Vector3Int.up * y));
                if (b != null && b.Data.Def == Blocks.NetherPortal && b.Go != null) return b;
            }
            return null;
        }

        void Travel(PlayerControllerB p, BlockInstance portal)
        {
            Vector3 at, facing;
            bool toNether = !NetherFortress.Contains(portal.Go.transform.position);
            if (toNether)
            {
                NetherFortress.Ensure();
                if (!NetherLinks.ArrivalFor(portal.Go.transform.position, out at, out facing, out var o, out var axis, out var build)) return;
                if (build && BlockNet.IsServer) NetherLinks.ServerBuild(o, axis);
                hasCameFrom = true;
                cameFrom = portal.Go.transform.position;
            }
            else
            {
                var to = NetherLinks.ReturnTarget(portal, hasCameFrom, cameFrom);
                if (to == null || !NetherLinks.FrontOf(to, out at, out facing)) return;
            }
            Plugin.Log.LogInfo($"[nether] {p.playerUsername} goes {(toNether ? "into" : "out of")} the Nether: {at}");
            float yaw = facing.sqrMagnitude > 0f ? Quaternion.LookRotation(facing).eulerAngles.y : p.transform.eulerAngles.y;
            p.ResetFallGravity();
            p.TeleportPlayer(at, true, yaw, false, true);
            // The Nether counts as inside, as the factory does; back on the moon, outside.
            p.isInsideFactory = toNether;
            BlockNet.RequestInside(toNether);
            foreach (GrabbableObject g in p.ItemSlots)
                if (g != null) g.isInFactory = toNether;
        }
    }
}
