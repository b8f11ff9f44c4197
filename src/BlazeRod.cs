/*
 * Defines the blaze rod as a grabbable item with a fixed lookup key, and passes its game object to
 * SpawnFix.Clear when Unity calls Awake.
 */
using System;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using Unity.AI.Navigation;
using Unity.Netcode;
using DunGen;
using Object = UnityEngine.Object;

namespace LethalMinecraft {
public class BlazeRod : GrabbableObject
{
    public const string Key = "blaze_rod";
    private void Awake() => SpawnFix.Clear(gameObject);
}
}
