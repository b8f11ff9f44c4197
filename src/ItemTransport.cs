using DunGen;
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
namespace LethalMinecraft
{
    // Block-grid item transport. Hoppers push one item per tick into what they face (chests
    // and double chests, chest/hopper minecarts on a rail, furnace, brewing stand, composter,
    // jukebox, chiseled bookshelf) and pull one item from the container above; with nothing to
    // pull they vacuum loose stacks from the cell above into their own chest (server side).
    // Droppers fire a random filled slot into a container in front, or eject it. Dispensers
    // first try to use the item in place (flint & steel, bone meal, bottles, shears, carved
    // pumpkins, armor, saddles, horse armor, llama chests, boats, minecarts, rockets, xp
    // bottles, honeycomb, arrows, snowballs, TNT, buckets, spawn eggs); an item they can't use
    // is either ejected or kept (click). Crafters craft their 3×3 contents when fired.
    public static class ItemTransport
    {
        /// <summary>
        /// Moved counts single items transferred, and Fired counts successful dispenser, dropper
        /// and crafter fires.
        /// </summary>
        public static int Moved, Fired;

        private const int Dropped = 0, Used = 1, Kept = 2; // DispenseUse's tri-state contract.
        public static int KeptItems; // dispensers that KEPT an unusable item (MC behaviour).

        public static int Equipped; // dispenser equips (armor, saddles, horse armor, llama chests).
        public static int Placed; // dispenser places (boats, minecarts, snow golem pumpkins).

        private const byte Down = 0; // facing index of the cell below
        private const int PickupMask = 64; // layer mask of loose item stacks

        public static void ServerHopperTick(BlockWorld world)
        {
            if (Blocks.Hopper == null) return;
            // Only hoppers with State bit 0 clear are ticked.
            foreach (var block in world.Blocks.Where(
                         kv => kv.Value.Data.Def == Blocks.Hopper && (kv.Value.Data.State & 1) == 0)
                     .Select(kv => kv.Key).ToList()) // ToList: snapshot before the loop touches blocks.
            {
                var here = Chests.Ensure(block);
                var changed = false;
                // A missing block falls back to facing down.
                var dir = world.Get(block)?.Data.Facing ?? Down;
                var dest = block.Offset(dir);

                // --- OUTPUT: one item per tick onto what the hopper faces. ---
                for (var i = 0; i < here.Slots && !changed; i++)
                {
                    if (here.Count[i] <= 0) continue;
                    // A refused slot is skipped, so one item the target will not take does not
                    // block the others.
                    if (!Insert(world, dest, here.Key[i], dir)) continue;
                    here.Count[i]--;
                    // Emptying clears the key so the slot reads as free.
                    if (here.Count[i] <= 0) { here.Count[i] = 0; here.Key[i] = null; }
                    changed = true;
                    Moved++;
                }

                // --- INPUT: pull one item from the container above. ---
                var above = block.Offset(1);
                // Input runs even when output moved an item, so a hopper can pass one out and take
                // one in on the same tick.
                var key = Extract(world, above);
                if (key != null)
                {
                    // PutInto's second value is what did not fit. Anything above zero means the
                    // pulled item is offered back to its source with putBack set.
                    if (Chests.PutInto(here, -1, key, 1).Item2 > 0)
                        // MC: an item the hopper couldn't SWALLOW goes back where it was taken.
                        PutBack(world, above, key);
                    else
                    {
                        changed = true;
                        Moved++;
                    }
                }
                // --- VACUUM (MC hopper mechanic): with nothing to pull, loose stacks on the
                // cell above go into the chest (server side). What doesn't fit stays put.
                else if (Vacuum(world, block, here)) changed = true;

                // At most one chest sync per hopper per tick, and only when something changed.
                if (changed) BlockNet.ServerChest(block, here);
            }
        }

        // Puts a single item into the container at the cell; dir is the pusher's facing.
        // A pulled item that did not fit goes back to its source; one the source refuses (a composter,
        // a cart gone) is dropped on that cell, never destroyed.
        private static void PutBack(BlockWorld world, BlockKey k, string key)
        {
            if (!Insert(world, k, key, Down, true)) ModItems.ServerSpawnPlainKeyedOrStack(key, world.WorldCenter(k));
        }

