/*
 * Maps integer ids to cleaned name text and maps network object ids to those name ids, so a named
 * item's text can be found from the object. ServerRegister creates ids and ServerApply links them
 * to objects, passing both to BlockNet, and ServerSyncTo replays everything for one client;
 * ReceiveName and ReceiveObject fill the same tables on the receiving side. A NameKeeper on each
 * linked object drops its entry when the object is destroyed, and the tables are cleared when
 * StartOfRound starts and refilled from the save after ship items load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    // Custom names given to items. The host registers each name, sends it to the clients and
    // saves the names of items in the ship.
    [HarmonyPatch]
    public static class ItemNames
    {
        public const int MaxLength = 50;
        const string SaveNames = "LMC_ItemNames_v2";

        /// <summary>
        /// Id 0 means no name: ids are handed out from 1, and Text returns null for any id of 0 or
        /// below.
        /// </summary>
        public static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        static readonly Dictionary<ulong, int> objects = new Dictionary<ulong, int>(); // NetworkObjectId, name id
        /// <summary>
        /// ReceiveName and Load raise this past any id they see, so the next id made here does not
        /// reuse one already in the table.
        /// </summary>
        static int nextId = 1;

        public static void Reset()
        {
            Names.Clear();
            objects.Clear();
            nextId = 1;
        }

        public static string Text(int id)
        {
            string t;
            return id > 0 && Names.TryGetValue(id, out t) ? t : null;
        }

        public static string Of(string key) { return Text(ItemData.NameId(key)); }

        public static int IdOf(GrabbableObject g)
        {
            int id;
            return g != null && g.NetworkObject != null && objects.TryGetValue(g.NetworkObjectId, out id)
                ? id : 0;
        }

        public static string Of(GrabbableObject g) { return Text(IdOf(g)); }

        /// <summary>
        /// Null becomes empty and line breaks become spaces before trimming, then the text is cut
        /// to MaxLength, so a name typed over two lines comes back joined by a space.
        /// </summary>
        public static string Clean(string s)
        {
            s = (s ?? "").Replace("\n", " ").Replace("\r", " ").Trim();
            return s.Length > MaxLength ? s.Substring(0, MaxLength) : s;
        }

        /// <summary>
        /// Returns 0 for text that is empty after cleaning; text already in the table gets its
        /// existing id back, so registering the same name twice yields one id and one BlockNet
        /// call.
        /// </summary>
        public static int ServerRegister(string text)
        {
            text = Clean(text);
            if (text.Length == 0) return 0;
            foreach (var pair in Names)
                if (pair.Value == text) return pair.Key;
            int id = nextId++;
            Names[id] = text;
            BlockNet.ServerItemName(id, text, null);
            return id;
        }

        /// <summary>
        /// Stack data is applied even when no name follows; the name step stops when the object is
        /// not networked or the key carries no positive name id.
        /// </summary>
        public static void ServerApply(GrabbableObject g, string key)
        {
            StackData.ServerApply(g, key);
            int id = ItemData.NameId(key);
            if (g == null || g.NetworkObject == null || id <= 0) return;
            objects[g.NetworkObjectId] = id;
            NameKeeper.On(g.gameObject, g.NetworkObjectId, false);
            BlockNet.ServerObjectName(g.NetworkObjectId, id, null);
        }

        public static void Forget(ulong obj) { objects.Remove(obj); }

        /// <summary>
        /// Texts are sent before object links, so the client already has each name when an object
        /// points at its id.
        /// </summary>
        public static void ServerSyncTo(ulong client)
        {
            foreach (var pair in Names)
                BlockNet.ServerItemName(pair.Key, pair.Value, client);
            foreach (var pair in objects)
                BlockNet.ServerObjectName(pair.Key, pair.Value, client);
        }

        public static void ReceiveName(int id, string text)
        {
            Names[id] = text;
            // Receiving id 7 while nextId is 3 sets nextId to 8.
            if (id >= nextId) nextId = id + 1;
        }

        public static void ReceiveObject(ulong obj, int id)
        {
            // An id of 0 or less removes the link; a NameKeeper is added only if the object is
            // already spawned on this machine.
            if (id <= 0) { objects.Remove(obj); return; }
            objects[obj] = id;
            NetworkObject no;
            if (NetworkManager.Singleton != null
                && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(obj, out no))
                NameKeeper.On(no.gameObject, obj, false);
        }

        // Network object ids are not kept between sessions, so each named item in the ship is
        // saved by the type that carries its name, its position and its name id.
        public static void Save(string file)
        {
            try
            {
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);

                // Layout: name count, then id and text per name; then item count, then per item
                // its type string, x, y, z and name id; the whole buffer is stored under one key
                // as a Base64 string.
                w.Write(Names.Count);
                foreach (var pair in Names) { w.Write(pair.Key); w.Write(pair.Value); }

                var named = new List<GrabbableObject>();
                // Only items that carry a name id and stand inside the ship get an entry; every
                // name text is written regardless.
                foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                    if (IdOf(g) > 0 && BlockWorld.InShip(g.transform.position)) named.Add(g);

                w.Write(named.Count);
                foreach (var g in named)
                {
                    Vector3 p = g.transform.position;
                    w.Write(ItemData.TypeOf(Crafting.KeyOf(g)) ?? "");
                    w.Write(p.x); w.Write(p.y); w.Write(p.z);
                    w.Write(IdOf(g));
                }

                ES3.Save(SaveNames, Convert.ToBase64String(ms.ToArray()), file);
            }
            catch (Exception e) { Plugin.Log.LogWarning("item names save: " + e.Message); }
        }

        // After the host reloads the ship's items, named again. A saved entry only lands on an item
        // of the same kind left at that spot, and one already named keeps its own name.
        [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
        [HarmonyPostfix]
        static void ShipItemsLoaded()
        {
            try { Load(GameNetworkManager.Instance.currentSaveFileName); }
            catch (Exception e) { Plugin.Log.LogWarning("item names: " + e.Message); }
        }

        // Names and ids from an earlier game are cleared when a new one starts.
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPrefix]
        static void NewGame() { Reset(); }

        public static void Load(string file)
        {
            try
            {
                // With no saved key nothing changes; a failure while reading is logged, and
                // whatever was read before it stays applied.
                if (!ES3.KeyExists(SaveNames, file)) return;
                var r = new BinaryReader(new MemoryStream(
                    Convert.FromBase64String(ES3.Load<string>(SaveNames, file))));

                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int id = r.ReadInt32();
                    string text = r.ReadString();
                    // Saved names are merged into the current table rather than replacing it, and
                    // each is passed to BlockNet.
                    Names[id] = text;
                    nextId = Math.Max(nextId, id + 1);
                    BlockNet.ServerItemName(id, text, null);
                }

                int placed = r.ReadInt32();
                var items = new List<GrabbableObject>();
                foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                    if (g.NetworkObject != null && g.NetworkObject.IsSpawned) items.Add(g);

                int done = 0;
                for (int i = 0; i < placed; i++)
                {
                    string type = r.ReadString();
                    Vector3 where = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    int id = r.ReadInt32();

                    GrabbableObject best = null;
                    float bestDist = float.MaxValue;
                    foreach (var g in items)
                    {
                        // Already linked items are skipped, so an item named earlier keeps its
                        // name and two saved entries cannot claim the same item.
                        if (objects.ContainsKey(g.NetworkObjectId)) continue;
                        if (ItemData.TypeOf(Crafting.KeyOf(g)) != type) continue;
                        float d = (g.transform.position - where).sqrMagnitude;
                        if (d < bestDist) { bestDist = d; best = g; }
                    }
                    // The limit is on squared distance, so 0.25 means 0.5 units: an item 0.4 away
                    // (0.16) is matched, one 0.6 away (0.36) is not.
                    if (best == null || bestDist > 0.25f) continue;

                    objects[best.NetworkObjectId] = id;
                    NameKeeper.On(best.gameObject, best.NetworkObjectId, false);
                    BlockNet.ServerObjectName(best.NetworkObjectId, id, null);
                    done++;
                }

                if (placed > 0)
                    Plugin.Log.LogInfo($"[names] {done} of {placed} named items in the ship found again");
            }
            catch (Exception e) { Plugin.Log.LogWarning("item names load: " + e.Message); }
        }
    }

    // Forgets an item's name and stack, or a mob's name, when the object is destroyed.
    public class NameKeeper : MonoBehaviour
    {
        ulong id;
        bool mob;
        public static void On(GameObject go, ulong id, bool mob = false)
        {
            if (go == null) return;
            // An existing keeper is reused, so a later call overwrites its id and kind instead of
            // adding a second component.
            var nk = go.GetComponent<NameKeeper>() ?? go.AddComponent<NameKeeper>();
            nk.id = id;
            nk.mob = mob;
        }

        void OnDestroy()
        {
            // Mobs are removed from ShipMobs.Names; items lose both their name link and their
            // stack data.
            if (mob) { ShipMobs.Names.Remove(id); return; }
            ItemNames.Forget(id);
            StackData.Forget(id);
        }
    }
}
