/*
 * Saves the furnaces and brewing stands that are in frame 1 and still have their block in the
 * world, and loads them back. Each kind is written as a count followed by binary records, then
 * stored as a base64 string under its own ES3 key. LoadAll reads the fields in the same order
 * SaveAll wrote them, puts each machine back into Crafting.Furnaces or Brewing.Stands, and sends
 * it to clients through BlockNet. DescribeSaved reads the furnace records without changing any
 * state.
 */
using System.IO;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft;

/// The ship-saved machines: furnaces (output, fuel and how long is left
/// in everything) and brewing stands (three bottles, the ingredient, the
/// powder and what is left in the mixture). Same as CropsAndDoors, the
/// SAVE OBJECT does not exist so everything travels base64 through ES3.
public static class ShipMachines
{
    /// <summary>
    /// LoadAll and DescribeSaved look up these exact keys, so data saved under a different key is
    /// ignored and nothing loads.
    /// </summary>
    public const string FurnaceKey = "LMC_ShipFurnaces_v1";
    public const string StandKey = "LMC_ShipBrewing_v1";

    // only the aboard ones: furnace and stand above the ship deck
    static void Key(BinaryWriter w, BlockKey k)
    {
        // The frame is not written; the reader always rebuilds the key with frame 1, which matches
        // the Frame == 1 filter in SaveAll.
        w.Write(k.YOff);
        w.Write(k.Pos.x);
        w.Write(k.Pos.y);
        w.Write(k.Pos.z);
    }
    /// <summary>
    /// Reads YOff as Int16 and then three Int32s, so the writer above must keep this order and
    /// these widths.
    /// </summary>
    static BlockKey Key(BinaryReader r, byte frame)
    {
        var yo = r.ReadInt16();
        return new BlockKey(frame, yo, new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
    }
    /// <summary>
    /// A null string is written as empty, and the reader turns empty back into null, so null and ""
    /// both load as null.
    /// </summary>
    static void Str(BinaryWriter w, string s) { w.Write(s ?? ""); }
    static string Str(BinaryReader r)
    {
        var s = r.ReadString();
        return s.Length > 0 ? s : null;
    }

    public static void SaveAll(string file, BlockWorld world)
    {
        // FURNACES
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // A furnace in another frame, or one whose block is no longer a furnace, is left out.
            var list = Crafting.Furnaces.Where(kv => kv.Key.Frame == 1
                && world.DefAt(kv.Key) == Blocks.Furnace).ToList();
            w.Write(list.Count);
            foreach (var kv in list)
            {
                var f = kv.Value;
                Key(w, kv.Key);
                Str(w, f.In); w.Write(f.InCount);
                Str(w, f.FuelKey); w.Write(f.Fuel);
                Str(w, f.Out); w.Write(f.OutCount);
                w.Write(f.Burn); w.Write(f.BurnMax);
                w.Write(f.Progress);
            }
            // This runs even when the list is empty, so a count of 0 replaces any older data under
            // the key.
            ES3.Save(FurnaceKey, System.Convert.ToBase64String(ms.ToArray()), file);
        }
        // BREWING STANDS
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            var list = Brewing.Stands.Where(kv => kv.Key.Frame == 1
                && world.DefAt(kv.Key) == Blocks.BrewingStand).ToList();
            w.Write(list.Count);
            foreach (var kv in list)
            {
                var s = kv.Value;
                Key(w, kv.Key);
                // The bottle count is stored, so LoadAll can read however many bottles were
                // written.
                w.Write(s.Bottle.Length);
                foreach (var b in s.Bottle) Str(w, b);
                Str(w, s.IngKey); w.Write(s.IngCount);
                w.Write(s.Powder); w.Write(s.FuelLeft);
            }
            ES3.Save(StandKey, System.Convert.ToBase64String(ms.ToArray()), file);
        }
    }

    /// What the save has, for checking it back from the terminal
    public static string DescribeSaved(string file)
    {
        if (!ES3.KeyExists(FurnaceKey, file)) return "no furnaces saved";
        var r = new BinaryReader(new MemoryStream(
            System.Convert.FromBase64String(ES3.Load<string>(FurnaceKey, file))));
        var n = r.ReadInt32();
        var sb = new StringBuilder($"{n} saved:");
        for (var i = 0; i < n; i++)
        {
            var k = Key(r, 1);
            var inK = Str(r); var inN = r.ReadInt32();
            // These values are thrown away, but they still have to be read so the next record
            // starts at the right byte.
            Str(r); r.ReadInt32();
            Str(r); r.ReadInt32();
            r.ReadSingle(); r.ReadSingle(); r.ReadSingle();
            sb.Append($" {k.Pos} in={inK}x{inN}");
        }
        return sb.ToString();
    }

    public static void LoadAll(string file)
    {
        if (ES3.KeyExists(FurnaceKey, file))
        {
            var r = new BinaryReader(new MemoryStream(
                System.Convert.FromBase64String(ES3.Load<string>(FurnaceKey, file))));
            var n = r.ReadInt32();
            for (var i = 0; i < n; i++)
            {
                var k = Key(r, 1);
                var f = new Crafting.Furnace
                {
                    In = Str(r), InCount = r.ReadInt32(),
                    FuelKey = Str(r), Fuel = r.ReadInt32(),
                    Out = Str(r), OutCount = r.ReadInt32(),
                    Burn = r.ReadSingle(), BurnMax = r.ReadSingle(),
                    Progress = r.ReadSingle()
                };
                // This replaces any furnace already stored under the same key.
                Crafting.Furnaces[k] = f;
                // the other players see it without having to open it
                BlockNet.ServerFurnace(k, f);
            }
            Plugin.Log.LogInfo($"Loaded {n} ship furnaces");
        }
        // Stands load separately, so a save with no furnace key still restores its stands.
        if (ES3.KeyExists(StandKey, file))
        {
            var r = new BinaryReader(new MemoryStream(
                System.Convert.FromBase64String(ES3.Load<string>(StandKey, file))));
            var n = r.ReadInt32();
            for (var i = 0; i < n; i++)
            {
                var k = Key(r, 1);
                var s = new Brewing.Stand();
                var nb = r.ReadInt32();
                for (var b = 0; b < nb; b++)
                {
                    var v = Str(r);
                    // Extra bottles are still read to keep the stream in step; for example, four
                    // saved into a three-slot array loses the fourth.
                    if (b < s.Bottle.Length) s.Bottle[b] = v;
                }
                s.IngKey = Str(r); s.IngCount = r.ReadInt32();
                s.Powder = r.ReadInt32(); s.FuelLeft = r.ReadInt32();
                Brewing.Stands[k] = s;
                BlockNet.ServerBrewing(k, s);
            }
            Plugin.Log.LogInfo($"Loaded {n} ship brewing stands");
        }
    }
}
