/*
 * Keeps a Stand record for each brewing-stand block on the server. ServerPut and ServerTakeSlot
 * edit its slots, ServerTick burns fuel and advances brews, and ServerDropContents empties the
 * record when the block goes. Every content change goes through Changed, which copies the filled
 * bottle slots into the block's state bits and then sends the full record with Sync. Progress
 * alone is resent at most twice a second. Mushrooms.CanStand decides whether a mushroom can sit at
 * a block.
 */
using LethalMinecraft;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft {

// --- BREWING STANDS: three bottle slots, an ingredient slot and a fuel slot (each blaze powder gives 20 brews).
// Which bottles are filled rides Op.State bits 0..2; the full contents go out with BlockNet.ServerBrewing.

public static class Brewing {
    /// <summary>
    /// Slots 0–2 are bottles, so the ingredient index equals Bottles and fuel comes next.
    /// </summary>
    public const int Bottles = 3, Ingredient = 3, Fuel = 4, Slots = 5;
    public const int BrewsPerPowder = 20;
    /// <summary>
    /// A brew finishes once Progress, counted in seconds, reaches this.
    /// </summary>
    public static float BrewSeconds = 20f;
    /// <summary>
    /// Powder counts blaze powder in the fuel slot; FuelLeft counts brews left from powder already
    /// burned. Progress above 0 marks a running brew, and BrewWith is the ingredient it started
    /// with.
    /// </summary>
    public class Stand { public string[] Bottle = new string[Bottles]; public string IngKey; public int IngCount, Powder; public int FuelLeft; public float Progress; public string BrewWith;
                         public bool Brewing => Progress > 0; }
    /// <summary>
    /// A record is made on the first put and dropped when its block is gone.
    /// </summary>
    public static readonly Dictionary<BlockKey, Stand> Stands = new();
    static float syncTimer;
    public static void Reset() { Stands.Clear(); }

    /// <summary>
    /// A null key fits nowhere. Bottle slots take potions or glass bottles, slot 3 only
    /// ingredients, slot 4 only blaze powder, and any other index nothing.
    /// </summary>
    public static bool CanGo(int slot, string key) =>
        key != null ? slot < Bottles ? Potions.IsPotion(key) || ItemData.Is(key, "glass_bottle")
            : slot == Ingredient ? Potions.IsIngredient(key) : slot == Fuel && ItemData.Is(key, "blaze_powder") : false;

    /// <summary>
    /// True when an ingredient is present and at least one bottle has a recipe with it.
    /// </summary>
    static bool AnyBrews(Stand s) => s.IngCount > 0 && s.Bottle.Any(b => Potions.BrewOf(b, s.IngKey) != null);

    public static string Describe(BlockKey k) {   // mouse-over text
        // FuelLeft isn't counted, so a stand holding only burned fuel reads as empty.
        if (!Stands.TryGetValue(k, out var s) || (s.Bottle.All(b => b == null) && s.IngCount == 0 && s.Powder == 0)) return "Brewing Stand (empty) - [E] to open";
        var l = new System.Collections.Generic.List<string>();
        int nb = s.Bottle.Where(b => b != null).Count();
        if (nb > 0) l.Add($"{nb} bottle{(nb > 1 ? "s" : "")}");
        if (s.IngCount > 0) l.Add($"{Crafting.NameOf(s.IngKey)} x{s.IngCount}");
        // Percent from seconds, e.g. 5 of 20 s reads 25%.
        if (s.Brewing) l.Add($"brewing {Mathf.RoundToInt(100f * s.Progress / BrewSeconds)}%");
        return "Brewing Stand: " + string.Join(", ", l);
    }

    // The only editor (slot -1 is the auto-sort of shift-click): ingredients into the ingredient slot, powder
    // into the fuel slot, any potion into the free bottle slots.
    public static (string kept, int left) ServerPut(BlockKey k, int slot, string given, int n, bool swap = false) {
        // Returns what stays in the caller's hand: the given key with the count not taken, or, on
        // a swap, the stand's old contents. A wrong block, a null key or a count of zero or less
        // is handed back untouched.
        var w = BlockWorld.Instance;
        if (w == null || w.DefAt(k) != Blocks.BrewingStand || given == null || n <= 0) return (given, n);
        // The stand stores the item's type, while the part not taken goes back under the caller's
        // key.
        string it = ItemData.TypeOf(given);
        if (!Stands.TryGetValue(k, out var s)) Stands[k] = s = new Stand();
        if (slot < 0)   // shift-click auto-sort: powder fills the fuel slot first; an ingredient the stand
                        // already holds (or any, when empty) joins it; potions take the free bottles; anything else stays out
            if (it == "blaze_powder" && s.Powder < 64) slot = Fuel;
            else if (Potions.IsIngredient(it) && (s.IngCount == 0 || s.IngKey == it)) slot = Ingredient;
            else if (Potions.IsPotion(it)) { int rest = n; for (int i = 0; i < Bottles && rest > 0; i++) if (s.Bottle[i] == null) { s.Bottle[i] = it; rest--; } if (rest != n) Changed(k, s); return (given, rest); } else return (given, n);
        // Auto-sorted potions have already gone one per free bottle, e.g. three potions with one
        // free slot return two; fuel and ingredients go on with the slot chosen for them.
        if (!CanGo(slot, it)) return (given, n);
        if (slot < Bottles) {
            if (s.Bottle[slot] == null) { s.Bottle[slot] = it; Changed(k, s); return (given, n - 1); }
            // A filled bottle is swapped only for a single held item.
            if (!swap || n != 1) return (given, n);
            string old = s.Bottle[slot]; s.Bottle[slot] = it; Changed(k, s); return (old, 1);
        }
        if (slot == Ingredient) {
            // Ingredients stack to 64: with 60 in the stand, giving 10 takes 4 and returns 6.
            // Anything past the ingredient slot is fuel, which stacks to 64 the same way.
            if (s.IngCount == 0 || s.IngKey == it) { int t = Mathf.Min(n, 64 - s.IngCount); s.IngKey = it; s.IngCount += t; Changed(k, s); return (given, n - t); }
            if (!swap) return (given, n);
            // Swapping the ingredient returns the old stack and restarts any running brew from
            // zero.
            var got = (s.IngKey, s.IngCount); s.IngKey = it; s.IngCount = Mathf.Min(n, 64); s.Progress = 0; Changed(k, s);
            return got;
        }
        { int t = Mathf.Min(n, 64 - s.Powder); s.Powder += t; Changed(k, s); return (given, n - t); }
    }
    public static (string key, int n) ServerTakeSlot(BlockKey k, int slot, int n) {
        // A bottle gives up its single item whatever n is; ingredient and fuel give up to n, and
        // an emptied ingredient slot forgets its key.
        if (!Stands.TryGetValue(k, out var s) || n <= 0) return (null, 0);
        string key; int got;
        if (slot >= 0 && slot < Bottles) { key = s.Bottle[slot]; got = key != null ? 1 : 0; s.Bottle[slot] = null; }
        else if (slot == Ingredient) { key = s.IngKey; got = Mathf.Min(n, s.IngCount); s.IngCount -= got; if (s.IngCount == 0) s.IngKey = null; }
        else if (slot == Fuel) { key = "blaze_powder"; got = Mathf.Min(n, s.Powder); s.Powder -= got; }
        else return (null, 0);
        if (got > 0) Changed(k, s);
        return (key, got);
    }
    /// <summary>
    /// Stackable items drop as one spawned stack, others one spawn per item; then the record is
    /// removed and a null record is broadcast.
    /// </summary>
    public static void ServerDropContents(BlockKey k, Vector3 pos) {
        if (!Stands.TryGetValue(k, out var s)) return;
        void Drop(string key, int n) { if (key == null || n <= 0 || !ModItems.ByKey.TryGetValue(key, out var it)) return;
            if (it.spawnPrefab.GetComponent<StackItem>() != null) ItemNames.ServerApply(ModItems.ServerSpawnStack(it, n, pos), key);
            else { for (int i = 0; i < n; i++) ModItems.ServerSpawnPlainKeyed(key, pos); } }
        foreach (var b in s.Bottle) Drop(b, 1);
        Drop(s.IngKey, s.IngCount); Drop("blaze_powder", s.Powder);
        Stands.Remove(k); BlockNet.ServerBrewing(k, null);
    }

    public static void ServerTick(float dt) {
        var w = BlockWorld.Instance; if (w == null || Stands.Count == 0) return;
        // Progress goes out every 0.5 s; starts, stops and finished brews sync at once.
        syncTimer -= dt; bool sync = syncTimer <= 0; if (sync) syncTimer = 0.5f;
        // Iterates a copy because records are removed inside the loop.
        foreach (var kv in Stands.ToList()) {
            var (k, s) = kv;
            if (w.Get(k)?.Data.Def != Blocks.BrewingStand) { Stands.Remove(k); continue; }   // broken without the drop path: the contents are lost
            // A brew stops and loses its progress when nothing would brew or the ingredient
            // differs from the one it began with.
            if (!AnyBrews(s) || (s.Brewing && s.BrewWith != s.IngKey)) { if (s.Brewing) { s.Progress = 0; Sync(k, s); } continue; }
            if (!s.Brewing) {
                // A powder is burned only when FuelLeft runs out, giving 20 brews; with no powder
                // the stand waits.
                if (s.FuelLeft <= 0) { if (s.Powder <= 0) continue; s.Powder--; s.FuelLeft = BrewsPerPowder; }
                // The brew is charged when it starts, so a stopped brew still costs its FuelLeft;
                // the tiny Progress makes Brewing true at once.
                s.FuelLeft--; s.Progress = 1e-4f; s.BrewWith = s.IngKey; Sync(k, s);          // a new brew starts
            }
            s.Progress += dt;
            if (s.Progress >= BrewSeconds) {
                // Bottles without a recipe keep their contents; each brew uses one ingredient
                // however many bottles change.
                for (int i = 0; i < Bottles; i++) { string r = Potions.BrewOf(s.Bottle[i], s.IngKey); if (r != null) s.Bottle[i] = r; }
                s.IngCount--; if (s.IngCount == 0) s.IngKey = null;
                s.Progress = 0;
                BlockNet.ServerSound(w.WorldCenter(k), "brew", 1f, 0.6f);
                Changed(k, s);
            } else if (sync) Sync(k, s);
        }
    }

    // Which bottles are filled rides Op.State bits 0..2; the full contents go out with Sync.
    static void Changed(BlockKey k, Stand s) {
        var b = BlockWorld.Instance != null ? BlockWorld.Instance.Get(k) : null;
        if (b != null) {
            // Bit i is set for each filled bottle, e.g. bottles 0 and 2 give 5. The state op is
            // sent only when those bits differ, and higher bits are kept.
            int mask = 0; for (int i = 0; i < Bottles; i++) if (s.Bottle[i] != null) mask |= 1 << i;
            if ((b.Data.State & 7) != mask) { var d = b.Data; d.State = (byte)((d.State & ~7) | mask); BlockNet.ServerBroadcastOp(Op.State(k, d)); }
        }
        Sync(k, s);
    }
    static void Sync(BlockKey k, Stand s) { BlockNet.ServerBrewing(k, s); }
}

// --- MUSHROOMS: a mushroom stands on a full solid cube below it, or, with no block there, on ground the terrain reports.
public static class Mushrooms {
    /// <summary>
    /// If a block is below, only a solid full cube holds the mushroom; only when no block is there
    /// does the terrain material decide.
    /// </summary>
    public static bool CanStand(BlockKey k) { var w = BlockWorld.Instance; if (w == null) return false;
        var below = k.Offset(0); var d = w.DefAt(below);
        return d != null ? d.Solid && d.Shape == BlockShape.Cube : Ground.MaterialUnder(k) != null; }
}
}
