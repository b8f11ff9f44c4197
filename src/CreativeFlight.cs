using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalMinecraft;

/// <summary>
/// Creative flight: jump twice quickly to take off or drop. While flying, jump climbs, crouch
/// sinks, and gravity and fall damage are off. Landing, dying or leaving creative ends it.
/// </summary>
[HarmonyPatch]
public class CreativeFlight : MonoBehaviour
{
    public static bool Flying;

    const float DoubleTap = 0.3f, Vertical = 8f;

    static InputAction jump, crouch;
    float lastJump = -10f, tookOff;

    static PlayerControllerB Local => GameNetworkManager.Instance?.localPlayerController;

    static void FindActions()
    {
        if (jump != null) return;
        try
        {
            var a = IngamePlayerSettings.Instance.playerInput.actions;
            jump = a.FindAction("Jump", false);
            crouch = a.FindAction("Crouch", false);
        }
        catch { }
    }

    static bool Free(PlayerControllerB p) => !p.isTypingChat && !p.inTerminalMenu && !SlotScreen.AnyOpen;

    void OnDestroy() => Flying = false;

    void Update()
    {
        var p = Local;
        if (p == null || p.isPlayerDead || !p.isPlayerControlled || !GameModes.LocalCreative || Spectator.Local)
        {
            Flying = false;
            return;
        }
        FindActions();
        if (jump != null && Free(p) && jump.WasPressedThisFrame())
        {
            if (Time.time - lastJump < DoubleTap)
            {
                Flying = !Flying;
                tookOff = Time.time;
                lastJump = -10f;
            }
            else lastJump = Time.time;
        }
        // Touching the ground ends flight, once past the take-off.
        if (Flying && Time.time - tookOff > 0.5f && p.thisController != null && p.thisController.isGrounded
            && !(jump != null && jump.IsPressed()))
            Flying = false;
    }

    // Vertical speed is set before the game moves the player, so its gravity never builds up.
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPrefix]
    static void Fly(PlayerControllerB __instance)
    {
        if (!Flying || __instance != Local) return;
        float v = 0f;
        if (Free(__instance))
        {
            if (jump != null && jump.IsPressed()) v += Vertical;
            if (crouch != null && crouch.IsPressed()) v -= Vertical;
        }
        __instance.fallValue = v;
        __instance.fallValueUncapped = 0f;
        __instance.isFallingNoJump = false;
        __instance.takingFallDamage = false;
    }
}
