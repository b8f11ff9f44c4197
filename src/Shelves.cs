using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The wooden shelf: using a slot swaps whatever you're holding with the stack in that slot. Stacks swap whole.
    /// Powered, it swaps instead: up to three powered shelves side by side in one row trade their slots with the rightmost slots of your hotbar.
    /// </summary>
    public static class WoodShelves
    {
        public const byte Powered = 1;     // shelf swap state
        public static int Swaps;

        public static bool Is(BlockDef d) => d != null && d.Shape == BlockShape.WoodShelf;

        // host only
        public static void ServerUse(ulong sender, BlockKey k, byte slot)
        {
            var world = BlockWorld.Instance;
            var b = world?.Get(k);
            var p = ServerLogic.PlayerFor(sender);
            // Slots run 0 to 2. A missing block, an unknown player or a block that isn't a shelf
            // is ignored.
            if (b == null || p == null || !Is(b.Data.Def) || slot > 2) return;
            // Reach is measured from the player's camera: 9 × BlockWorld.S plus 3.
            if (Vector3.Distance(p.gameplayCamera.transform.position, world.WorldCenter(k)) > 9f * BlockWorld.S + 3f) return;

            // A powered shelf never does the single-slot swap.
            if ((b.Data.State & Powered) != 0) { ServerSwapHotbar(sender, p, k); return; }

            var c = Chests.Ensure(k);
            // A slot counts as empty whenever its count is 0, whatever key it still holds.
            string put = c.Count[slot] > 0 ? c.Key[slot] : null; int putN = c.Count[slot];
            var held = p.currentlyHeldObjectServer as StackItem;
            bool holding = held != null && held.Count > 0;
            string took = holding ? Crafting.KeyOf(held) : null; int tookN = took != null ? held.Count : 0;
            if (took == null && put == null) return;            // nothing here, nothing held

            // The slot takes the whole held stack, and the whole previous shelf stack goes to the
            // player.
            c.Key[slot] = took; c.Count[slot] = tookN;
            if (took != null) held.ServerSetCount(0, true);     // it's on the shelf now
            if (put != null) Inventory.ServerSpawnFor(sender, put, putN, true);
            BlockNet.ServerChest(k, c);                         // contents back to everyone watching
            // The sound depends on the swap: nothing held plays take, an empty slot plays place,
            // and both plays swap.
            BlockNet.ServerSound(world.WorldCenter(k), took == null ? "shelf.take" : put == null ? "shelf.place" : "shelf.swap");
            Redstone.MarkDirty(); Swaps++;
        }

        // ------- powered: swap the player's hotbar with up to three adjacent shelves -------
        static void ServerSwapHotbar(ulong sender, PlayerControllerB p, BlockKey k)
        {
            var world = BlockWorld.Instance;
            var row = Row(world, k);
            int n = p.ItemSlots.Length;
            for (int r = 0; r < row.Count; r++) for (int s = 0; s < 3; s++)
                {
                    // Shelves fill from the right. With n = 4 and a row of two, the first shelf
                    // maps to slots -2, -1 and 0, and the second to 1, 2 and 3. Negative slots are
                    // skipped.
                    int slot = n - (row.Count - r) * 3 + s;     // the last shelf in the row fills the rightmost three slots
                    if (slot < 0 || slot >= n) continue;
                    var c = Chests.Ensure(row[r]);
                    string put = c.Count[s] > 0 ? c.Key[s] : null; int putN = c.Count[s];
                    var held = p.ItemSlots[slot] as StackItem;
                    bool had = held != null && held.Count > 0;
                    string took = had ? Crafting.KeyOf(held) : null; int tookN = took != null ? held.Count : 0;
                    if (took == null && put == null) continue;  // nothing on either side
                    // A non-stack item in the hotbar slot stays put, and the shelf slot keeps its
                    // stack.
                    if (p.ItemSlots[slot] != null && held == null) continue;   // something that isn't a stack is in that slot - leave it
                    c.Key[s] = took; c.Count[s] = tookN;
                    if (took != null) held.ServerSetCount(0, true);
                    // The shelf stack goes into the same hotbar slot it traded with.
                    if (put != null) Inventory.ServerSpawnFor(sender, put, putN, true, slot);
                }
            // Each shelf in the row is sent once, after all the swaps are done.
            foreach (var r in row) BlockNet.ServerChest(r, Chests.Ensure(r));
            BlockNet.ServerSound(world.WorldCenter(k), "shelf.multi_swap");
            Redstone.MarkDirty(); Swaps++;
        }

        /// <summary>up to three powered shelves facing the same way in this one's row, starting at most two along to one side</summary>
        static List<BlockKey> Row(BlockWorld w, BlockKey k)
        {
            var first = w.Get(k);
            // Row members must be powered shelves facing the same way as the one used.
            bool Same(BlockKey q) { var o = w.Get(q); return o != null && o.Data.Def != null && Is(o.Data.Def) && o.Data.Facing == first.Data.Facing && (o.Data.State & Powered) != 0; }
            var f = Faces.Dir[first.Data.Facing];
            // The facing turned a quarter around the vertical: a facing of (0,0,1) gives along =
            // (1,0,0).
            Vector3Int along = new Vector3Int(f.z, 0, -f.x);           // sideways along the shelf's face
            // Walk up to two matching shelves along +along to find where the row starts.
            var start = k; for (int i = 0; i < 2 && Same(new BlockKey(k.Frame, k.YOff, start.Pos + along)); i++) start = new BlockKey(k.Frame, k.YOff, start.Pos + along);
            var row = new List<BlockKey>();
            // Collect up to three shelves back along -along. The used shelf is at most two steps
            // from the start, so it is always in the row.
            for (var q = start; row.Count < 3 && Same(q); q = new BlockKey(k.Frame, k.YOff, q.Pos - along)) row.Add(q);
            return row;
        }

        public static string HoverTip(BlockInstance b) => (b.Data.State & Powered) == 0 ? "Shelf - swap : [E]" : "Shelf (powered) - swap with your hotbar : [E]";
    }

    /// <summary>
    /// The items shown on a shelf's three slots as small models.
    /// Only the slots whose item changed are rebuilt.
    /// </summary>
    public class ShelfDisplay : MonoBehaviour
    {
        public BlockKey Key;
        readonly GameObject[] shown = new GameObject[3];
        readonly string[] shownKey = new string[3];

        public static void Attach(BlockInstance b)
        {
            if (b?.Go == null) return;
            var d = b.Go.GetComponent<ShelfDisplay>() ?? b.Go.AddComponent<ShelfDisplay>();   // gone (its items with it) when the shelf is destroyed
            d.Key = b.Key; d.Refresh();
        }
        /// <summary>a shelf's contents changed: rebuild its display</summary>
        public static void Changed(BlockKey k)
        {
            var b = BlockWorld.Instance?.Get(k);
            if (b?.Go != null && b.Go.GetComponent<ShelfDisplay>() is ShelfDisplay d) d.Refresh();
        }

        public void Refresh()
        {
            var c = Chests.Of(Key);
            for (int s = 0; s < 3; s++)
            {
                // An empty slot, or no chest data at all, reads as null, which clears that slot's
                // model.
                string key = c != null && c.Count[s] > 0 ? ItemData.TypeOf(c.Key[s]) : null;
                // A slot still showing the same item type is left as it is.
                if (key == shownKey[s]) continue;
                shownKey[s] = key;
                if (shown[s] != null) Destroy(shown[s]);
                if (key != null) BuildItem(s, key);
            }
        }
        void BuildItem(int s, string key)
        {
            // The item model takes the shelf's own layer.
            var holder = new GameObject("LMC_ShelfItem" + s) { layer = gameObject.layer };
            holder.transform.SetParent(transform, false);
            // Slot 0 sits at x = +0.3125, slot 1 at the centre and slot 2 at -0.3125, all at z =
            // -0.25 and a quarter scale.
            holder.transform.localPosition = new Vector3((1 - s) * 0.3125f, 0, -0.25f);
            holder.transform.localScale = Vector3.one * 0.25f;
            var mf = holder.AddComponent<MeshFilter>();
            var mr = holder.AddComponent<MeshRenderer>();
            Atlas.NoDecals(mr);
            var def = Blocks.Get(key);
            string flat = def != null ? Atlas.FlatItemTile(def) : null;
            // Walls and fences get one fixed walls mask and panes another. Every other shape gets
            // 0.
            int walls = def != null && (def.Shape == BlockShape.Wall || def.Shape == BlockShape.Fence) ? 1 | 2 | 16 : def != null && def.Shape == BlockShape.Pane ? 4 | 8 : 0;
            if (def != null && flat == null)
            {
                mf.sharedMesh = MeshBuilder.For(def, 0, walls);               // the real shape, scaled down
                mr.sharedMaterials = new[] { Atlas.Opaque, Atlas.Emissive };
            }
            else
            {
                // Tile lookup runs from the block's flat item tile to "item_" + key, then to key
                // itself. If none exists, the slot shows nothing.
                string tile = flat ?? (Atlas.Tiles.ContainsKey("item_" + key) ? "item_" + key : (Atlas.Tiles.ContainsKey(key) ? key : null));
                if (tile == null) { Destroy(holder); return; }
                mf.sharedMesh = MeshBuilder.ExtrudedSprite(tile);             // a flat sprite the way the held item is, not a cube with the sprite on it
                mr.sharedMaterial = Atlas.Cutout;
            }
            shown[s] = holder;
        }
    }
}
