using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft;

/// Last-resort recovery: when a walking player has held movement input without
/// moving for a short while and the body no longer fits where it stands, move
/// it to the nearest free spot. Skipped during interactions, ladders, enemy
/// animations, typing, the terminal and CreativeFlight.
public class Unwedge : MonoBehaviour
{
    private float still;
    private Vector3 last;

    public const float After = 1.5f;
    public static int Freed;

    void Update()
    {
        // Any blocking state, or no local player, clears the timer, so stillness must build up
        // again once free.
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me == null || me.isPlayerDead || !me.isPlayerControlled ||
            me.inSpecialInteractAnimation || me.isClimbingLadder || me.inAnimationWithEnemy != null ||
            me.isTypingChat || me.inTerminalMenu ||
            CreativeFlight.Flying)
        {
            still = 0;
            return;
        }

        Vector3 at = me.transform.position;
        // Input under 0.5 in magnitude (0.25 squared) or a move over 0.05 units (0.0025 squared)
        // means not stuck; the anchor moves to the current spot.
        if (me.moveInputVector.sqrMagnitude <= 0.25f || (at - last).sqrMagnitude > 0.0025f)
        {
            still = 0;
            last = at;
            return;
        }
        still += Time.deltaTime;
        if (still < After)
        {
            return;
        }
        // Reset so a fit check runs at most once per 1.5 s of stillness.
        still = 0;

        // A body that still fits with 0.03 margin is just pushing against a wall, so it is left
        // alone.
        if (Commands.BodyFits(at, me, 0.03f))
        {
            return;
        }
        Vector3? fit = Commands.NearestFit(at, me);
        if (fit == null)
        {
            Plugin.Log.LogInfo($"[unwedge] caught at {at}, no free spot near");
            return;
        }
        Plugin.Log.LogInfo($"[unwedge] caught at {at}: moved to {fit.Value}");
        me.TeleportPlayer(fit.Value, false);
        me.ResetFallGravity();
        // Re-anchor at the new spot so the teleport itself is not read as movement.
        last = fit.Value;
        Freed++;
    }
}
