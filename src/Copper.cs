/*
 * Ages copper blocks through registered stage lines (clean, exposed, weathered, oxidized) and
 * moves blocks between waxed and unwaxed forms. Each change is made on the server by broadcasting
 * an Op.Set. ServerTick weathers random copper one stage every 30 seconds. A Harmony prefix on
 * StormyWeather.LightningStrike moves strikes to the nearest lightning rod that can see the sky
 * and powers that rod for 8 scheduled ticks. The strike also resets the block the rod is mounted
 * on and scrapes random copper neighbours. Players scrape with an axe or wax with honeycomb, and
 * dispensers wax through ServerWaxAt. AddLine and AddWaxed must run before any lookup, since every
 * query reads their dictionaries. The public counters tally each kind of change.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    [HarmonyPatch]
    public static class Copper
    {
        // Exposed → Weathered → Oxidized
        public static readonly string[] Stages = { "", "exposed_", "weathered_", "oxidized_" };
        public static readonly string[] StageNames = { "", "Exposed ", "Weathered ", "Oxidized " };
        /// <summary>
        /// lines maps every registered key to its whole line; stageOf also stores the key's index
        /// in that line.
        /// </summary>
        static readonly Dictionary<string, string[]> lines = new();
        static readonly Dictionary<string, (string[] L, int S)> stageOf = new();
        public static void AddLine(params string[] keys)
            { foreach (string k in keys) { lines[k] = keys; stageOf[k] = (keys, System.Array.IndexOf(keys, k)); } }
        /// <summary>
        /// A negative value keeps the built-in weathering chance; zero or above replaces it.
        /// </summary>
        public static float DevChance = -1f;
        static float nextWeather;
        public static int Weathered, Scraped, RodStrikes, Waxed;
        public static int LightningScrapes;
        static readonly Dictionary<string, string> waxedOf = new(), unwaxedOf = new();
        public static void AddWaxed(string key, string waxedKey)
            { waxedOf[key] = waxedKey; unwaxedOf[waxedKey] = key; }
        public static bool IsWaxed(BlockDef d) => d != null && unwaxedOf.ContainsKey(d.Key);
        public static bool Waxable(BlockDef d) => d != null && waxedOf.ContainsKey(d.Key);
        /// <summary>
        /// A waxed key is first resolved to its unwaxed form, so waxed exposed copper reports stage
        /// 1. Unregistered blocks report -1.
        /// </summary>
        public static int StageOf(BlockDef d) =>
            d != null && stageOf.TryGetValue(unwaxedOf.TryGetValue(d.Key, out string uw) ? uw : d.Key, out var e) ? e.S : -1;
        public static bool Scrapable(BlockDef d) => IsWaxed(d) || StageOf(d) > 0;
        public static void ServerScrapeByLightning(BlockKey k)
        {
            BlockWorld w = BlockWorld.Instance;
            BlockInstance b = w?.Get(k);
            // The lookup uses the block's own key, so only keys registered in a stage line are
            // reset.
            if (b == null || !stageOf.TryGetValue(b.Data.Def.Key, out var entry)) return;
            // Entry 0 of the line is the clean stage.
            BlockDef bd = Blocks.Get(entry.L[0]);                                        // back to Copper
            if (bd != null && bd != b.Data.Def)
            {
                var d = b.Data;
                d.Type = bd.Id;
                BlockNet.ServerBroadcastOp(Op.Set(k, d));
                LightningScrapes++;
            }
            // Electric conductivity: neighbouring blocks that are oxidised step back one stage
            for (int strands = Random.Range(3, 6), s = 0; s < strands; s++)
            {
                BlockKey cur = k;                                            // each strand walks its own path
                // Random.Range on ints excludes the maximum, so there are 3–5 strands of 1–8 hops
                // each.
                for (int n = 0, hops = Random.Range(1, 9); n < hops; n++) {
                    BlockKey? next = null;
                    // Up to 10 random cells around the current one are tried. An offset of zero
                    // picks the current cell itself.
                    for (int tries = 0; tries < 10 && next == null; tries++) {
                        BlockKey q = new(cur.Frame, cur.YOff, cur.Pos + new Vector3Int(Random.Range(-1, 2), Random.Range(-1, 2), Random.Range(-1, 2)));
                        BlockInstance neighbour = w.Get(q);
                        if (neighbour != null && stageOf.ContainsKey(neighbour.Data.Def.Key)) {
                            // A copper neighbour already clean gets no change from Step, but the
                            // strand still passes through it.
                            if (Step(neighbour.Data.Def, -1) is BlockDef bd2) { var d = neighbour.Data; d.Type = bd2.Id; BlockNet.ServerBroadcastOp(Op.Set(q, d)); LightningScrapes++; }
                            next = q;
                        }
                    }
                    // The strand stops at the first hop where no copper is found.
                    if (next == null) break;
                    cur = next.Value;
                }
            }
        }
        static BlockDef Step(BlockDef d, int by)
        {
            if (d == null || !stageOf.TryGetValue(d.Key, out var e)) return null;
            int i = e.S + by;
            // Stage lines are assumed to have four entries; stepping past either end gives null.
            return i >= 0 && i <= 3 ? Blocks.Get(e.L[i]) : null;
        }
        public static void ServerTick(BlockWorld world)
        {
            // Server only, at most once every 30 seconds, and skipped while no line is registered.
            if (!BlockNet.IsServer || Time.time < nextWeather || stageOf.Count == 0) return;
            nextWeather = Time.time + 30f;
            float chance = DevChance >= 0f ? DevChance : 0.03846154f;
            var ops = new List<Op>();
            foreach (var kv in world.Blocks)
            {
                BlockDef def = kv.Value.Data.Def;
                if (!stageOf.ContainsKey(def.Key) || Random.value >= chance) continue;
                // Oxidized copper has no next stage and stays as it is.
                if (Step(def, 1) is BlockDef aged) { var d = kv.Value.Data; d.Type = aged.Id; ops.Add(Op.Set(kv.Key, d)); }
            }
            if (ops.Count == 0) return;
            Weathered += ops.Count;
            // All changes from one pass go out in a single batch.
            BlockNet.ServerBroadcastOps(ops);
        }
        public const float RodRange = 128f;
        [HarmonyPatch(typeof(StormyWeather), nameof(StormyWeather.LightningStrike))]
        [HarmonyPrefix][HarmonyPriority(Priority.First)] // decide before we can be outbid
        static void ToTheRod(ref Vector3 strikePosition) => Redirect(ref strikePosition);
        public static void Redirect(ref Vector3 strikePosition)
        {
            BlockWorld world = BlockWorld.Instance;
            if (world == null || Blocks.LightningRod == null) return;
            // The search starts at the full rod range; distance is horizontal only, so a rod's
            // height does not matter.
            float best = RodRange * BlockWorld.S; BlockKey? hit = null; Vector3 p = default;
            foreach (var kv in world.Blocks)
            {
                if (kv.Value.Data.Def != Blocks.LightningRod) continue;
                Vector3 c = world.WorldCenter(kv.Key);
                float d = Vector3.Distance(new Vector3(c.x, 0, c.z), new Vector3(strikePosition.x, 0, strikePosition.z));
                if (d >= best) continue;
                // The rod has to see the sky
                if (Physics.Raycast(c + Vector3.up * (BlockWorld.S * 0.55f), Vector3.up, 300f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore))
                    continue;
                best = d; hit = kv.Key; p = c + Vector3.up * (BlockWorld.S * 0.5f);
            }
            if (hit == null) return;
            // The strike is moved on every peer; the block changes below happen only on the
            // server.
            strikePosition = p;
            if (!BlockNet.IsServer) return;
            RodStrikes++;
            BlockKey key = hit.Value; var bi = world.Get(key);
            if (bi == null) return;
            // State 1 powers the rod, and MarkDirty lets redstone pick up the change.
            var d2 = bi.Data; d2.State = 1; BlockNet.ServerBroadcastOp(Op.State(key, d2));
            Redstone.MarkDirty();
            // This is the block the rod is attached to, opposite its facing.
            ServerScrapeByLightning(key.Offset(Faces.Opposite(bi.Data.Facing)));
            Redstone.Schedule(8, () => {             // the bolt passes
                BlockInstance b = BlockWorld.Instance?.Get(key);
                // If the rod was broken or replaced during the delay, it is left alone.
                if (b == null || b.Data.Def != Blocks.LightningRod) return;
                var dd = b.Data; dd.State = 0; BlockNet.ServerBroadcastOp(Op.State(key, dd));
                Redstone.MarkDirty();
            });
        }
        public static bool ServerScrape(PlayerControllerB p, BlockKey k)           // axe: one stage back
        {
            BlockWorld w = BlockWorld.Instance;
            BlockInstance b = w?.Get(k);
            if (b == null || p.currentlyHeldObjectServer is not ToolItem { Kind: ToolKind.Axe } axe) return false;
            // A waxed block loses its wax first; otherwise it drops one stage. Clean copper gives
            // null.
            BlockDef to = IsWaxed(b.Data.Def) ? Blocks.Get(unwaxedOf[b.Data.Def.Key]) : Step(b.Data.Def, -1);
            if (to == null) return false;               // clean copper → nothing
            var d = b.Data;
            d.Type = to.Id;
            BlockNet.ServerBroadcastOp(Op.Set(k, d));
            BlockNet.ServerSound(w.WorldCenter(k), "dig.stone", 0.8f, 1.4f);
            // Axe durability is used only outside creative.
            if (!GameModes.IsCreative(p.actualClientId)) axe.ServerUse();
            Scraped++;
            return true;
        }
        public static bool ServerWaxAt(BlockKey k)                                  // dispenser: honeycomb, same thing
        {
            BlockWorld w = BlockWorld.Instance;
            BlockInstance b = w?.Get(k);
            if (b == null || !Waxable(b.Data.Def)) return false;
            // Waxable ensures the key is in waxedOf.
            var d = b.Data; d.Type = Blocks.Get(waxedOf[b.Data.Def.Key]).Id;
            BlockNet.ServerBroadcastOp(Op.Set(k, d));
            BlockNet.ServerSound(w.WorldCenter(k), "dig.stone", 0.6f, 1.8f);
            Waxed++; return true;
        }
        public static bool ServerWax(PlayerControllerB p, BlockKey k)
        {
            BlockWorld w = BlockWorld.Instance;
            BlockInstance b = w?.Get(k);
            if (b == null || !Waxable(b.Data.Def) ||
                p.currentlyHeldObjectServer is not StackItem s || s.ItemKey != "honeycomb" || s.Count <= 0) return false;
            var d = b.Data;
            d.Type = Blocks.Get(waxedOf[b.Data.Def.Key]).Id;
            BlockNet.ServerBroadcastOp(Op.Set(k, d));
            BlockNet.ServerSound(w.WorldCenter(k), "dig.stone", 0.6f, 1.8f);
            // One honeycomb is consumed per wax, except in creative.
            if (!GameModes.IsCreative(p.actualClientId)) s.ServerSetCount(s.Count - 1);
            Waxed++;
            return true;
        }
        // Bulbs
        public static float BulbLight(BlockDef d) => new[] { 4000f, 3000f, 1800f, 800f }[Mathf.Clamp(StageOf(d), 0, 3)];
        /// <summary>
        /// Matching on the suffix covers every stage and waxed variant of the bulb.
        /// </summary>
        public static bool IsBulb(BlockDef d) => d != null && d.Key.EndsWith("copper_bulb");
        public static bool IsRod(BlockDef d) => d != null && d == Blocks.LightningRod;
    }
}
