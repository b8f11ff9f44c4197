/*
 * Builds a pillager watchtower on the server after a moon finishes generating. Landed decides once
 * per landing whether to build, then starts a coroutine that calls ServerBuild eleven seconds
 * later. ServerBuild reads and caches the structure plan through Load and picks a patch with
 * FindSite. It turns the plan into blocks with ToBlock, adds a dirt foundation, broadcasts every
 * cell in one batch, fills the chest with FillChest and spawns pillagers. Built, LastAt and
 * LastWhy record the outcome, and Spawning is raised only while those pillagers are spawned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.Collections;
using Unity.Netcode;

namespace LethalMinecraft
{
    /// <summary>
    /// Pillager outposts — the jar's own watchtower, 15x15, built on the server after landing
    /// on a patch of outside ground that is flat enough, with its chest filled and pillagers around it.
    /// </summary>
    [HarmonyPatch]
    public static class Outposts
    {
        /// <summary>
        /// Set to true just before the pillager spawns and reset in a finally block, so it drops
        /// even if a spawn throws.
        /// </summary>
        public static bool Spawning;
        public static int Built;
        public static BlockKey? LastAt;
        /// <summary>
        /// Holds the reason the last Load or FindSite failed, and stays "-" until one does.
        /// </summary>
        public static string LastWhy = "-";
        /// <summary>
        /// Passed by reference to Landing.Once, whose result gates Landed.
        /// </summary>
        static float landed = -100f;

        /// <summary>The plan, read from the jar once (the overgrown variant's a little extra to some).</summary>
        static List<(int x, int y, int z, string id, Dictionary<string, string> props)> tower, overgrown;

        /// <summary>
        /// Caches the plan, so a non-null tower means it is already read; read errors are logged
        /// and reported as false.
        /// </summary>
        static bool Load()
        {
            if (tower != null) return true;
            try
            {
                var b = McAssets.ReadJar("data/minecraft/structure/pillager_outpost/watchtower.nbt");
                var o = McAssets.ReadJar("data/minecraft/structure/pillager_outpost/watchtower_overgrown.nbt");
                if (b == null) { LastWhy = "no watchtower in Minecraft's jar"; return false; }
                tower = Nbt.StructureBlocks(Nbt.ReadGzip(b));
                // A missing overgrown file becomes an empty list, so the sprinkling step adds
                // nothing.
                overgrown = o != null ? Nbt.StructureBlocks(Nbt.ReadGzip(o)) : new();
                return true;
            }
            catch (Exception e) { LastWhy = "reading the watchtower: " + e.Message; Plugin.Log.LogWarning("[outposts] " + LastWhy); return false; }
        }

        // ---------------- landing ----------------------------------------------------------------

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc)), HarmonyPostfix]
        static void Landed(RoundManager __instance)
        {
            if (!BlockNet.IsServer || TerrainCarver.AtCompany) return;
            if (PillagerAI.Type == null || !Landing.Once(ref landed)) return;
            // Random.value lies in [0,1), so a chance of 0.3 builds on rolls below 0.3, and 1
            // always builds.
            if (UnityEngine.Random.value >= Plugin.OutpostChance.Value) return;
            __instance.StartCoroutine(BuildLater());
        }
        static IEnumerator BuildLater()
        {
            yield return new WaitForSeconds(11);
            // The exception is logged here instead of ending the coroutine unreported.
            try { ServerBuild(); } catch (Exception e) { Plugin.Log.LogWarning("[outposts] " + e); }
        }

        // ---------------- building (server) --------------------------------------------------------

        public static bool ServerBuild(Vector3? near = null)
        {
            var bw = BlockWorld.Instance;
            // Returns false with nothing placed if the world frame is unavailable, the plan can't
            // be read or no site fits.
            if (bw == null || !bw.WorldFrameAvailable || !Load()) return false;
            if (!FindSite(near, out Vector3Int origin, out var heights)) { Plugin.Log.LogInfo("[outposts] no room for one: " + LastWhy); return false; }

            var ops = new List<Op>();
            // One generator seeded from Unity's random drives the vines, the chest loot and the
            // pillagers.
            var r = new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            // Keyed by cell, so a later Put at the same cell replaces an earlier one, and the
            // foundation skips cells the plan already filled.
            var placed = new Dictionary<Vector3Int, BlockData>();
            BlockKey? chest = null;

            // Ids that ToBlock rejects leave the cell untouched; if the plan had several chests,
            // the last one put would be the one filled.
            void Put(int x, int y, int z, string id, Dictionary<string, string> props)
            {
                if (!ToBlock(id, props, out var d)) return;
                var at = origin + new Vector3Int(x, y, z);
                placed[at] = d;
                if (id == "chest") chest = Ground.KeyOf(at);
            }
            foreach (var (x, y, z, id, props) in tower) Put(x, y, z, id, props);
            // Each overgrown entry is kept with a 5% chance, so 100 entries add about five blocks.
            foreach (var (x, y, z, id, props) in overgrown)
                if (r.NextDouble() < 0.05) Put(x, y, z, id, props);          // overgrown's vines, a sprinkling

            // foundation: dirt from the ground up to the plan's floor everywhere inside
            foreach (var (xz, ground) in heights)
                for (int y = ground; y < origin.y; y++)
                {
                    // Fills each column from its ground height up to origin.y - 1; ground at 10
                    // under a floor at 13 gives dirt at 10, 11 and 12.
                    var at = new Vector3Int(xz.x, y, xz.y);
                    // Cells the plan placed, cells already in the block world and undug ground are
                    // left alone.
                    if (placed.ContainsKey(at) || bw.Has(Ground.KeyOf(at)) || Ground.IsUndugGround(Ground.KeyOf(at))) continue;
                    placed[at] = new BlockData(Blocks.Dirt.Id, 1, 0);
                }
            foreach (var kv in placed) ops.Add(Op.Set(Ground.KeyOf(kv.Key), kv.Value));
            BlockNet.ServerBroadcastOps(ops);

            // The chest is filled only after its block has been broadcast.
            if (chest.HasValue) FillChest(chest.Value, r);

            Built++;
            LastAt = Ground.KeyOf(origin);
            Plugin.Log.LogInfo($"[outposts] a pillager outpost at {Ground.Center(origin)} ({placed.Count} blocks)");
            Spawning = true;
            try
            {
                // Next(3) gives 0 to 2, so two to four pillagers are attempted.
                int pillagers = 2 + r.Next(3);
                for (int i = 0; i < pillagers; i++)
                {
                    // Offsets of -3 to 17 cells around the patch's 0..14 span scatter them up to
                    // three cells beyond its edges.
                    var pos = Ground.Center(origin + new Vector3Int(r.Next(-3, 18), 0, r.Next(-3, 18)));
                    // A spot with no nav mesh within six cells is skipped, so fewer pillagers may
                    // appear.
                    if (!NavMesh.SamplePosition(pos, out var hit, 6 * BlockWorld.S, NavMesh.AllAreas)) continue;
                    PillagerAI.NoPatrol(RoundManager.Instance.SpawnEnemyGameObject(hit.position, r.Next(0, 360), -1, PillagerAI.Type));
                }
            }
            finally { Spawning = false; }
            return true;
        }

        /// <summary>
        /// A spot around <paramref name="near"/>, or an outside node away from the ship and the doors,
        /// whose 15x15 patch is all walkable ground within four cells of height — the flattest one
        /// wins, and the tower stands on the patch's highest ground.
        /// </summary>
        static bool FindSite(Vector3? near, out Vector3Int origin, out Dictionary<Vector2Int, int> heights)
        {
            origin = default; heights = null;
            float cell = BlockWorld.S;
            var ship = StartOfRound.Instance.elevatorTransform.position;
            var doors = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(e => e != null && e.isEntranceToBuilding).Select(e => e.transform.position).ToList();
            var outdoors = new List<Vector3>();
            // With a given point, the candidates are twelve spots every 30 degrees on a circle
            // twelve cells out.
            if (near != null)
                for (int i = 0; i < 12; i++)
                    outdoors.Add(near.Value + Quaternion.Euler(0, i * 30f, 0) * Vector3.forward * (12f * cell));
            else if (RoundManager.Instance.outsideAINodes is { } nodes)
                foreach (var n in nodes.Where(n => n != null).OrderBy(_ => UnityEngine.Random.value).Take(40))
                {
                    var p = n.transform.position;
                    // Up to 40 random outside nodes are tried, dropping any within 50 units of the
                    // ship or 30 of a building entrance.
                    if (Vector3.Distance(p, ship) < 50 || doors.Any(d => Vector3.Distance(d, p) < 30)) continue;
                    outdoors.Add(p);
                }

            float best = float.MaxValue;
            foreach (var pos in outdoors)
            {
                var c = Ground.CellOf(pos);
                // Starting seven cells back makes the candidate cell the centre of the 15-cell
                // square.
                var from = new Vector3Int(c.x - 7, 0, c.z - 7);      // the plan's corner
                var hs = new Dictionary<Vector2Int, int>();
                bool ok = true;
                int lo = int.MaxValue, hi = int.MinValue;
                for (int dx = 0; dx < 15 && ok; dx++)
                    for (int dz = 0; dz < 15 && ok; dz++)
                    {
                        // Casts down 60 cells from 30 above the candidate's height; a miss or a
                        // slope with normal.y below 0.6 rejects the whole patch.
                        if (!Physics.Raycast(Ground.Center(new Vector3Int(from.x + dx, c.y + 30, from.z + dz)),
                                             Vector3.down, out var hit, 60 * cell, ServerLogic.WorldGeometryMask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.6f)
                        { ok = false; break; }
                        int g = Ground.CellOf(hit.point + Vector3.up * 0.05f).y;
                        hs[new Vector2Int(from.x + dx, from.z + dz)] = g;
                        lo = Mathf.Min(lo, g); hi = Mathf.Max(hi, g);
                    }
                // A spread over four rejects the patch, e.g. ground from 10 to 15 is a spread of
                // 5.
                if (!ok || hi - lo > 4) continue;
                float d = hi - lo;
                // Only a strictly flatter patch replaces the best one, so ties keep the earlier
                // candidate.
                if (d >= best) continue;
                // The floor goes at the highest ground, and ServerBuild fills the lower columns
                // with dirt.
                best = d; origin = new Vector3Int(from.x, hi, from.z); heights = hs;
            }
            // The reason separates having no candidates from having no patch level enough.
            if (heights == null) { LastWhy = outdoors.Count == 0 ? "no outside nodes far enough from the ship and doors" : "no level enough ground"; return false; }
            return true;
        }

        /// <summary>
        /// "down" and any unknown name map to 0.
        /// </summary>
        static byte Dir(string mc) => mc switch { "north" => 3, "south" => 2, "west" => 4, "east" => 5, "up" => 1, _ => 0 };

        /// <summary>
        /// The jar's own block, with its shape: stairs and slab halves, banners, ladders and vines,
        /// and everything else with the axis or facing it has.
        /// </summary>
        static bool ToBlock(string id, Dictionary<string, string> props, out BlockData data)
        {
            string P(string k) => props.TryGetValue(k, out var v) ? v : null;
            data = default;
            // These ids yield no block, so the plan leaves whatever is there.
            if (id == "air" || id == "structure_void" || id == "jigsaw") return false;
            // Two Minecraft ids are renamed to this mod's block ids before lookup.
            var b = Blocks.Get(id == "dark_oak_planks" ? "dark_planks" : id == "white_wall_banner" ? "ominous_banner" : id);
            if (b == null) { Plugin.Log.LogWarning($"[outposts] no block for minecraft:{id}"); return false; }
            byte rot = 1; byte st = 0;
            switch (b.Shape)
            {
                case BlockShape.Stairs:
                    // Stairs take the face opposite their facing, and a top half sets st to 4.
                    rot = Faces.Opposite(Dir(P("facing")));
                    if (P("half") == "top") st = 4;
                    break;
                case BlockShape.Slab:
                    // Slab type top gives 1, double gives 2, and bottom or missing gives 0.
                    st = P("type") == "top" ? (byte)1 : P("type") == "double" ? (byte)2 : (byte)0;
                    break;
                case BlockShape.Banner:
                    rot = Dir(P("facing"));
                    break;
                case BlockShape.Ladder:
                    // A vine picks its side in the order east, west, north; with none of those set
                    // it gets 3.
                    if (b == Blocks.Vine)
                        rot = P("east") == "true" ? (byte)4 : P("west") == "true" ? (byte)5 : P("north") == "true" ? (byte)2 : (byte)3;
                    else
                        rot = Dir(P("facing"));
                    break;
                default:
                    // An axis of x gives 5, z gives 2 and y gives 1, and an axis wins over a
                    // facing.
                    if (P("axis") != null) rot = P("axis") == "x" ? (byte)5 : P("axis") == "z" ? (byte)2 : (byte)1;
                    else if (P("facing") != null) rot = Dir(P("facing"));
                    break;
            }
            data = new BlockData(b.Id, rot, st);
            return true;
        }

        /// <summary>
        /// The watchtower's loot into its chest: maybe a crossbow, wheat, potato and carrot,
        /// dark oak logs, and bottles, string, arrows, hooks, iron and books, plus a few odds and ends.
        /// </summary>
        static void FillChest(BlockKey k, System.Random r)
        {
            var c = new Chests.Contents();
            // The contents are registered under the chest's key before being filled.
            Chests.All[k] = c;
            // The slots are shuffled, so each Put takes a random free slot; once all are used,
            // further items are dropped.
            var free = Enumerable.Range(0, Chests.SlotsAt(k)).OrderBy(_ => r.Next()).ToList();
            void Put(string key, int n)
            {
                // Nothing is put for a zero count, a full chest or an item key the mod doesn't
                // know.
                if (n <= 0 || free.Count == 0 || !ModItems.ByKey.ContainsKey(key)) return;
                int s = free[0]; free.RemoveAt(0);
                Chests.PutInto(c, s, key, n);
            }
            int x(int lo, int hi) => r.Next(lo, hi + 1);
            string pick(params (string key, int weight)[] e)
            {
                // With weights 7, 5 and 5 the total is 17: rolls 0–6 give wheat, 7–11 potato and
                // 12–16 carrot.
                int total = e.Sum(x => x.weight), roll = r.Next(total);
                foreach (var (key, w) in e) if ((roll -= w) < 0) return key;
                return e[0].key;
            }
            // A crossbow comes one time in two, and only when Crossbow.On is set.
            if (x(0, 1) == 1 && Crossbow.On) Put("crossbow", 1);
            for (int i = x(2, 3); i > 0; i--)
            {
                var key = pick(("wheat", 7), ("potato", 5), ("carrot", 5));
                Put(key, key == "wheat" ? x(3, 5) : key == "potato" ? x(2, 5) : x(3, 5));
            }
            for (int i = x(1, 3); i > 0; i--) Put("dark_oak_log", x(2, 3));
            for (int i = x(2, 3); i > 0; i--)
            {
                var key = pick(("experience_bottle", 7), ("string", 4), ("arrow", 4), ("tripwire_hook", 3), ("iron_ingot", 3), ("book", 1));
                Put(key, key == "string" ? x(1, 6) : key == "arrow" ? x(2, 7) : key == "tripwire_hook" || key == "iron_ingot" ? x(1, 3) : 1);
            }
            // one or two of the odds and ends a watchtower's chest has in its table
            if (x(0, 1) == 1) Put("goat_horn_" + GoatHorn.Instruments[r.Next(GoatHorn.Instruments.Length)], 1);
            // The trim template comes one time in four, the name tag one in five and resin one in
            // two.
            if (r.Next(4) == 0) Put("sentry_armor_trim_smithing_template", 2);
            if (r.Next(5) == 0) Put("name_tag", 1);
            if (r.Next(2) == 0) Put("resin_clump", x(4, 10));
            // The contents are sent only after every Put has run.
            BlockNet.ServerChest(k, c);
        }
    }
}
