/*
 * Keeps a navigation surface in step with the solid blocks on the landed ship. Tick polls twice a
 * second and hashes the frame-1 blocks; once a changed hash has held for a second, it starts the
 * Bake coroutine on the BlockWorld. Bake builds one NavMeshData per agent type over the blocks'
 * colliders, tagged with Area, and then swaps it in. It also lowers the cube obstacles, joins the
 * new surface to the game's mesh through Link and moves stranded enemies back with Reseat. Clear
 * undoes all of this whenever the ship is not landed or Off is set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// <summary>
    /// Bakes a NavMesh over the blocks built on the landed ship, one per agent
    /// type, and links it to the game's own mesh so enemies can walk onto it.
    /// </summary>
    public static class ShipNav
    {
        // Area index used for the baked ship surface.
        public const int Area = 29;
        private const float Margin = 3f;
        /// <summary>
        /// Spacing in world units between the columns that Link tests; a smaller step finds more
        /// joins at the cost of more NavMesh queries per bake.
        /// </summary>
        private const float LinkStep = 1.5f;

        private static readonly List<NavMeshDataInstance> instances = new List<NavMeshDataInstance>();
        private static readonly List<NavMeshLinkInstance> links = new List<NavMeshLinkInstance>();
        private static int lastHash;
        /// <summary>
        /// pendingHash is the latest differing hash seen, and changedAt is the time it first
        /// appeared; changedAt is -1 when no change is waiting.
        /// </summary>
        private static int pendingHash;
        private static float changedAt = -1f, nextLook;
        /// <summary>
        /// Set for the whole run of Bake, so Tick never starts a second bake over a running one.
        /// </summary>
        private static bool building;
        public static Bounds Baked;
        public static bool Off;

        private static int Mask => (1 << BlockWorld.SolidLayer) | (1 << 0) | (1 << 8) | (1 << 25) | (1 << 11) | (1 << 28);

        public static void Tick(BlockWorld w)
        {
            // Polling is throttled to every half second and paused while a bake runs.
            if (Time.time < nextLook || building)
            {
                return;
            }
            nextLook = Time.time + 0.5f;
            var sor = StartOfRound.Instance;
            bool landed = sor != null && sor.inShipPhase == false && sor.shipHasLanded && !sor.shipIsLeaving;
            if (!landed || Off)
            {
                if (instances.Count > 0 || links.Count > 0)
                {
                    Clear();
                    Last = "cleared (not landed)";
                }
                // Zeroing lastHash makes the next landing bake again, even if the blocks match
                // those baked before.
                lastHash = 0;
                changedAt = -1f;
                return;
            }
            var h = Hash(w, out var b);
            if (h == lastHash)
            {
                changedAt = -1f;
                return;
            }
            // Debounce example: a block placed at t=10 sets pendingHash and changedAt=10. The tick
            // at 10.5 returns, and at 11.0 the hash has held for 1 s, so the bake starts. Any
            // further edit restarts the wait.
            if (h != pendingHash)
            {
                pendingHash = h;
                changedAt = Time.time;
                return;
            }
            if (Time.time - changedAt < 1f)
            {
                return;
            }
            // lastHash is taken before the bake starts, so the same layout is not baked again
            // while this bake runs or after it ends.
            lastHash = h;
            changedAt = -1f;
            w.StartCoroutine(Bake(w));
        }

        static int Hash(BlockWorld w, out Bounds b)
        {
            int h = 17;
            bool any = false;
            b = new Bounds();
            foreach (var inst in w.Blocks.Values)
            {
                // Only blocks that obstruct movement count: frame 1, with a live GameObject, a
                // colliding definition and an enabled collider.
                if (inst.Key.Frame != 1 || inst.Go == null || inst.Data.Def.Collides == false
                    || inst.Col == null || inst.Col.enabled == false)
                {
                    continue;
                }
                // Key, definition and state all feed the hash, so swapping a block or changing its
                // state triggers a rebake even when the bounds stay the same.
                h = h * 31 + inst.Key.GetHashCode();
                h = h * 31 + inst.Data.Def.Id;
                h = h * 31 + inst.Data.State;
                if (!any)
                {
                    b = inst.Col.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(inst.Col.bounds);
                }
            }
            // A result of 0 stands for nothing to bake, which Bake checks before building.
            return any ? h : 0;
        }

        static IEnumerator Bake(BlockWorld w)
        {
            // The finally block clears the flag on every exit, including the early yield break.
            building = true;
            try
            {
                // Blocks are hashed again because they may have changed since Tick decided to
                // bake; if none remain, the old surfaces are dropped.
                if (Hash(w, out var blocks) == 0)
                {
                    Clear();
                    Last = "no blocks on the ship";
                    yield break;
                }
                var sw = Stopwatch.StartNew();
                // The area pads the block bounds by 3 on each horizontal side, 2 below and 3
                // above. For example, blocks spanning 10 x 4 x 8 give an area of 16 x 9 x 14.
                var area = new Bounds(blocks.center, blocks.size + new Vector3(6f, 0f, 6f));
                area.SetMinMax(area.min - Vector3.up * 2f, area.max + Vector3.up * 3f);
                var sources = new List<NavMeshBuildSource>();
                NavMeshBuilder.CollectSources(
                    area, Mask, NavMeshCollectGeometry.PhysicsColliders, 0,
                    new List<NavMeshBuildMarkup>(), sources);
                // keep only solid colliders that are not part of a player, an
                // enemy or an item, and skip meshes that cannot be read
                sources.RemoveAll(s =>
                {
                    // A source survives only if it is a non-trigger collider that is not under a
                    // player, enemy or grabbable item, and, if it is a mesh, the mesh is readable.
                    // Every other source returns true and is removed.
                    if (s.component is Collider col && !col.isTrigger
                        && !col.GetComponentInParent<PlayerControllerB>()
                        && !col.GetComponentInParent<EnemyAI>()
                        && !col.GetComponentInParent<GrabbableObject>())
                    {
                        return s.shape == NavMeshBuildSourceShape.Mesh && s.sourceObject is Mesh m && !m.isReadable;
                    }
                    return true;
                });
                // NavMeshBuildSource is a struct, so each entry is copied, changed and written
                // back. Tagging every source with Area lets queries tell the ship surface from the
                // game's.
                for (int i = 0; i < sources.Count; i++)
                {
                    var s = sources[i];
                    s.area = Area;
                    sources[i] = s;
                }
                var made = new List<NavMeshData>();
                for (int t = 0; t < NavMesh.GetSettingsCount(); t++)
                {
                    var st = NavMesh.GetSettingsByIndex(t);
                    // Climb is raised to at least 0.75 x Plugin.S, capped at 95% of agent height.
                    // For example, with Plugin.S of 1 and height 2, climb becomes at least 0.75.
                    st.agentClimb = Mathf.Max(st.agentClimb, Mathf.Min(0.75f * Plugin.S, st.agentHeight * 0.95f));
                    foreach (var issue in st.ValidationReport(area))
                    {
                        Plugin.Log.LogWarning($"[shipnav] {issue}");
                    }
                    var data = new NavMeshData(st.agentTypeID);
                    // The async build is polled once per frame instead of blocking the main
                    // thread.
                    var op = NavMeshBuilder.UpdateNavMeshDataAsync(data, st, sources, area);
                    while (!op.isDone)
                    {
                        yield return null;
                    }
                    made.Add(data);
                }
                // swap in place: drop old links/meshes only after the new ones
                // are in, so an agent never samples an empty surface
                var oldInst = instances.ToList();
                var oldLinks = links.ToList();
                instances.Clear();
                links.Clear();
                foreach (var md in made)
                {
                    instances.Add(NavMesh.AddNavMeshData(md));
                }
                Obstacles(w, true);
                int n = Link(area, blocks);
                foreach (var x in oldLinks)
                {
                    x.Remove();
                }
                foreach (var x in oldInst)
                {
                    x.Remove();
                }
                // Enemies inside the area whose agent is off every mesh are moved onto the new
                // surface.
                Reseat(area);
                Baked = area;
                Last = $"baked {sources.Count} colliders over {area.size.x:F0}x{area.size.z:F0} m, {n} links, {made.Count} agent types, {sw.ElapsedMilliseconds} ms";
                Plugin.Log.LogInfo($"[shipnav] {Last}");
            }
            finally
            {
                building = false;
            }
        }

        /// <summary>
        /// Links our surface to the game's mesh wherever the two meet, per
        /// agent type. Returns count.
        /// </summary>
        static int Link(Bounds area, Bounds blocks)
        {
            int n = 0;
            for (int t = 0; t < NavMesh.GetSettingsCount(); t++)
            {
                var st = NavMesh.GetSettingsByIndex(t);
                int type = st.agentTypeID;
                var on = new NavMeshQueryFilter { agentTypeID = type, areaMask = 1 << Area };
                var off = new NavMeshQueryFilter { agentTypeID = type, areaMask = ~(1 << Area) };
                // Columns start 0.5 inside the area edges and step by LinkStep. For example, an
                // area 16 wide gets columns at offsets 0.5, 2.0 … 15.5, which is 11 columns.
                for (float x = area.min.x + 0.5f; x <= area.max.x - 0.5f; x += LinkStep)
                {
                    for (float z = area.min.z + 0.5f; z <= area.max.z - 0.5f; z += LinkStep)
                    {
                        // climb the column downward from above the top: every
                        // surface found is checked for a join
                        float y = area.max.y;
                        while (y > area.min.y)
                        {
                            // A ship point is found by sampling within 0.6 of the current height,
                            // falling back to a downward scan; if neither finds one, the column
                            // has no more ship surfaces.
                            if (!NavMesh.SamplePosition(new Vector3(x, y, z), out var hi, 0.6f, on)
                                && !RayDown(new Vector3(x, y, z), area.min.y, on, out hi))
                            {
                                break;
                            }
                            // A join needs a point on any non-ship area within 0.35 of the ship
                            // point and less than 0.3 from it in height.
                            if (NavMesh.SamplePosition(hi.position, out var lo, 0.35f, off)
                                && Mathf.Abs(lo.position.y - hi.position.y) < 0.3f)
                            {
                                // Zero width makes a point-to-point link; the negative
                                // costModifier leaves the crossing cost to area 0, and the link
                                // can be walked both ways.
                                links.Add(NavMesh.AddLink(new NavMeshLinkData
                                {
                                    startPosition = hi.position,
                                    endPosition = lo.position,
                                    width = 0f,
                                    costModifier = -1f,
                                    bidirectional = true,
                                    area = 0,
                                    agentTypeID = type
                                }));
                                n++;
                            }
                            // Restarting 1.2 below the hit lets one column find stacked surfaces.
                            // Every hit lies within 0.6 of a point at or below y, so y drops by at
                            // least 0.6 each pass and the loop ends.
                            y = hi.position.y - 1.2f;
                        }
                    }
                }
            }
            return n;
        }

        static bool RayDown(Vector3 from, float minY, NavMeshQueryFilter f, out NavMeshHit hit)
        {
            // Samples 1 apart with radius 0.6 overlap, so no height in the column is skipped.
            for (var p = from; p.y > minY; p += Vector3.down * 1f)
            {
                if (NavMesh.SamplePosition(p, out hit, 0.6f, f))
                {
                    return true;
                }
            }
            hit = default;
            return false;
        }

        static void Reseat(Bounds area)
        {
            var lm = RoundManager.Instance;
            if (lm == null)
            {
                return;
            }
            foreach (var e in lm.SpawnedEnemies)
            {
                // Only enabled agents that are off the mesh and inside the area are moved, to the
                // nearest point within 3 on any area (mask -1).
                if (e == null || e.agent == null || !e.agent.enabled || e.agent.isOnNavMesh
                    || !area.Contains(e.transform.position)
                    || !NavMesh.SamplePosition(e.transform.position, out var hit, 3f, -1))
                {
                    continue;
                }
                e.agent.Warp(hit.position);
            }
        }

        /// <summary>Shapes the obstacles of the ship's cube blocks: a low box
        /// while the ship surface is baked, a full cube otherwise.</summary>
        static void Obstacles(BlockWorld w, bool low)
        {
            if (w == null)
            {
                return;
            }
            foreach (var inst in w.Blocks.Values)
            {
                if (inst.Key.Frame != 1 || inst.Obstacle == null
                    || inst.Data.Def.Shape != Shape.Cube)
                {
                    continue;
                }
                // The low box spans local heights -0.75 to -0.1 (centre -0.425, height 0.65),
                // leaving the top of the block clear; the full shape is a 1.02 cube centred on the
                // block.
                inst.Obstacle.center = low ? new Vector3(0, -0.425f, 0) : Vector3.zero;
                inst.Obstacle.size = low
                    ? new Vector3(1.02f, 0.65f, 1.02f)
                    : Vector3.one * 1.02f;
            }
        }

        public static void Clear()
        {
            // Obstacles go back to full cubes, the shape used whenever no ship mesh is baked.
            Obstacles(BlockWorld.Instance, false);
            foreach (var l in links)
                l.Remove();
            foreach (var i in instances)
                i.Remove();
            links.Clear();
            instances.Clear();
            Baked = default;
        }

        /// <summary>Per agent type, what the baked meshes say about this spot.
        /// Two columns: ours (our area only) and the game's (everything but
        /// our bit).</summary>
        public static string Probe(Vector3 q)
        {
            var sb = new System.Text.StringBuilder();
            for (int t = 0; t < NavMesh.GetSettingsCount(); t++)
            {
                var s = NavMesh.GetSettingsByIndex(t);
                sb.Append($"agent {s.agentTypeID} r={s.agentRadius:F2} h={s.agentHeight:F2} climb={s.agentClimb:F2} slope={s.agentSlope:F0}: ");
                // The game column uses every area bit except ours, the same split Link uses to
                // tell the two meshes apart.
                foreach (var (col, mask) in new[] { ("ours", 1 << Area), ("game", ~(1 << Area)) })
                {
                    var f = new NavMeshQueryFilter { agentTypeID = s.agentTypeID, areaMask = mask };
                    sb.Append(NavMesh.SamplePosition(q, out var h, 3f, f)
                        ? $"{col} {h.position.x:F2},{h.position.y:F2},{h.position.z:F2} area={h.mask} "
                        : $"{col} none ");
                }
                sb.Append("| ");
            }
            return sb.ToString();
        }

        public static string Describe()
        {
            return $"off={Off} instances={instances.Count} links={links.Count} last: {Last}";
        }

        /// <summary>
        /// Status text shown by Describe, set by Bake and by Tick when it clears.
        /// </summary>
        public static string Last = "none";
    }
}