        private static bool Insert(BlockWorld world, BlockKey k, string key, byte dir, bool putBack = false)
        {
            var def = world.DefAt(k);
            if (def == null) return false;
            if (Blocks.IsChest(def))
            {
                // double chest → both halves, in the order Halves gives them.
                foreach (var bk in Halves(k))
                {
                    var cc = Chests.Ensure(bk);
                    if (Chests.PutInto(cc, -1, key, 1).Item2 <= 0)
                    {
                        BlockNet.ServerChest(bk, cc);
                        return true;
                    }
                }
                return false;
            }
            // The composter only accepts from a hopper above (facing down) and refuses any
            // put-back.
            if (def == Blocks.Composter) return !putBack && dir == Down && Composting.ServerAdd(k, key);
            if (def == Blocks.Jukebox) return Jukebox.ServerPutDisc(k, key);
            if (def == Blocks.ChiseledBookshelf)
                return ServerShelfPut(world, k, key);
            // Carts are a hopper target: take an item into the cart's chest (MC).
            if (Rails.IsRail(def))
            {
                var cart = CartOn(world, k);
                if (cart != null)
                {
                    var cc = Chests.Ensure(cart.StorageKey);
                    if (Chests.PutInto(cc, -1, key, 1).Item2 > 0) return false;
                    BlockNet.ServerChest(cart.StorageKey, cc);
                    return true;
                }
            }
            if (def == Blocks.BrewingStand)
            {
                // DIRECTIONAL (MC): from above the ingredient slot, otherwise blaze powder
                // to the fuel slot and brewable bottles to the three bottle slots.
                var potion = ItemData.TypeOf(key);
                // Putting back: any slot that takes it.
                if (putBack) return Brewing.ServerPut(k, -1, key, 1).Item2 == 0;
                // A hopper facing down sits above the stand, and it only ever feeds slot 3.
                if (dir == Down) return Potions.IsIngredient(potion) && Brewing.ServerPut(k, 3, key, 1).Item2 == 0;
                if (potion == "blaze_powder") return Brewing.ServerPut(k, 4, key, 1).Item2 == 0;
                // The bottle-slot rule is checked once against slot 0 and then applies to all
                // three bottle slots.
                if (!Brewing.CanGo(0, key)) return false;
                for (var s = 0; s < 3; s++) if (Brewing.ServerPut(k, s, key, 1).Item2 == 0) return true;
                return false;
            }
            if (def == Blocks.Furnace)
            {
                // a hopper above feeds slot 0, one at the side slot 1.
                var slot = dir != Down ? 1 : 0;
                if (putBack) slot = -1; // putting back: any-slot merge.
                return Crafting.ServerPut(k, slot, key, 1).Item2 == 0;
            }
            return false; // anything else takes no items.
        }

        // Takes a single item out of the container at the cell (hopper source role).
        private static string Extract(BlockWorld world, BlockKey k)
        {
            var def = world.DefAt(k);
            if (def == null) return null;
            if (Blocks.IsChest(def))
            {
                foreach (var bk in Halves(k))
                    if (Chests.Of(bk) is Chests.Contents c)
                        for (var i = 0; i < c.Slots; i++)
                            if (c.Count[i] > 0)
                            {
                                // TakeFrom may yield nothing, so scanning goes on.
                                var (got, n) = Chests.TakeFrom(c, i, 1);
                                if (n > 0) { BlockNet.ServerChest(bk, c); return got; }
                            }
                return null;
            }
            if (def == Blocks.Jukebox) return Jukebox.ServerTakeDisc(k);
            if (def == Blocks.ChiseledBookshelf) return ServerShelfTake(world, k);
            // Only the furnace result is ever pulled.
            if (def == Blocks.Furnace) return Crafting.ServerTakeResult(k);
            if (def == Blocks.BrewingStand)
            {
                // Only the three bottle slots are drained. Ingredient and fuel stay.
                for (var s = 0; s < 3; s++)
                {
                    var (got, n) = Brewing.ServerTakeSlot(k, s, 1);
                    if (n > 0) return got;
                }
                return null;
            }
            if (def == Blocks.Composter) return Composting.ServerTakeBoneMeal(k);
            // chest or hopper MINECART parked on a rail — hoppers drain carts too.
            if (Rails.IsRail(def))
                foreach (var m in RoundManager.Instance.SpawnedEnemies.OfType<MinecartAI>())
                {
                    // Unlike CartOn, every cart in range is tried in turn, so an empty cart does
                    // not stop a full one from being drained.
                    if (m == null || m.isEnemyDead || m.enemyType != MinecartAI.ChestType && m.enemyType != MinecartAI.HopperType) continue;
                    // Carts within 0.75 cell of the rail centre count.
                    if (Vector3.Distance(m.transform.position, world.WorldCenter(k)) > BlockWorld.S * 0.75f) continue;
                    if (Chests.Of(m.StorageKey) is Chests.Contents c)
                        for (var i = 0; i < c.Slots; i++)
                            if (c.Count[i] > 0)
                            {
                                var (got, n) = Chests.TakeFrom(c, i, 1);
                                if (n > 0) { BlockNet.ServerChest(m.StorageKey, c); return got; }
                            }
                }
            return null;
        }

