using UnityEngine;
using GameNetcodeStuff;

namespace LethalMinecraft;

/// <summary>
/// A player can end up caught inside terrain and unable to move. So:
/// once they have been pushing into something for a moment and are
/// still in it, put them somewhere they fit and log where.
/// </summary>
public class Unwedge : MonoBehaviour
{
    public const float After = 1.5f;

    private float still;
    private Vector3 last;
    public static int Freed;

    private void Update()
    {
        var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (p == null || p.isPlayerDead || !p.isPlayerControlled || p.inSpecialInteractAnimation
            || p.isClimbingLadder || p.inAnimationWithEnemy != null || p.isTypingChat || p.inTerminalMenu
            || CreativeFlight.Flying)
        { still = 0; return; }

        var pos = p.transform.position;
        bool pushing = p.moveInputVector.sqrMagnitude > 0.25f;
        // Input counts as pushing above half strength (0.25 squared). Moving more than 0.05 units
        // from where the stall began restarts the count.
        if (!pushing || (pos - last).sqrMagnitude > 0.0025f) { still = 0; last = pos; return; }
        still += Time.deltaTime;
        if (still < After) return;
        // Resetting here means each stall is checked once per 1.5 seconds, not on every frame.
        still = 0;

        // A body that fits with a 0.03 margin is only pressing against a wall, so it is left where
        // it is.
        if (Commands.BodyFits(pos, p, 0.03f)) return;
        var spot = Commands.NearestFit(pos, p);
        if (spot == null) { Plugin.Log.LogInfo($"[unwedge] caught at {pos}, no free spot near"); return; }
        Plugin.Log.LogInfo($"[unwedge] caught at {pos}: moved to {spot.Value}");
        p.TeleportPlayer(spot.Value);
        p.ResetFallGravity();
        // The stall is measured from the new spot, so the jump is not read as movement.
        last = spot.Value;
        Freed++;
    }
}
