/*
 * Keeps enemy navigation working around blocks placed on the ship, and carries mobs with the ship
 * between moons. ShipNav bakes its own navmesh over the ship's colliding blocks once the ship has
 * landed. It waits until the block layout has stopped changing, then swaps the new mesh in before
 * removing the old one. It joins that mesh to the stock mesh with links and warps stranded enemies
 * back onto a mesh. ShipPassengers records the mobs aboard when the ship leaves and pins them to
 * the elevator transform every frame. It hides them while the round's scene objects unload, then
 * hands them back with AI and agent restored after landing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// <summary>
    /// The two things the stock bake got from being run once at landing and never again.
    /// </summary>
    public static class ShipNav
    {
        /// <summary>
        /// Runtime handles this class owns: Clear and each rebake remove them, so nothing else
        /// should remove or add to them.
        /// </summary>
        private static readonly List<NavMeshDataInstance> instances = new();
        private static readonly List<NavMeshLinkInstance> links = new();

        /// <summary>
        /// Time a new block hash was first seen; -1 means no change is waiting.
        /// </summary>
        private static float changedAt = -1f;

        /// <summary>
        /// Status text for Describe, overwritten by every clear and bake.
        /// </summary>
        public static string Last = "none";

        /// <summary>
        /// Navmesh area index stamped on every baked source; queries use 1 &lt;&lt; Area to tell
        /// this mesh apart from the stock one.
        /// </summary>
        public const int Area = 29;
        /// <summary>
        /// Horizontal padding in metres on each side of the blocks' bounds; Reseat also uses it as
        /// its sample radius.
        /// </summary>
        private const float Margin = 3f;

        /// <summary>
        /// Spacing of the grid of columns that Link probes for joins.
        /// </summary>
        private const float LinkStep = 1.5f;

        /// <summary>
        /// Region covered by the current bake, reset to default by Clear.
        /// </summary>
        public static Bounds Baked;
        /// <summary>
        /// Layers passed to CollectSources; colliders on other layers never reach the bake.
        /// </summary>
        private static int Mask =>
            (1 << BlockWorld.SolidLayer) | 1 | (1 << 8) | (1 << 25) | (1 << 11) | (1 << 28);
        /// <summary>
        /// While set, Tick treats the ship as not landed and clears everything.
        /// </summary>
        public static bool Off;

        public static void Tick(BlockWorld w)
        {
            // At most one look every half second, and never while a bake coroutine is still
            // running.
            if (Time.time < nextLook || building) return;
            nextLook = Time.time + 0.5f;
            var sr = StartOfRound.Instance;
            // Off the ground, or switched off, nothing is kept. Zeroing lastHash makes the next
            // landing bake again even if the blocks are unchanged.
            if (sr == null || sr.inShipPhase || !sr.shipHasLanded || sr.shipIsLeaving || Off)
            {
                if (instances.Count > 0 || links.Count > 0) { Clear(); Last = "cleared (not landed)"; }
                lastHash = 0;
                changedAt = -1f;
                return;
            }
            // A new hash must stay the same for a full second before a bake starts. For example, a
            // change first seen at t=10 is recorded; at 10.5 it is still waiting; at 11.0 it
            // bakes.
            var h = Hash(w, out _);
            if (h == lastHash) { changedAt = -1; return; }
            if (h != pendingHash) { pendingHash = h; changedAt = Time.time; return; }
            if (Time.time - changedAt < 1f) return;
            // Recorded before the bake so later ticks compare against the layout being baked.
            lastHash = h;
            changedAt = -1f;
            w.StartCoroutine(Bake(w));
        }

        static int lastHash, pendingHash;
        static float nextLook;
        static bool building;

        /// <summary>
        /// Combines key, block id and state of each counted block with the usual 17/31 scheme,
        /// wrapping on overflow. It also returns the union of their bounds; 0 and empty bounds mean
        /// no block counted.
        /// </summary>
        private static int Hash(BlockWorld w, out Bounds b)
        {
            int h = 17;
            bool any = false;
            b = default;
            foreach (var bi in w.Blocks.Values)
            {
                // Ladders always count. Other blocks count only on frame 1 with a live GameObject,
                // a colliding definition and an enabled collider.
                if (!MoonNav.IsLadder(bi, 1) &&
                    (bi.Key.Frame != 1 || bi.Go == null ||
                     !bi.Data.Def.Collides || bi.Col == null || !bi.Col.enabled))
                    continue;
                h = h * 31 + bi.Key.GetHashCode();
                h = h * 31 + bi.Data.Def.Id;
                h = h * 31 + bi.Data.State;
                var bb = MoonNav.BoundsOf(bi);
                if (!any) { b = bb; any = true; }
                else b.Encapsulate(bb);
            }

            return any ? h : 0;
        }

        private static System.Collections.IEnumerator Bake(BlockWorld w)
        {
            building = true;
            try
            {
                // Hashed again because blocks may have changed between Tick and this frame; the
                // bounds come from this fresh pass.
                if (Hash(w, out var blocks) == 0)
                {
                    Clear();
                    Last = "no blocks on the ship";
                    yield break;
                }
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Grows the box by Margin on each horizontal side, then 2 m down and 3 m up.
                // Blocks 4x2x4 m give a 10x7x10 m bake area.
                var area = new Bounds(blocks.center, blocks.size + new Vector3(Margin * 2, 0, Margin * 2));
                area.SetMinMax(
                    area.min - Vector3.up * 2f,
                    area.max + Vector3.up * 3f);
                var sources = new List<NavMeshBuildSource>();
                NavMeshBuilder.CollectSources(area, Mask, NavMeshCollectGeometry.PhysicsColliders, 0,
                    new List<NavMeshBuildMarkup>(), sources);
                // Drops triggers, players, enemies and grabbable items, which move and would cut
                // holes in the floor. Meshes the builder cannot read are dropped too.
                sources.RemoveAll(s =>
                {
                    if (s.component is not Collider c || c.isTrigger) return true;
                    if (c.GetComponentInParent<PlayerControllerB>() != null) return true;
                    if (c.GetComponentInParent<EnemyAI>() != null) return true;
                    if (c.GetComponentInParent<GrabbableObject>() != null) return true;
                    return s.shape == NavMeshBuildSourceShape.Mesh && s.sourceObject is Mesh m && !m.isReadable;
                });
                // NavMeshBuildSource is a struct, so the changed copy has to be written back into
                // the list.
                for (int i = 0; i < sources.Count; i++)
                {
                    var s = sources[i];
                    s.area = Area;
                    sources[i] = s;
                }
                var made = new List<NavMeshData>();
                // One bake per registered agent type, each into its own NavMeshData.
                for (int t = 0; t < NavMesh.GetSettingsCount(); t++)
                {
                    var s = NavMesh.GetSettingsByIndex(t);
                    // Climb is raised to 0.75 * Plugin.S but never above 95% of agent height, and
                    // never lowered. With Plugin.S = 1, height 2 and climb 0.4, climb becomes
                    // min(0.75, 1.9) = 0.75.
                    s.agentClimb = Mathf.Max(s.agentClimb, Mathf.Min(0.75f * Plugin.S, s.agentHeight * 0.95f));
                    s.minRegionArea = 0.2f;
                    foreach (var p in s.ValidationReport(area)) Plugin.Log.LogWarning("[shipnav] " + p);
                    var data = new NavMeshData(s.agentTypeID);
                    // The bake runs asynchronously; the coroutine yields a frame at a time until
                    // it finishes.
                    var op = NavMeshBuilder.UpdateNavMeshDataAsync(data, s, sources, area);
                    while (!op.isDone) yield return null;
                    made.Add(data);
                }

                // Old handles are snapshotted and the lists emptied so new links append to fresh
                // lists, while the old mesh keeps agents standing until the swap.
                var insts = instances.ToList();
                var lks = links.ToList();
                instances.Clear();
                links.Clear();
                foreach (var d in made) instances.Add(NavMesh.AddNavMeshData(d));
                // Lowers block obstacles to their bottom slab while this mesh is live; Clear
                // restores the full box.
                Obstacles(w, true);
                int n = Link(area, blocks);
                // Step and ladder links for ship blocks inside the area go into the same list;
                // their counts add to n for the status line.
                n += MoonNav.StepLinks(bi => bi.Key.Frame == 1 && area.Intersects(bi.Col.bounds), links);
                n += MoonNav.LadderLinks(
                    bi => bi.Key.Frame == 1 && area.Intersects(MoonNav.BoundsOf(bi)), links);
                // Not until the replacements exist: the old data and links go only after the new ones are in.
                foreach (var l in lks) l.Remove();
                foreach (var i in insts) i.Remove();
                // Run after the new data is in, so stranded enemies can find it.
                Reseat(area);
                Baked = area;
                Last = $"baked {sources.Count} colliders over {area.size.x:F0}x{area.size.z:F0} m, {n} links, {made.Count} agent types, {sw.ElapsedMilliseconds} ms";
                Plugin.Log.LogInfo("[shipnav] " + Last);
            }
            finally { building = false; }
        }

        /// <summary>Jumps between the separate navmeshes: from a point on ours to the stock mesh
        /// right beside it, in both directions.</summary>
        private static int Link(Bounds area, Bounds blocks)
        {
            // For each agent type, probes a grid of columns inset 0.5 m and spaced LinkStep apart.
            // A 10 m wide area gives x offsets 0, 1.5, …, 9, so 7x7 = 49 columns.
            int n = 0;
            for (int s = 0; s < NavMesh.GetSettingsCount(); s++)
            {
                var cfg = NavMesh.GetSettingsByIndex(s);
                int id = cfg.agentTypeID;
                var ours = new NavMeshQueryFilter { agentTypeID = id, areaMask = 1 << Area };
                // The stock filter excludes our area and area 28, so joins only land on other
                // meshes.
                var stock = new NavMeshQueryFilter { agentTypeID = id, areaMask = ~((1 << Area) | (1 << 28)) };
                for (float x = area.min.x + 0.5f; x <= area.max.x - 0.5f; x += LinkStep)
                for (float z = area.min.z + 0.5f; z <= area.max.z - 0.5f; z += LinkStep)
                {
                    // Every level under the column, one floor at a time.
                    float y = area.max.y;
                    // Walks down the column: first a sample near the current height, then RayDown.
                    // The loop stops once no more of our mesh lies below.
                    while (y > area.min.y)
                    {
                        if (!NavMesh.SamplePosition(new Vector3(x, y, z), out var hit, 0.6f, ours) &&
                            !RayDown(new Vector3(x, y, z), area.min.y, ours, out hit)) break;
                        // A join is made only where the stock mesh lies within 0.35 m and at
                        // almost the same height (under 0.3 m apart).
                        if (NavMesh.SamplePosition(hit.position, out var floor, 0.35f, stock) &&
                            Mathf.Abs(floor.position.y - hit.position.y) < 0.3f)
                        {
                            // Width 0 makes a point link. A negative cost modifier leaves the
                            // area's own cost in force. Bidirectional lets agents cross both ways.
                            links.Add(MoonNav.AddLinkDbg("ship-link", new NavMeshLinkData
                            {
                                startPosition = hit.position,
                                endPosition = floor.position,
                                width = 0,
                                costModifier = -1,
                                bidirectional = true,
                                area = 0,
                                agentTypeID = id,
                            }));
                            n++;
                        }
                        // The next search starts 1.2 m under this floor, so the same surface is
                        // not found twice.
                        y = hit.position.y - 1.2f;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Samples in 1 m steps down to minY; fails with a default hit if nothing is within 0.6 m
        /// of any step.
        /// </summary>
        static bool RayDown(Vector3 from, float minY, NavMeshQueryFilter f, out NavMeshHit hit)
        {
            for (var p = from; p.y > minY; p += Vector3.down)
                if (NavMesh.SamplePosition(p, out hit, 0.6f, f)) return true;
            hit = default;
            return false;
        }

        /// <summary>Every enemy inside the baked area whose agent is off any navmesh is warped back onto one.</summary>
        private static void Reseat(Bounds area)
        {
            // Only enabled agents that are off every navmesh and stand inside the area are moved.
            // An enemy with no mesh within Margin stays where it is.
            var e = RoundManager.Instance;
            if (e == null) return;
            foreach (var en in e.SpawnedEnemies)
            {
                if (en == null || en.agent == null || !en.agent.enabled ||
                    en.agent.isOnNavMesh || !area.Contains(en.transform.position)) continue;
                if (NavMesh.SamplePosition(en.transform.position, out var hit, Margin, NavMesh.AllAreas))
                    en.agent.Warp(hit.position);
            }
        }

        /// <summary>
        /// low shrinks each full block obstacle to a 0.65 m box spanning local y -0.75 to -0.1.
        /// Otherwise it restores a 1.02 m cube centred on the block.
        /// </summary>
        static void Obstacles(BlockWorld w, bool low)
        {
            if (w == null) return;
            foreach (var bi in w.Blocks.Values)
                if (bi.Key.Frame == 1 && bi.Obstacle != null && bi.Data.Def.Shape == BlockShape.Block)
                {
                    bi.Obstacle.center = low ? new Vector3(0, -0.425f, 0) : Vector3.zero;
                    bi.Obstacle.size = low ? new Vector3(1.02f, 0.65f, 1.02f) : Vector3.one * 1.02f;
                }
        }

        /// <summary>
        /// Undoes Bake: obstacles back to full size, then every link and data instance removed and
        /// the handles dropped.
        /// </summary>
        public static void Clear()
        {
            Obstacles(BlockWorld.Instance, false);
            foreach (var l in links) l.Remove();
            foreach (var i in instances) i.Remove();
            links.Clear();
            instances.Clear();
            Baked = default;
        }

        /// <summary>Every settings id agents of this type roam on; not a single guessed index.</summary>
        public static string Probe(Vector3 q)
        {
            // For each agent type, samples within 3 m once on our area and once on every other
            // area, including 28. The result is one text line per type.
            var s = new StringBuilder();
            for (int t = 0; t < NavMesh.GetSettingsCount(); t++)
            {
                var cfg = NavMesh.GetSettingsByIndex(t);
                s.Append($"agent {cfg.agentTypeID} r={cfg.agentRadius:F2} h={cfg.agentHeight:F2} climb={cfg.agentClimb:F2} slope={cfg.agentSlope:F0}: ");
                foreach (var (tag, mask) in new[] { ("ours", 1 << Area), ("game", ~(1 << Area)) })
                {
                    var f = new NavMeshQueryFilter { agentTypeID = cfg.agentTypeID, areaMask = mask };
                    var got = NavMesh.SamplePosition(q, out var h, 3f, f);
                    s.Append(got ? $"{tag} {h.position.x:F2},{h.position.y:F2},{h.position.z:F2} area={h.mask} " : $"{tag} none ");
                }
                s.Append("| ");
            }
            return s.ToString();
        }

        /// <summary>
        /// One-line state summary: switch, live handle counts and the last status.
        /// </summary>
        public static string Describe()
            => $"off={Off} instances={instances.Count} links={links.Count} last: {Last}";
    }

    /// <summary>
    /// Carries mobs along with the hull while the ship flies, and puts them back once it has landed.
    /// </summary>
    [HarmonyPatch]
    public static class ShipPassengers
    {
        public static bool Enabled = true;

        /// <summary>
        /// Only mobs ShipMobs.Keeps accepts. They ride if inside the ship, or if they are a perched
        /// parrot whose owner is in the ship room.
        /// </summary>
        static bool Rides(EnemyAI e)
        {
            if (!ShipMobs.Keeps(e)) return false;
            if (BlockWorld.InShip(e.transform.position)) return true;
            return e is ParrotAI p && p.Perched && p.OwnerPlayer != null && p.OwnerPlayer.isInHangarShipRoom;
        }

        public static int Count => riders.Count;
        public static bool IsRiding(EnemyAI e) => riders.Exists(r => r.E == e);
        public static string Describe() => $"riding={riders.Count} "
            + string.Join(",", riders.Where(r => r.E != null).Select(r => r.E.enemyType.enemyName + "@" + r.E.transform.position.ToString("F1")));

        static float nextBoard;

        /// <summary>
        /// Picks up qualifying mobs not already riding; Ride calls it at most once a second while
        /// in orbit.
        /// </summary>
        static void BoardMissing()
        {
            if (!Enabled) return;
            foreach (var e in ShipMobs.AllMobs())
                if (Rides(e) && !riders.Exists(r => r.E == e)) Aboard(e);
        }

        /// <summary>
        /// Stores pose relative to the elevator transform so it can be replayed as the ship moves;
        /// a mob already riding is ignored.
        /// </summary>
        public static void Aboard(EnemyAI e)
        {
            if (!Enabled || e == null || riders.Any(r => r.E == e)) return;
            var t = StartOfRound.Instance.elevatorTransform;
            riders.Add(new Rider
            {
                E = e,
                Local = t.InverseTransformPoint(e.transform.position),
                Rot = Quaternion.Inverse(t.rotation) * e.transform.rotation,
            });
        }

        /// <summary>
        /// Drops all riders and pending hidden objects without re-enabling anything.
        /// </summary>
        public static void ResetSession()
        {
            riders.Clear();
            hidden.Clear();
        }

        private static readonly List<Rider> riders = new();
        private static readonly List<GameObject> hidden = new();

        /// <summary>
        /// Runs before the ship leaves: the rider list is rebuilt from scratch from every mob that
        /// qualifies at that moment.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
        [HarmonyPrefix]
        static void Board()
        {
            if (!Enabled) return;
            var t = StartOfRound.Instance.elevatorTransform;
            riders.Clear();
            foreach (var e in ShipMobs.AllMobs())
            {
                if (!Rides(e)) continue;
                riders.Add(new Rider
                {
                    E = e,
                    Local = t.InverseTransformPoint(e.transform.position),
                    Rot = Quaternion.Inverse(t.rotation) * e.transform.rotation,
                });
            }
            if (riders.Count > 0) Plugin.Log.LogInfo($"[pets] {riders.Count} ride with the ship: {Describe()}");
        }

        /// <summary>
        /// The round's end unloads the scene objects. On the host, tamed pets that are not riding are
        /// reported as left behind; riders are hidden for the unload and shown again afterwards.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.UnloadSceneObjectsEarly))]
        [HarmonyPrefix]
        static void Keep()
        {
            // The left-behind report runs on the host even when carrying is disabled. A pet counts
            // as left behind if it is tamed, alive and not a rider.
            hidden.Clear();
            Plugin.Log.LogInfo($"[pets] the round's end: {Describe()}");
            if (BlockNet.IsServer)
                foreach (var pet in ShipMobs.AllMobs().OfType<PetAI>())
                    if (pet != null && pet.Tamed && !pet.isEnemyDead && !riders.Exists(r => r.E == pet))
                        PetDeaths.ServerLeftBehind(pet);
            if (!Enabled) return;
            foreach (var r in riders)
                if (r.E != null && r.E.gameObject.activeSelf)
                {
                    // Riders already inactive are not touched, so only what this prefix hid is
                    // shown again.
                    r.E.gameObject.SetActive(false);
                    hidden.Add(r.E.gameObject);
                }
        }

        /// <summary>
        /// As a finalizer this runs even if the unload throws, so hidden riders are always
        /// reactivated. The host then re-registers any rider missing from SpawnedEnemies.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.UnloadSceneObjectsEarly))]
        [HarmonyFinalizer]
        static void Kept()
        {
            foreach (var o in hidden) if (o != null) o.SetActive(true);
            if (hidden.Count > 0) Plugin.Log.LogInfo($"[pets] {hidden.Count} kept through the round's end");
            hidden.Clear();
            if (RoundManager.Instance != null && BlockNet.IsServer)
                foreach (var r in riders)
                    if (r.E != null && !RoundManager.Instance.SpawnedEnemies.Contains(r.E))
                        RoundManager.Instance.SpawnedEnemies.Add(r.E);
        }

        /// <summary>
        /// Pose of one carried mob relative to the elevator transform at boarding.
        /// </summary>
        private class Rider
        {
            public EnemyAI E;
            public Vector3 Local;
            public Quaternion Rot;
        }

        /// <summary>
        /// Runs only for the local player's LateUpdate, so it acts once per frame on each client.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        [HarmonyPostfix]
        static void Ride(PlayerControllerB __instance)
        {
            if (__instance != GameNetworkManager.Instance?.localPlayerController) return;
            var sr = StartOfRound.Instance;
            if (sr == null) return;
            if (sr.inShipPhase && !sr.shipIsLeaving && Time.time >= nextBoard)
            {
                nextBoard = Time.time + 1f;
                BoardMissing();
            }
            if (riders.Count == 0) return;
            // Dead or destroyed mobs leave the list before any of them is moved.
            riders.RemoveAll(r => r.E == null || r.E.isEnemyDead);
            // Landed and not leaving: everyone is handed back and carrying stops.
            if (sr.shipHasLanded && !sr.inShipPhase && !sr.shipIsLeaving) { Release(); return; }
            var t = sr.elevatorTransform;
            foreach (var r in riders)
            {
                // AI and agent are switched off while carried, so neither moves the mob against
                // the pinned pose.
                if (r.E.enabled)
                {
                    r.E.enabled = false;
                    if (r.E.agent != null) r.E.agent.enabled = false;
                }
                r.E.isInsidePlayerShip = true;
                if (r.E.thisNetworkObject == null) r.E.thisNetworkObject = r.E.NetworkObject;
                // A perched parrot follows its owner's shoulder rather than the hull.
                if (r.E is ParrotAI p && p.Perched) p.OnShoulder();
                else
                {
                    // Inverse of Aboard: world pose is elevator × stored local pose, and
                    // serverPosition follows it.
                    r.E.transform.SetPositionAndRotation(t.TransformPoint(r.Local), t.rotation * r.Rot);
                    r.E.serverPosition = r.E.transform.position;
                }
            }
        }

        /// <summary>
        /// Hands them back with their own AI re-enabled and, where the owner can, their agent warped
        /// onto the nearest navmesh.
        /// </summary>
        private static void Release()
        {
            // Counts released mobs for the log; null entries are skipped and not counted.
            int n = 0;
            foreach (var r in riders)
            {
                var e = r.E;
                if (e == null) continue;
                e.enabled = true;
                e.serverPosition = e.transform.position;
                // Refreshes AI nodes for the level just landed on; a failure leaves the old nodes.
                try { e.allAINodes = GameObject.FindGameObjectsWithTag(e.isOutside ? "OutsideAINode" : "AINode"); }
                catch { }
                // A perched parrot and a mob kept off the navmesh keep their agent parked.
                bool parked = e is ParrotAI q && q.Perched || e is MinecraftMobAI m && m.OffNavMesh;
                // Only the owner warps the agent, within 4 m of a navmesh. Otherwise the agent
                // stays as Ride left it.
                if (e.IsOwner && e.agent != null && !parked &&
                    NavMesh.SamplePosition(e.transform.position, out var hit, 4f, NavMesh.AllAreas))
                {
                    e.agent.enabled = true;
                    e.agent.Warp(hit.position);
                }
                if (BlockNet.IsServer && RoundManager.Instance != null && !RoundManager.Instance.SpawnedEnemies.Contains(e))
                    RoundManager.Instance.SpawnedEnemies.Add(e);
                n++;
            }
            // Emptying the list ends Ride's per-frame work until the next boarding.
            riders.Clear();
            if (n > 0) Plugin.Log.LogInfo($"[pets] {n} landed with the ship");
        }
    }
}