        // The chest itself, or both halves of a double chest (partner first when it leads).
        private static IEnumerable<BlockKey> Halves(BlockKey k)
        {
            // Keys in frame 250 are never paired and always act as a single chest.
            if (k.Frame != 250 && Chests.PartnerOf(k, out var partnerFirst) is BlockKey pk)
            {
                if (partnerFirst) { yield return pk; yield return k; }
                else { yield return k; yield return pk; }
                yield break;
            }
            yield return k;
        }

        // A live chest or hopper minecart on the rail cell, if any.
        private static MinecartAI CartOn(BlockWorld world, BlockKey k)
        {
            if (RoundManager.Instance == null) return null;
            foreach (var m in RoundManager.Instance.SpawnedEnemies.OfType<MinecartAI>())
            {
                if (m == null || m.isEnemyDead || m.enemyType != MinecartAI.ChestType && m.enemyType != MinecartAI.HopperType) continue;
                if (Vector3.Distance(m.transform.position, world.WorldCenter(k)) <= BlockWorld.S * 0.75f) return m;
            }
            return null;
        }

        // Chiseled bookshelf: a book goes into the first free of its six slots.
        private static bool ServerShelfPut(BlockWorld world, BlockKey k, string key)
        {
            var b = world.Get(k);
            if (b == null || !Blocks.ShelfBook(key)) return false;
            // Slots 0–5 map to State bits 0–5, and a set bit means filled.
            for (var i = 0; i < 6; i++)
            {
                if ((b.Data.State & 1 << i) != 0) continue;
                var c = Chests.Ensure(k);
                c.Key[i] = key;
                c.Count[i] = 1;
                var d = b.Data;
                d.State = (byte)(d.State | 1 << i);
                BlockNet.ServerBroadcastOp(Op.State(k, d));
                // The stored slot number is 1-based: slot 0 is stored as 1.
                Blocks.ShelfLastSlot[k] = i + 1;
                Redstone.MarkDirty();
                return true;
            }
            return false;
        }

        // Chiseled bookshelf: the first filled slot gives up its book (a plain book if unknown).
        private static string ServerShelfTake(BlockWorld world, BlockKey k)
        {
            var b = world.Get(k);
            if (b == null) return null;
            for (var i = 0; i < 6; i++)
            {
                if ((b.Data.State & 1 << i) == 0) continue;
                // A filled bit with no stored key still yields a plain book.
                var book = "book";
                if (Chests.All.TryGetValue(k, out var c) && c.Count[i] > 0 && c.Key[i] != null)
                {
                    book = c.Key[i];
                    c.Key[i] = null;
                    c.Count[i] = 0;
                }
                var d = b.Data;
                d.State = (byte)(d.State & ~(1 << i));
                BlockNet.ServerBroadcastOp(Op.State(k, d));
                Blocks.ShelfLastSlot[k] = i + 1;
                Redstone.MarkDirty();
                return book;
            }
            return null;
        }

        // Is there anything at the cell that Insert can feed?
        private static bool IsContainerAt(BlockWorld world, BlockKey k)
        {
            var def = world.DefAt(k);
            // This list must stay in step with Insert's branches. A rail counts only with a cart
            // on it.
            return def != null && (Blocks.IsChest(def) || def == Blocks.Composter || def == Blocks.BrewingStand ||
                                   def == Blocks.Furnace || def == Blocks.Jukebox || def == Blocks.ChiseledBookshelf ||
                                   Rails.IsRail(def) && CartOn(world, k) != null);
        }

