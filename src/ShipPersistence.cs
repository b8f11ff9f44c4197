using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The ship's state in the game's save file, kept by the host: the blocks built on the ship
    /// (frame 1), what their storages and jukeboxes hold, and every other saver's part (machines,
    /// signs, banners, books, the dug roof, item data, advancements). Saved when the game saves
    /// and when a ship sign or banner changes, loaded as the session starts. Animals aboard are
    /// recorded as the ship leaves and come back once it has landed.
    /// </summary>
    [HarmonyPatch]
    public static class ShipPersistence
    {
        const string BlocksKey = "LMC_ShipBlocks_v1";
        const string ChestsKey = "LMC_ShipChests_v1";

        // The saved animals come back at the session's first landing; after that they ride along (ShipNav).
        static bool mobsLoaded;

        static string File => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;

        public static void Save()
        {
            var w = BlockWorld.Instance;
            string file = File;
            if (!BlockNet.IsServer || w == null || file == null) return;
            Try("ship blocks save", () =>
            {
                // Blocks by key, not id, so a save outlives changes to the registry's order.
                var ms = new MemoryStream(); var bw = new BinaryWriter(ms);
                var ship = w.Blocks.Values.Where(b => b.Key.Frame == 1 && b.Data.Def != null).ToList();
                bw.Write(ship.Count);
                foreach (var b in ship)
                {
                    Key(bw, b.Key);
                    bw.Write(b.Data.Def.Key); bw.Write(b.Data.Facing); bw.Write(b.Data.State);
                }
                var discs = Jukebox.Discs.Where(kv => kv.Key.Frame == 1).ToList();
                bw.Write(discs.Count);
                foreach (var kv in discs) { Key(bw, kv.Key); bw.Write(kv.Value); }
                ES3.Save(BlocksKey, Convert.ToBase64String(ms.ToArray()), file);

                ms = new MemoryStream(); bw = new BinaryWriter(ms);
                Chests.Write(bw, Chests.All.Where(kv => kv.Key.Frame == 1 && w.Has(kv.Key)).ToArray());
                ES3.Save(ChestsKey, Convert.ToBase64String(ms.ToArray()), file);
            });
            Try("ship machines save", () => ShipMachines.SaveAll(file, w));
            Try("signs save", () => Signs.Save(file));
            Try("banners save", () => BannerDesigns.Save(file));
            Try("books save", () => Books.Save(file));
            Try("ship roof save", () => ShipRoof.Save(file));
            Try("enchantments save", () => EnchSetsNet.SaveTo(file));
            Try("item names save", () => ItemNames.Save(file));
            Try("stacks save", () => StackData.Save(file));
            Try("ship item names save", () => ShipItemIds.Save(file));
            Try("advancements save", () => Advancements.Save(file));
        }

        /// <summary>Host, as the session starts: the ship's blocks and what they hold, sent to everyone.</summary>
        public static void Load()
        {
            var w = BlockWorld.Instance;
            string file = File;
            mobsLoaded = false;
            if (!BlockNet.IsServer || w == null || file == null) return;
            Try("ship blocks load", () =>
            {
                if (!ES3.KeyExists(BlocksKey, file)) return;
                var r = Reader(ES3.Load<string>(BlocksKey, file));
                var ops = new System.Collections.Generic.List<Op>();
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    var k = Key(r);
                    var def = Blocks.Get(r.ReadString());
                    byte facing = r.ReadByte(), state = r.ReadByte();
                    // A block this version no longer has is left out.
                    if (def != null) ops.Add(Op.Set(k, new BlockData(def.Id, facing, state)));
                }
                int d = r.ReadInt32();
                for (int i = 0; i < d; i++) { var k = Key(r); Jukebox.Discs[k] = r.ReadString(); }
                if (ops.Count > 0) BlockNet.ServerBroadcastOps(ops);
                Plugin.Log.LogInfo($"[ship] {ops.Count} blocks loaded");
            });
            Try("ship chests load", () =>
            {
                if (!ES3.KeyExists(ChestsKey, file)) return;
                foreach (var kv in Chests.Read(Reader(ES3.Load<string>(ChestsKey, file)), 1))
                {
                    Chests.All[kv.Key] = kv.Value;
                    BlockNet.ServerChest(kv.Key, kv.Value);
                }
            });
            Try("ship machines load", () => ShipMachines.LoadAll(file));
            Try("signs load", () => Signs.Load(file));
            Try("banners load", () => BannerDesigns.Load(file));
            Try("ship roof load", () => ShipRoof.Load(file));
            Redstone.MarkDirty();
        }

        static void Key(BinaryWriter w, BlockKey k)
        {
            w.Write(k.YOff); w.Write(k.Pos.x); w.Write(k.Pos.y); w.Write(k.Pos.z);
        }

        static BlockKey Key(BinaryReader r) =>
            new BlockKey(1, r.ReadInt16(), new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));

        static BinaryReader Reader(string base64) => new BinaryReader(new MemoryStream(Convert.FromBase64String(base64)));

        static void Try(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { Plugin.Log.LogWarning(what + ": " + e.Message); }
        }

        // ---- the game's own save, and the ship's departures and landings ----

        [HarmonyPatch(typeof(GameNetworkManager), "SaveGame"), HarmonyPostfix]
        static void OnGameSaved() => Save();

        /// <summary>The animals aboard are written down before the moon and its mobs go away.</summary>
        [HarmonyPatch(typeof(StartOfRound), "ShipLeave"), HarmonyPrefix]
        static void OnShipLeave()
        {
            if (BlockNet.IsServer && File != null) Try("ship mobs save", () => ShipMobs.Save(File));
        }

        [HarmonyPatch(typeof(StartOfRound), "OnShipLandedMiscEvents"), HarmonyPostfix]
        static void OnShipLanded()
        {
            if (BlockNet.IsServer && File != null && !mobsLoaded) Try("ship mobs load", () => ShipMobs.Load(File));
            mobsLoaded = true;
        }
    }
}
