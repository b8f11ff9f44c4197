/*
 * Grabbable blaze rod item that runs SpawnFix.Clear on its object when awakened.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
namespace LethalMinecraft;

public class BlazeRod : GrabbableObject {
    public const string Key = "blaze_rod";
    private void Awake() => SpawnFix.Clear(gameObject);
}
