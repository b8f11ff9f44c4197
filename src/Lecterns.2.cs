/*
 * Treats a lectern block as a one-slot container whose slot holds the book key, and stores the
 * open page in the block state. Host requests place a book, turn the page or take the book back.
 * Page turns also set a pulse bit that a scheduled callback clears. Comparator output is derived
 * from the page position relative to the book's page count.
 */
using UnityEngine;

namespace LethalMinecraft;

/// <summary>Lectern: a book slot + page lever in one block (block Chests.Contents[0] holds the
/// book; State packs page = state>>1, pulse = bit 0). Turning the page with the lever also
/// sends a short redstone pulse.</summary>
public static class Lecterns
{
    public static int Pulses;

    /// <summary>
    /// Gives the book key in slot 0, or null when there is no container or the slot is empty.
    /// </summary>
    public static string BookOn(BlockKey k)
    { var c = Chests.Of(k); return c != null && c.Count[0] > 0 ? c.Key[0] : null; }

    // --- host side ----------------------------------------------------------
    public static void ServerRequest(ulong sender, BlockKey k, byte op, int arg, string bookKey)
    {
        var world = BlockWorld.Instance; var b = world?.Get(k);
        // If the block is gone or is no longer a lectern, a book offered for placing is handed
        // back to the sender so it is not lost.
        if (b == null || b.Data.Def != Blocks.Lectern)
        { if (op == 0 && bookKey != null) Inventory.ServerSpawnFor(sender, bookKey); return; }
        var c = Chests.Ensure(k);
        if (op == 0)                                  // put book (empty slot only)
        {
            // An occupied slot refuses the book and returns it to the sender.
            if (c.Count[0] > 0 || bookKey == null) { if (bookKey != null) Inventory.ServerSpawnFor(sender, bookKey); return; }
            c.Key[0] = bookKey; c.Count[0] = 1;
            BlockNet.ServerChest(k, c);
            // Placing or removing a book resets the lectern to page 0 without a pulse.
            SetPage(k, b, 0, false);
            BlockNet.ServerSound(world.WorldCenter(k), "page", 0.8f, 1f);
        }
        else if (op == 1 && c.Count[0] > 0)           // page lever
            SetPage(k, b, arg, true);
        else if (op == 2 && c.Count[0] > 0)           // take book back
        {
            Inventory.ServerSpawnFor(sender, c.Key[0]);
            c.Key[0] = null; c.Count[0] = 0;
            BlockNet.ServerChest(k, c);
            SetPage(k, b, 0, false);
        }
    }

    // --- both ---------------------------------------------------------------
    private static void SetPage(BlockKey k, BlockInstance b, int page, bool pulse)
    {
        var d = b.Data;
        // Page is clamped to 0–127 and shifted left one bit, with the pulse in bit 0. For example,
        // page 3 with a pulse gives 7.
        d.State = (byte)((Mathf.Clamp(page, 0, 127) << 1) | (pulse ? 1 : 0));
        BlockNet.ServerBroadcastOp(Op.State(k, d));
        Redstone.MarkDirty();
        if (!pulse) return;
        Pulses++;
        // Clears only bit 0 two Redstone ticks later, keeping the page. It does nothing if the
        // block was meanwhile removed or replaced.
        Redstone.Schedule(2, () =>                    // short pulse, then clear the bit
        {
            var bb = BlockWorld.Instance?.Get(k); if (bb == null || bb.Data.Def != Blocks.Lectern) return;
            var d2 = bb.Data; d2.State = (byte)(d2.State & ~1);
            BlockNet.ServerBroadcastOp(Op.State(k, d2)); Redstone.MarkDirty();
        });
    }

    public static int ComparatorLevel(BlockKey k, BlockInstance b)
    {
        var book = BookOn(k); if (book == null) return 0;
        // A book id missing from the registry is treated as a one-page book.
        var bk = Books.Of(ItemData.Of(book)); int n = bk != null ? bk.Pages.Count : 1;
        int pg = (b.Data.State >> 1) & 127;
        // Scales 0…n-1 onto 1…15: with 5 pages, page 2 gives floor(14·2/4)+1 = 8 and the last page
        // gives 15. A single-page book always gives 15.
        return n > 1 ? Mathf.FloorToInt(14f * pg / (n - 1)) + 1 : 15;   // with a book; 0 without
    }
}