        // Pulls one item from the container at `above` into c; with nothing to pull, loose
        // stacks near `near` go into c instead (server side).
        public static bool ServerPullInto(BlockWorld w, BlockKey above, Vector3 near, Chests.Contents c)
        {
            var key = Extract(w, above);
            if (key != null)
            {
                if (Chests.PutInto(c, -1, key, 1).Item2 > 0) PutBack(w, above, key); // no drop-eat
                else return true; // one pass per call; dirty flows out through the caller's net push
            }
            var changed = false;
            // The sweep is a sphere of 0.8 cell around `near`, not the one-cell box Vacuum uses.
            foreach (var col in Physics.OverlapSphere(near, BlockWorld.S * 0.8f, PickupMask, QueryTriggerInteraction.Collide))
            {
                var s = col.GetComponentInParent<StackItem>();
                if (s == null || s.isHeld || s.isPocketed || s.Count <= 0 || s.ItemKey == null) continue;
                var (accepted, remaining) = Chests.PutInto(c, -1, Crafting.KeyOf(s), s.Count);
                // A stack of which nothing fit is left untouched.
                if (remaining == s.Count) continue;
                // The stack keeps only what did not fit: a stack of 10 with 6 stored is left at 4.
                s.ServerSetCount(remaining, true);
                changed = true;
                Moved++;
            }
            return changed;
        }

        private static bool Vacuum(BlockWorld world, BlockKey k, Chests.Contents c)
        {
            var near = world.WorldCenter(k.Offset(1)); // the cell above = where items fall in
            var changed = false;
            // one overlap box over that cell.
            foreach (var col in Physics.OverlapBox(near, Vector3.one * (BlockWorld.S * 0.5f),
                         world.FrameRotation(k.Frame), PickupMask, QueryTriggerInteraction.Collide))
            {
                var s = col.GetComponentInParent<StackItem>();
                if (s == null || s.isHeld || s.isPocketed || s.Count <= 0 || s.ItemKey == null) continue;
                var (accepted, remaining) = Chests.PutInto(c, -1, Crafting.KeyOf(s), s.Count);
                if (remaining == s.Count) continue;
                s.ServerSetCount(remaining, true); // MC: a FULL hopper LEAVES non-fitting loot
                changed = true; // on the ground, not destroyed
                Moved++;
            }
            return changed;
        }
        public static void ServerFire(BlockKey k) // dropper, dispenser OR crafter
        {
            var w = BlockWorld.Instance;
            var b = w?.Get(k);
            if (b == null || (b.Data.Def != Blocks.Dropper && b.Data.Def != Blocks.Dispenser &&
                              b.Data.Def != Blocks.Crafter)) return;
            if (b.Data.Def == Blocks.Crafter) { ServerCraft(w, k, b); return; }
            var c = Chests.Ensure(k);
            // A random filled slot fires, not the first.
            var filled = Enumerable.Range(0, c.Slots).Where(i => c.Count[i] > 0).ToList();
            var at = w.WorldCenter(k);
            // An empty dispenser or dropper clicks without counting a fire or syncing.
            if (filled.Count == 0) { BlockNet.ServerSound(at, "click", 0.5f, 1.2f); return; } // MC failed-fire click
            var slot = filled[UnityEngine.Random.Range(0, filled.Count)];
            var key = c.Key[slot];
            var facing = b.Data.Facing;
            var front = k.Offset(facing);
            // Facing is turned into world space through the frame's rotation.
            var dir = w.FrameDirToWorld(k.Frame, (Vector3)Faces.Dir[facing]);
            // 0.7 cell from the centre puts the item just outside the front face.
            var outAt = at + dir * (BlockWorld.S * 0.7f);
            bool used;
            // MC: dropper → container in front takes it; a dispenser tries to use it in place;
            // anything else is ejected.
            if (b.Data.Def == Blocks.Dropper && IsContainerAt(w, front))
                used = Insert(w, front, key, facing);
            else if (b.Data.Def == Blocks.Dispenser)
            {
                var r = DispenseUse(w, k, front, key, outAt, dir, c, slot, facing);
                used = r == Used;
                if (r == Kept) // an unusable item — MC KEEPS the item (no eject, no copies).
                {
                    BlockNet.ServerSound(at, "click", 0.5f, 1.2f);
                    KeptItems++;
                    return;
                }
            }
            else used = false;
            // A dropper never ejects past a container it faces. A refused item stays in the slot.
            if (b.Data.Def == Blocks.Dropper && IsContainerAt(w, front) && !used)
            {
                // a container in front that can't take the item: the dropper keeps it.
                BlockNet.ServerSound(at, "click", 0.5f, 1.2f);
                return;
            }
            if (!used)
            {
                // Returning here keeps the item, counts no fire and sends no chest update.
                if (!ModItems.ByKey.TryGetValue(key, out var item)) return; // can't eject what we can't spawn
                // Ejection travels a random 1.2–2.2 cells. A hit shortens it to 0.3 cell before
                // the surface, never below zero. A hit at 1.0 cell gives 0.7 cell.
                var maxD = UnityEngine.Random.Range(1.2f, 2.2f) * BlockWorld.S;
                if (UnityEngine.Physics.Raycast(outAt, dir, out var hit, maxD,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer),
                        QueryTriggerInteraction.Ignore))
                    maxD = Mathf.Max(0f, hit.distance - 0.3f * BlockWorld.S); // never eject INTO a wall
                outAt = outAt + dir * maxD + Vector3.up * 0.2f * BlockWorld.S;
                // Stackable items eject as stacks, the rest as plain keyed items.
                if (item.spawnPrefab.GetComponent<StackItem>() != null)
                    ItemNames.ServerApply(ModItems.ServerSpawnStack(item, 1, outAt), key);
                else
                    ModItems.ServerSpawnPlainKeyed(key, outAt);
                used = true;
            }
            // The use step can rewrite this slot. Swap, bucket filling and a single worn tool
            // change the key, so the count is left alone. A tool that broke keeps its key, so this
            // decrement removes it.
            if (used && c.Key[slot] == key) // don't eat a different item the USE step put into this slot
            {
                c.Count[slot]--;
                if (c.Count[slot] <= 0) { c.Count[slot] = 0; c.Key[slot] = null; }
            }
            Fired++;
            BlockNet.ServerChest(k, c);
            BlockNet.ServerSound(at, "click", 0.5f, 1.0f);
        }

