/*
 * Records stack counts for StackItem objects by network object id: ServerApply fills the map on
 * the server, Receive fills it on clients, and ServerSyncTo replays the whole map to one client.
 * Every recorded count also registers the object with NameKeeper, and all paths except Load
 * refresh its model through Fireworks.ApplyModel. Save stores the counts of stacks inside the ship
 * in the save file. Load runs after the ship's items are loaded and gives each saved count back to
 * a spawned item with the same key found near the saved position. The map is cleared when
 * StartOfRound starts.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// Quantities of stacked items. The count is keyed by network object id,
/// which is the same on every client.
/// </summary>
[HarmonyPatch]
public static class StackData
{
    /// <summary>
    /// ES3 entry holding base64 binary: a record count, then per stack its item key, three position
    /// floats and its count.
    /// </summary>
    private const string SaveKey = "LMC_StackData_v1";

    private static readonly Dictionary<ulong, int> objects = new Dictionary<ulong, int>();
    public static int Applied;

    public static int Of(GrabbableObject g)
    {
        // Returns 0 for null, for an object without a NetworkObject, and for an object with no
        // recorded count.
        return g != null && g.NetworkObject != null &&
            objects.TryGetValue(g.NetworkObjectId, out var n) ? n : 0;
    }

    /// <summary>Attach the stack size recorded for the given key to a stack item and
    /// send it to every client. Server only.</summary>
    public static void ServerApply(GrabbableObject g, string key)
    {
        var count = ItemData.Of(key);
        // Only a StackItem with a positive count is numbered; otherwise nothing is recorded or
        // sent.
        if (g is not StackItem || g.NetworkObject == null || count <= 0) return;
        objects[g.NetworkObjectId] = count;
        NameKeeper.On(g.gameObject, g.NetworkObjectId);
        BlockNet.ServerStackData(g.NetworkObjectId, count);
        Applied++;
        // Refresh the model now that the quantity is known.
        Fireworks.ApplyModel(g);
    }

    public static void Forget(ulong obj)
    {
        objects.Remove(obj);
    }

    public static void ServerSyncTo(ulong client)
    {
        foreach (var kv in objects) BlockNet.ServerStackData(kv.Key, kv.Value, client);
    }

    public static void Receive(ulong obj, int n)
    {
        // A count of zero or less clears the entry instead of storing it.
        if (n <= 0) { objects.Remove(obj); return; }
        objects[obj] = n;
        // If the object has not spawned on this client yet, the count is still stored for Of, but
        // NameKeeper and the model refresh are skipped.
        if (NetworkManager.Singleton != null &&
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(obj, out var no))
        {
            NameKeeper.On(no.gameObject, obj);
            Fireworks.ApplyModel(no.GetComponent<GrabbableObject>());
        }
    }

    // ----- the ship keeps them across visits to the moon ------------------

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
    private static void ShipItemsLoaded()
    {
        try { Load(GameNetworkManager.Instance.currentSaveFileName); }
        catch (Exception e) { Plugin.Log.LogWarning("stack numbers: " + e.Message); }
    }

    // A new session begins with fresh numbers
    [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "Start")]
    private static void NewGame() => objects.Clear();

    public static void Save(string file)
    {
        try
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            var stacks = UnityEngine.Object.FindObjectsOfType<StackItem>()
                .Where(g => Of(g) > 0 && BlockWorld.InShip(g.transform.position)).ToList();
            bw.Write(stacks.Count);
            foreach (var g in stacks)
            {
                var p = g.transform.position;
                // A null key is written as an empty string so every record keeps the same layout
                // for ReadString.
                bw.Write(g.ItemKey ?? "");
                bw.Write(p.x); bw.Write(p.y); bw.Write(p.z);
                bw.Write(Of(g));
            }
            ES3.Save<string>(SaveKey, Convert.ToBase64String(ms.ToArray()), file);
        }
        catch (Exception e) { Plugin.Log.LogWarning("stack numbers save: " + e.Message); }
    }

    // Matched to this visit's actual items, by type and nearest position
    public static void Load(string file)
    {
        try
        {
            if (!ES3.KeyExists(SaveKey, file)) return;
            // Corrupt or truncated data throws into the catch below; counts matched before the
            // failure are kept.
            var br = new BinaryReader(new MemoryStream(Convert.FromBase64String(ES3.Load<string>(SaveKey, file))));
            int n = br.ReadInt32();
            var spawned = UnityEngine.Object.FindObjectsOfType<StackItem>()
                .Where(x => x.NetworkObject != null && x.NetworkObject.IsSpawned).ToList();
            int matched = 0;
            for (int i = 0; i < n; i++)
            {
                string type = br.ReadString();
                var p = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                int count = br.ReadInt32();
                var g = spawned
                    .Where(x => !objects.ContainsKey(x.NetworkObjectId) && x.ItemKey == type)
                    .OrderBy(x => (x.transform.position - p).sqrMagnitude).FirstOrDefault();
                // A squared distance of 0.25 means the nearest match must lie within 0.5 units;
                // records with no such match are dropped.
                if (g == null || (g.transform.position - p).sqrMagnitude > 0.25f) continue;
                objects[g.NetworkObjectId] = count;
                NameKeeper.On(g.gameObject, g.NetworkObjectId);
                // Sends each recovered count to the clients.
                BlockNet.ServerStackData(g.NetworkObjectId, count);
                matched++;
            }
            if (n > 0)
                Plugin.Log.LogInfo($"[stacks] {matched} of {n} numbered stacks in the ship found again");
        }
        catch (Exception e) { Plugin.Log.LogWarning("stack numbers load: " + e.Message); }
    }
}
