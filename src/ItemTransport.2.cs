using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Hoppers, droppers/dispensers/crafters, and the items moving through them.
    /// State that matters (a container's contents) rides the normal chest channel via BlockNet.ServerChest.
    ///   hopper  — each tick: moves one held item into the block it faces, then takes one item from the
    ///             container/furnace/composter/minecart above, or sweeps up loose items lying above it;
    ///   dropper/dispenser/crafter — when fired: sends one random stocked slot forward, or crafts.</summary>
    public static class ItemTransport
    {
        public static int Moved, Fired;

        public static void ServerHopperTick(BlockWorld world)
        {
            if (Blocks.Hopper == null) { return; }
            // Hoppers with bit 0 of their state set are skipped. The keys are copied to a list
            // first, so the loop never enumerates world.Blocks while this pass runs.
            foreach (BlockKey key in world.Blocks.Where(kv => kv.Value.Data.Def == Blocks.Hopper
                && (kv.Value.Data.State & 1) == 0).Select(kv => kv.Key).ToList())
            {
                var box = Chests.Ensure(key);
                bool changed = false;
                byte dir = world.Get(key)?.Data.Facing ?? 0;
                BlockKey target = key.Offset(dir);
                // one item per tick: out -> what is in the chest moves onward;
                for (int i = 0; i < box.Slots && !changed; i++)
                {
                    if (box.Count[i] > 0 && Insert(world, target, box.Key[i], dir))
                    { box.Count[i]--; if (box.Count[i] <= 0) { box.Count[i] = 0; box.Key[i] = null; } changed = true; Moved++; }
                }
                // then in
                BlockKey above = key.Offset(1);
                string got = Extract(world, above);                  // container, furnace result, minecart chest
                // Loose items are swept only on ticks when nothing came out of the block above,
                // even if that item was then handed back.
                if (got != null)
                {
                    // If the hopper cannot hold the pulled item, it goes back to its source as a
                    // put-back, or lands as a loose item there when the source refuses it.
                    if (Chests.PutInto(box, -1, got, 1).Item2 > 0) PutBack(world, above, got); else { changed = true; Moved++; }
                }
                else if (Vacuum(world, key, box)) changed = true;    // loose floor items above it
                // The chest is synced only when something moved, not on every tick.
                if (changed) BlockNet.ServerChest(key, box);
            }
        }

        /// <summary>Deliver one item into whatever stores items at `target`.
        /// `putBack` is for items that were just pulled from the same spot: a composter refuses them and a
        /// furnace takes them into any slot.</summary>
        private static bool Insert(BlockWorld world, BlockKey k, string key, byte dir, bool putBack = false)
        {
            BlockDef d = world.DefAt(k);
            if (d == null) { return false; }
            if (Blocks.IsChest(d))
            {
                var box = Chests.Ensure(k);
                // One item is offered, so any remainder means the chest was full and nothing went
                // in.
                if (Chests.PutInto(box, -1, key, 1).Item2 > 0) return false;
                BlockNet.ServerChest(k, box);
                return true;
            }
            if (d == Blocks.Composter) { return !putBack && Composting.ServerAdd(k, key); }
            // Facing 0 puts into furnace slot 0 and any other facing into slot 1. A put-back
            // passes -1 so any slot will do.
            if (d == Blocks.Furnace) { int slot = dir != 0 ? 1 : 0; return Crafting.ServerPut(k, putBack ? -1 : slot, key, 1).Item2 == 0; }
            return false;
        }

        private static void PutBack(BlockWorld world, BlockKey k, string key)
        {
            if (Insert(world, k, key, 0, putBack: true)) return;
            if (ModItems.ByKey.TryGetValue(ItemData.Base(key) ?? key, out Item proto))
                ModItems.ServerSpawnStack(proto, 1, world.WorldCenter(k));
        }

        private static string Extract(BlockWorld world, BlockKey k)
        {
            BlockDef d = world.DefAt(k);
            if (d == null) { return null; }
            if (Blocks.IsChest(d))
            {
                var box = Chests.Of(k);
                if (box == null) return null;
                for (int i = 0; i < box.Slots; i++)
                    if (box.Count[i] > 0)
                    { var (got, n) = Chests.TakeFrom(box, i, 1); if (n > 0) { BlockNet.ServerChest(k, box); return got; } }
                return null;
            }
            if (d == Blocks.Furnace) return Crafting.ServerTakeResult(k);
            if (d == Blocks.Composter) return Composting.ServerTakeBoneMeal(k);
            // a minecart with a chest body sitting on a rail above the hopper hands the hopper what is in it
            if (Rails.IsRail(d))
                foreach (MinecartAI cart in RoundManager.Instance.SpawnedEnemies.OfType<MinecartAI>())
                {
                    // Only live chest or hopper carts count. The first one with stock hands over
                    // one item, and empty carts are passed over.
                    if (cart == null || cart.isEnemyDead || (cart.enemyType != MinecartAI.ChestType && cart.enemyType != MinecartAI.HopperType)) continue;
                    // The cart must be within three quarters of a block of the rail's center.
                    if (Vector3.Distance(cart.transform.position, world.WorldCenter(k)) > BlockWorld.S * 0.75f) continue;
                    var box = Chests.Of(cart.StorageKey);
                    if (box == null) continue;
                    for (int i = 0; i < box.Slots; i++)
                        if (box.Count[i] > 0) { var (got, n) = Chests.TakeFrom(box, i, 1); if (n > 0) { BlockNet.ServerChest(cart.StorageKey, box); return got; } }
                }
            return null;
        }

        /// <summary>Server: pulls one item from whatever stores items at `above` into the given contents; failing
        /// that, sweeps up the loose items around `near`.</summary>
        public static bool ServerPullInto(BlockWorld w, BlockKey above, Vector3 near, Chests.Contents c)
        {
            string got = Extract(w, above);
            if (got != null)
            {
                // Unlike the hopper tick, a handed-back item still lets the sweep below run.
                if (Chests.PutInto(c, -1, got, 1).Item2 > 0) PutBack(w, above, got);
                else return true;
            }
            bool changed = false;
            // The sphere reaches 0.8 of a block and uses layer mask 64. Trigger colliders count as
            // well.
            foreach (Collider h in Physics.OverlapSphere(near, BlockWorld.S * 0.8f, 64, QueryTriggerInteraction.Collide))
            {
                StackItem s = h.GetComponentInParent<StackItem>();
                if (s == null || s.isHeld || s.isPocketed || s.Count <= 0 || s.ItemKey == null) continue;
                var (accepted, remaining) = Chests.PutInto(c, -1, s.ItemKey, s.Count);
                // Partial takes shrink the floor stack. Ten items into room for six leaves the
                // stack at four.
                if (remaining != s.Count) { s.ServerSetCount(remaining, true); changed = true; Moved++; }
            }
            return changed;
        }

        /// <summary>Server: sweep the loose items in the block above the hopper into it.</summary>
        private static bool Vacuum(BlockWorld world, BlockKey k, Chests.Contents c)
        {
            Vector3 at = world.WorldCenter(k.Offset(1));
            bool changed = false;
            // Half-extents of half a block cover exactly the one block above, turned to the
            // hopper's frame.
            foreach (Collider h in Physics.OverlapBox(at, Vector3.one * (BlockWorld.S * 0.5f), world.FrameRotation(k.Frame), 64, QueryTriggerInteraction.Collide))
            {
                StackItem s = h.GetComponentInParent<StackItem>();
                if (s == null || s.isHeld || s.isPocketed || s.Count <= 0 || s.ItemKey == null) continue;
                var (accepted, remaining) = Chests.PutInto(c, -1, s.ItemKey, s.Count);
                if (remaining != s.Count) { s.ServerSetCount(remaining, true); changed = true; Moved++; }
            }
            return changed;
        }

        /// <summary>Server: a dropper/dispenser fires a random stocked slot along its facing.</summary>
        public static void ServerFire(BlockKey k)
        {
            BlockWorld world = BlockWorld.Instance;
            BlockInstance b = world?.Get(k);
            if (b == null || (b.Data.Def != Blocks.Dropper && b.Data.Def != Blocks.Dispenser && b.Data.Def != Blocks.Crafter)) return;
            if (b.Data.Def == Blocks.Crafter) { ServerCraft(world, k, b); return; }
            var box = Chests.Ensure(k);
            var have = Enumerable.Range(0, box.Slots).Where(i => box.Count[i] > 0).ToList();
            Vector3 at = world.WorldCenter(k);
            // Firing while empty only clicks at a higher pitch; nothing is counted or synced.
            if (have.Count == 0) { BlockNet.ServerSound(at, "click", 0.5f, 1.2f); return; }
            // Random.Range with ints excludes the upper bound, so every stocked slot can be
            // picked.
            int slot = have[UnityEngine.Random.Range(0, have.Count)];
            string key = box.Key[slot];
            byte dir = b.Data.Facing;
            BlockKey front = k.Offset(dir);
            Vector3 fwd = world.FrameDirToWorld(k.Frame, Faces.Dir[dir]);
            Vector3 outAt = at + fwd * (BlockWorld.S * 0.7f);
            bool done;
            // A dropper feeds only chests. In every other case it falls through to popping the
            // item out.
            if (b.Data.Def == Blocks.Dropper && Blocks.IsChest(world.DefAt(front)))
                done = Insert(world, front, key, Faces.Opposite(dir));                // a dropper feeds the container in front of it
            else if (b.Data.Def == Blocks.Dispenser)
                done = Dispense(world, k, front, key, outAt, fwd, box, slot);
            else done = false;
            if (!done)
            {
                // Returning here skips the count, the sync and the click.
                if (!ModItems.ByKey.TryGetValue(key, out Item proto)) return;          // unknown key: the stock stays put rather than popping into nothing
                ModItems.ServerSpawnStack(proto, 1, outAt); done = true;
            }
            // A bucket swap rewrites the slot key, so the key check keeps that slot from also
            // losing a count. Flint and steel bumps its count in Dispense, so this decrement
            // leaves it unspent.
            if (done && box.Key[slot] == key) { box.Count[slot]--; if (box.Count[slot] <= 0) { box.Count[slot] = 0; box.Key[slot] = null; } }
            Fired++;
            BlockNet.ServerChest(k, box);
            BlockNet.ServerSound(at, "click", 0.5f, 1f);
        }

        /// <summary>Server: a Crafter fires - matches the 3x3 grid against the recipe table, spends one of each ingredient,
        /// and hands the result to the chest it faces (or pops it out in front when there is no chest).</summary>
        private static void ServerCraft(BlockWorld world, BlockKey k, BlockInstance b)
        {
            var box = Chests.Ensure(k);
            // This reads slots 0 to 8, so the box needs at least nine slots. Empty cells are null
            // for matching.
            string[] grid = Enumerable.Range(0, 9).Select(i => box.Count[i] > 0 ? box.Key[i] : null).ToArray();
            Recipe r = RecipeBook.Match(Crafting.Recipes, grid, 3);
            Vector3 at = world.WorldCenter(k);
            if (r == null) { BlockNet.ServerSound(at, "click", 0.5f, 1.2f); return; }
            // One is spent from every stocked cell, so the match must use each non-empty cell.
            for (int s = 0; s < 9; s++)
                if (box.Count[s] > 0) { box.Count[s]--; if (box.Count[s] == 0) box.Key[s] = null; }
            byte dir = b.Data.Facing;
            BlockKey outK = k.Offset(dir);
            int left = r.Count;
            if (Blocks.IsChest(world.DefAt(outK)))
            {
                var dst = Chests.Ensure(outK);
                left = Chests.PutInto(dst, -1, r.Result, r.Count).Item2;
                BlockNet.ServerChest(outK, dst);
            }
            // Whatever the target chest could not take is spawned in front. With no chest, that is
            // the whole result.
            if (left > 0 && ModItems.ByKey.TryGetValue(ItemData.Base(r.Result) ?? r.Result, out Item proto))
                ModItems.ServerSpawnStack(proto, left, at + world.FrameDirToWorld(k.Frame, Faces.Dir[dir]) * (BlockWorld.S * 0.7f));
            Fired++;
            BlockNet.ServerChest(k, box);
            BlockNet.ServerSound(at, "pop", 0.6f, 1f);
        }

        /// <summary>Server: what a dispenser sends forward. Returns false to pop the item on the floor instead.</summary>
        private static bool Dispense(BlockWorld world, BlockKey self, BlockKey front, string key, Vector3 outAt, Vector3 dir, Chests.Contents c, int slot)
        {
            // The base name is used for matching. A key that has none is used as it is.
            string nm = ItemData.Base(key) ?? key;
            // shooting
            if (nm == "arrow" || nm.StartsWith("arrow_"))
            {
                // Slowness arrows carry potion 1, poison arrows 2, and all other arrows 0.
                byte potion = nm == "arrow_slowness" ? (byte)1 : nm == "arrow_poison" ? (byte)2 : (byte)0;
                // The shot is tilted slightly upward before it is normalized to speed 26.
                BlockNet.ServerArrow(outAt, (dir + Vector3.up * 0.1f).normalized * 26f, ulong.MaxValue, potion); return true;
            }
            if (nm == "snowball") { BlockNet.ServerSnowball(outAt, (dir + Vector3.up * 0.1f).normalized * 18f, ulong.MaxValue); return true; }
            // placing
            if (nm == "tnt" && world.DefAt(front) == null)
            { BlockNet.ServerBroadcastOp(Op.Set(front, new BlockData(Blocks.TNT.Id, 1, 0))); ServerLogic.Ignite(front, 80); return true; }
            if (nm == "flint_and_steel" && world.DefAt(front) == null)
            { BlockNet.ServerBroadcastOp(Op.Set(front, new BlockData(Blocks.Fire.Id, 1, 0))); c.Count[slot]++ ; return true; }
            if (nm == "water_bucket" || nm == "lava_bucket")
            {
                // If the front is occupied, the full bucket pops out as an item instead.
                if (world.DefAt(front) != null) return false;
                BlockDef liq = nm == "water_bucket" ? Blocks.Water : Blocks.Lava;
                BlockNet.ServerBroadcastOp(Op.Set(front, new BlockData(liq.Id, 1, 0))); c.Key[slot] = "bucket"; return true;
            }
            if (nm == "bucket")
            {
                BlockDef df = world.DefAt(front); BlockInstance fi = world.Get(front);
                // Only liquid whose low four state bits are zero can be scooped up.
                if ((df == Blocks.Water || df == Blocks.Lava) && fi != null && (fi.Data.State & 15) == 0)
                {
                    BlockNet.ServerBroadcastOp(Op.Remove(front, false)); string full = df == Blocks.Water ? "water_bucket" : "lava_bucket";
                    if (c.Count[slot] <= 1) c.Key[slot] = full;
                    else if (Chests.PutInto(c, -1, full, 1).Item2 > 0 && ModItems.ByKey.TryGetValue(full, out Item proto)) ModItems.ServerSpawnStack(proto, 1, outAt);
                    return true;
                }
                return false;
            }
            // A failed bone meal or egg hatch falls through to popping the item out.
            if (nm == "bone_meal" && Farming.ServerBoneMeal(front)) return true;
            if (nm.StartsWith("spawn_egg") && SpawnEggs.ServerHatch(key, outAt)) return true;
            return false;
        }
    }

    /// <summary>A music disc lying in the world.</summary>
    public class DiscItem : GrabbableObject
    {
        public string ItemKey;
        /// <summary>Scrap value rides ship saves.</summary>
        public override int GetItemDataToSave() => scrapValue;
        /// <summary>
        /// A save value of zero or less leaves the current scrap value as it is.
        /// </summary>
        public override void LoadItemSaveData(int saveData) { if (saveData > 0) SetScrapValue(saveData); }

        void Awake() => SpawnFix.Clear(gameObject);
    }
}