        // Crafter (1.21): fired, it crafts its 3×3 contents through the SAME RecipeBook
        // matcher the player grid uses, then outputs the result face-ward — into a chest in
        // front if there is one, the rest dropped — and ejects spare remainders. With no
        // matching recipe nothing is used (click).
        private static void ServerCraft(BlockWorld world, BlockKey k, BlockInstance b)
        {
            var c = Chests.Ensure(k);
            // Empty slots become null so the matcher sees gaps. 3 is the grid width.
            var keys = Enumerable.Range(0, 9).Select(i => c.Count[i] > 0 ? c.Key[i] : null).ToArray();
            var recipe = RecipeBook.Match(Crafting.Recipes.Where(Crafting.Allowed), keys, 3);
            var at = world.WorldCenter(k);
            if (recipe == null) { BlockNet.ServerSound(at, "click", 0.5f, 1.2f); return; }
            // every occupied slot gives up one item; its remainder (e.g. an empty bucket)
            // takes the slot when it empties, otherwise it is ejected.
            var ejects = new List<string>(); // remainders — never lost when a slot is occupied
            for (var i = 0; i < 9; i++)
            {
                if (c.Count[i] <= 0) continue;
                // The remainder is looked up before the count drops, while the key is still set.
                var rem = CraftingUI.Remainder(c.Key[i]);
                c.Count[i]--;
                if (c.Count[i] == 0) c.Key[i] = null;
                if (rem == null) continue;
                // A slot holding 1 turns into its remainder. A slot holding 3 keeps 2 and its
                // remainder is ejected.
                if (c.Count[i] == 0) { c.Key[i] = rem; c.Count[i] = 1; } // one bucket/leftover in place
                else ejects.Add(rem); // the slot is still in use: eject the spare
            }
            // face-ward output into the front cell.
            var facing = b.Data.Facing;
            var fc = k.Offset(facing);
            var left = recipe.Count;
            // Only a chest in front takes the result, and the count that did not fit is spawned.
            if (Blocks.IsChest(world.DefAt(fc))) { var fcC = Chests.Ensure(fc); left = Chests.PutInto(fcC, -1, recipe.Result, recipe.Count).Item2; BlockNet.ServerChest(fc, fcC); }
            if (left > 0 && ModItems.ByKey.TryGetValue(recipe.Result, out var it))
                ModItems.ServerSpawnStack(it, left, at + world.FrameDirToWorld(k.Frame, (Vector3)Faces.Dir[facing]) * (BlockWorld.S * 0.7f));
            foreach (var rem in ejects)
                if (ModItems.ByKey.TryGetValue(rem, out it))
                    ModItems.ServerSpawnStack(it, 1, at + world.FrameDirToWorld(k.Frame, (Vector3)Faces.Dir[facing]) * (BlockWorld.S * 0.7f));
            Fired++;
            BlockNet.ServerChest(k, c);
            BlockNet.ServerSound(at, "pop", 0.6f, 1.0f); // MC crafter "craft" chime
        }

