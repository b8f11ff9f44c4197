using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// Decorated Pot: a per-cell inventory that holds a single item type. Right click
// inserts the held item (one at a time); shattering the pot spills the whole
// stack back as drops.
//
// Reuses Chests.Contents: Key[0] names the item, Count[0] is how many. The block
// is broken with drops suppressed; the chest contents are the meaningful drop here.
public static class Pots
{
    public static int Inserted, Shattered;

    public static void ServerUse(ulong sender, BlockKey k)
    {
        var world = BlockWorld.Instance;
        var b = world?.Get(k);
        var player = ServerLogic.PlayerFor(sender);
        // Quietly does nothing unless the cell still holds a decorated pot and the sender maps to
        // a player.
        if (b == null || player == null || b.Data.Def != Blocks.DecoratedPot) return;
        var at = world.WorldCenter(k);

        var cx = Chests.Ensure(k);
        var held = player.currentlyHeldObjectServer as StackItem;
        // An empty hand or an empty stack gives no key, which goes straight to the fail sound.
        string heldKey = held != null && held.Count > 0 ? Crafting.KeyOf(held) : null;

        // One item is put into slot 0 per use. The held stack is spent only when the second value
        // of the result is 0. Any other result leaves the hand unchanged.
        if (heldKey != null && Chests.PutInto(cx, 0, heldKey, 1, false).Item2 == 0)
        {
            held.ServerUseUp(player, 1);
            BlockNet.ServerChest(k, cx);
            // 0.7-1.2x pitch keyed to fill ratio (fuller -> higher pitch)
            float fill = (float)cx.Count[0] / Mathf.Max(1, Inventory.MaxStackOf(heldKey));
            BlockNet.ServerSound(at, "pot.insert", 1f, 0.7f + 0.5f * fill);
            Redstone.MarkDirty();
            Inserted++;
        }
        else BlockNet.ServerSound(at, "pot.insert_fail", 1f, 1f);
    }

    // Break without drops, spill the contents at the pot centre, then drop four
    // bricks and play the shatter sound.
    public static void ServerShatter(BlockKey k)
    {
        var world = BlockWorld.Instance;
        if (world?.Get(k) == null) return;
        var at = world.WorldCenter(k);
        ServerLogic.BreakBlock(k, false);
        Chests.ServerDropContents(k, at);
        // The bricks are skipped silently when no "brick" item is registered.
        if (ModItems.ByKey.TryGetValue("brick", out var brick)) ModItems.ServerSpawnStack(brick, 4, at);
        BlockNet.ServerSound(at, "pot.shatter", 1f, 1f);
        Shattered++;
    }

    public static string HoverTip(BlockInstance b)
    {
        var cx = Chests.Of(b.Key);
        if (cx == null || cx.Count[0] <= 0) return "Decorated Pot - put in : [E]";
        // Falls back to the raw key when no registered item matches it.
        string name = ModItems.ByKey.TryGetValue(cx.Key[0], out var it) ? it.itemName : cx.Key[0];
        return $"Decorated Pot ({name} x{cx.Count[0]}) - put in : [E]";
    }
}
