/*
 * Persists the furnaces and brewing stands on the ship through ES3. Each kind is packed into its
 * own binary stream and stored as one Base64 string under its key. SaveAll writes both blobs.
 * LoadAll reads them back in the same field order and registers each machine locally and with
 * BlockNet. DescribeSaved walks only the furnace blob to build a summary. The stream has no field
 * markers, so every reader must consume fields in exactly the order the writer emits them.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Saves and restores the furnaces and brewing stands built on the ship,
    /// each kind under its own key in the save file.
    /// </summary>
    public static class ShipMachines
    {
        /// <summary>
        /// Nothing in a blob records its layout, so changing the fields written for either kind
        /// misaligns reads of older data stored under the same key.
        /// </summary>
        public const string FurnaceKey = "LMC_ShipFurnaces_v1";
        public const string StandKey = "LMC_ShipBrewing_v1";

        /// <summary>
        /// The frame is not written; the reader takes it from its caller, and every caller here
        /// passes 1, matching the frame SaveAll filters on. YOff is read back as a 16-bit value, so
        /// it must be written as two bytes.
        /// </summary>
        static void Key(BinaryWriter w, BlockKey k)
        {
            w.Write(k.YOff); w.Write(k.Pos.x); w.Write(k.Pos.y); w.Write(k.Pos.z);
        }
        static BlockKey Key(BinaryReader r, byte frame)
        {
            short yoff = r.ReadInt16();
            return new BlockKey(frame, yoff, new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
        }
        /// <summary>
        /// Null is stored as an empty string because BinaryWriter.Write(string) throws on null.
        /// </summary>
        static void Str(BinaryWriter w, string s) { w.Write(s ?? ""); }
        // An empty string reads back as null.
        static string Str(BinaryReader r) { var s = r.ReadString(); return s.Length > 0 ? s : null; }

        public static void SaveAll(string file, BlockWorld world)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Only frame-1 entries whose block is still a furnace are saved, so dictionary entries
            // for blocks that are now something else are skipped.
            var fs = Crafting.Furnaces.Where(kv =>
                kv.Key.Frame == 1 && world.DefAt(kv.Key) == Blocks.Furnace).ToList();
            w.Write(fs.Count);
            foreach (var kv in fs)
            {
                var f = kv.Value;
                Key(w, kv.Key);
                Str(w, f.In); w.Write(f.InCount);
                Str(w, f.FuelKey); w.Write(f.Fuel);
                Str(w, f.Out); w.Write(f.OutCount);
                w.Write(f.Burn); w.Write(f.BurnMax); w.Write(f.Progress);
            }
            ES3.Save(FurnaceKey, Convert.ToBase64String(ms.ToArray()), file);

            ms = new MemoryStream(); w = new BinaryWriter(ms);
            var bs = Brewing.Stands.Where(kv =>
                kv.Key.Frame == 1 && world.DefAt(kv.Key) == Blocks.BrewingStand).ToList();
            w.Write(bs.Count);
            foreach (var kv in bs)
            {
                var s = kv.Value;
                Key(w, kv.Key);
                // The bottle count precedes the bottles so the reader can consume every bottle
                // string even if the slot count differs at load time.
                w.Write(s.Bottle.Length);
                foreach (var b in s.Bottle) Str(w, b);
                Str(w, s.IngKey); w.Write(s.IngCount);
                w.Write(s.Powder); w.Write(s.FuelLeft);
            }
            ES3.Save(StandKey, Convert.ToBase64String(ms.ToArray()), file);
        }

        /// <summary>What the save file holds, without instantiating anything.</summary>
        public static string DescribeSaved(string file)
        {
            if (!ES3.KeyExists(FurnaceKey, file)) return "no furnaces saved";
            var r = new BinaryReader(new MemoryStream(Convert.FromBase64String(ES3.Load<string>(FurnaceKey, file))));
            int n = r.ReadInt32();
            var sb = new System.Text.StringBuilder($"{n} saved:");
            for (int i = 0; i < n; i++)
            {
                var k = Key(r, 1);
                string inn = Str(r); int inc = r.ReadInt32();
                // The remaining furnace fields are read and discarded only to advance the stream
                // to the next record.
                Str(r); r.ReadInt32(); Str(r); r.ReadInt32(); r.ReadSingle(); r.ReadSingle(); r.ReadSingle();
                sb.Append($" {k.Pos} in={inn}x{inc}");
            }
            return sb.ToString();
        }

        public static void LoadAll(string file)
        {
            // Existing entries are not cleared first; a saved machine replaces any entry at the
            // same key, and the block at that key is not checked.
            if (ES3.KeyExists(FurnaceKey, file))
            {
                var r = new BinaryReader(new MemoryStream(Convert.FromBase64String(ES3.Load<string>(FurnaceKey, file))));
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    var k = Key(r, 1);
                    var f = new Crafting.Furnace {
                        In = Str(r), InCount = r.ReadInt32(), FuelKey = Str(r), Fuel = r.ReadInt32(),
                        Out = Str(r), OutCount = r.ReadInt32(),
                        Burn = r.ReadSingle(), BurnMax = r.ReadSingle(), Progress = r.ReadSingle()
                    };
                    Crafting.Furnaces[k] = f;
                    BlockNet.ServerFurnace(k, f);
                }
                Plugin.Log.LogInfo($"Loaded {n} ship furnaces");
            }
            if (ES3.KeyExists(StandKey, file))
            {
                var r = new BinaryReader(new MemoryStream(Convert.FromBase64String(ES3.Load<string>(StandKey, file))));
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    var k = Key(r, 1);
                    var s = new Brewing.Stand();
                    int bl = r.ReadInt32();
                    // Bottles beyond the stand's slot count are still read to keep the stream
                    // aligned, but they are dropped; slots with no saved bottle keep the new
                    // Stand's defaults.
                    for (int j = 0; j < bl; j++) { var b = Str(r); if (j < s.Bottle.Length) s.Bottle[j] = b; }
                    s.IngKey = Str(r); s.IngCount = r.ReadInt32();
                    s.Powder = r.ReadInt32(); s.FuelLeft = r.ReadInt32();
                    Brewing.Stands[k] = s;
                    BlockNet.ServerBrewing(k, s);
                }
                Plugin.Log.LogInfo($"Loaded {n} ship brewing stands");
            }
        }
    }
}
