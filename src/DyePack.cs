using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>Opening a dye pack: once the pack has lain untouched for a
/// moment on the server, it spawns two belt bags holding eight of the 16
/// dyes each, and the pack itself is emptied.</summary>
public class DyePack : MonoBehaviour
{
    public const string Key = "dye_pack";

    /// <summary>How many of each dye a belt bag holds.</summary>
    public const int PerColor = 16;

    /// <summary>Packs opened on the server.</summary>
    public static int Opened;

    private bool done;
    private float settle = -1f;

    private void Update()
    {
        if (done || !BlockNet.IsServer)
        {
            return;
        }

        var item = GetComponent<StackItem>();
        // Any hold resets the timer, so the pack must lie still for an unbroken 1.5 s.
        if (item == null || item.isHeld || item.isHeldByEnemy || item.isPocketed || item.heldByPlayerOnServer)
        {
            settle = -1f;
            return;
        }

        if (settle < 0f)
        {
            // The first still frame only arms the timer: still at t=10 opens at t=11.5.
            settle = Time.time + 1.5f;
            return;
        }

        if (Time.time < settle)
        {
            return;
        }

        // Set before opening, so a failed open (no belt bag) is never retried every frame.
        done = true;
        if (ServerOpen(transform.position))
        {
            // The pack is emptied only when opening succeeded; on failure it keeps its count.
            item.ServerSetCount(0, true);
        }
    }

    /// <summary>Server: spawn two belt bags beside the given point, each
    /// filled with eight dye stacks. False if there's no belt bag item in
    /// the game.</summary>
    public static bool ServerOpen(Vector3 at)
    {
        var bagItem = StartOfRound.Instance?.allItemsList?.itemsList?.FirstOrDefault(i =>
            i != null && i.spawnPrefab != null && i.spawnPrefab.GetComponent<BeltBagItem>() != null);
        if (bagItem == null)
        {
            Plugin.Log.LogWarning("[dye pack] no belt bag item in the game");
            return false;
        }

        for (var half = 0; half < 2; half++)
        {
            // Bags sit 0.6 apart on x and 0.2 up, so they don't spawn inside each other.
            var pos = at + new Vector3(half == 0 ? -0.3f : 0.3f, 0.2f, 0f);
            var bag = ModItems.ServerSpawnPlain(bagItem, pos) as BeltBagItem;
            if (bag == null)
            {
                continue;
            }

            // First bag gets dyes 0-7, second gets dyes 8-15.
            for (var i = half * 8; i < half * 8 + 8; i++)
            {
                // A dye without a registered item is skipped, so a bag can hold fewer than eight
                // stacks.
                if (!ModItems.ByKey.TryGetValue(Dyes.Key(Dyes.Colors[i]), out var dye))
                {
                    continue;
                }

                var part = ModItems.ServerSpawnStack(dye, PerColor, pos);
                if (part == null)
                {
                    continue;
                }

                // Straight into the bag as it spawns: held-on-server keeps
                // its own physics off, the local put parents the dye under
                // the bag, and the client RPC registers it in the bag on
                // every machine.
                part.heldByPlayerOnServer = true;
                bag.PutObjectInBagLocalClient(part);
                bag.TryAddObjectToBagClientRpc(part.NetworkObject, 0);
            }
        }

        // Counted even if a bag failed to spawn.
        Opened++;
        Plugin.Log.LogInfo($"[dye pack] opened at {at}: two belt bags of dyes");
        return true;
    }
}
