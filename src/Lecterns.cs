/*
 * Handles lectern requests on the server. The book sits in slot 0 of the block's Chests record,
 * and the page plus a one-bit pulse live in the block state, which ComparatorLevel turns into a
 * signal strength.
 */
using LethalMinecraft;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft {

// --- LECTERNS ---

public static class Lecterns {
    /// <summary>
    /// Counts the page-turn pulses started.
    /// </summary>
    public static int Pulses;

    public static string BookOn(BlockKey k) {
        var c = Chests.Of(k);
        return c == null || c.Count[0] <= 0 ? null : c.Key[0];
    }

    // op 0 puts a book on (at page 0, the title page), op 1 turns to a page, op 2 takes the book off.
    public static void ServerRequest(ulong sender, BlockKey k, byte op, int arg, string bookKey) {
        var w = BlockWorld.Instance;
        BlockInstance b = w == null ? null : w.Get(k);
        if (b == null || b.Data.Def != Blocks.Lectern) {
            if (op == 0 && bookKey != null) Inventory.ServerSpawnFor(sender, bookKey, 1, true); // stale lectern: give it back
            return;
        }
        var c = Chests.Ensure(k);
        // Turning a page needs a book. Taking the book returns it to the sender, empties the slot
        // and resets the page without a pulse.
        if (op == 0) {
            // An occupied lectern or a missing key ends the request, and any offered book goes
            // back to the sender.
            if (c.Count[0] > 0 || bookKey == null) { if (bookKey != null) Inventory.ServerSpawnFor(sender, bookKey, 1, true); return; }
            c.Key[0] = bookKey; c.Count[0] = 1;
            BlockNet.ServerChest(k, c);
            SetPage(k, b, 0, false);
            BlockNet.ServerSound(w.WorldCenter(k), "page", 0.8f);
        } else if (op == 1) { if (c.Count[0] > 0) SetPage(k, b, arg, true); }
        else if (op == 2) { if (c.Count[0] > 0) { Inventory.ServerSpawnFor(sender, c.Key[0], 1, true); c.Key[0] = null; c.Count[0] = 0; BlockNet.ServerChest(k, c); SetPage(k, b, 0, false); } }
    }

    // State = page<<1 | pulse bit. The pulse bit is cleared again two ticks later.
    static void SetPage(BlockKey k, BlockInstance b, int page, bool pulse) {
        var d = b.Data;
        // The page is clamped to 0–127 to fit seven bits; page 5 with a pulse stores 11.
        d.State = (byte)((Mathf.Clamp(page, 0, 127) << 1) | (pulse ? 1 : 0));
        BlockNet.ServerBroadcastOp(Op.State(k, d));
        Redstone.MarkDirty();
        if (!pulse) return;
        Pulses++;
        // Only bit 0 is cleared, so the page stays; nothing happens if the lectern is gone by
        // then.
        Redstone.Schedule(2, () => {
            var b2 = BlockWorld.Instance?.Get(k);
            if (b2 == null || b2.Data.Def != Blocks.Lectern) return;
            var d2 = b2.Data;
            d2.State = (byte)(d2.State & ~1);
            BlockNet.ServerBroadcastOp(Op.State(k, d2));
            Redstone.MarkDirty();
        });
    }

    public static int ComparatorLevel(BlockKey k, BlockInstance b) {
        var key = BookOn(k);
        if (key == null) return 0;
        var book = Books.Of(ItemData.Of(key));
        // A book whose pages can't be read counts as one page.
        int n = book != null ? book.Pages.Count : 1, page = (b.Data.State >> 1) & 127;
        // With 5 pages, page 2 reads floor(14·2/4)+1 = 8.
        return n > 1 ? Mathf.FloorToInt(14f * page / (n - 1)) + 1 : 15;   // page 0 reads 1, the last page 15
    }
}
}
