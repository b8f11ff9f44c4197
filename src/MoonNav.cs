/*
 * Keeps runtime navmesh over player-built block clumps on a landed moon, and scales enemy spawn
 * rarities per moon. Tick, called with the block world, groups connected blocks and ladders into
 * clumps with a content hash. Once a clump's hash has held for a second, Tick starts a single Bake
 * coroutine, guarded by the building flag. Bake gathers static colliders around the clump and
 * builds navmesh data per agent type, then replaces overlapping older groups and lowers nearby
 * block obstacles. It then adds links to the game's mesh, step-up links and ladder links. Remove
 * and Clear undo the data, links and obstacle changes; MoonSpawns rescales rarities before a level
 * loads.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// <summary>
    /// Harmony patch holder, so OntoBlocks runs as a postfix after every EnemyAI Start.
    /// </summary>
    [HarmonyPatch]
    public static class MoonNav
    {
        // Nav areas: ladder links use LadderArea, baked block surfaces use Area.
        public const int LadderArea = 27;
        /// <summary>
        /// Both values are used as bit positions in area masks. Area is stamped on every baked
        /// source, so an agent needs bit 28 set to walk the baked volume.
        /// </summary>
        public const int Area = 28;

        /// <summary>
        /// When set, Bake logs each agent type's build settings before building.
        /// </summary>
        public static bool DevLog = true;
        /// <summary>
        /// One-line summary of the latest bake or clear, reported by Describe.
        /// </summary>
        public static string Last = "none";
        /// <summary>
        /// While set, every Tick clears all baked groups and starts no bake.
        /// </summary>
        public static bool Off;
        /// <summary>
        /// Tag and endpoints of every link made through AddLinkDbg, capped at 4000 entries with the
        /// oldest dropped first.
        /// </summary>
        public static readonly List<(string Tag, Vector3 From, Vector3 To)> DevLinks = new List<(string, Vector3, Vector3)>();

        private const float Margin = 3f;              // ground bake: beyond the build edge
        /// <summary>
        /// Grid spacing in metres for Link's sampling of the bake area.
        /// </summary>
        private const float LinkStep = 1.5f;

        /// <summary>
        /// One baked clump. Remove must release its data and link handles. Hash mixes its blocks'
        /// keys, ids and states; Blocks is the union of their bounds.
        /// </summary>
        private class Group
        {
            public List<NavMeshDataInstance> Data = new List<NavMeshDataInstance>();
            public List<NavMeshLinkInstance> Links = new List<NavMeshLinkInstance>();
            public int Hash;
            public Bounds Blocks;
        }
        /// <summary>
        /// Groups currently on the navmesh; Tick and Bake match them against freshly built groups
        /// by hash.
        /// </summary>
        private static readonly List<Group> baked = new List<Group>();
        /// <summary>
        /// Time each unbaked group hash was first noticed, so a clump must keep the same hash for a
        /// second before it is baked.
        /// </summary>
        private static readonly Dictionary<int, float> seen = new Dictionary<int, float>();
        /// <summary>
        /// Earliest time the next Tick may scan, spacing scans half a second apart.
        /// </summary>
        private static float nextLook;
        /// <summary>
        /// True while a Bake coroutine runs, so Tick never starts a second one.
        /// </summary>
        private static bool building;

        // A bake cut off with its session (its coroutine stopped with the world) must not keep later ones out.
        public static void Reset() => building = false;

        // Every enemy may walk the baked block areas.
        [HarmonyPatch(typeof(EnemyAI), "Start"), HarmonyPostfix]
        private static void OntoBlocks(EnemyAI __instance)
        {
            // An enemy without a NavMeshAgent has no area mask to change.
            if (__instance.agent == null)
            {
                return;
            }
            // Both the block area and ShipNav.Area are added to the enemy's agentMask and to the
            // agent's own areaMask.
            int bit = (1 << Area) | (1 << ShipNav.Area);
            __instance.agentMask |= bit;
            __instance.agent.areaMask |= bit;
            // Only this mod's own agents walk the ladder links (area 27).
            if (__instance.GetType().Assembly != typeof(MoonNav).Assembly)
            {
                __instance.agentMask &= ~(1 << LadderArea);
                __instance.agent.areaMask &= ~(1 << LadderArea);
            }
        }

        /// <summary>
        /// Layers collected as bake sources: the block world's solid layer plus fixed layer
        /// indices. StepLinks and LadderLinks build their own masks from a subset of these.
        /// </summary>
        private static int Mask => (1 << BlockWorld.SolidLayer) | 1 | (1 << 8) | (1 << 25) | (1 << 11) | (1 << 28);
        /// <summary>
        /// Highest rise a step link accepts. With S = 1, Climb is 1.25.
        /// </summary>
        public static float Climb => BlockWorld.S + 0.25f;

        private static bool Ours(BlockInstance bi)
        {
            // A block takes part in baking only in frame 0. It also needs a live object, a
            // colliding definition and an enabled collider, and state bit 128 must be clear.
            return bi.Key.Frame == 0 && bi.Go != null && bi.Data.Def.Collides && bi.Col != null && bi.Col.enabled && (bi.Data.State & 128) == 0;
        }

        public static void Tick(BlockWorld w)
        {
            // Each pass either starts one bake and returns, or prunes baked groups; it never does
            // both.
            if (Time.time < nextLook || building)
            {
                return;
            }
            nextLook = Time.time + 0.5f;
            StartOfRound sor = StartOfRound.Instance;
            // Outside a landed round that is not leaving, or while Off, every baked group is
            // undone and pending hashes are forgotten.
            if (sor == null || sor.inShipPhase || !sor.shipHasLanded || sor.shipIsLeaving || Off)
            {
                if (baked.Count > 0)
                {
                    Clear();
                    Last = "cleared (not landed)";
                }
                seen.Clear();
                return;
            }
            List<Group> groups = Groups(w);
            foreach (Group g in groups)
            {
                // A group whose hash is already baked has not changed since its bake.
                if (baked.Any(b => b.Hash == g.Hash))
                {
                    continue;
                }
                // The first sighting only records the time. A clump that keeps changing gets a new
                // hash each scan, so it is not baked until it has stayed the same for at least one
                // second.
                if (!seen.TryGetValue(g.Hash, out float since))
                {
                    seen[g.Hash] = Time.time;
                    continue;
                }
                if (Time.time - since < 1f)
                {
                    continue;
                }
                // Bake prunes stale groups itself, so returning here skips Tick's pruning pass.
                w.StartCoroutine(Bake(g, groups));
                return;
            }
            for (int i = baked.Count - 1; i >= 0; i--)
            {
                // A baked group stays while its hash still exists, or while an overlapping current
                // group has not been baked yet. That keeps the old mesh until its replacement is
                // ready; otherwise its mesh, links and lowered obstacles are undone.
                if (groups.Any(g => g.Hash == baked[i].Hash)
                    || groups.Any(g => g.Blocks.Intersects(baked[i].Blocks) && !baked.Any(b => b.Hash == g.Hash)))
                {
                    continue;
                }
                Remove(baked[i]);
                baked.RemoveAt(i);
            }
            // Hashes of vanished clumps are never removed one by one, so the whole table is
            // dropped once it passes 256 entries.
            if (seen.Count > 256)
            {
                seen.Clear();
            }
        }

        // Connected clumps of our blocks and ladders, by 26-neighbourhood.
        private static List<Group> Groups(BlockWorld w)
        {
            // Cells of qualifying blocks; a ladder qualifies through IsLadder even when Ours
            // rejects it.
            Dictionary<Vector3Int, BlockInstance> b = new Dictionary<Vector3Int, BlockInstance>();
            foreach (BlockInstance bi in w.Blocks.Values)
            {
                if (Ours(bi) || IsLadder(bi, 0))
                {
                    b[bi.Key.Pos] = bi;
                }
            }
            List<Group> list = new List<Group>();
            // This local set of visited cells shadows the field of the same name.
            HashSet<Vector3Int> seen = new HashSet<Vector3Int>();
            Stack<Vector3Int> stack = new Stack<Vector3Int>();
            foreach (Vector3Int start in b.Keys)
            {
                if (seen.Contains(start))
                {
                    continue;
                }
                Group g = new Group();
                int hash = 17;
                bool any = false;
                // Depth-first flood fill from each unvisited cell collects one connected clump.
                stack.Push(start);
                seen.Add(start);
                while (stack.Count > 0)
                {
                    Vector3Int c = stack.Pop();
                    BlockInstance bi = b[c];
                    // The hash folds in the key, definition id and state of each block in pop
                    // order, so changing any of them gives the clump a new hash.
                    hash = hash * 31 + bi.Key.GetHashCode();
                    hash = hash * 31 + bi.Data.Def.Id;
                    hash = hash * 31 + bi.Data.State;
                    // BoundsOf gives a ladder its whole cell, so ladder columns widen the group
                    // bounds.
                    Bounds bb = BoundsOf(bi);
                    if (!any)
                    {
                        g.Blocks = bb;
                        any = true;
                    }
                    else
                    {
                        g.Blocks.Encapsulate(bb);
                    }
                    for (int x = -1; x <= 1; x++)
                    {
                        for (int y = -1; y <= 1; y++)
                        {
                            for (int z = -1; z <= 1; z++)
                            {
                                Vector3Int q = c + new Vector3Int(x, y, z);
                                // seen.Add is false for cells already visited, including c itself
                                // at offset zero, so each cell is pushed once.
                                if (b.ContainsKey(q) && seen.Add(q))
                                {
                                    stack.Push(q);
                                }
                            }
                        }
                    }
                }
                g.Hash = hash;
                list.Add(g);
            }
            return list;
        }

        private static IEnumerator Bake(Group g, List<Group> all)
        {
            // Set before the first yield; Tick checks it and stays idle until the finally block
            // clears it.
            building = true;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                // The bake volume is the clump bounds widened by Margin on each horizontal side,
                // plus 2 below and 3 above. A 4×2×4 clump gives a 10×7×10 volume.
                Bounds area = new Bounds(g.Blocks.center, g.Blocks.size + new Vector3(Margin * 2f, 0f, Margin * 2f));
                area.SetMinMax(area.min - Vector3.up * 2f, area.max + Vector3.up * 3f);
                // Static colliders only: triggers, players, enemies, items and unreadable meshes are dropped.
                List<NavMeshBuildSource> src = new List<NavMeshBuildSource>();
                // Colliders on the Mask layers inside the volume are collected, with no markups.
                NavMeshBuilder.CollectSources(area, Mask, NavMeshCollectGeometry.PhysicsColliders, 0, new List<NavMeshBuildMarkup>(), src);
                src.RemoveAll(s =>
                {
                    if (!(s.component is Collider c) || c.isTrigger || c.GetComponentInParent<PlayerControllerB>() != null
                        || c.GetComponentInParent<EnemyAI>() != null || c.GetComponentInParent<GrabbableObject>() != null)
                    {
                        return true;
                    }
                    return s.shape == NavMeshBuildSourceShape.Mesh && s.sourceObject is Mesh mesh && !mesh.isReadable;
                });
                // Every kept source, including the game's own terrain, is stamped with Area. The
                // whole baked volume is then area 28, which Link uses to tell it apart from the
                // game's mesh.
                for (int i = 0; i < src.Count; i++)
                {
                    NavMeshBuildSource s = src[i];
                    s.area = Area;
                    src[i] = s;
                }

                // Bake per agent type: each has its own radius and height.
                List<NavMeshData> made = new List<NavMeshData>();
                for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
                {
                    NavMeshBuildSettings s = NavMesh.GetSettingsByIndex(i);
                    // Raise the climb so a block step is walkable, but keep it below the agent height.
                    s.agentClimb = Mathf.Max(s.agentClimb, Mathf.Min(0.75f * Plugin.S, s.agentHeight * 0.95f));
                    // A small minimum region area keeps tiny walkable patches such as single block
                    // tops.
                    s.minRegionArea = 0.2f;
                    // Validation problems are only logged; the build still runs.
                    foreach (string w in s.ValidationReport(area))
                    {
                        Plugin.Log.LogWarning("[moonnav] " + w);
                    }
                    if (DevLog)
                    {
                        Plugin.Log.LogInfo($"[moonnav] agent {s.agentTypeID}: height {s.agentHeight:F2} climb {s.agentClimb:F2} radius {s.agentRadius:F2} slope {s.agentSlope:F0} voxel {(s.overrideVoxelSize ? s.voxelSize : s.agentRadius / 3f):F3}");
                    }
                    NavMeshData data = new NavMeshData(s.agentTypeID);
                    // Agent types are built one after another, and the coroutine yields each frame
                    // until the current async build completes.
                    AsyncOperation op = NavMeshBuilder.UpdateNavMeshDataAsync(data, s, src, area);
                    while (!op.isDone)
                    {
                        yield return null;
                    }
                    made.Add(data);
                }
                // The data is added only after every agent type has built, so all meshes appear
                // together.
                foreach (NavMeshData d in made)
                {
                    g.Data.Add(NavMesh.AddNavMeshData(d));
                }
                // Older groups this one overlaps are replaced; groups that no longer exist are dropped and
                // get their obstacles restored.
                for (int i = baked.Count - 1; i >= 0; i--)
                {
                    if (baked[i].Blocks.Intersects(g.Blocks) || !all.Any(x => x.Hash == baked[i].Hash))
                    {
                        // An overlapped group keeps its obstacles lowered, because this group
                        // lowers the same area next. Only groups that vanished elsewhere get their
                        // obstacles restored.
                        Remove(baked[i], restore: !baked[i].Blocks.Intersects(g.Blocks));
                        baked.RemoveAt(i);
                    }
                }
                LowObstacles(g.Blocks, true);
                // Linking starts only after 0.6 seconds have passed since the data was added.
                float until = Time.time + 0.6f;
                while (Time.time < until)
                {
                    yield return null;
                }
                int flat = Link(g, area);
                int steps = StepLinks(g);
                // Ladder links cover frame-0 ladders whose cell touches the clump bounds.
                steps += LadderLinks(bi => bi.Key.Frame == 0 && g.Blocks.Intersects(BoundsOf(bi)), g.Links);
                // The group joins baked only now, so Tick's pruning sees it complete with its
                // links.
                baked.Add(g);
                Reseat(area);
                Last = $"baked {src.Count} colliders over {area.size.x:F0}x{area.size.z:F0} m, {flat} links, {steps} step links, {made.Count} agent types, {sw.ElapsedMilliseconds} ms; {baked.Count} groups";
                Plugin.Log.LogInfo("[moonnav] " + Last);
            }
            finally
            {
                // Clears the flag whether the coroutine finishes or throws.
                building = false;
            }
        }

        // Links from the baked block surface to the game's own mesh wherever the two meet, sampled on a grid
        // over the bake area and scanned from the top down, per agent type.
        private static int Link(Group g, Bounds area)
        {
            // For each agent type and grid column, it scans downward through every baked surface.
            // It links a point on the baked mesh to the game's mesh when both lie within 0.3 m in
            // height.
            int n = 0;
            for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
            {
                NavMeshBuildSettings s = NavMesh.GetSettingsByIndex(i);
                int type = s.agentTypeID;
                NavMeshQueryFilter any = new NavMeshQueryFilter { agentTypeID = type, areaMask = 1 << Area };
                NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = type, areaMask = ~((1 << Area) | (1 << ShipNav.Area)) };
                // The grid starts 0.5 inside the area edge. For a 10 m wide area that gives x
                // offsets 0.5, 2.0 … 9.5, which is seven columns.
                for (float x = area.min.x + 0.5f; x <= area.max.x - 0.5f; x += LinkStep)
                {
                    for (float z = area.min.z + 0.5f; z <= area.max.z - 0.5f; z += LinkStep)
                    {
                        float from = area.max.y;
                        while (from > area.min.y)
                        {
                            // A sample within 0.6 of the probe is tried first; RayDown then
                            // searches further down in 1 m steps. Finding nothing ends this
                            // column.
                            if (!NavMesh.SamplePosition(new Vector3(x, from, z), out NavMeshHit hitA, 0.6f, any)
                                && !RayDown(new Vector3(x, from, z), area.min.y, any, out hitA))
                            {
                                break;
                            }
                            // The game's mesh is any area other than Area and ShipNav.Area,
                            // searched within 0.35 of the baked point.
                            if (NavMesh.SamplePosition(hitA.position, out NavMeshHit hitB, 0.35f, filter)
                                && Mathf.Abs(hitB.position.y - hitA.position.y) < 0.3f)
                            {
                                // A negative costModifier makes the link use its area's cost; area
                                // 0 is the built-in walkable area.
                                g.Links.Add(AddLinkDbg("moon-link", new NavMeshLinkData
                                {
                                    startPosition = hitA.position,
                                    endPosition = hitB.position,
                                    width = 0f,
                                    costModifier = -1f,
                                    bidirectional = true,
                                    area = 0,
                                    agentTypeID = type
                                }));
                                n++;
                            }
                            // The next search starts at least 0.6 below the current hit, so the
                            // loop always moves down and ends below area.min.y.
                            from = hitA.position.y - 1.2f;
                        }
                    }
                }
            }
            return n;
        }

        private static int StepLinks(Group g)
        {
            // Only this clump's own blocks get step links, chosen by collider bounds.
            return StepLinks(bi => Ours(bi) && g.Blocks.Intersects(bi.Col.bounds), g.Links);
        }

        // Step-up links for every block pick selects: from the floor beside the block onto its top, where the
        // rise is climbable and there is headroom at both ends.
        public static int StepLinks(System.Func<BlockInstance, bool> pick, List<NavMeshLinkInstance> into)
        {
            // Without a block world there is nothing to scan, and StepWhy stays as it was.
            BlockWorld w = BlockWorld.Instance;
            if (w == null)
            {
                return 0;
            }
            float step = BlockWorld.S;
            // Solid geometry for the probes; the block world's own layer is included, so blocks
            // block each other.
            int solid = (1 << BlockWorld.SolidLayer) | 1 | (1 << 8) | (1 << 25);
            int n = 0;
            Vector3[] dirs = { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
            // Each counter records why a block or side was rejected, for StepWhy.
            int room = 0, open = 0, rise = 0, deck = 0, counted = 0;
            foreach (BlockInstance bi in w.Blocks.Values)
            {
                if (bi.Go == null || bi.Col == null || !bi.Col.enabled || !bi.Data.Def.Collides || !pick(bi))
                {
                    continue;
                }
                counted++;
                Bounds bb = bi.Col.bounds;
                Vector3 top = new Vector3(bb.center.x, bb.max.y, bb.center.z);
                // The box is centred one block above the top with half-height 0.95 blocks. It
                // covers 0.05 to 1.95 blocks above the top, and anything there rules out all four
                // sides.
                if (Physics.CheckBox(top + Vector3.up * step, new Vector3(step * 0.4f, step * 0.95f, step * 0.4f), Quaternion.identity, solid, QueryTriggerInteraction.Ignore))
                {
                    room++;
                    continue;
                }
                foreach (Vector3 d in dirs)
                {
                    // The probe point is half a block plus 0.6 out from the top centre and 0.05
                    // above the top, just past the block's side.
                    Vector3 far = top + d * (step * 0.5f + 0.6f) + Vector3.up * 0.05f;
                    // The spot beside the top must be open air.
                    if (Physics.CheckSphere(far, 0.05f, solid, QueryTriggerInteraction.Ignore))
                    {
                        open++;
                        continue;
                    }
                    // The ray reaches Climb + 0.1 down, so a floor any further below counts as
                    // having nothing to step from.
                    if (!Physics.Raycast(far, Vector3.down, out RaycastHit rh, Climb + 0.1f, solid, QueryTriggerInteraction.Ignore))
                    {
                        open++;
                        continue;
                    }
                    float lift = top.y - rh.point.y;
                    // With S = 1, a floor 1.0 below the top passes. A floor 0.3 below is too small
                    // a rise to need a link.
                    if (lift < 0.4f || lift > Climb)
                    {
                        rise++;
                        continue;
                    }
                    // The agent must fit standing on the floor point, with the same headroom test
                    // as above the top.
                    if (Physics.CheckBox(rh.point + Vector3.up * (step + 0.05f), new Vector3(0.3f, step * 0.95f, 0.3f), Quaternion.identity, solid, QueryTriggerInteraction.Ignore))
                    {
                        deck++;
                        continue;
                    }
                    // The top end sits 0.5 inside the block's edge on side d.
                    Vector3 toward = top + d * (step * 0.5f - 0.5f);
                    // One link is added per agent type, since a link serves a single agent type.
                    for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
                    {
                        into.Add(AddLinkDbg("step", new NavMeshLinkData
                        {
                            startPosition = rh.point,
                            endPosition = toward,
                            width = 0f,
                            costModifier = -1f,
                            bidirectional = true,
                            area = 0,
                            agentTypeID = NavMesh.GetSettingsByIndex(i).agentTypeID
                        }));
                        n++;
                    }
                }
            }
            // Summary shown by Describe.
            StepWhy = $"blocks {counted}: no room above {room}; sides: nothing to step from {open}, wrong rise {rise}, no room below {deck}; links {n}";
            return n;
        }

        // Full world-space footprint of a block; a ladder counts as its whole cell.
        public static Bounds BoundsOf(BlockInstance bi)
        {
            // Non-ladder blocks use their collider bounds. Ladders use the full cell at
            // WorldCenter when a block world exists, and fall back to collider bounds otherwise.
            return bi.Data.Def.Shape == BlockShape.Ladder && BlockWorld.Instance != null ? new Bounds(BlockWorld.Instance.WorldCenter(bi.Key), Vector3.one * BlockWorld.S) : bi.Col.bounds;
        }

        public static bool IsLadder(BlockInstance bi, int frame)
        {
            // Unlike Ours, this takes any frame number and needs neither Collides nor an enabled
            // collider.
            return bi != null && bi.Key.Frame == frame && bi.Go != null && bi.Col != null && bi.Data.Def.Shape == BlockShape.Ladder;
        }

        // Ladder links: from the floor at the foot of each ladder column to a standable spot behind its top rung.
        public static int LadderLinks(System.Func<BlockInstance, bool> pick, List<NavMeshLinkInstance> into)
        {
            BlockWorld w = BlockWorld.Instance;
            if (w == null)
            {
                return 0;
            }
            float step = BlockWorld.S;
            int solid = (1 << BlockWorld.SolidLayer) | 1 | (1 << 8) | (1 << 25) | (1 << 11);
            int n = 0;
            int col = 0, foot_miss = 0, top_miss = 0;
            // The loop works on a snapshot of the blocks.
            foreach (BlockInstance bi in w.Blocks.Values.ToList())
            {
                if (!(bi.Data.Def.Shape == BlockShape.Ladder && bi.Go != null && bi.Col != null && pick(bi)))
                {
                    continue;
                }
                byte facing = bi.Data.Facing;
                // A ladder whose Offset(0) neighbour is a ladder with the same facing is not the
                // start of its column, so each column is handled once.
                BlockInstance below = w.Get(bi.Key.Offset(0));
                if (below != null && below.Data.Def.Shape == BlockShape.Ladder && below.Data.Facing == facing)
                {
                    continue;
                }
                col++;
                BlockInstance top_bi = bi;
                // Follows Offset(1) through same-facing ladders, for at most 64 steps, to find the
                // column's top rung.
                for (int climb = 0; climb < 64; climb++)
                {
                    BlockInstance next = w.Get(top_bi.Key.Offset(1));
                    if (next == null || next.Data.Def.Shape != BlockShape.Ladder || next.Data.Facing != facing)
                    {
                        break;
                    }
                    top_bi = next;
                }
                // Outward and up come from the ladder's frame, so tilted frames get matching
                // directions.
                Vector3 outward = w.FrameDirToWorld(bi.Key.Frame, Faces.Dir[facing]);
                Vector3 up = w.FrameDirToWorld(bi.Key.Frame, Vector3.up);
                Vector3 foot = w.WorldCenter(bi.Key);
                Vector3 top = w.WorldCenter(top_bi.Key);
                RaycastHit floor;
                // The ray starts 0.4 blocks above the foot centre and reaches 1.6 blocks, down to
                // 1.2 blocks below the centre.
                if (!Physics.Raycast(foot + up * (step * 0.4f), -up, out floor, step * 1.6f, solid, QueryTriggerInteraction.Ignore))
                {
                    foot_miss++;
                    continue;
                }
                RaycastHit cut = default;
                bool ok = false;
                // The landing is probed one block and then two blocks behind the top rung. Each
                // probe casts down from 2.6 blocks above and accepts a hit from 0.6 below to 1.35
                // above the top centre.
                foreach (float lift in new[] { 1f, 2f })
                {
                    RaycastHit h;
                    if (!Physics.Raycast(top - outward * (step * lift) + up * (step * 2.6f), -up, out h, step * 3.4f, solid, QueryTriggerInteraction.Ignore) || h.point.y < top.y - step * 0.6f || h.point.y > top.y + step * 1.35f)
                    {
                        // The last hit is kept, even on failure, so LadderTopWhy can report where
                        // the probe landed.
                        cut = h;
                        continue;
                    }
                    // Only a top the agent can stand on is a platform.
                    if (!NavMesh.SamplePosition(h.point, out NavMeshHit on_mesh, 0.5f, -1) || Mathf.Abs(on_mesh.position.y - h.point.y) > 0.4f)
                    {
                        cut = h;
                        continue;
                    }
                    cut = h;
                    // The link ends on the snapped navmesh point rather than the raw collider hit.
                    cut.point = on_mesh.position;
                    ok = true;
                    break;
                }
                if (!ok)
                {
                    top_miss++;
                    LadderTopWhy = $"top rung {V3(top)} landing {(cut.collider != null ? V3(cut.point) + " on " + cut.collider.name : "none")}";
                    continue;
                }
                for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
                {
                    // Ladder links use LadderArea, which OntoBlocks removes from every agent
                    // outside this mod's assembly. The start sits 0.15 out from the floor hit.
                    into.Add(AddLinkDbg("ladder", new NavMeshLinkData
                    {
                        startPosition = floor.point + outward * 0.15f,
                        endPosition = cut.point,
                        width = 0f,
                        costModifier = -1f,
                        bidirectional = true,
                        area = LadderArea,
                        agentTypeID = NavMesh.GetSettingsByIndex(i).agentTypeID
                    }));
                    n++;
                }
            }
            LadderWhy = $"ladder columns {col}: no floor at the foot {foot_miss}, no room at the top {top_miss}; links {n}";
            return n;
        }

        private static string V3(Vector3 v)
        {
            // Compact two-decimal coordinates for diagnostic strings.
            return $"{v.x:F2},{v.y:F2},{v.z:F2}";
        }

        public static NavMeshLinkInstance AddLinkDbg(string tag, NavMeshLinkData d)
        {
            // Records the link for debugging before adding it. The caller must keep the returned
            // instance, because Remove needs it to take the link off.
            DevLinks.Add((tag, d.startPosition, d.endPosition));
            if (DevLinks.Count > 4000)
            {
                DevLinks.RemoveAt(0);
            }
            return NavMesh.AddLink(d);
        }

        private static bool RayDown(Vector3 from, float minY, NavMeshQueryFilter f, out NavMeshHit hit)
        {
            // Samples every metre with radius 0.6, so neighbouring samples overlap. It stops
            // before going below minY.
            for (Vector3 p = from; p.y > minY; p += Vector3.down * 1f)
            {
                if (NavMesh.SamplePosition(p, out hit, 0.6f, f))
                {
                    return true;
                }
            }
            hit = default(NavMeshHit);
            return false;
        }

        // Agents off the mesh inside the bake area get warped onto the new mesh.
        private static void Reseat(Bounds area)
        {
            RoundManager rm = RoundManager.Instance;
            if (rm == null)
            {
                return;
            }
            foreach (EnemyAI e in rm.SpawnedEnemies)
            {
                // Only enabled agents that are off the navmesh and standing inside the bake volume
                // are moved.
                if (!(e == null || e.agent == null || !e.agent.enabled || e.agent.isOnNavMesh || !area.Contains(e.transform.position)))
                {
                    // Snaps to the nearest mesh point of any area within 3 m; enemies with nothing
                    // that close stay where they are.
                    if (NavMesh.SamplePosition(e.transform.position, out NavMeshHit hit, 3f, -1))
                    {
                        e.agent.Warp(hit.position);
                    }
                }
            }
        }

        // While baked, block obstacles near the area sit low, and those with one of our blocks at Offset(0) are disabled.
        private static void LowObstacles(Bounds blocks, bool low)
        {
            BlockWorld w = BlockWorld.Instance;
            if (w == null)
            {
                return;
            }
            Bounds near = blocks;
            near.Expand(0.2f);
            foreach (BlockInstance bi in w.Blocks.Values)
            {
                // Only frame-0 plain Block shapes with an obstacle whose collider touches the
                // slightly expanded clump bounds are changed.
                if (bi.Key.Frame != 0 || bi.Obstacle == null || bi.Data.Def.Shape != BlockShape.Block || bi.Col == null || !near.Intersects(bi.Col.bounds))
                {
                    continue;
                }
                BlockInstance below = w.Get(bi.Key.Offset(0));
                bool onOurs = below != null && Ours(below);
                // Lowering switches off an obstacle whose Offset(0) block passes Ours. Restoring
                // switches every obstacle back on.
                bi.Obstacle.enabled = !(low && onOurs);
                // In local units, the low box spans y from -0.75 to -0.1; the restored box is a
                // 1.02 cube centred on the block.
                bi.Obstacle.center = low ? new Vector3(0f, -0.425f, 0f) : Vector3.zero;
                bi.Obstacle.size = low ? new Vector3(1.02f, 0.65f, 1.02f) : Vector3.one * 1.02f;
            }
        }

        private static void Remove(Group g, bool restore = true)
        {
            if (restore)
            {
                // With restore false, obstacles stay lowered, for a newer group that covers the
                // same blocks.
                LowObstacles(g.Blocks, false);
            }
            foreach (NavMeshLinkInstance l in g.Links)
            {
                l.Remove();
            }
            foreach (NavMeshDataInstance d in g.Data)
            {
                d.Remove();
            }
            // The lists are emptied so the released handles are not used again.
            g.Links.Clear();
            g.Data.Clear();
        }

        public static void Clear()
        {
            // Every group is restored and released, and then the list is emptied.
            foreach (Group g in baked)
            {
                Remove(g);
            }
            baked.Clear();
        }

        /// <summary>
        /// Diagnostic strings filled by the most recent StepLinks and LadderLinks runs.
        /// </summary>
        public static string StepWhy = "-";
        public static string LadderWhy = "-";
        public static string LadderTopWhy = "-";

        public static string Describe()
        {
            // One status line for display: the Off flag, group and link counts, and the latest
            // bake, step and ladder reports.
            return $"off={Off} groups={baked.Count} links={baked.Sum(g => g.Links.Count)} last: {Last} | steps: {StepWhy} | ladders: {LadderWhy} ({LadderTopWhy})";
        }
    }

    // Per-moon spawn boosts: each rule scales an enemy type's rarity on moons whose name contains the given text.
    // A zero boost is a ban.
    [HarmonyPatch]
    public static class MoonSpawns
    {
        /// <summary>
        /// Each rule holds the enemy type, the moon-name text to match, and a multiplier; several
        /// rules may match together.
        /// </summary>
        private static readonly List<(EnemyType Type, string Moon, float Mult)> rules = new List<(EnemyType, string, float)>();
        /// <summary>
        /// The rarity each entry had when first rescaled, keyed by level, list index and enemy
        /// type.
        /// </summary>
        private static readonly Dictionary<(SelectableLevel, int, EnemyType), int> baseRarity = new Dictionary<(SelectableLevel, int, EnemyType), int>();

        public static void Boost(EnemyType type, string moon, float mult)
        {
            // Null types and negative multipliers are ignored; zero is kept and acts as a ban.
            if (type != null && mult >= 0)
            {
                rules.Add((type, moon, mult));
            }
        }

        public static float MultiplierFor(EnemyType type, SelectableLevel level)
        {
            float m = 1f;
            if (level == null)
            {
                return m;
            }
            foreach ((EnemyType, string, float) r in rules)
            {
                // Matching is a case-insensitive substring test on the planet name. Matching rules
                // multiply together, so boosts of 2 and 0.5 give 1.
                if (r.Item1 == type && level.PlanetName != null && level.PlanetName.IndexOf(r.Item2, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    m *= r.Item3;
                }
            }
            return m;
        }

        /// <summary>
        /// Runs before RoundManager.LoadNewLevel, so the rarities are already rescaled when that
        /// method runs.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel"), HarmonyPrefix]
        private static void Apply(SelectableLevel newLevel)
        {
            ApplyTo (newLevel);
        }
        // Rarities are scaled from their first-seen value in each list, so applying again does not compound.
        public static void ApplyTo(SelectableLevel level)
        {
            // Without rules, rarities are left untouched.
            if (level == null || rules.Count == 0)
            {
                return;
            }
            // The list index, 0 to 2, is part of the base-rarity key, so the same type in two
            // lists keeps separate originals.
            List<SpawnableEnemyWithRarity>[] lists = { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies };
            for (int l = 0; l < lists.Length; l++)
            {
                if (lists[l] == null)
                {
                    continue;
                }
                foreach (SpawnableEnemyWithRarity entry in lists[l])
                {
                    // Entries with no enemy type, or whose type has no rule, keep their rarity.
                    if (entry?.enemyType == null || !rules.Exists(r => r.Type == entry.enemyType))
                    {
                        continue;
                    }
                    var key = (level, l, entry.enemyType);
                    if (!baseRarity.TryGetValue(key, out int original))
                    {
                        baseRarity[key] = original = entry.rarity;
                    }
                    // A base rarity of 30 with a multiplier of 0.5 becomes 15; a zero multiplier
                    // gives 0.
                    entry.rarity = Mathf.RoundToInt(original * MultiplierFor(entry.enemyType, level));
                }
            }
        }
    }

}
