/*
 * Keeps enchantment lists, each a text with an integer id, matched between server and clients and
 * stored in the world save. The server assigns ids through EnchSets and sends new lists out, while
 * a client requests unknown text and takes the answer in Receive. SaveTo writes the lists, the
 * ship-items prefix reads them back, and StartOfRound.Start clears them.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalMinecraft
{
    // Enchantment lists are per save and must exist before the ship's
    // items are restored, so the saved lists are stored in the same
    // world file.
    [HarmonyPatch]
    public static class EnchSetsNet
    {
        private const string Save = "LMC_EnchSets_v1";
        public static int Asked, Given;

        public static void Init()
        {
            // On the server an id comes at once; a client requests each distinct text only once
            // and gets 0, meaning no id yet, until Receive delivers it.
            EnchSets.Allocate = (text) =>
            {
                if (BlockNet.IsServer)
                {
                    return ServerRegister(text);
                }
                if (EnchSets.Asked.Add(text))
                {
                    BlockNet.RequestEnchSet(text);
                    Asked++;
                }
                return 0;
            };
        }

        public static int ServerRegister(string text)
        {
            int before = EnchSets.Count;
            int id = EnchSets.Register(text);
            // Only a new list is sent: for known text Count stays the same, and an id of 0 or less
            // is never sent.
            if (id > 0 && EnchSets.Count > before)
            {
                BlockNet.ServerEnchSet(id, text, null);
                Given++;
            }
            return id;
        }

        public static void Receive(int id, string text)
        {
            EnchSets.Receive(id, text);
            try
            {
                // Tools and armor have their glint reapplied, so items shown while their id was
                // unknown pick it up now; errors here are ignored.
                foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
                {
                    if (g is ToolItem || g is ArmorItem)
                    {
                        Glint.ApplyModel(g);
                    }
                }
            }
            catch { }
        }

        public static void ServerSyncTo(ulong client)
        {
            foreach (var (id, text) in EnchSets.All)
            {
                BlockNet.ServerEnchSet(id, text, client);
            }
        }

        public static void SaveTo(string file)
        {
            try
            {
                var m = new MemoryStream();
                var w = new BinaryWriter(m);
                var all = EnchSets.All.ToList();
                // Layout is the count, then per list an Int32 id and a length-prefixed string,
                // Base64 encoded so ES3 keeps it as one string.
                w.Write(all.Count);
                foreach (var (id, text) in all)
                {
                    w.Write(id);
                    w.Write(text);
                }
                ES3.Save(Save, Convert.ToBase64String(m.ToArray()), file);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("enchantment lists save: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems"), HarmonyPrefix]
        private static void BeforeShipItems()
        {
            try
            {
                var file = GameNetworkManager.Instance.currentSaveFileName;
                // A save without this key loads nothing and leaves the current lists as they are.
                if (!ES3.KeyExists(Save, file))
                {
                    return;
                }
                var d = new BinaryReader(new MemoryStream(Convert.FromBase64String(ES3.Load<string>(Save, file))));
                int n = d.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    int id = d.ReadInt32();
                    var text = d.ReadString();
                    // Lists keep their saved ids, so restored items find them; an exception stops
                    // the loop but keeps the entries read so far.
                    EnchSets.Receive(id, text);
                    BlockNet.ServerEnchSet(id, text, null);
                }
                Plugin.Log.LogInfo($"[enchantments] {n} lists loaded");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("enchantment lists load: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPrefix]
        private static void NewGame()
        {
            // Clears the previous game's lists so their ids do not carry into the next save.
            EnchSets.Reset();
        }
    }
}