        // MC dispenser behaviours: Used = the item was used in place, Kept = nothing to use it
        // on and the dispenser keeps it, Dropped = the ordinary ejection. A wearable is
        // EQUIPPED onto a player in front only into an empty slot — never swapped off one.
        private static int DispenseUse(BlockWorld world, BlockKey self, BlockKey front, string key,
            Vector3 outAt, Vector3 dir, Chests.Contents c, int slot, byte facing)
        {
            // A null type becomes "" and matches no branch, so it ends in Dispense.
            var t = ItemData.TypeOf(key) ?? "";
            var fc = world.WorldCenter(front);
            if (t == "flint_and_steel") // MC igniter: lights TNT ahead or a fire in the FRONT cell.
            {
                var d = world.DefAt(front);
                if (d == Blocks.TNT) ServerLogic.Ignite(front, 80);
                else if (d == null && !Ground.IsSolidCell(Ground.CellOf(fc))) Fire.ServerPlace(front);
                else return Kept;
                // Wear is taken only after the igniter actually did something.
                WearInPlace(c, slot, key);
                return Used;
            }
            if (t == "bone_meal") // grow growables ahead
                return Farming.ServerBoneMeal(front) ? Used : Kept;
            if (t == "glass_bottle") // water source ahead / deep moon water → a potion
            {
                var fd = world.Get(front);
                // State low 4 bits of 0 mark a source block. The bucket branch uses the same test.
                var src = fd != null && fd.Data.Def == Blocks.Water && (fd.Data.State & 15) == 0;
                // With no source and moon water no deeper than 0.3 cell, the bottle is ejected,
                // not kept.
                if (!src && MoonWater.Depth(fc) <= 0.3f * BlockWorld.S) return Dropped;
                Swap(c, slot, "potion_water", outAt);
                return Used;
            }
            if (t == "shears") // sheep ahead: shear a free one
            {
                var s = MobAt<SheepAI>(fc);
                if (s == null || !s.ServerShearFree()) return Kept;
                WearInPlace(c, slot, key);
                return Used;
            }
            // A pumpkin that builds no golem falls on to the armor branch below.
            if (t == "carved_pumpkin" && world.Get(front) == null && Golems.ServerTryBuild(front, Blocks.CarvedPumpkin))
            {
                Placed++;
                return Used; // snow golem head cell → carved pumpkin
            }
            if (Armor.Get(t) is Armor.Def wear)
            {
                foreach (var p in StartOfRound.Instance.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead || !InFront(p.transform.position, fc)) continue;
                    // The current armor array is copied so it stays unchanged until ServerSet.
                    var cur = (string[])Armor.Of(p.actualClientId).Clone();
                    // An occupied slot moves on to the next player in front.
                    if (cur[wear.Slot] != null) continue; // occupied: don't swap the hat off them
                    cur[wear.Slot] = key;
                    Armor.ServerSet(p.actualClientId, cur, false, p.transform.position);
                    Equipped++;
                    return Used;
                }
                // A carved pumpkin nobody can wear is kept, while other armor is ejected.
                return t == "carved_pumpkin" ? Kept : Dropped; // nobody in front to wear it
            }
            if (t == "saddle") // horse ahead: thrown saddle latches on (MC dispenser)
            {
                var h = MobAt<HorseAI>(fc);
                if (h != null && h.Tamed && !h.Saddled && !h.IsBaby)
                {
                    h.Saddled = true;
                    BlockNet.ServerSound(h.transform.position + Vector3.up * 1.5f, "horse.saddle", 0.9f, 1f);
                    BlockNet.ServerHorse(h, false); // a plain state push — no ride-dismount side effect
                    Equipped++;
                    return Used;
                }
            }
            var ai = Array.IndexOf(HorseAI.ArmorKeys, t);
            // Index 0 never counts. The index becomes the horse's armor value, and index 1 also
            // carries a leather dye colour.
            if (ai > 0) // horse ahead: thrown horse armor latches on
            {
                var h = MobAt<HorseAI>(fc);
                // Only a horse whose armor value is 0 takes it.
                if (h != null && h.Tamed && !h.IsBaby && h.HorseArmor == 0)
                {
                    h.Receive(h.Tamed, h.Saddled, h.Rider, false, (byte)ai, ai == 1 ? LeatherDye.ColorOf(key) : -1);
                    BlockNet.ServerHorse(h, false); // a plain state push — no ride-dismount side effect
                    BlockNet.ServerSound(h.transform.position + Vector3.up * 1.5f, "horse.armor", 0.9f, 1f);
                    Equipped++;
                    return Used;
                }
            }
            if (t == "chest") // tamed llama ahead: gets a chest
            {
                var L = MobAt<LlamaAI>(fc);
                if (L != null && L.Tamed && !L.HasChest && !L.IsBaby)
                {
                    L.HasChest = true;
                    BlockNet.ServerMobState(L.NetworkObjectId, 241, 1);
                    Equipped++;
                    return Used;
                }
            }
            var bt = BoatAI.TypeFor(t);
            if (bt != null) // boat: placed on water in front, deep moon water, or water below the front cell
            {
                var s = world.Get(front);
                var footWater = world.Get(front.Offset(Down));
                // The boat needs water in the front cell, moon water deeper than 0.2 cell, or an
                // empty front cell above water.
                if ((s != null && s.Data.Def == Blocks.Water) || MoonWater.Depth(fc) > 0.2f * BlockWorld.S ||
                    (s == null && footWater != null && footWater.Data.Def == Blocks.Water))
                {
                    // This is set before the spawn call so the one-second window covers it.
                    MobSpawns.DevSpawnUntil = Time.time + 1f; // authorized wire burst
                    RoundManager.Instance.SpawnEnemyGameObject(fc, Quaternion.LookRotation(dir).eulerAngles.y, -1, bt);
                    Placed++;
                    return Used;
                }
                return Dropped;
            }
            // Cart kinds map to 0–4, and -1 means not a cart.
            int cart = t == "minecart" ? 0 : t == "chest_minecart" ? 1
                : t == "hopper_minecart" ? 2 : t == "tnt_minecart" ? 3
                : t == "furnace_minecart" ? 4 : -1;
            if (cart >= 0) // minecart: placed on a rail in front or just below it (MC)
            {
                // A rail in the front cell wins. Otherwise the cell below it is tried.
                var rail = Rails.IsRail(world.DefAt(front)) ? front : front.Offset(Down);
                if (!Rails.IsRail(world.DefAt(rail))) return Dropped;
                MinecartAI.ServerSpawnOn(0, rail, (byte)cart);
                Placed++;
                return Used;
            }
            if (t == "firework_rocket") // MC dispenser: the rocket launches FORWARD
            {
                var id = ItemData.Of(key);
                BlockNet.ServerFireworkShot(outAt, dir * 0.5f, id, Fireworks.LifeTicks(Fireworks.RocketOfId(id).Flight), ulong.MaxValue);
                return Used;
            }
            if (t == "experience_bottle") // MC: thrown forward, scattering orbs
            {
                // Speed is 14 × 0.75 = 10.5 along a slightly raised direction.
                BlockNet.ServerXpBottle(outAt, ((dir + Vector3.up * 0.1f).normalized) * 14f * 0.75f);
                return Used;
            }
            if (t == "honeycomb") // dispenser waxes the copper block ahead
                return Copper.ServerWaxAt(front) ? Used : Kept;
            // What Dispense cannot use is ejected, not kept.
            return Dispense(world, self, front, key, outAt, dir, c, slot) ? Used : Dropped;
        }
        private static bool InFront(Vector3 at, Vector3 fc) // a ~1-cell pole in FRONT of the cell
        {
            // The window is ±0.75 cell on world x and z, and from 1.2 cell below to 0.8 cell above
            // the front cell centre.
            var d = at - fc;
            return Mathf.Abs(d.x) < BlockWorld.S * 0.75f && Mathf.Abs(d.z) < BlockWorld.S * 0.75f &&
                   d.y > -BlockWorld.S * 1.2f && d.y < BlockWorld.S * 0.8f;
        }
        private static T MobAt<T>(Vector3 fc) where T : EnemyAI // a live enemy on/near the cell
        {
            if (RoundManager.Instance == null) return null;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
                if (e is T m && !m.isEnemyDead && InFront(m.transform.position, fc)) return m;
            return null;
        }

        // Turns one item of the slot into `to`: a single item is replaced in place, otherwise
        // `to` goes into a free slot (or is dropped when there is no room).
        private static void Swap(Chests.Contents c, int slot, string to, Vector3 outAt)
        {
            // A single item changes key in place, so the caller's key check skips its decrement.
            // From a larger stack the slot keeps its key and loses one.
            if (c.Count[slot] <= 1) { c.Key[slot] = to; return; }
            if (Chests.PutInto(c, -1, to, 1).Item2 > 0)
                ModItems.ServerSpawnPlainKeyedOrStack(to, outAt);
        }

        // A durable tool used in place takes ONE use of wear (Unbreaking may spare it);
        // worn past its max it breaks and nothing is kept.
        private static void WearInPlace(Chests.Contents c, int slot, string key)
        {
            var (dmg, max) = Durability.Of(key);
            var wear = dmg;
            var tid = Enchants.EnchOf(ItemData.Of(key));
            var lvl = Enchants.Level(tid, EnchKind.Unbreaking);
            // Without Unbreaking every use wears. With it, a use wears only with WearChance odds.
            if (max > 0 && (lvl <= 0 || UnityEngine.Random.value < Enchants.WearChance(lvl))) wear++; // Unbreaking
            // A broken tool leaves the slot as it was, so the caller's decrement removes it.
            if (max > 0 && wear >= max) return; // broke (enchants die with it)
            var to = max > 0 ? ItemData.With(key, Enchants.Data(wear, tid)) : key;
            // For a stack the count is raised by one here, so the caller's decrement leaves the
            // stack size unchanged.
            if (c.Count[slot] <= 1) c.Key[slot] = to;
            else c.Count[slot]++;
        }

        private static bool Dispense(BlockWorld world, BlockKey self, BlockKey front, string key,
            Vector3 outAt, Vector3 dir, Chests.Contents c, int slot)
        {
            var t = ItemData.TypeOf(key) ?? "";
            if (t == "arrow" || t.StartsWith("arrow_"))
            {
                // slowness gives 1, poison 2, any other arrow 0.
                var fx = t == "arrow_slowness" ? (byte)1 : t == "arrow_poison" ? (byte)2 : (byte)0;
                // The direction is lifted by 0.1 before normalising. Arrows fly at 26 and
                // snowballs at 18.
                BlockNet.ServerArrow(outAt, ((dir + Vector3.up * 0.1f).normalized) * 26f, ulong.MaxValue, fx);
                return true;
            }
            if (t == "snowball")
            {
                BlockNet.ServerSnowball(outAt, ((dir + Vector3.up * 0.1f).normalized) * 18f, ulong.MaxValue);
                return true;
            }
            // MC: TNT dispensed onto EMPTY space is placed there and lit.
            if (t == "tnt" && world.DefAt(front) == null)
            {
                BlockNet.ServerBroadcastOp(Op.Set(front, new BlockData(Blocks.TNT.Id, 1, 0)));
                ServerLogic.Ignite(front, 80);
                return true;
            }
            if (t == "water_bucket" || t == "lava_bucket")
            {
                // A full bucket empties only into an empty front cell.
                if (world.DefAt(front) != null) return false;
                var bd = t == "water_bucket" ? Blocks.Water : Blocks.Lava;
                BlockNet.ServerBroadcastOp(Op.Set(front, new BlockData(bd.Id, 1, 0)));
                // The key changes, so the caller's key check leaves the count as it is.
                c.Key[slot] = "bucket";
                return true;
            }
            if (t == "bucket")
            {
                var d = world.DefAt(front);
                var bi = world.Get(front);
                if ((d == Blocks.Water || d == Blocks.Lava) && bi != null && (bi.Data.State & 15) == 0)
                {
                    // only a source block is scooped up.
                    BlockNet.ServerBroadcastOp(Op.Remove(front));
                    var filled = d == Blocks.Water ? "water_bucket" : "lava_bucket";
                    // A single bucket is filled in place and the caller's key check skips the
                    // decrement.
                    if (c.Count[slot] <= 1) { c.Key[slot] = filled; return true; }
                    // a stack of buckets: the filled one goes into a free slot, or drops when full.
                    if (Chests.PutInto(c, -1, filled, 1).Item2 > 0 && ModItems.ByKey.TryGetValue(filled, out var bit))
                        ModItems.ServerSpawnStack(bit, 1, outAt);
                    return true;
                }
                return false;
            }
            // THROWN spawn eggs hatch ON the target cell (MC dispenser behaviour).
            if (t.StartsWith("spawn_egg") && SpawnEggs.ServerHatch(key, outAt)) return true;
            return false; // unknown item type: dropped instead of silently destroyed.
        }
    }
    // A music disc item for the jukebox; its scrap value is saved with it.
    public class DiscItem : GrabbableObject
    {
        public string ItemKey;
        public override int GetItemDataToSave() => scrapValue; // discs are single copies
        /// <summary>
        /// A save value of zero or below keeps the current scrap value.
        /// </summary>
        public override void LoadItemSaveData(int saveData) { if (saveData > 0) SetScrapValue(saveData); }
        void Awake() => SpawnFix.Clear(gameObject);
    }
}
