using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    // Keeps every player's hotbar layout in step across host and clients.
    //
    // Each client reports its own hotbar at a fixed pace. The host compares the
    // report with its own view. When the same mismatch is seen twice in a row,
    // the host takes the client's layout and sends it to everyone.
    [HarmonyPatch]
    public static class SlotSync
    {
        /// <summary>
        /// A currentItemSlot of this value means the hand shows ItemOnlySlot, not an ItemSlots
        /// entry; any other value outside the array's range selects nothing.
        /// </summary>
        internal const int BeltSlot = 50;

        static bool inGrab;

        // While another player's grab is being applied here, a full hotbar on this
        // side must not refuse it. Use their current slot until their layout arrives.
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.GrabObjectClientRpc)), HarmonyPrefix]
        static void GrabStarts() { inGrab = true; }

        /// <summary>
        /// A finalizer runs even when the RPC throws, so inGrab can never stay set after a failed
        /// grab.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.GrabObjectClientRpc)), HarmonyFinalizer]
        static void GrabEnds() { inGrab = false; }

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.FirstEmptyItemSlot)), HarmonyPostfix]
        static void NeverFullForOthers(PlayerControllerB __instance, ref int __result)
        {
            // Only a "no free slot" answer given during another player's grab is changed; the
            // owner's own result stands.
            if (__result != -1 || !inGrab || __instance.IsOwner || !Enabled) return;
            // Out-of-range slots, including BeltSlot, fall back to slot 0.
            __result = __instance.currentItemSlot >= 0 && __instance.currentItemSlot < __instance.ItemSlots.Length
                ? __instance.currentItemSlot : 0;
            Plugin.Log.LogWarning($"[slotsync] {__instance.playerUsername}'s hotbar is full here but they picked something up: slot {__result} until their layout comes");
        }

        // The held object must match what the current slot shows. When it has not
        // matched for a full second, repair the local hand from the slots.
        static float heldWrongSince = -1;
		/// <summary>
		/// Tick calls this every 0.5 s, so a repair lands on the third mismatched tick in a row:
		/// the first starts the clock, the one at +0.5 s waits, and the one at +1.0 s acts.
		/// </summary>
		static void FixOwnHand(PlayerControllerB p)
		{
            GrabbableObject mirror = p.currentItemSlot == BeltSlot ? p.ItemOnlySlot
                : p.currentItemSlot >= 0 && p.currentItemSlot < p.ItemSlots.Length ? p.ItemSlots[p.currentItemSlot] : null;
            // An empty slot with nothing held counts as matching, whatever isHoldingObject says.
            if (p.currentlyHeldObjectServer == mirror && (mirror == null || p.isHoldingObject)) { heldWrongSince = -1; return; }
            if (heldWrongSince < 0) { heldWrongSince = Time.time; return; }
            if (Time.time - heldWrongSince < 1f) return;
            // Cleared first, so the next repair again needs a full second of mismatch.
            heldWrongSince = -1;
			// Captured before anything changes, so the log shows the broken state.
			string state = $"hand={(p.currentlyHeldObjectServer != null ? p.currentlyHeldObjectServer.itemProperties.itemName : "-")} slot {p.currentItemSlot}={(mirror != null ? mirror.itemProperties.itemName : "-")} holding={p.isHoldingObject}";
            // A spawned object that is held by us but missing from every slot is put
            // back: into the current slot if it is empty, otherwise into the first free one.
            if (p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer.NetworkObject != null
                && p.currentlyHeldObjectServer.NetworkObject.IsSpawned
                && p.currentlyHeldObjectServer.playerHeldBy == p
                && !p.ItemSlots.Contains(p.currentlyHeldObjectServer) && p.ItemOnlySlot != p.currentlyHeldObjectServer)
            {
                // If the current slot is empty and is not the belt, it is used; otherwise the
                // first null entry is used, and -1 means the hotbar is full.
                int slot = mirror == null && p.currentItemSlot != BeltSlot ? p.currentItemSlot : Array.IndexOf(p.ItemSlots, null);
                if (slot >= 0)
                {
                    p.ItemSlots[slot] = p.currentlyHeldObjectServer;
                    // The HUD icon array is indexed like ItemSlots.
                    UnityEngine.UI.Image icon = HUDManager.Instance.itemSlotIcons[slot];
                    icon.sprite = p.currentlyHeldObjectServer.itemProperties.itemIcon; icon.enabled = true;
                    // Only a return into the current slot makes hand and slot agree. Otherwise
                    // this falls through and the hand is rebuilt from the current slot.
                    if (slot == p.currentItemSlot) { p.isHoldingObject = true; Plugin.Log.LogWarning($"[slotsync] fixed my hand: {state} -> back in slot {slot}"); return; }
                }
            }
			// The held object is kept only if it now sits in a slot or the belt; otherwise it is
			// dropped from the hand before switching.
			p.currentlyHeldObjectServer = p.currentlyHeldObjectServer != null && (p.ItemSlots.Contains(p.currentlyHeldObjectServer) || p.ItemOnlySlot == p.currentlyHeldObjectServer) ? p.currentlyHeldObjectServer : null;
			p.SwitchToItemSlot(p.currentItemSlot, null);
            p.isHoldingObject = p.currentlyHeldObjectServer != null;
            p.twoHanded = p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer.itemProperties.twoHanded;
            Plugin.Log.LogWarning($"[slotsync] fixed my hand: {state}");
		}

        public static bool Enabled = true;

        /// <summary>
        /// The host keys this by the sender's client id; the clients' map below uses playerClientId
        /// cast to int.
        /// </summary>
        static readonly Dictionary<ulong, string> mismatch = new();
        static readonly Dictionary<int, string> clientMismatch = new();
        const float Every = 0.5f;
        static float next;
        static string lastSig;
        static int stable;
        static float lastSent;
        static string lastSentSig;
        public static int Corrections;

        static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Format "slot:id,id,...|belt", e.g. "1:0,42,0,0|0". Both receive methods build reports in
        /// this same shape, so a plain string compare detects drift.
        /// </summary>
        public static string Signature(PlayerControllerB p)
            => $"{p.currentItemSlot}:{string.Join(",", p.ItemSlots.Select(Id))}|{Id(p.ItemOnlySlot)}";

        /// <summary>
        /// Empty slots and unspawned items both give 0, so they compare as equal.
        /// </summary>
        static ulong Id(GrabbableObject g) => g != null && g.NetworkObject != null && g.NetworkObject.IsSpawned ? g.NetworkObjectId : 0;

        // An id in a reported layout must name nothing, or an item this player already has.
        static bool Holds(PlayerControllerB p, ulong id)
        {
            // Empty and unknown ids are allowed; Apply turns them into empty slots.
            if (id == 0 || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject n)) return true;
            GrabbableObject g = n.GetComponent<GrabbableObject>();
            return g == null || g.playerHeldBy == p || p.ItemSlots.Contains(g) || p.ItemOnlySlot == g;
        }

        // Mid-animation, typing or with an inventory move pending, the slots are in flux.
        static bool Busy(PlayerControllerB p) => p.isGrabbingObjectAnimation || p.throwingObject || p.activatingItem || p.inSpecialInteractAnimation || p.isTypingChat || Inventory.Pending;

        public static void Tick()
        {
            if (!Enabled || Time.time < next) return;
            next = Time.time + Every;
            PlayerControllerB p = Local;
            if (p == null || !p.isPlayerControlled || p.isPlayerDead || !BlockNet.IsConnected) { lastSig = null; return; }
            // Every counter is reset, so after busy ends a layout must again hold for two ticks.
            if (Busy(p)) { stable = 0; lastSig = null; heldWrongSince = -1; return; }   // grabbing or throwing: hands move in private, say nothing
            FixOwnHand(p);
            string sig = Signature(p);
            // A layout must read the same on two ticks at least 0.5 s apart before it is reported.
            if (sig != lastSig) { lastSig = sig; stable = 0; return; }
            stable++;
            // The same layout is sent again after 2 s. That repeat is what lets the host see an
            // unchanged mismatch a second time and act on it.
            if (sig != lastSentSig || Time.time - lastSent > 2)
            {
                lastSentSig = sig; lastSent = Time.time;
                if (!BlockNet.IsServer) BlockNet.RequestSlotLayout(p.currentItemSlot, p.ItemSlots.Select(Id).ToArray(), Id(p.ItemOnlySlot));
                else BlockNet.ServerSlotLayout(p, p.currentItemSlot, p.ItemSlots.Select(Id).ToArray(), Id(p.ItemOnlySlot), false);
            }
        }

        public static string DevState()
        {
            PlayerControllerB p = Local;
            if (p == null) return "no player";
            return $"busy={Busy(p)} (grab={p.isGrabbingObjectAnimation} throw={p.throwingObject} act={p.activatingItem} special={p.inSpecialInteractAnimation} typing={p.isTypingChat} grabbing={p.currentlyGrabbingObject != null} pending={Inventory.Pending}) stable={stable} sent={Time.time - lastSent:F1}s ago sig={lastSig}";
        }

        // Host: a mismatch is only acted on after the same report arrives twice in
        // a row, so a single report taken mid-change never costs anyone a layout.
        public static void ServerReceive(ulong sender, int cur, ulong[] ids, ulong belt)
        {
            if (!Enabled) return;
            PlayerControllerB p = ServerLogic.PlayerFor(sender);
            // A report with a different slot count is dropped.
            if (p == null || p.isPlayerDead || ids.Length != p.ItemSlots.Length) return;
            if (p.isGrabbingObjectAnimation || p.throwingObject) { mismatch.Remove(sender); return; }   // mid-pickup: their fingers know things ours don't yet
            if (!ids.All(id => Holds(p, id)) || !Holds(p, belt))
            {
                mismatch.Remove(sender);
                Plugin.Log.LogWarning($"[slotsync] {p.playerUsername}'s reported hotbar lists items they don't hold: ignored");
                return;
            }
            string report = $"{cur}:{string.Join(",", ids)}|{belt}", sig = Signature(p);
            if (report == sig) { mismatch.Remove(sender); return; }
            // A new or different mismatch is only remembered. Only an identical second report gets
            // past this line.
            if (!mismatch.TryGetValue(sender, out string first) || first != report) { mismatch[sender] = report; return; }
            mismatch.Remove(sender);

            Corrections++;
            Plugin.Log.LogWarning($"[slotsync] {p.playerUsername}'s hotbar was out of step on the host: host {sig} / theirs {report}: taking theirs");
            Apply(p, cur, ids, belt);
            // Forced, so clients apply it at once without their own two-report wait.
            BlockNet.ServerSlotLayout(p, cur, ids, belt, true);
        }

        public static void ClientReceive(PlayerControllerB p, int cur, ulong[] ids, ulong belt, bool force)
        {
            if (!Enabled || p == null || p.IsOwner || ids.Length != p.ItemSlots.Length) return;   // your own ground truth outranks the host
            ulong who = p.playerClientId;
            string report = $"{cur}:{string.Join(",", ids)}|{belt}";
            if (!force)
            {
                // A matching report, or one that arrives mid-grab, clears any pending mismatch.
                if (report == Signature(p) || p.isGrabbingObjectAnimation) { clientMismatch.Remove((int)who); return; }
                if (!clientMismatch.TryGetValue((int)who, out string first) || first != report) { clientMismatch[(int)who] = report; return; }
            }
            clientMismatch.Remove((int)who);
            // A forced layout that already matches is not applied again.
            if (report == Signature(p)) return;
            Plugin.Log.LogWarning($"[slotsync] {p.playerUsername}'s hotbar was out of step here: {Signature(p)} / theirs {report}");
            Apply(p, cur, ids, belt);
        }

        public static void Apply(PlayerControllerB p, int cur, ulong[] ids, ulong belt)
        {
            if (p == null || p.IsOwner || ids.Length != p.ItemSlots.Length) return;
            Dictionary<ulong, NetworkObject> objs = NetworkManager.Singleton.SpawnManager.SpawnedObjects;
            GrabbableObject Get(ulong id) => id != 0 && objs.TryGetValue(id, out NetworkObject n) ? n.GetComponent<GrabbableObject>() : null;

            // A snapshot that includes the belt, used only to log items that the new layout drops.
            List<GrabbableObject> before = new(p.ItemSlots) { p.ItemOnlySlot };
            for (int i = 0; i < ids.Length; i++) p.ItemSlots[i] = Get(ids[i]);
            p.ItemOnlySlot = Get(belt);

            foreach (GrabbableObject g in p.ItemSlots.Concat(new[] { p.ItemOnlySlot }))
                if (g != null) { g.playerHeldBy = p; g.isHeld = true; g.parentObject = p.serverItemHolder; g.EnablePhysics(false); }
            // Items left out of the layout are logged but not released.
            foreach (GrabbableObject g in before)
                if (g != null && !p.ItemSlots.Contains(g) && p.ItemOnlySlot != g)
                    Plugin.Log.LogWarning($"[slotsync] {p.playerUsername}: {g.itemProperties.itemName} ({g.NetworkObjectId}) isn't in their hotbar");

            GrabbableObject hand = cur == BeltSlot ? p.ItemOnlySlot : cur >= 0 && cur < p.ItemSlots.Length ? p.ItemSlots[cur] : null;
            // The held object is cleared only when it is neither the new hand nor anywhere in the
            // new layout.
            if (p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer != hand
                && !p.ItemSlots.Contains(p.currentlyHeldObjectServer) && p.ItemOnlySlot != p.currentlyHeldObjectServer)
                p.currentlyHeldObjectServer = null;

            p.SwitchToItemSlot(cur, null);
            p.isHoldingObject = p.currentlyHeldObjectServer != null;
            p.twoHanded = p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer.itemProperties.twoHanded;
            // Everything but the held item is pocketed and hidden.
            foreach (GrabbableObject g in p.ItemSlots.Concat(new[] { p.ItemOnlySlot }))
                if (g != null) { g.isPocketed = g != p.currentlyHeldObjectServer; g.EnableItemMeshes(g == p.currentlyHeldObjectServer); }
        }
    }
}
