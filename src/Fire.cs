/*
 * Runs fire on the block world, split between server and client. On the server, flint and steel, a
 * world-position ignite and a direct place all end in Place, which picks ordinary or soul fire
 * from what lies below the cell. ServerTick is the per-tick driver: it prunes the age and schedule
 * tables, lets lava start fires, and re-rolls each due fire (rain, aging, burning out, consuming
 * neighbours, spreading). Spread targets are gathered first and placed after the pass, and all
 * changes are broadcast as one op list. Burn and ignite chances come from OddsOf. On each client,
 * ClientTick burns the local player and plays crackles on its own timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

namespace LethalMinecraft
{
    /// <summary>
    /// Spreading fire: each fire has an age (0-15) and re-rolls every 1.5-2s. It burns away or lights
    /// its neighbours from their odds, spreads to nearby cells next to fuel, dies out without fuel or
    /// in rain, and on soul sand / soul soil it is soul fire. Lava now and then starts fires near it.
    /// Players and monsters standing in a fire get hurt, and fire within 16 blocks crackles.
    /// </summary>
    public static class Fire
    {
        /// <summary>
        /// Running totals that only ever increase: a fire put out by rain, a spread roll that
        /// succeeded, a block broken by fire, and a fire placed by lava.
        /// </summary>
        public static int RainedOut, Spreads, BurnedAway, LavaFires;

        /// <summary>
        /// Can be null, so each server and client entry point checks it before touching blocks.
        /// </summary>
        static BlockWorld W => BlockWorld.Instance;

        /// <summary>
        /// Entries for cells that are no longer fire are dropped at the start of every ServerTick;
        /// a missing entry reads as age 0.
        /// </summary>
        static readonly Dictionary<BlockKey, int> age = new Dictionary<BlockKey, int>(); // server: key -> age 0-15
        /// <summary>
        /// A fire with no entry here gets one on its first tick and only acts once that time has
        /// passed.
        /// </summary>
        static readonly Dictionary<BlockKey, float> nextTick = new Dictionary<BlockKey, float>(); // server: key -> time of its next re-roll

        public static void Reset() { age.Clear(); }

        static bool IsFire(BlockInstance b) { return b != null && Blocks.IsFireDef(b.Data.Def); } // fire or soul fire

        static bool HasGround(BlockKey k) // a solid block under it, or level geometry within about a block below
        {
            var w = W;
            // Offset(0) is the cell under k, the same face Below reads; any solid block there is
            // enough on its own.
            var under = w.Get(k.Offset(0));
            if (under != null && under.Data.Def.Solid) return true;
            var c = w.WorldCenter(k);
            var down = w.FrameDirToWorld(k.Frame, Vector3.down);
            var right = w.FrameDirToWorld(k.Frame, Vector3.right);
            var fwd = w.FrameDirToWorld(k.Frame, Vector3.forward);
            float s = BlockWorld.S;
            // A 3x3 grid of rays, each starting a tenth of a block above the cell centre and 0.4
            // block out sideways, reaching 1.1 blocks down. Hits on block meshes (anything under a
            // BlockRef) are skipped, so only level geometry counts as ground here.
            for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
                foreach (var hit in Physics.RaycastAll(c - down * (s * 0.1f) + (right * x + fwd * z) * (s * 0.4f), down, s * 1.1f, ServerLogic.WorldGeometryMask, QueryTriggerInteraction.Ignore))
                    if (hit.collider.GetComponentInParent<BlockRef>() == null) return true;
            return false;
        }

        static bool NextToFuel(BlockKey k)
        {
            // Checks the def's Flammable flag or TNT, not OddsOf, so it can disagree with
            // ValidLocation for keys the odds table handles differently.
            for (int i = 0; i < 6; i++)
            {
                var b = W.Get(k.Offset(i));
                if (b != null && (b.Data.Def.Flammable || b.Data.Def == Blocks.TNT)) return true;
            }
            return false;
        }

        public static void ServerLight(ulong sender, BlockKey k) // flint & steel on a cell: TNT, a nether portal, or a new fire
        {
            var w = W;
            if (w == null) return;
            var b = w.Get(k);
            // An occupied cell never gets fire: TNT is ignited with 80 and any other block is left
            // alone.
            if (b != null)
            {
                if (b.Data.Def == Blocks.TNT) ServerLogic.Ignite(k, 80);
                return;
            }
            var p = ServerLogic.PlayerFor(sender);
            // Nine blocks plus three world units, measured from the player's camera to the cell
            // centre.
            float reach = 9f * BlockWorld.S + 3f;
            // Lighting a portal is tried first, only for a known player within reach; if it
            // succeeds nothing else happens. With no player found, the reach test is skipped.
            if (p != null && Vector3.Distance(p.gameplayCamera.transform.position, w.WorldCenter(k)) <= reach && NetherPortal.ServerTryLight(k)) return;
            string why = null;
            // The checks run in order and the first one that fails becomes the reason, so a cell
            // out of reach is reported as that even if it is also obstructed.
            if (p != null && Vector3.Distance(p.gameplayCamera.transform.position, w.WorldCenter(k)) > reach) why = "out of reach";
            else if (k.Frame == 0 && !w.WorldFrameAvailable) why = "no world frame";
            else if (Redstone.OutOfWorld(k)) why = "out of the world";
            else if (ServerLogic.Obstructed(k, 0.6f)) why = "obstructed";
            else if (!HasGround(k) && !NextToFuel(k)) why = "nothing to burn on";
            if (why != null)
            {
                if (Plugin.DevMode.Value)
                {
                    var c = w.WorldCenter(k);
                    var down = w.FrameDirToWorld(k.Frame, Vector3.down);
                    string ground = "none within 4 blocks";
                    // Dev-only probe: casts four blocks down and reports the nearest non-block
                    // collider, to show what ground the cell had.
                    foreach (var hit in Physics.RaycastAll(c, down, BlockWorld.S * 4f, ServerLogic.WorldGeometryMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                    {
                        if (hit.collider.GetComponentInParent<BlockRef>() == null)
                        {
                            ground = string.Format("{0} L{1} {2:F2} blocks below the middle", hit.collider.name, hit.collider.gameObject.layer, hit.distance / BlockWorld.S);
                            break;
                        }
                    }
                    Plugin.Log.LogInfo(string.Format("[dev] no fire at {0}: {1} (ground: {2})", k, why, ground));
                }
                return;
            }
            // Every check passed, so the fire is placed and broadcast at once.
            Place(k, null);
        }

        public static void ServerIgniteAt(Vector3 world)
        {
            var w = W;
            if (w == null) return;
            // Snaps the world position to its ground cell and runs the same checks as ServerLight
            // except reach and the world-frame test, failing silently.
            var k = Ground.KeyOf(Ground.CellOf(world));
            if (w.Has(k) || Redstone.OutOfWorld(k) || ServerLogic.Obstructed(k, 0.6f) || (!HasGround(k) && !NextToFuel(k))) return;
            Place(k, null);
        }

        public static void ServerPlace(BlockKey k) { Place(k, null); }

        static void Place(BlockKey k, List<Op> ops) // a new fire at age 0; on soul sand / soil it is soul fire
        {
            // Resets any stored age, so relighting a cell restarts it at 0.
            age[k] = 0;
            var w = W;
            // Soul fire only if the cell below is soul sand or soul soil and a soul fire def
            // exists; otherwise regular fire.
            var def = w != null && SoulBase(Below(w, k)) && Blocks.SoulFire != null ? Blocks.SoulFire : Blocks.Fire;
            var op = Op.Set(k, new BlockData(def.Id, 1, 0));
            // With a list, the op is queued for the caller's batch broadcast; without one, it goes
            // out immediately.
            if (ops != null) { ops.Add(op); return; }
            BlockNet.ServerBroadcastOp(op);
        }

        static readonly System.Random rng = new System.Random();
        /// <summary>
        /// The burn value is rolled against 250 (faces 0 and 1) or 300 (the four sides) in
        /// ServerTick. For example planks at 20 have a 20/300, about 6.7%, chance per side per
        /// re-roll, leaves at 60 have 20%. The ignite value feeds the spread formula and CanBurn.
        /// </summary>
        static readonly Dictionary<string, (int ignite, int burn)> Odds = new Dictionary<string, (int, int)> { // (ignite, burn-away) per block key
            ["oak_planks"] = (5, 20), ["spruce_planks"] = (5, 20), ["birch_planks"] = (5, 20), ["jungle_planks"] = (5, 20), ["acacia_planks"] = (5, 20), ["cherry_planks"] = (5, 20), ["dark_oak_planks"] = (5, 20), ["pale_oak_planks"] = (5, 20), ["poplar_planks"] = (5, 20), ["mangrove_planks"] = (5, 20), ["bamboo_planks"] = (5, 20), ["bamboo_mosaic"] = (5, 20), ["oak_slab"] = (5, 20), ["spruce_slab"] = (5, 20), ["birch_slab"] = (5, 20), ["jungle_slab"] = (5, 20), ["acacia_slab"] = (5, 20), ["cherry_slab"] = (5, 20), ["dark_oak_slab"] = (5, 20), ["pale_oak_slab"] = (5, 20), ["poplar_slab"] = (5, 20), ["mangrove_slab"] = (5, 20), ["bamboo_slab"] = (5, 20), ["bamboo_mosaic_slab"] = (5, 20), ["oak_fence_gate"] = (5, 20), ["spruce_fence_gate"] = (5, 20), ["birch_fence_gate"] = (5, 20), ["jungle_fence_gate"] = (5, 20), ["acacia_fence_gate"] = (5, 20), ["cherry_fence_gate"] = (5, 20), ["dark_oak_fence_gate"] = (5, 20), ["pale_oak_fence_gate"] = (5, 20), ["poplar_fence_gate"] = (5, 20), ["mangrove_fence_gate"] = (5, 20), ["bamboo_fence_gate"] = (5, 20), ["oak_fence"] = (5, 20), ["spruce_fence"] = (5, 20), ["birch_fence"] = (5, 20), ["jungle_fence"] = (5, 20), ["acacia_fence"] = (5, 20), ["cherry_fence"] = (5, 20), ["dark_oak_fence"] = (5, 20), ["pale_oak_fence"] = (5, 20), ["poplar_fence"] = (5, 20), ["mangrove_fence"] = (5, 20), ["bamboo_fence"] = (5, 20), ["oak_stairs"] = (5, 20), ["birch_stairs"] = (5, 20), ["spruce_stairs"] = (5, 20), ["jungle_stairs"] = (5, 20), ["acacia_stairs"] = (5, 20), ["cherry_stairs"] = (5, 20), ["dark_oak_stairs"] = (5, 20), ["pale_oak_stairs"] = (5, 20), ["poplar_stairs"] = (5, 20), ["mangrove_stairs"] = (5, 20), ["bamboo_stairs"] = (5, 20), ["bamboo_mosaic_stairs"] = (5, 20), ["oak_log"] = (5, 5), ["spruce_log"] = (5, 5), ["birch_log"] = (5, 5), ["jungle_log"] = (5, 5), ["acacia_log"] = (5, 5), ["cherry_log"] = (5, 5), ["pale_oak_log"] = (5, 5), ["poplar_log"] = (5, 5), ["dark_oak_log"] = (5, 5), ["mangrove_log"] = (5, 5), ["bamboo_block"] = (5, 5), ["stripped_oak_log"] = (5, 5), ["stripped_spruce_log"] = (5, 5), ["stripped_birch_log"] = (5, 5), ["stripped_jungle_log"] = (5, 5), ["stripped_acacia_log"] = (5, 5), ["stripped_cherry_log"] = (5, 5), ["stripped_dark_oak_log"] = (5, 5), ["stripped_pale_oak_log"] = (5, 5), ["stripped_poplar_log"] = (5, 5), ["stripped_mangrove_log"] = (5, 5), ["stripped_bamboo_block"] = (5, 5), ["stripped_oak_wood"] = (5, 5), ["stripped_spruce_wood"] = (5, 5), ["stripped_birch_wood"] = (5, 5), ["stripped_jungle_wood"] = (5, 5), ["stripped_acacia_wood"] = (5, 5), ["stripped_cherry_wood"] = (5, 5), ["stripped_dark_oak_wood"] = (5, 5), ["stripped_pale_oak_wood"] = (5, 5), ["stripped_poplar_wood"] = (5, 5), ["stripped_mangrove_wood"] = (5, 5), ["oak_wood"] = (5, 5), ["spruce_wood"] = (5, 5), ["birch_wood"] = (5, 5), ["jungle_wood"] = (5, 5), ["acacia_wood"] = (5, 5), ["cherry_wood"] = (5, 5), ["pale_oak_wood"] = (5, 5), ["poplar_wood"] = (5, 5), ["dark_oak_wood"] = (5, 5), ["mangrove_wood"] = (5, 5), ["mangrove_roots"] = (5, 20), ["oak_leaves"] = (30, 60), ["spruce_leaves"] = (30, 60), ["birch_leaves"] = (30, 60), ["jungle_leaves"] = (30, 60), ["acacia_leaves"] = (30, 60), ["cherry_leaves"] = (30, 60), ["dark_oak_leaves"] = (30, 60), ["pale_oak_leaves"] = (30, 60), ["mangrove_leaves"] = (30, 60), ["red_poplar_leaves"] = (30, 60), ["orange_poplar_leaves"] = (30, 60), ["yellow_poplar_leaves"] = (30, 60), ["bookshelf"] = (30, 20), ["tnt"] = (15, 100), ["short_grass"] = (60, 100), ["fern"] = (60, 100), ["dead_bush"] = (60, 100), ["short_dry_grass"] = (60, 100), ["tall_dry_grass"] = (60, 100), ["sunflower"] = (60, 100), ["lilac"] = (60, 100), ["rose_bush"] = (60, 100), ["peony"] = (60, 100), ["red_shrub"] = (60, 100), ["tall_grass"] = (60, 100), ["large_fern"] = (60, 100), ["dandelion"] = (60, 100), ["golden_dandelion"] = (60, 100), ["poppy"] = (60, 100), ["open_eyeblossom"] = (60, 100), ["closed_eyeblossom"] = (60, 100), ["blue_orchid"] = (60, 100), ["allium"] = (60, 100), ["azure_bluet"] = (60, 100), ["red_tulip"] = (60, 100), ["orange_tulip"] = (60, 100), ["white_tulip"] = (60, 100), ["pink_tulip"] = (60, 100), ["oxeye_daisy"] = (60, 100), ["cornflower"] = (60, 100), ["lily_of_the_valley"] = (60, 100), ["torchflower"] = (60, 100), ["pitcher_plant"] = (60, 100), ["wither_rose"] = (60, 100), ["pink_petals"] = (60, 100), ["wildflowers"] = (60, 100), ["leaf_litter"] = (60, 100), ["cactus_flower"] = (60, 100), ["vine"] = (15, 100), ["coal_block"] = (5, 5), ["hay_block"] = (60, 20), ["target"] = (15, 20), ["pale_moss_block"] = (5, 100), ["pale_moss_carpet"] = (5, 100), ["pale_hanging_moss"] = (5, 100), ["dried_kelp_block"] = (30, 60), ["bamboo"] = (60, 60), ["scaffolding"] = (60, 60), ["lectern"] = (30, 20), ["composter"] = (5, 20), ["sweet_berry_bush"] = (60, 100), ["beehive"] = (5, 20), ["bee_nest"] = (30, 20), ["azalea_leaves"] = (30, 60), ["flowering_azalea_leaves"] = (30, 60), ["cave_vines"] = (15, 60), ["cave_vines_plant"] = (15, 60), ["spore_blossom"] = (60, 100), ["azalea"] = (30, 60), ["flowering_azalea"] = (30, 60), ["big_dripleaf"] = (60, 100), ["big_dripleaf_stem"] = (60, 100), ["small_dripleaf"] = (60, 100), ["hanging_roots"] = (30, 60), ["glow_lichen"] = (15, 100), ["firefly_bush"] = (60, 100), ["bush"] = (60, 100), ["acacia_shelf"] = (30, 20), ["bamboo_shelf"] = (30, 20), ["birch_shelf"] = (30, 20), ["cherry_shelf"] = (30, 20), ["dark_oak_shelf"] = (30, 20), ["jungle_shelf"] = (30, 20), ["mangrove_shelf"] = (30, 20), ["poplar_shelf"] = (30, 20), ["oak_shelf"] = (30, 20), ["pale_oak_shelf"] = (30, 20), ["spruce_shelf"] = (30, 20), ["straw_bed"] = (30, 60),
        };

        /// (ignite %, burn-away %) for a block def.
        public static (int ignite, int burn) OddsOf(BlockDef d)
        {
            // A null def, which is what an empty neighbour gives, never burns or ignites.
            if (d == null) return (0, 0);
            // Exact keys in the table win over every pattern below.
            if (Odds.TryGetValue(d.Key, out var o)) return o;
            var k = d.Key;
            if (k == "leaves" || k.EndsWith("_leaves")) return (30, 60);
            if (k.StartsWith("wool") || k.EndsWith("_wool")) return (30, 60);
            if (k.EndsWith("_carpet")) return (60, 20);
            // This comes before the log, wood and planks rules, so for example crimson_planks gets
            // (0, 0) rather than the planks odds.
            if (k.Contains("crimson") || k.Contains("warped")) return (0, 0); // all roots / fungi
            if (k.EndsWith("_log") || k.EndsWith("_wood")) return (5, 5);
            if (d.Flammable && (k == "planks" || k.EndsWith("_planks") || k.EndsWith("_stairs") || k.EndsWith("_slab") ||
                k.EndsWith("_fence") || k.EndsWith("_fence_gate"))) return (5, 20);
            // Placed before the Flammable test, so any plant-shaped block burns even when its def
            // is not flagged flammable.
            if (d.Shape == BlockShape.Plant) return (60, 100); // other plants/flowers: quick to light, quick to go
            if (!d.Flammable) return (0, 0);
            return (5, 20); // anything else we've tagged flammable is treated as planks
        }

        static bool Raining()
        {
            var lvl = StartOfRound.Instance?.currentLevel;
            // Only rainy, stormy and flooded weather count; with no current level it is never
            // raining.
            return lvl != null && (lvl.currentWeather == LevelWeatherType.Rainy || lvl.currentWeather == LevelWeatherType.Stormy || lvl.currentWeather == LevelWeatherType.Flooded);
        }

        static bool RainAt(BlockWorld w, BlockKey k)
        {
            var c = w.WorldCenter(k);
            // Open sky means an upward ray of 200 units, started just under the top of the cell,
            // hits no level collider or solid block. Cells at or below y = -100 never count as
            // rained on.
            return c.y > -100 && !Physics.Raycast(c + Vector3.up * BlockWorld.S * 0.45f, Vector3.up, 200f, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore);
        }

        static bool NearRain(BlockWorld w, BlockKey k) // open sky over the cell or one of its four sides
        {
            if (RainAt(w, k)) return true;
            foreach (int face in new[] { 2, 3, 4, 5 })
                if (RainAt(w, k.Offset(face))) return true;
            return false;
        }

        static bool SoulBase(BlockDef d) { return d == Blocks.SoulSand || d == Blocks.SoulSoil; } // only soul sand / soil makes blue fire
        /// <summary>
        /// The block under k if there is one, otherwise the material reported for the level floor.
        /// </summary>
        static BlockDef Below(BlockWorld w, BlockKey k) { return w.DefAt(k.Offset(0)) ?? Ground.MaterialUnder(k); } // the block under, or the level's visual floor

        static bool CanBurn(BlockDef d) { return OddsOf(d).ignite > 0; }
        static bool ValidLocation(BlockWorld w, BlockKey k) // fire lives next to something flammable
        {
            // Uses OddsOf, so a neighbour only counts if its ignite chance is above zero.
            for (int i = 0; i < 6; i++) if (CanBurn(w.DefAt(k.Offset(i)))) return true;
            return false;
        }
        static int IgniteOddsAt(BlockWorld w, BlockKey k) // the best chance among the 6 faces
        {
            int best = 0;
            // Example: a cell with planks (5) on one face and leaves (30) on another gives 30.
            for (int i = 0; i < 6; i++) best = Math.Max(best, OddsOf(w.DefAt(k.Offset(i))).ignite);
            return best;
        }

        // re-roll delay: 30-39 ticks at 20 a second, about 1.5-1.95s
        static float Delay() { return (30 + rng.Next(10)) / 20f; }

        public static void ServerTick(bool hurtMonsters)
        {
            var w = W;
            if (w == null || !BlockNet.IsServer) return;
            // Snapshot of current fires, so blocks broken or placed during the pass do not change
            // what is iterated.
            var fire = w.Blocks.Where(kv => IsFire(kv.Value)).Select(kv => kv.Key).ToList();
            // Pruning here keeps both tables limited to cells that are still fire.
            foreach (var k in age.Keys.ToList()) if (!IsFire(w.Get(k))) age.Remove(k);
            foreach (var k in nextTick.Keys.ToList()) if (!IsFire(w.Get(k))) nextTick.Remove(k);
            // Runs even when there are no fires; its fires are broadcast at once and are not in
            // this pass's snapshot.
            ServerLavaTick(w);
            if (fire.Count == 0) return;
            // fresh holds spread targets and their ages; they are placed only after the loop, so
            // new fires never act in the pass that made them.
            bool rain = Raining(); var ops = new List<Op>(); var fresh = new Dictionary<BlockKey, int>();
            foreach (var k in fire)
            {
                // BreakBlock in an earlier iteration may already have removed this cell.
                var bk = w.Get(k);
                // A fire that went with a block burned earlier in this pass.
                if (bk == null) continue;
                var below = Below(w, k);
                if (bk.Data.Def == Blocks.SoulFire) // soul fire is set deliberately: it just goes out if its soul base does
                {
                    // Soul fire ignores rain, age and spreading; it is only removed when its base
                    // is gone.
                    if (!SoulBase(below)) { ops.Add(Op.Remove(k, false)); age.Remove(k); }
                    continue;
                }
                // each fire re-rolls on its own schedule; soul fire isn't scheduled at all
                if (!nextTick.TryGetValue(k, out var at)) { nextTick[k] = Time.time + Delay(); continue; }
                if (Time.time < at) continue;
                nextTick[k] = Time.time + Delay();
                // Pinned fire skips rain and every burn-out check but still burns and spreads.
                bool pinned = below == Blocks.Netherrack || below == Blocks.Magma; // these keep regular fire alive
                age.TryGetValue(k, out int n);
                // Example: age 10 gives 0.2 + 0.3 = 0.5, an even chance each re-roll while it is
                // wet.
                if (!pinned && rain && NearRain(w, k) && rng.NextDouble() < 0.2 + n * 0.03) // chance 0.2 + age*0.03, getting higher with age
                {
                    ops.Add(Op.Remove(k, false)); age.Remove(k); RainedOut++;
                    BlockNet.ServerSound(w.WorldCenter(k), "extinguish", 0.5f, 1.2f);
                    continue;
                }
                // rng.Next(3)/2 is 1 only when the roll is 2, so age rises by one a third of the
                // time. The rest of this pass still uses the old age n.
                age[k] = Math.Min(15, n + rng.Next(3) / 2); // age + rng.Next(3)/2
                if (!pinned)
                {
                    if (!ValidLocation(w, k)) { // nothing flammable around it: burns out, unless it is young and on solid ground
                        // A fire with no flammable neighbour survives only while its age is 3 or
                        // less and it has ground; after that it is removed.
                        if (HasGround(k) && n <= 3) continue; // on solid ground it keeps burning a while
                        ops.Add(Op.Remove(k, false)); age.Remove(k); continue;
                    }
                    // Only at the top age of 15, one roll in four, and only if the block below
                    // cannot burn.
                    if (n == 15 && rng.Next(4) == 0 && !CanBurn(below)) { ops.Add(Op.Remove(k, false)); age.Remove(k); continue; } // old fire dies out now and then unless there's fuel right under it
                }
                foreach (int face in new[] { 0, 1, 2, 3, 4, 5 })
                {
                    var nk = k.Offset(face); var d = w.Get(nk);
                    if (d == null) continue;
                    // TNT is forced to 100 whatever the table says, giving 40% through faces 0 and
                    // 1 and a third through the sides.
                    int burn = d.Data.Def == Blocks.TNT ? 100 : OddsOf(d.Data.Def).burn; // TNT burns at 100
                    if (burn > 0 && rng.Next(face <= 1 ? 250 : 300) < burn)
                    {
                        // TNT is lit rather than broken, so it does not count in BurnedAway.
                        if (d.Data.Def == Blocks.TNT) ServerLogic.Ignite(nk, 80);
                        else { ServerLogic.BreakBlock(nk, false, null); BurnedAway++;
                            // The chance falls with age: 5/10 = 50% at age 0, 5/25 = 20% at age
                            // 15. Not allowed where rain reaches the broken cell.
                            if (rng.Next(n + 10) < 5 && !(rain && RainAt(w, nk))) // sometimes fire takes the burned block's place
                                fresh[nk] = Math.Min(15, n + rng.Next(5) / 4); }
                    }
                }
                // 3x3 columns from one below to four above: 53 candidate cells once the fire's own
                // cell is skipped.
                for (int sx = -1; sx <= 1; sx++) for (int sz = -1; sz <= 1; sz++) for (int sy = -1; sy <= 4; sy++) // neighbours from one below to four above; higher is harder
                {
                    if (sx == 0 && sy == 0 && sz == 0) continue;
                    var nk = new BlockKey(k.Frame, k.YOff, k.Pos + new Vector3Int(sx, sy, sz));
                    // Only empty cells not already queued this pass; the first queued age for a
                    // cell is kept.
                    if (w.Get(nk) != null || fresh.ContainsKey(nk)) continue;
                    int odds = IgniteOddsAt(w, nk); if (odds <= 0) continue; // nothing flammable around it: can't light that block at all
                    // Integer division, e.g. leaves nearby (30) at age 0 give 84 / 30 = 2; planks
                    // (5) at age 15 give 59 / 45 = 1.
                    int rand = (odds + 40 + 14) / (n + 30); if (rand <= 0) continue;
                    // Cells up to one above roll out of 100; each further level adds 100, so four
                    // above rolls out of 400.
                    int roll = 100 + (sy > 1 ? (sy - 1) * 100 : 0);
                    // The test is <=, so rand 2 succeeds on 0, 1 or 2: 3 in 100 at the fire's own
                    // level, 3 in 400 four above.
                    if (rng.Next(roll) <= rand && !(rain && NearRain(w, nk)))
                    {
                        fresh[nk] = Math.Min(15, n + rng.Next(5) / 4); Spreads++;
                    }
                }
            }
            // Conditions may have changed during the pass, so each queued cell is checked again
            // before placing.
            foreach (var nf in fresh)
            {
                if (w.Get(nf.Key) != null) continue;
                if (ServerLogic.Obstructed(nf.Key, 0.6f)) continue;
                if (Redstone.OutOfWorld(nf.Key)) continue;
                // Skips cells that fall inside solid level geometry, which the block checks above
                // do not see.
                if (Ground.IsSolidCell(Ground.CellOf(w.WorldCenter(nf.Key)))) continue;
                Place(nf.Key, ops);
                age[nf.Key] = nf.Value; // Place starts it at 0; the spread fire keeps its rolled age
            }
            // Removals and new fires from the whole pass go out in one batch.
            BlockNet.ServerBroadcastOps(ops);
            if (hurtMonsters) HurtMonsters(w);
        }

        static void ServerLavaTick(BlockWorld w) // lava now and then sets fire above or near it
        {
            // Snapshot so fires placed below do not change the collection being read.
            var lava = w.Blocks.Where(kv => kv.Value.Data.Def == Blocks.Lava).ToList();
            foreach (var kv in lava)
            {
                if (rng.NextDouble() >= 0.00732421875) continue; // 150/20480 per lava cell per check
                var k = kv.Key;
                // rng.Next(3) gives 0 to 2, so the upward walk happens two times in three and
                // takes one or two steps.
                int next = rng.Next(3); // 0: three tries just above cells beside it; 1-2: a walk upward
                if (next > 0)
                {
                    var n = k;
                    for (int i = 0; i < next; i++)
                    {
                        // Each step rises one level and drifts up to one cell in x and z.
                        n = new BlockKey(n.Frame, n.YOff, n.Pos + new Vector3Int(rng.Next(3) - 1, 1, rng.Next(3) - 1));
                        var here = w.Get(n);
                        if (here == null && !Ground.IsSolidCell(Ground.CellOf(w.WorldCenter(n))))
                        {
                            // An empty cell with nothing to light, or one blocked, does not end
                            // the walk.
                            if (IgniteOddsAt(w, n) <= 0 || ServerLogic.Obstructed(n, 0.6f)) continue; // nothing to light here: keep walking
                            Place(n, null); LavaFires++; break;
                        }
                        // Also reached when an empty cell is solid level geometry, which ends the
                        // walk; a non-solid block lets it go on.
                        if (here == null || here.Data.Def.Solid) break; // met something solid: stop walking
                    }
                }
                else for (int i = 0; i < 3; i++) // straight above
                {
                    // A random cell in the lava's own layer, the lava cell itself included. The
                    // cell above must be empty, and this cell must have ignite odds above zero.
                    var bk = new BlockKey(k.Frame, k.YOff, k.Pos + new Vector3Int(rng.Next(3) - 1, 0, rng.Next(3) - 1));
                    var above = new BlockKey(bk.Frame, bk.YOff, bk.Pos + new Vector3Int(0, 1, 0));
                    if (w.Get(above) == null && !Ground.IsSolidCell(Ground.CellOf(w.WorldCenter(above))) && OddsOf(w.DefAt(bk)).ignite > 0 && !ServerLogic.Obstructed(above, 0.6f))
                    { Place(above, null); LavaFires++; }
                }
            }
        }

        static void HurtMonsters(BlockWorld world)
        {
            // Fire centres are gathered once per call and tested against every enemy.
            var flames = world.Blocks.Values.Where(IsFire).Select(b => world.WorldCenter(b.Key)).ToList();
            if (flames.Count == 0) return;
            float r = BlockWorld.S * 0.5f;
            foreach (var e in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            {
                if (e == null || e.isEnemyDead || !e.IsSpawned) continue;
                var p = e.transform.position;
                for (int i = 0; i < flames.Count; i++)
                {
                    var f = flames[i];
                    // Horizontally within half a block of the centre; vertically from 0.4 below
                    // the cell's bottom up to its top.
                    if (Mathf.Abs(p.x - f.x) <= r && Mathf.Abs(p.z - f.z) <= r && p.y >= f.y - r - 0.4f && p.y <= f.y + r)
                    {
                        // Set only around the hit and cleared in finally, so an exception from the
                        // hit does not leave it set.
                        PetDeaths.Context = "inFire";
                        try { e.HitEnemyOnLocalClient(1, Vector3.zero, null, true); }
                        catch (Exception ex) { Plugin.Log.LogWarning("Fire hit " + e.name + ": " + ex.Message); }
                        finally { PetDeaths.Context = null; }
                        // One point of damage per enemy per call, however many fires it stands in.
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Static, so both timers are shared across calls and across fires.
        /// </summary>
        static float nextHurt, nextCrackle;

        public static void ClientTick() // client: burns you while you stand in it, and a fire crackle near it
        {
            var w = W;
            var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (w == null || p == null) return;
            if (Time.time >= nextCrackle)
            {
                nextCrackle = Time.time + 1.6f;
                // Only fires with a spawned GameObject within 16 units of the player are
                // considered; one of them is chosen at random.
                var near = w.Blocks.Values.Where(b => IsFire(b) && b.Go != null && Vector3.Distance(b.Go.transform.position, p.transform.position) < 16f).ToList();
                if (near.Count > 0)
                {
                    var b = near[UnityEngine.Random.Range(0, near.Count)];
                    Sounds.Play("fire", b.Go.transform.position, UnityEngine.Random.Range(0.7f, 1f), 0.55f, 24f);
                }
            }
            // Checked before the timer is set, so a dead or uncontrolled player does not push back
            // the next hurt check.
            if (Time.time < nextHurt || p.isPlayerDead || !p.isPlayerControlled) return;
            nextHurt = Time.time + 0.5f;
            // The player's collider bounds, tested against a cube of 0.85 block around each fire.
            var c = p.thisController.bounds;
            foreach (var b in w.Blocks.Values)
            {
                if (!IsFire(b) || b.Go == null) continue;
                var box = new Bounds(b.Go.transform.position, Vector3.one * BlockWorld.S * 0.85f);
                // Soul fire deals 10 and regular fire 5; the return means at most one hit every
                // half second, even when several fires overlap the player.
                if (box.Intersects(c)) { p.DamagePlayer(b.Data.Def == Blocks.SoulFire ? 10 : 5, hasDamageSFX: true, callRPC: true, causeOfDeath: CauseOfDeath.Burning); return; }
            }
        }
    }
}
