/*
 * Runs redstone power on the host at a fixed 20 ticks a second. ServerTick advances a tick
 * counter, runs scheduled actions that have come due, and rebuilds all power from scratch in
 * Recompute if MarkDirty was called. Recompute fills emit from each block's own output and lets
 * Spread turn that into dust levels. It settles torches over a few passes, then compares each
 * reacting block's power with wasPowered to find rising and falling edges. State changes go out as
 * one batch of ops, and firing, igniting, notes and rail signals run after it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The host's redstone: sources (blocks, torches, levers, buttons, plates, targets, detector
    /// rails, rods, lecterns, daylight detectors, repeaters and comparators) power dust, which
    /// fades one level per cell; blocks beside power react (lamps, TNT, droppers and
    /// dispensers, hoppers, rails, doors, copper bulbs, note blocks). Recomputed on the game
    /// tick after anything marks it dirty; actions can be scheduled some ticks ahead.
    /// </summary>
    public static class Redstone
    {
        const float TickSeconds = 0.05f;
        /// <summary>
        /// State bit that Recompute sets on doors, trapdoors and gates on a rising edge and clears
        /// on a falling one.
        /// </summary>
        const byte Open = 128;
        static bool dirty;
        /// <summary>
        /// Real seconds not yet turned into ticks; ServerTick takes TickSeconds off for each tick
        /// it runs.
        /// </summary>
        static float acc;
        static int now;
        static readonly List<(int At, Action Act)> pending = new List<(int, Action)>();
        /// <summary>
        /// Cells powered at the last Recompute, used to tell rising from falling edges; after Reset
        /// it is empty, so anything powered next time counts as rising.
        /// </summary>
        static readonly HashSet<BlockKey> wasPowered = new HashSet<BlockKey>();
        static readonly Dictionary<BlockKey, int> dust = new Dictionary<BlockKey, int>();
        /// <summary>
        /// Cell to its own output strength, holding only blocks whose Emits is above zero; cleared
        /// and refilled at the start of every Recompute pass.
        /// </summary>
        static readonly Dictionary<BlockKey, int> emit = new Dictionary<BlockKey, int>();

        public static void MarkDirty() { dirty = true; }

        /// <summary>
        /// A delay below one tick is raised to one, so an action never runs in the tick that
        /// scheduled it: Schedule(0, a) at tick 10 is due at tick 11.
        /// </summary>
        public static void Schedule(int ticks, Action act) { pending.Add((now + Math.Max(1, ticks), act)); }

        public static void Reset()
        {
            dirty = false; acc = 0f; now = 0;
            pending.Clear(); wasPowered.Clear(); dust.Clear(); emit.Clear();
        }

        /// <summary>Beyond where blocks may be: under the world's floor, far up, or off the ship.</summary>
        public static bool OutOfWorld(BlockKey k)
        {
            // Frame 0 asks Ground for its boundary and caps height at 400 world units (cell y
            // times BlockWorld.S); frame 1 allows 64 cells from zero on each axis; any other frame
            // is always out.
            if (k.Frame == 0) return Ground.IsBoundary(k.Pos) || k.Pos.y * BlockWorld.S > 400f;
            if (k.Frame == 1) return Mathf.Abs(k.Pos.x) > 64 || Mathf.Abs(k.Pos.y) > 64 || Mathf.Abs(k.Pos.z) > 64;
            return true;
        }

        /// <summary>
        /// A projectile struck something: a wooden button is pressed (an arrow keeps it in while it
        /// sticks, anything else for a moment), a target gives a pulse, amethyst chimes.
        /// </summary>
        public static void ServerProjectileHit(RaycastHit hit, bool arrow = false)
        {
            var w = BlockWorld.Instance;
            var r = hit.collider != null ? hit.collider.GetComponentInParent<BlockRef>() : null;
            if (w == null || r == null || !BlockNet.IsServer) return;
            var b = w.Get(r.Key);
            if (b == null) return;
            var def = b.Data.Def;
            Amethyst.ServerProjectileHit(r.Key, def);
            bool wooden = def.Shape == BlockShape.Button && def.Tool == ToolKind.Axe;
            if (def.Key != "target" && !wooden) return;
            // An arrow holds the switch for 20 ticks (one second), anything else for 8.
            Press(r.Key, arrow ? 20 : 8);
        }

        /// <summary>Sets a switch's on bit for a number of ticks.</summary>
        static void Press(BlockKey k, int ticks)
        {
            var b = BlockWorld.Instance.Get(k);
            var d = b.Data; d.State |= 1;
            BlockNet.ServerBroadcastOp(Op.State(k, d));
            MarkDirty();
            // The release clears bit 0 only if the cell still holds the same block type, so a
            // switch broken or replaced meanwhile is left alone.
            Schedule(ticks, () =>
            {
                var b2 = BlockWorld.Instance?.Get(k);
                if (b2 == null || b2.Data.Type != d.Type) return;
                var d2 = b2.Data; d2.State &= unchecked((byte)~1);
                BlockNet.ServerBroadcastOp(Op.State(k, d2));
                MarkDirty();
            });
        }

        /// <summary>The host's clock: due scheduled actions, then a fresh power pass when dirty.</summary>
        public static void ServerTick(float dt)
        {
            acc += dt;
            // Fixed step: dt 0.12 runs two ticks and keeps 0.02 for the next call, and each tick
            // gets its own due actions and Recompute.
            while (acc >= TickSeconds)
            {
                acc -= TickSeconds;
                now++;
                for (int i = 0; i < pending.Count; i++)
                {
                    // Due actions run in the order they were added; i-- after RemoveAt keeps the
                    // entry that slides into slot i from being skipped. Anything an action
                    // schedules is due at now + 1 or later, so this scan passes over it.
                    if (pending[i].At > now) continue;
                    var act = pending[i].Act;
                    pending.RemoveAt(i--);
                    act();
                }
                if (dirty) { dirty = false; Recompute(); }
            }
        }

        static bool Is(BlockDef d, string key) => d != null && d.Key == key;

        /// <summary>How strongly a block gives power by itself (0 to 15).</summary>
        static int Emits(BlockWorld w, BlockInstance b)
        {
            // Bit 0 is the switch bit: set means pressed for buttons, plates and targets, but out
            // for a torch, which emits only while it is clear.
            var d = b.Data.Def; int s = b.Data.State;
            if (Is(d, "redstone_block")) return 15;
            if (d == Blocks.RedstoneTorch) return (s & 1) == 0 ? 15 : 0;
            if (d.Shape == BlockShape.Button || d.Shape == BlockShape.Plate || Is(d, "target")) return (s & 1) != 0 ? 15 : 0;
            if (d == Blocks.DetectorRail) return (s & Rails.Powered) != 0 ? 15 : 0;
            if (d == Blocks.LightningRod) return s != 0 ? 15 : 0;
            if (d == Blocks.Lectern) return (s & 1) != 0 ? 15 : 0;
            if (Is(d, "daylight_detector")) { var t = TimeOfDay.Instance; return t != null && t.normalizedTimeOfDay < 0.75f ? 15 : 0; }
            // Full strength when any power reaches the cell behind, leaving the repeater itself
            // out. It reads dust from the previous Spread and only sources entered so far this
            // pass, so it can lag a pass.
            if (Is(d, "repeater")) return PowerIn(w, b.Key.Offset(Faces.Opposite(b.Data.Facing)), b.Key) > 0 ? 15 : 0;
            if (Is(d, "comparator")) return Reading(w, b.Key.Offset(Faces.Opposite(b.Data.Facing)));
            return 0;
        }

        /// <summary>What a comparator reads from the container behind it.</summary>
        static int Reading(BlockWorld w, BlockKey k)
        {
            var b = w.Get(k);
            if (b == null) return 0;
            var d = b.Data.Def;
            if (d == Blocks.Composter || d == Blocks.Cauldron) return Mathf.Max(0, Composting.ComparatorLevel(b));
            if (d == Blocks.Lectern) return Lecterns.ComparatorLevel(k, b);
            if (d == Blocks.ChiseledBookshelf) return Blocks.ShelfLastSlot.TryGetValue(k, out var slot) ? slot : 0;
            if (Chests.Of(k) is Chests.Contents c && c.Slots > 0)
            {
                float fill = 0f;
                for (int i = 0; i < c.Slots; i++) if (c.Count[i] > 0) fill += c.Count[i] / (float)Mathf.Max(1, Inventory.MaxStackOf(c.Key[i]));
                // Any item gives at least 1, a full container 15: a 27-slot chest with one full
                // stack reads 1 + floor(1/27 * 14) = 1, half full 1 + 7 = 8.
                return fill <= 0f ? 0 : 1 + Mathf.FloorToInt(fill / c.Slots * 14f);
            }
            return 0;
        }

        /// <summary>Power reaching a cell from its neighbours: sources, dust, and solid blocks a source powers.</summary>
        static int PowerIn(BlockWorld w, BlockKey k, BlockKey? not = null)
        {
            int best = 0;
            for (int f = 0; f < 6; f++)
            {
                var n = k.Offset(f);
                if (not.HasValue && n.Equals(not.Value)) continue;
                if (emit.TryGetValue(n, out var e)) best = Mathf.Max(best, e);
                if (dust.TryGetValue(n, out var l)) best = Mathf.Max(best, l);
                var nb = w.Get(n);
                // Through a solid neighbour only emitters count, not dust, so dust beside a block
                // does not power what lies past it.
                if (nb == null || !nb.Data.Def.Solid) continue;
                for (int g = 0; g < 6; g++)
                {
                    var m = n.Offset(g);
                    if (m.Equals(k) || (not.HasValue && m.Equals(not.Value))) continue;
                    if (emit.TryGetValue(m, out var e2)) best = Mathf.Max(best, e2);
                }
            }
            return best;
        }

        static void Recompute()
        {
            var w = BlockWorld.Instance;
            if (w == null) return;
            var ops = new List<Op>();
            // Torches and repeaters feed back into the sources, so a few passes settle them.
            for (int pass = 0; pass < 4; pass++)
            {
                emit.Clear();
                foreach (var b in w.Blocks.Values)
                {
                    int e = Emits(w, b);
                    if (e > 0) emit[b.Key] = e;
                }
                Spread(w);
                bool changed = false;
                foreach (var b in w.Blocks.Values)
                {
                    if (b.Data.Def != Blocks.RedstoneTorch) continue;
                    // A torch with facing 0..5 is held by the block opposite that face; any larger
                    // facing means it rests on the neighbour at face 0.
                    var on = b.Data.Facing <= 5 ? b.Key.Offset(Faces.Opposite(b.Data.Facing)) : b.Key.Offset(0);
                    // The torch goes out when its holding block gets power from anything but the
                    // torch, or emits by itself.
                    bool off = PowerIn(w, on, b.Key) > 0 || emit.ContainsKey(on);
                    if (off == ((b.Data.State & 1) != 0)) continue;
                    var d = b.Data; d.State = (byte)(off ? d.State | 1 : d.State & ~1);
                    // Written back at once so the next pass's Emits sees it; passes stop at four
                    // even if torches are still changing.
                    b.Data = d; changed = true;
                    ops.Add(Op.State(b.Key, d));
                }
                if (!changed) break;
            }
            var fire = new List<BlockKey>();
            var tnt = new List<BlockKey>();
            var notes = new List<BlockKey>();
            var rails = new List<(BlockKey, bool)>();
            foreach (var b in w.Blocks.Values)
            {
                var def = b.Data.Def; var k = b.Key; var d = b.Data;
                if (def.Key == "redstone_dust")
                {
                    int lvl = dust.TryGetValue(k, out var l) ? l : 0;
                    if ((d.State & 15) != lvl) { d.State = (byte)((d.State & ~15) | lvl); ops.Add(Op.State(k, d)); }
                    continue;
                }
                if (!def.IsRedstoneComponent && def.Shape != BlockShape.Door && def.Shape != BlockShape.Trapdoor
                    && def.Shape != BlockShape.Gate && def != Blocks.Hopper && !Rails.IsRail(def) && !WoodShelves.Is(def)) continue;
                bool p = PowerIn(w, k) > 0;
                bool rising = p && !wasPowered.Contains(k), falling = !p && wasPowered.Contains(k);
                if (p) wasPowered.Add(k); else wasPowered.Remove(k);
                byte s = d.State;
                // Level blocks react every recompute: lamps and hoppers keep bit 0 on while
                // powered, wood shelves and rails other than plain and detector rails their
                // Powered bit, and TNT is lit each time it is found powered. Edge blocks act once:
                // droppers, dispensers and crafters fire and note blocks play on rising, plain
                // rails get a signal on either edge, doors, trapdoors and gates open on rising and
                // close on falling, copper bulbs toggle bit 0. A detector rail's Powered bit is
                // its output, so it is left out.
                if (def == Blocks.RedstoneLamp || def == Blocks.Hopper) s = (byte)(p ? s | 1 : s & ~1);
                else if (WoodShelves.Is(def)) s = (byte)(p ? s | WoodShelves.Powered : s & ~WoodShelves.Powered);
                else if (def == Blocks.TNT) { if (p) tnt.Add(k); }
                else if (def == Blocks.Dropper || def == Blocks.Dispenser || def == Blocks.Crafter) { if (rising) fire.Add(k); }
                else if (def == Blocks.Rail) { if (rising || falling) rails.Add((k, p)); }
                else if (Rails.IsRail(def) && def != Blocks.DetectorRail) s = (byte)(p ? s | Rails.Powered : s & ~Rails.Powered);
                else if (def.Shape == BlockShape.Door || def.Shape == BlockShape.Trapdoor || def.Shape == BlockShape.Gate)
                { if (rising) s |= Open; else if (falling) s = (byte)(s & ~Open); }
                else if (Copper.IsBulb(def)) { if (rising) s ^= 1; }
                else if (Is(def, "note_block")) { if (rising) notes.Add(k); }
                if (s != d.State) { d.State = s; ops.Add(Op.State(k, d)); }
            }
            // State ops go out in one batch; the collected actions run only after the scan, so
            // none of them acts while w.Blocks is being enumerated.
            if (ops.Count > 0) BlockNet.ServerBroadcastOps(ops);
            foreach (var k in fire) ItemTransport.ServerFire(k);
            foreach (var k in tnt) ServerLogic.Ignite(k, 80);
            foreach (var k in notes) HeadBlocks.ServerNote(k);
            foreach (var (k, on) in rails) Rails.ServerSignal(k, on);
        }

        /// <summary>Dust levels: 15 beside a source, one less per dust cell, stepping up or down a block.</summary>
        static void Spread(BlockWorld w)
        {
            dust.Clear();
            var q = new Queue<BlockKey>();
            foreach (var kv in emit)
                for (int f = 0; f < 6; f++)
                {
                    var n = kv.Key.Offset(f);
                    if (IsDust(w, n) && (!dust.TryGetValue(n, out var l) || l < kv.Value)) { dust[n] = kv.Value; q.Enqueue(n); }
                }
            while (q.Count > 0)
            {
                var k = q.Dequeue();
                int next = dust[k] - 1;
                if (next <= 0) continue;
                // Dust passes level minus one only sideways (faces 2 to 5), level or one cell up
                // or down, and stops at 1, so a 15 source lights 15 cells: 15, 14, down to 1. A
                // cell is queued again only when a stronger level arrives.
                for (int f = 2; f < 6; f++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        var n = new BlockKey(k.Frame, k.YOff, k.Pos + Faces.Dir[f] + new Vector3Int(0, dy, 0));
                        if (!IsDust(w, n) || (dust.TryGetValue(n, out var l) && l >= next)) continue;
                        dust[n] = next; q.Enqueue(n);
                    }
            }
        }

        static bool IsDust(BlockWorld w, BlockKey k) { var d = w.DefAt(k); return d != null && d.Key == "redstone_dust"; }
    }
}
