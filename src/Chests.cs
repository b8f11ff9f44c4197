using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// What every storage holds, by key: chests, barrels and other containers in the world, and
    /// (frame 250) the chests carts, boats and llamas carry. The host owns the contents and sends
    /// them with BlockNet.ServerChest.
    /// </summary>
    public static class Chests
    {
        public class Contents
        {
            public int Slots = 27;
            public string[] Key = new string[27];
            public int[] Count = new int[27];
        }

        public static readonly Dictionary<BlockKey, Contents> All = new Dictionary<BlockKey, Contents>();
        /// <summary>Who has each storage open (kept by the screen that shows it).</summary>
        public static readonly Dictionary<BlockKey, HashSet<ulong>> Watching = new Dictionary<BlockKey, HashSet<ulong>>();

        public static Contents Of(BlockKey k) => All.TryGetValue(k, out var c) ? c : null;

        public static Contents Ensure(BlockKey k)
        {
            if (!All.TryGetValue(k, out var c)) All[k] = c = new Contents();
            c.Slots = Mathf.Min(SlotsAt(k), c.Key.Length);
            return c;
        }

        public static int Viewers(BlockKey k) => Watching.TryGetValue(k, out var s) ? s.Count : 0;

        /// <summary>
        /// Slots a storage has. A carried storage (frame 250) names its size in the key's y (0 is
        /// the big llama pack of 15); in the world the block decides.
        /// </summary>
        public static int SlotsAt(BlockKey k)
        {
            if (k.Frame == 250) return Mathf.Clamp(k.Pos.y == 0 ? 15 : k.Pos.y, 1, 27);
            var d = BlockWorld.Instance != null ? BlockWorld.Instance.DefAt(k) : null;
            if (d == null) return 27;
            if (d == Blocks.Hopper) return 5;
            if (d == Blocks.Dropper || d == Blocks.Dispenser || d == Blocks.Crafter) return 9;
            if (d == Blocks.ChiseledBookshelf) return 6;
            if (d.Shape == BlockShape.WoodShelf) return 3;
            if (d == Blocks.DecoratedPot || d == Blocks.Lectern || d == Blocks.Jukebox) return 1;
            return 27;
        }

        /// <summary>
        /// Puts count of key into a slot (-1: the first that takes it, stacks before empty slots).
        /// With overflow, what a given slot can't take goes on into the others. Returns
        /// (how many went in, how many did not fit).
        /// </summary>
        public static (int accepted, int remaining) PutInto(Contents c, int slot, string key, int count, bool overflow = true)
        {
            if (key == null || count <= 0) return (0, count);
            int max = Mathf.Max(1, Inventory.MaxStackOf(key)), left = count;
            void Into(int i)
            {
                if (left <= 0 || i < 0 || i >= c.Slots) return;
                if (c.Count[i] > 0 && c.Key[i] != key) return;
                int n = Mathf.Min(left, max - c.Count[i]);
                if (n <= 0) return;
                c.Key[i] = key; c.Count[i] += n; left -= n;
            }
            if (slot >= 0) Into(slot);
            if (slot < 0 || overflow)
            {
                for (int i = 0; i < c.Slots && left > 0; i++) if (c.Count[i] > 0) Into(i);
                for (int i = 0; i < c.Slots && left > 0; i++) if (c.Count[i] <= 0) Into(i);
            }
            return (count - left, left);
        }

        /// <summary>Takes up to n from a slot: (its key, how many).</summary>
        public static (string got, int n) TakeFrom(Contents c, int slot, int n)
        {
            if (slot < 0 || slot >= c.Slots || c.Count[slot] <= 0 || c.Key[slot] == null) return (null, 0);
            string key = c.Key[slot];
            int took = Mathf.Min(n, c.Count[slot]);
            c.Count[slot] -= took;
            if (c.Count[slot] <= 0) { c.Count[slot] = 0; c.Key[slot] = null; }
            return (key, took);
        }

        /// <summary>Spills every slot as items at a point (server).</summary>
        public static void SpawnContents(Contents c, Vector3 at)
        {
            for (int i = 0; i < c.Key.Length; i++)
            {
                string key = c.Key[i]; int n = c.Count[i];
                c.Key[i] = null; c.Count[i] = 0;
                if (key == null || n <= 0 || !ModItems.ByKey.TryGetValue(ItemData.TypeOf(key) ?? key, out var it)) continue;
                if (it.spawnPrefab.GetComponent<StackItem>() != null) ItemNames.ServerApply(ModItems.ServerSpawnStack(it, n, at), key);
                else for (int j = 0; j < n; j++) ModItems.ServerSpawnPlainKeyed(key, at);
            }
        }

        /// <summary>A broken storage spills what it held and is forgotten everywhere.</summary>
        public static void ServerDropContents(BlockKey k, Vector3 at)
        {
            if (!All.TryGetValue(k, out var c)) return;
            SpawnContents(c, at);
            All.Remove(k);
            Watching.Remove(k);
            BlockNet.ServerChest(k, null);
        }

        /// <summary>
        /// The other half of a double chest: the same chest beside it, facing the same way. Of
        /// three in a row, the pair starts on an even cell. The lower cell leads.
        /// </summary>
        public static BlockKey? PartnerOf(BlockKey k, out bool partnerFirst)
        {
            partnerFirst = false;
            var w = BlockWorld.Instance;
            var me = w != null ? w.Get(k) : null;
            if (me == null || me.Data.Facing < 2 || me.Data.Facing > 5) return null;
            var side = me.Data.Facing <= 3 ? Vector3Int.right : new Vector3Int(0, 0, 1);
            int along = side.x != 0 ? k.Pos.x : k.Pos.z;
            bool Pairs(BlockKey o)
            {
                var b = w.Get(o);
                return b != null && b.Data.Def == me.Data.Def && b.Data.Facing == me.Data.Facing;
            }
            var up = new BlockKey(k.Frame, k.YOff, k.Pos + side);
            var down = new BlockKey(k.Frame, k.YOff, k.Pos - side);
            bool u = Pairs(up), d = Pairs(down);
            if (u && d) { if ((along & 1) == 0) d = false; else u = false; }
            if (u) return up;
            if (d) { partnerFirst = true; return down; }
            return null;
        }

        /// <summary>Entries without their frame: YOff, cell, then the slots.</summary>
        public static void Write(BinaryWriter w, KeyValuePair<BlockKey, Contents>[] entries)
        {
            w.Write(entries.Length);
            foreach (var kv in entries)
            {
                w.Write(kv.Key.YOff); w.Write(kv.Key.Pos.x); w.Write(kv.Key.Pos.y); w.Write(kv.Key.Pos.z);
                var c = kv.Value;
                w.Write(c.Slots);
                for (int i = 0; i < c.Slots; i++)
                {
                    bool has = c.Key[i] != null && c.Count[i] > 0;
                    w.Write(has);
                    if (has) { w.Write(c.Key[i]); w.Write(c.Count[i]); }
                }
            }
        }

        /// <summary>Reads what Write wrote, giving the keys the frame they are read into.</summary>
        public static List<KeyValuePair<BlockKey, Contents>> Read(BinaryReader r, byte frame)
        {
            int n = r.ReadInt32();
            var list = new List<KeyValuePair<BlockKey, Contents>>(n);
            for (int e = 0; e < n; e++)
            {
                var k = new BlockKey(frame, r.ReadInt16(), new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
                var c = new Contents();
                int slots = r.ReadInt32();
                c.Slots = Mathf.Min(slots, c.Key.Length);
                for (int i = 0; i < slots; i++)
                {
                    if (!r.ReadBoolean()) continue;
                    string key = r.ReadString(); int count = r.ReadInt32();
                    if (i < c.Key.Length) { c.Key[i] = key; c.Count[i] = count; }
                }
                list.Add(new KeyValuePair<BlockKey, Contents>(k, c));
            }
            return list;
        }
    }
}
