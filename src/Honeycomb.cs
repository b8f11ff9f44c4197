using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// Honey from the Hive: shears give 3 comb, a glass bottle gives one honey bottle.
// Either empties the hive until the next reset.
public static class Honeycomb
{
    public const string HiveName = "Hive";   // the stock item (the bees model)
    /// <summary>
    /// Keyed by network object id and shared by shears and bottle, so one harvest of either empties
    /// the hive. Only Reset clears it.
    /// </summary>
    private static readonly HashSet<ulong> taken = new();   // hives already emptied
    public static int Sheared;               // server: how many times
    public static int Bottled;               // server: honey bottles drawn

    // The vanilla Hive aimed at: within 4 units, an unheld item.
    public static GrabbableObject AimedHive(PlayerControllerB p)
    {
        var cam = p.gameplayCamera.transform;
        // Layer mask 64 is layer 6 alone, with triggers included. RaycastAll is unordered, so hits
        // are sorted nearest first. The first unheld Hive wins, so a held one in front doesn't
        // block.
        foreach (var h in Physics.RaycastAll(cam.position, cam.forward, 4f,
                     64, QueryTriggerInteraction.Collide)
                 .OrderBy(h => h.distance))
        {
            var gr = h.collider.GetComponentInParent<GrabbableObject>();
            if (gr != null && !gr.isHeld && gr.itemProperties != null && gr.itemProperties.itemName == HiveName)
                return gr;
        }
        return null;
    }

    // Server: comb a hive with held shears, or draw a bottle of honey with a held
    // glass bottle. 3 comb / one bottle each, then the hive refuses the next of either.
    public static void ServerShear(ulong sender, ulong hiveId, bool bottle = false)
    {
        // Held shears (or a held glass bottle with the fill variant), in reach of an unheld, never-emptied hive
        var pcb = ServerLogic.PlayerFor(sender);
        if (pcb == null) return;
        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(hiveId, out var no)) return;
        var gr = no.GetComponent<GrabbableObject>();
        if (gr == null || gr.itemProperties == null || gr.itemProperties.itemName != HiveName || gr.isHeld) return;
        if (bottle)
        {
            var glass = pcb.currentlyHeldObjectServer as StackItem;
            if (glass == null || glass.ItemKey != "glass_bottle" || glass.Count <= 0) return;
            // The server measures 5 units from the body, looser than the client's 4-unit aim from
            // the camera.
            if (Vector3.Distance(pcb.transform.position, gr.transform.position) > 5f) return;
            // Add both tests and marks the hive. It comes after every other check, so a rejected
            // attempt leaves the hive full.
            if (!taken.Add(hiveId))
            { BlockNet.ServerToast(sender, "It's empty: its honey's been taken."); return; }
            if (!GameModes.IsCreative(pcb.actualClientId)) glass.ServerUseUp(pcb);
            Inventory.ServerSpawnFor(sender, "honey_bottle", 1, true);
            BlockNet.ServerSound(gr.transform.position, "bottle.fill", 0.8f, 1f);
            Bottled++;
            return;
        }
        var sh = pcb.currentlyHeldObjectServer as ToolItem;
        if (sh == null || sh.Kind != ToolKind.Shears) return;
        if (Vector3.Distance(pcb.transform.position, gr.transform.position) > 5f) return;
        if (!taken.Add(hiveId)) return;   // second shear on the same hive: nothing
        // Without a registered honeycomb item, the hive is still emptied and the shears still
        // worn, with no comb.
        if (ModItems.ByKey.TryGetValue("honeycomb", out var comb))
            ModItems.ServerSpawnStack(comb, 3, gr.transform.position + Vector3.up * 0.4f);
        BlockNet.ServerSound(gr.transform.position, "sheep.shear", 0.8f, 1.2f);
        if (!GameModes.IsCreative(pcb.actualClientId)) sh.ServerUse(1);
        Sheared++;
    }

    // Forget which hives were emptied.
    public static void Reset() => taken.Clear();
}
