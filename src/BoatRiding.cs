using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalMinecraft;

/// <summary>The local player's seat in a boat: sitting in it, rowing from the first seat,
/// and getting out by crouching.</summary>
[HarmonyPatch]
public static class BoatRiding
{
    public static BoatAI Boat;
    public static int Seat;
    private static InputAction move;
    private static float nextSend;
    private static byte sentKeys;

    /// <summary>Puts the local player down beside the boat.</summary>
    public static void GetOut()
    {
        PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
        BoatAI b = Boat;
        Boat = null;
        if (p == null) return;
        p.disableMoveInput = false;
        if (b != null) p.TeleportPlayer(b.transform.position + b.transform.right * 1.2f + Vector3.up * 0.3f);
    }

    /// <summary>Crouching asks the server to let this player out, instead of crouching.</summary>
    [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed"), HarmonyPrefix]
    private static bool CrouchOut(PlayerControllerB __instance)
    {
        if (Boat == null || __instance != GameNetworkManager.Instance?.localPlayerController) return true;
        BlockNet.RequestAnimal(Boat.NetworkObjectId);
        return false;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed"), HarmonyPrefix]
    private static bool NoJump(PlayerControllerB __instance) =>
        Boat == null || __instance != GameNetworkManager.Instance?.localPlayerController;

    /// <summary>Sits the player in the seat after every move they make that frame; the first
    /// seat's move keys row the boat.</summary>
    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
    private static void Sit(PlayerControllerB __instance)
    {
        PlayerControllerB p = __instance;
        BoatAI b = Boat;
        if (b == null || p != GameNetworkManager.Instance?.localPlayerController) return;
        if (b.isEnemyDead || p.isPlayerDead) { GetOut(); return; }
        p.disableMoveInput = true;
        // Alone in a two-seat boat the rider sits mid-boat; with two, the seats are 0.2 forward and 0.6 back.
        float along = b.SeatCount == 1 ? 0f : Seat == 0 ? 0.2f : -0.6f;
        p.transform.position = b.transform.position + b.transform.forward * (along * BlockWorld.S) + Vector3.up * (0.1f * BlockWorld.S);
        p.fallValue = 0; p.fallValueUncapped = 0;
        if (Seat != 0) return;
        if (move == null) move = IngamePlayerSettings.Instance?.playerInput?.actions.FindAction("Move");
        Vector2 mv = move != null && !p.inSpecialMenu && !p.isTypingChat ? move.ReadValue<Vector2>() : Vector2.zero;
        // Bit 1 forward, 2 back, 4 left, 8 right, as BoatAI.ServerInput reads them.
        byte keys = (byte)((mv.y > 0.3f ? 1 : 0) | (mv.y < -0.3f ? 2 : 0) | (mv.x < -0.3f ? 4 : 0) | (mv.x > 0.3f ? 8 : 0));
        // Sent on a change, and every 0.25 s while held so the boat's 0.5 s freshness holds.
        if (keys == sentKeys && (keys == 0 || Time.time < nextSend)) return;
        sentKeys = keys;
        nextSend = Time.time + 0.25f;
        BlockNet.RequestBoatInput(b.NetworkObjectId, keys);
    }
}
