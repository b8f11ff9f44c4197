/*
 * Turns holding and releasing the use button with a bow into arrow shots. Hold runs each frame on
 * the client: it builds up DrawTime, poses the mesh and swaps the draw sprites, and on release
 * turns the draw time into power for Shoot. Shoot spends ammo in survival, jitters the aim and
 * asks BlockNet for the shot. ServerShot checks the sender again, clamps the speed and packs the
 * bow's enchant levels into the arrow. DrawTime is shared with the Update prefix, which slows the
 * local player during any draw, charge, meal, drink or scope.
 */
using GameNetcodeStuff;
using HarmonyLib;
using LethalMinecraft;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft {

// --- BOWS: holding RMB with a bow draws, release fires. The draw time picks the power on ((t²+2t)/3), the aim
// gets a touch of spread, and the server flies the arrow (BlockNet.ServerArrow) carrying the bow's enchants.
// Survival spends an arrow from the inventory, except a plain arrow shot from an Infinity bow.

[HarmonyPatch]
public static class Bow {
    public const string Key = "bow", ArrowKey = "arrow";
    /// <summary>
    /// Shoot matches each slot's ItemKey against these exactly and uses the first slot, in slot
    /// order, that holds a nonzero count.
    /// </summary>
    public static readonly string[] ArrowKeys = { "arrow", "arrow_slowness", "arrow_poison" };
    public static Vector3 DrawPos = new(-0.20f, 0.08f, 0f), DrawRot = new(0, -35, 0); // mesh pose while drawing
    /// <summary>
    /// Power divides the draw time by this, so Power(1) = (1+2)/3 = 1 and a half-second draw gives
    /// (0.25+1)/3 ≈ 0.42.
    /// </summary>
    public const float FullDraw = 1;
    /// <summary>
    /// Releases below this power don't fire: reaching it needs t²+2t ≥ 0.3, about 0.14 s of draw.
    /// </summary>
    public const float MinPower = 0.1f;
    /// <summary>
    /// Launch speed is FullSpeed times power, so a 0.42 draw leaves at about 19 units/s.
    /// </summary>
    public const float FullSpeed = 45f, Gravity = 12f;
    public const float Spread = 0.0172275f; // arrow spread (~1 deg) on the aim
    /// <summary>
    /// Seconds the button has been held on the current draw; 0 means no draw, and the slowdown
    /// prefix reads it too.
    /// </summary>
    public static float DrawTime;
    /// <summary>
    /// Shots counts every shot request this client sends.
    /// </summary>
    public static int Shots, DevOn = -1;            // dev override: -1 follow the host's setting, 0 off, 1 on
    public static int DevRecover = -1;              // dev: -1 follow arrow_recoverable, 0/1 force
    public static bool? HostOn;                     // the setting reported by the host for this game
    /// <summary>
    /// The dev override wins, then the host's reported setting, then the local config value.
    /// </summary>
    public static bool On => DevOn >= 0 ? DevOn == 1 : HostOn ?? Plugin.PlayerBows.Value;

    // Walking slows while drawing a bow, charging a crossbow, eating, drinking or scoping.
    [HarmonyPatch(typeof(PlayerControllerB), "Update"), HarmonyPrefix]
    static void UseSlowdown(PlayerControllerB __instance) {
        // Runs before every player Update but acts only for the local player on the ground. Sprint
        // is cancelled first, so WalkOf sees a multiplier of 1. Then 80% of the walk velocity is
        // pushed back through externalForces, leaving about a fifth of normal speed.
        var p = __instance;
        var held = p.isHoldingObject ? p.currentlyHeldObjectServer : null;
        bool drawing = DrawTime > 0 && held is BowItem, charging = Crossbow.ChargeTime > 0 && held is CrossbowItem;
        // && binds tighter than ||, so this returns for any other player, or when none of the
        // slowing activities is going on.
        if (p != GameNetworkManager.Instance?.localPlayerController || !(drawing || charging) && !Survival.EatingNow && !Potions.Drinking && !Spyglass.Scoping) return;
        if (!p.thisController.isGrounded) return;
        p.sprintMultiplier = 1f;
        p.externalForces += WalkOf(p) * -0.8f;
    }
    public static Vector3 WalkOf(PlayerControllerB p) {
        // Horizontal walk velocity; carry weight divides the speed but is floored at 1, so the
        // result never exceeds movementSpeed times the sprint multiplier.
        var v = p.walkForce * (p.movementSpeed / Mathf.Max(1f, p.carryWeight)) * p.sprintMultiplier;
        v.y = 0f;
        return v;
    }
    static Potions.Effect EffectOf(string key) {
        switch (ItemData.TypeOf(key)) {
            case "arrow_slowness": return Potions.Effect.Slowness;
            case "arrow_poison": return Potions.Effect.Poison;
            default: return Potions.Effect.None;
        }
    }

    /// <summary>
    /// A fromHost call records the host's setting. Any call with bows off removes the bow from the
    /// shop once per session. Turning bows back on doesn't restock it, and storeRemoved is set only
    /// after a removal succeeds, so a failure is retried on the next call.
    /// </summary>
    public static void ApplyHost(bool on, bool fromHost) {
        if (fromHost) HostOn = on;
        if (on || storeRemoved || !ModItems.ByKey.TryGetValue(Key, out var it)) return;
        try { LethalLib.Modules.Items.RemoveShopItem(it); storeRemoved = true; Plugin.Log.LogInfo("[bows] off on this game: the bow isn't sold"); }
        catch (System.Exception e) { Plugin.Log.LogWarning($"[bows] store: {e.Message}"); }   // hide only - the item stays valid for anything already holding one
    }
    /// <summary>
    /// Clears the host report and the removal flag, so the next game starts from the local config.
    /// </summary>
    public static void ResetSession() { HostOn = null; storeRemoved = false; }
    public static bool Recover  => DevRecover >= 0 ? DevRecover == 1 : Plugin.ArrowsRecoverable.Value;
    static bool storeRemoved;

    // 1 s to full draw; power = ((t²+2t)/3), capped at 1.
    public static float Power(float t) { float f = t / FullDraw; f = (f * f + f * 2f) / 3f; return Mathf.Min(1f, f); }

    // The mesh steps through the "item_bow_pulling_0/1/2" tiles as the draw grows.
    static int frame = -1;
    // Client, per frame, for the held bow: RMB draws, release fires; while drawing the mesh is moved into DrawPos/DrawRot.
    static Transform posed;

    /// <summary>
    /// Called each frame with useHeld true while the button is down. On the first frame it's up
    /// with a draw pending, DrawTime becomes power and is zeroed, and the shot fires only if the
    /// power reaches MinPower, so a 0.1 s tap does nothing.
    /// </summary>
    public static void Hold(PlayerControllerB p, BowItem bow, bool useHeld) {
        if (useHeld) DrawTime += Time.deltaTime;                     // keeps growing even with an empty quiver
        else if (DrawTime > 0) { float pow = Power(DrawTime); DrawTime = 0; if (pow >= MinPower) Shoot(p, pow, bow); }
        var mf = bow.GetComponentInChildren<MeshFilter>();
        var t = mf?.transform;
        // The pose eases in over the first 0.15 s of draw; the transform is kept so Release can
        // restore it.
        if (t != null) { float k = DrawTime > 0 ? Mathf.Clamp01(DrawTime / 0.15f) : 0; t.localPosition = DrawPos * k; t.localRotation = Quaternion.Euler(DrawRot * k); posed = t; }
        // Sprite frame by draw time, e.g. 0.7 s picks frame 1; -1 is the resting bow.
        int f = DrawTime <= 0 ? -1 : DrawTime < 0.65f ? 0 : DrawTime < 0.9f ? 1 : 2;
        // The mesh is rebuilt only when the frame changes, and not at all if the atlas lacks that
        // tile.
        if (f != frame) { frame = f; string tk = f < 0 ? "item_bow" : "item_bow_pulling_" + f; if (mf != null && Atlas.Tiles.ContainsKey(tk)) mf.sharedMesh = MeshBuilder.ExtrudedSprite(tk); }
    }
    /// <summary>
    /// Drops the draw without firing and returns the posed mesh to its rest transform.
    /// </summary>
    public static void Release() { DrawTime = 0; frame = -1; if (posed != null) { posed.localPosition = Vector3.zero; posed.localRotation = Quaternion.identity; posed = null; } }

    /// <summary>
    /// Survival spends one arrow unless it is a plain arrow shot from a bow with any Infinity
    /// level, so tipped arrows are always spent. Creative fires a plain arrow with no ammo check.
    /// </summary>
    static void Shoot(PlayerControllerB p, float power, BowItem bow) {
        if (!On) { HudTip("Bows are turned off on this server."); return; }
        var eff = Potions.Effect.None;
        if (!GameModes.IsCreative(p)) {                              // survival spends the arrow when it's fired
            int s = -1;
            for (int i = 0; i < p.ItemSlots.Length; i++) if (p.ItemSlots[i] is StackItem st && System.Array.IndexOf(ArrowKeys, st.ItemKey) >= 0 && Inventory.CountIn(p, i) > 0) { s = i; break; }
            if (s < 0) { HudTip("No arrows."); return; }
            eff = EffectOf(((StackItem)p.ItemSlots[s]).ItemKey);
            if (!(eff == Potions.Effect.None && bow != null && Enchants.Level(bow.Ench, EnchKind.Infinity) > 0)) Inventory.Take(p, s, 1);
        }
        var cam = p.gameplayCamera.transform;
        var dir = cam.forward;
        // Each axis gets a standard-normal jitter scaled by Spread; renormalizing then leaves only
        // the change of angle.
        dir = (dir + new Vector3(Gauss(), Gauss(), Gauss()) * Spread).normalized;
        // The arrow starts half a unit ahead of the camera, nudged right and down; the effect
        // travels as a byte.
        BlockNet.RequestBowShot(cam.position + cam.forward * 0.5f + cam.right * 0.1f - cam.up * 0.1f, dir * FullSpeed * power, (byte)eff);
        Shots++;
    }
    static float Gauss() {
        // Box–Muller transform: two uniform samples give one standard-normal value.
        float u1 = 1f - Random.value, u2 = Random.value;
        return Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Cos(6.2831855f * u2);
    }
    static void HudTip(string s) { try { HUDManager.Instance.DisplayTip("Bow", s, false, false, "LMC_Bow"); } catch { } }

    // Server: the shooter must be holding a bow; the speed is capped, the bow's enchants ride along with the arrow
    // and a survival shot wears the bow.
    public static void ServerShot(ulong sender, Vector3 from, Vector3 vel, byte effect = 0) {
        // The sender must resolve to a player who, in the server's view, holds a bow, and bows
        // must be on.
        var p = ServerLogic.PlayerFor(sender);
        if (p == null || !On) return;
        if (!(p.currentlyHeldObjectServer is BowItem bow)) return;
        // Speeds up to 5% over FullSpeed (47.25) pass as sent; anything faster is cut back to
        // exactly FullSpeed.
        if (vel.magnitude > FullSpeed * 1.05f) vel = vel.normalized * FullSpeed;
        // Infinity counts only for plain arrows, matching the client's ammo rule, and is passed on
        // through Arrow.Flags.
        bool inf = effect == 0 && Enchants.Level(bow.Ench, EnchKind.Infinity) > 0;
        BlockNet.ServerArrow(from, vel, sender, effect, Arrow.Flags(0, inf, false),
            Arrow.EnchByte(Enchants.Level(bow.Ench, EnchKind.Power), Enchants.Level(bow.Ench, EnchKind.Punch), Enchants.Level(bow.Ench, EnchKind.Flame) > 0));
        // Each survival shot costs the bow one use.
        if (!GameModes.IsCreative(sender)) bow.ServerUse(1);
    }
}
}
