/*
 * Drives copper weathering, scraping, waxing and lightning rods. AddLine and AddWaxed fill lookup
 * tables that StageOf and Step use to place a block in its line and find its neighbour. ServerTick
 * advances unwaxed blocks one stage by chance every 30 s and sends the changes in one batch. The
 * axe and honeycomb swap a block's type through single ops. A Harmony prefix on the storm's
 * lightning strike moves the strike onto a rod with open sky; on the server it powers that rod for
 * 8 ticks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using static LethalMinecraft.ModItems;

namespace LethalMinecraft
{
    /// <summary>
    /// Lets Harmony find the ToTheRod prefix declared in this class.
    /// </summary>
    [HarmonyPatch]
    public static class Copper
    {
        // The line of a copper block: consecutive stage names, in weathering order.
        public static readonly string[] Stages = { "", "exposed_", "weathered_", "oxidized_" };
        /// <summary>
        /// Display prefixes that match Stages index by index.
        /// </summary>
        public static readonly string[] StageNames = { "", "Exposed ", "Weathered ", "Oxidized " };
        private static readonly Dictionary<string, string[]> lines = new Dictionary<string, string[]>();
        /// <summary>
        /// Maps each registered key to its line and its index in it; waxed keys are not added, so
        /// they never weather and Step returns null for them.
        /// </summary>
        private static readonly Dictionary<string, (string[] line, int stage)> stageOf = new Dictionary<string, (string[], int)>();

        public static int Weathered;
        public static int Scraped;
        public static int RodStrikes;
        public static int Waxed;
        /// <summary>
        /// Time.time of the next weathering pass; at 0 the first call runs at once.
        /// </summary>
        private static float nextWeather;

        // Chance per 30s pass; negative uses the default 1 in 26.
        public static float DevChance = -1f;

        /// <summary>
        /// Measured in blocks and scaled by BlockWorld.S into world units.
        /// </summary>
        public const float RodRange = 32f;

        /// <summary>
        /// Each key maps to the shared array and its own position; registering a key again
        /// overwrites its earlier line.
        /// </summary>
        public static void AddLine(params string[] keys)
        {
            foreach (var key in keys)
            {
                lines[key] = keys;
                stageOf[key] = (keys, Array.IndexOf(keys, key));
            }
        }

        private static readonly Dictionary<string, string> waxedOf = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> unwaxedOf = new Dictionary<string, string>();

        /// <summary>
        /// Two-way mapping: StageOf uses unwaxedOf to give a waxed block its twin's stage.
        /// </summary>
        public static void AddWaxed(string key, string waxedKey)
        {
            waxedOf[key] = waxedKey;
            unwaxedOf[waxedKey] = key;
        }

        public static bool IsWaxed(BlockDef d) => d != null && unwaxedOf.ContainsKey(d.Key);
        public static bool Waxable(BlockDef d) => d != null && waxedOf.ContainsKey(d.Key);

        // Weathering state 0..3 of this block (its unwaxed twin if waxed), or -1 for non-copper.
        public static int StageOf(BlockDef d)
        {
            if (d == null) return -1;
            string key = unwaxedOf.TryGetValue(d.Key, out var unwaxed) ? unwaxed : d.Key;
            return stageOf.TryGetValue(key, out var s) ? s.stage : -1;
        }

        public static bool Scrapable(BlockDef d) => IsWaxed(d) || StageOf(d) > 0;

        /// <summary>
        /// +1 weathers and -1 scrapes; stage 3 plus 1 gives 4 and stage 0 minus 1 gives -1, and
        /// both yield null, so a line ends at its ends.
        /// </summary>
        private static BlockDef Step(BlockDef d, int by)
        {
            if (d == null || !stageOf.TryGetValue(d.Key, out var s)) return null;
            int j = s.stage + by;
            return j < 0 || j > 3 ? null : Blocks.Get(s.line[j]);
        }

        // Server only, every 30s: each unwaxed copper block has a 1-in-26 chance per pass to step
        // one stage. One op covers every block that flipped.
        public static void ServerTick(BlockWorld world)
        {
            // Only the server weathers, at most once per 30 s, and only once some line is
            // registered.
            if (!BlockNet.IsServer || Time.time < nextWeather || stageOf.Count == 0) return;
            nextWeather = Time.time + 30f;
            // A non-negative DevChance overrides the default of 1/26, about 0.038 per block per
            // pass.
            float willPer30s = DevChance >= 0 ? DevChance : 1 / 26f;
            var ops = new List<Op>();
            foreach (var kv in world.Blocks)
            {
                var d = kv.Value.Data.Def;
                if (!stageOf.ContainsKey(d.Key) || UnityEngine.Random.value >= willPer30s) continue;
                var n = Step(d, +1);
                // Fully oxidized blocks cannot advance and are skipped.
                if (n == null) continue;
                var data = kv.Value.Data;
                // Only the type changes; the block's state carries over.
                data.Type = n.Id;
                ops.Add(Op.Set(kv.Key, data));
            }
            // Nothing is broadcast or counted when no block flipped.
            if (ops.Count == 0) return;
            Weathered += ops.Count;
            BlockNet.ServerBroadcastOps(ops);
        }

        // The axe: scrapes one stage back (a waxed block just loses its wax). True on success.
        public static bool ServerScrape(PlayerControllerB p, BlockKey k)
        {
            var w = BlockWorld.Instance;
            var b = w?.Get(k);
            if (b == null || !(p.currentlyHeldObjectServer is ToolItem axe) || axe.Kind != ToolKind.Axe) return false;
            // A waxed block only loses its wax and keeps its stage; an unwaxed stage-0 block gives
            // null and the scrape fails.
            var n = IsWaxed(b.Data.Def) ? Blocks.Get(unwaxedOf[b.Data.Def.Key]) : Step(b.Data.Def, -1);
            if (n == null) return false;
            var data = b.Data;
            data.Type = n.Id;
            BlockNet.ServerBroadcastOp(Op.Set(k, data));
            BlockNet.ServerSound(w.WorldCenter(k), "dig.stone", 0.8f, 1.4f);
            // Creative players do not wear the axe.
            if (!GameModes.IsCreative(p.actualClientId)) axe.ServerUse(1);
            Scraped++;
            return true;
        }

        // Honeycomb: waxes a copper block, which stops its weathering. True on success.
        public static bool ServerWax(PlayerControllerB p, BlockKey k)
        {
            var w = BlockWorld.Instance;
            var b = w?.Get(k);
            // Only keys registered through AddWaxed can be waxed, and one honeycomb must be held.
            if (b == null || !Waxable(b.Data.Def) || !(p.currentlyHeldObjectServer is StackItem held)
                || held.ItemKey != "honeycomb" || held.Count <= 0) return false;
            var data = b.Data;
            data.Type = Blocks.Get(waxedOf[b.Data.Def.Key]).Id;
            BlockNet.ServerBroadcastOp(Op.Set(k, data));
            BlockNet.ServerSound(w.WorldCenter(k), "dig.stone", 0.6f, 1.8f);
            if (!GameModes.IsCreative(p.actualClientId)) held.ServerSetCount(held.Count - 1, true);
            Waxed++;
            return true;
        }

        // Light of a copper bulb by weathering stage, brightest when fresh.
        public static float BulbLight(BlockDef d) =>
            new[] { 4000f, 3000f, 1800f, 800f }[Mathf.Clamp(StageOf(d), 0, 3)];

        // ---- lightning rod ----

        public static bool IsBulb(BlockDef d) => d != null && d.Key.EndsWith("copper_bulb");
        public static bool IsRod(BlockDef d) => d != null && d == Blocks.LightningRod;

        /// <summary>
        /// Priority.First moves the strike before other prefixes see its position.
        /// </summary>
        [HarmonyPatch(typeof(StormyWeather), "LightningStrike")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void ToTheRod(ref Vector3 strikePosition) => Redirect(ref strikePosition);

        // Moves a strike onto the nearest lightning rod in range with open sky above it; on the
        // server the rod then gives power for 8 ticks.
        public static void Redirect(ref Vector3 strikePosition)
        {
            var w = BlockWorld.Instance;
            if (w == null || Blocks.LightningRod == null) return;

            // Only rods strictly closer than the range can win, and each winner tightens the
            // bound.
            float best = RodRange * BlockWorld.S;
            BlockKey? via = null;
            Vector3 into = default;
            foreach (var kv in w.Blocks)
            {
                if (kv.Value.Data.Def != Blocks.LightningRod) continue;
                var c = w.WorldCenter(kv.Key);
                // Distance is measured in the horizontal plane only, so a rod's height does not
                // matter.
                float d = Vector3.Distance(new Vector3(c.x, 0, c.z), new Vector3(strikePosition.x, 0, strikePosition.z));
                // A ray cast upward for 300 units from just above the rod's top; any hit against
                // level geometry or solid blocks counts as a covered rod and skips it.
                if (d >= best || Physics.Raycast(c + Vector3.up * (BlockWorld.S * 0.55f), Vector3.up, 300f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer),
                    QueryTriggerInteraction.Ignore))
                    continue;
                best = d;
                via = kv.Key;
                // The strike lands on the rod's top face, half a block above its center.
                into = c + Vector3.up * (BlockWorld.S * 0.5f);
            }
            if (via == null) return;

            // Every peer moves the strike, but only the server counts it and powers the rod.
            strikePosition = into;
            if (!BlockNet.IsServer) return;
            RodStrikes++;
            var key = via.Value;
            var rod = w.Get(key);
            if (rod == null) return;
            var data = rod.Data;
            // State 1 marks the rod as powered.
            data.State = 1;
            BlockNet.ServerBroadcastOp(Op.State(key, data));
            Redstone.MarkDirty();
            Redstone.Schedule(8, () =>
            {
                // The rod is fetched again because it may have been removed within the 8 ticks.
                var r = BlockWorld.Instance?.Get(key);
                if (r == null || r.Data.Def != Blocks.LightningRod) return;
                var d = r.Data;
                d.State = 0;
                BlockNet.ServerBroadcastOp(Op.State(key, d));
                Redstone.MarkDirty();
            });
        }
    }
}
