// Stand-in for the engine's navigation (UnityEngine.AI) and the AI Navigation package (Unity.AI.Navigation): no navmesh, straight paths.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance = 0, LowQualityObstacleAvoidance = 1, MedQualityObstacleAvoidance = 2, GoodQualityObstacleAvoidance = 3, HighQualityObstacleAvoidance = 4 }
    public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }
    public enum OffMeshLinkType { LinkTypeManual = 0, LinkTypeDropDown = 1, LinkTypeJumpAcross = 2 }
    public enum NavMeshBuildSourceShape { Mesh = 0, Terrain = 1, Box = 2, Sphere = 3, Capsule = 4, ModifierBox = 5 }
    public enum NavMeshCollectGeometry { RenderMeshes = 0, PhysicsColliders = 1 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }
    public struct NavMeshQueryFilter
    {
        float[] m_Costs;
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
        public float GetAreaCost(int areaIndex) => m_Costs != null ? m_Costs[areaIndex] : 1f;
        public void SetAreaCost(int areaIndex, float cost) { if (m_Costs == null) { m_Costs = new float[32]; for (int i = 0; i < 32; i++) m_Costs[i] = 1f; } m_Costs[areaIndex] = cost; }
    }
    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];
        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public int GetCornersNonAlloc(Vector3[] results) { int n = Math.Min(results.Length, m_Corners.Length); Array.Copy(m_Corners, results, n); return n; }
        public void ClearCorners() { m_Corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }
    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float ledgeDropHeight { get; set; }
        public float maxJumpAcrossDistance { get; set; }
        public float minRegionArea { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; }
        public bool buildHeightMesh { get; set; }
        public uint maxJobWorkers { get; set; }
        public bool preserveTilesOutsideBounds { get; set; }
        public string[] ValidationReport(Bounds buildBounds) => new string[0];
    }
    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public bool generateLinks { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
    }
    public struct NavMeshBuildMarkup
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool overrideIgnore { get; set; }
        public bool ignoreFromBuild { get; set; }
        public bool overrideGenerateLinks { get; set; }
        public bool generateLinks { get; set; }
        public bool applyToChildren { get; set; }
        public Transform root { get; set; }
    }
    public sealed class NavMeshData : Object
    {
        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
        public int agentTypeID { get; }
        public Bounds sourceBounds { get; internal set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        internal List<NavMeshBuildSource> m_Sources = new List<NavMeshBuildSource>();
    }
    public struct NavMeshDataInstance
    {
        internal int m_Id;
        public bool valid => m_Id != 0 && NavMesh.s_Data.ContainsKey(m_Id);
        public Object owner { get; set; }
        public void Remove() => NavMesh.RemoveNavMeshData(this);
    }
    public struct NavMeshLinkData
    {
        public Vector3 startPosition { get; set; }
        public Vector3 endPosition { get; set; }
        public float costModifier { get; set; }
        public bool bidirectional { get; set; }
        public float width { get; set; }
        public int area { get; set; }
        public int agentTypeID { get; set; }
    }
    public struct NavMeshLinkInstance
    {
        internal int m_Id;
        public bool valid => m_Id != 0 && NavMesh.s_Links.ContainsKey(m_Id);
        public Object owner { get; set; }
        public void Remove() => NavMesh.RemoveLink(this);
    }
    public struct OffMeshLinkData
    {
        public bool valid { get; internal set; }
        public bool activated { get; internal set; }
        public OffMeshLinkType linkType { get; internal set; }
        public Vector3 startPos { get; internal set; }
        public Vector3 endPos { get; internal set; }
        public OffMeshLink offMeshLink => null;
    }
    public sealed class OffMeshLink : Behaviour
    {
        public Transform startTransform { get; set; }
        public Transform endTransform { get; set; }
        public bool activated { get; set; } = true;
        public bool biDirectional { get; set; } = true;
        public float costOverride { get; set; } = -1f;
        public int area { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly Dictionary<int, NavMeshData> s_Data = new Dictionary<int, NavMeshData>();
        internal static readonly Dictionary<int, NavMeshLinkData> s_Links = new Dictionary<int, NavMeshLinkData>();
        static int s_NextId;
        static readonly Dictionary<string, int> s_Areas = new Dictionary<string, int> { { "Walkable", 0 }, { "Not Walkable", 1 }, { "Jump", 2 } };
        static readonly float[] s_Costs = Enumerable.Repeat(1f, 32).ToArray();
        public static float avoidancePredictionTime { get; set; } = 2f;
        public static int pathfindingIterationsPerFrame { get; set; } = 100;
        public delegate void OnNavMeshPreUpdate();
        public static OnNavMeshPreUpdate onPreUpdate;
        static NavMesh() { StandIn.OnReset += () => { s_Data.Clear(); s_Links.Clear(); }; }

        static int MaskBit(int areaMask) => areaMask == AllAreas || areaMask == 0 ? 1 : areaMask & -areaMask;
        // No navmesh: every point is on it.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = MaskBit(areaMask), hit = true };
            return true;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.zero, distance = Vector3.Distance(sourcePosition, targetPosition), mask = MaskBit(areaMask), hit = false };
            return false;
        }
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter) => Raycast(sourcePosition, targetPosition, out hit, filter.areaMask);
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.forward, distance = 0f, mask = MaskBit(areaMask), hit = true };
            return true;
        }
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, NavMeshQueryFilter filter) => FindClosestEdge(sourcePosition, out hit, filter.areaMask);
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.m_Corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
        public static int GetSettingsCount() => 1;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => GetSettingsByID(0);
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings
        {
            agentTypeID = agentTypeID, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f, minRegionArea = 2f, voxelSize = 0.1666667f, tileSize = 256
        };
        public static NavMeshBuildSettings CreateSettings() => GetSettingsByID(0);
        public static string GetSettingsNameFromID(int agentTypeID) => "Humanoid";
        public static NavMeshDataInstance AddNavMeshData(NavMeshData data)
        {
            int id = ++s_NextId;
            s_Data[id] = data;
            return new NavMeshDataInstance { m_Id = id };
        }
        public static NavMeshDataInstance AddNavMeshData(NavMeshData data, Vector3 position, Quaternion rotation) { data.position = position; data.rotation = rotation; return AddNavMeshData(data); }
        public static void RemoveNavMeshData(NavMeshDataInstance handle) => s_Data.Remove(handle.m_Id);
        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            int id = ++s_NextId;
            s_Links[id] = link;
            return new NavMeshLinkInstance { m_Id = id };
        }
        public static NavMeshLinkInstance AddLink(NavMeshLinkData link, Vector3 position, Quaternion rotation)
        {
            link.startPosition = position + rotation * link.startPosition;
            link.endPosition = position + rotation * link.endPosition;
            return AddLink(link);
        }
        public static void RemoveLink(NavMeshLinkInstance handle) => s_Links.Remove(handle.m_Id);
        public static int GetAreaFromName(string areaName) => s_Areas.TryGetValue(areaName, out int a) ? a : -1;
        public static float GetAreaCost(int areaIndex) => s_Costs[areaIndex];
        public static void SetAreaCost(int areaIndex, float cost) => s_Costs[areaIndex] = cost;
        public static NavMeshTriangulation CalculateTriangulation() => new NavMeshTriangulation { vertices = new Vector3[0], indices = new int[0], areas = new int[0] };
        public static void RemoveAllNavMeshData() { s_Data.Clear(); s_Links.Clear(); }
    }
    public struct NavMeshTriangulation { public Vector3[] vertices; public int[] indices; public int[] areas; }

    public static class NavMeshBuilder
    {
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
            => Collect(c => includedWorldBounds.Intersects(c.bounds), includedLayerMask, defaultArea, markups, results);
        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
            => Collect(c => root == null || c.transform.IsChildOf(root), includedLayerMask, defaultArea, markups, results);
        // Sources from the enabled colliders of active objects, as the physics-collider collection does.
        static void Collect(Func<Collider, bool> where, int mask, int area, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            foreach (var c in StandIn.s_Colliders.ToArray())
            {
                if (!c.Queryable || c.isTrigger || (mask & (1 << c.gameObject.layer)) == 0 || !where(c)) continue;
                int a = area; bool skip = false;
                foreach (var m in markups)
                {
                    if (m.root == null || !(c.transform == m.root || (m.applyToChildren && c.transform.IsChildOf(m.root)))) continue;
                    if (m.overrideArea) a = m.area;
                    if (m.overrideIgnore && m.ignoreFromBuild) skip = true;
                }
                if (skip) continue;
                var s = new NavMeshBuildSource { area = a, component = c, transform = c.transform.localToWorldMatrix };
                switch (c)
                {
                    case BoxCollider b: s.shape = NavMeshBuildSourceShape.Box; s.size = b.size; s.transform = c.transform.localToWorldMatrix * Matrix4x4.Translate(b.center); break;
                    case SphereCollider sp: s.shape = NavMeshBuildSourceShape.Sphere; s.size = Vector3.one * sp.radius * 2f; break;
                    case CapsuleCollider cc: s.shape = NavMeshBuildSourceShape.Capsule; s.size = new Vector3(cc.radius * 2f, cc.height, cc.radius * 2f); break;
                    case MeshCollider mc: s.shape = NavMeshBuildSourceShape.Mesh; s.sourceObject = mc.sharedMesh; break;
                    default: s.shape = NavMeshBuildSourceShape.Box; s.size = c.bounds.size; s.transform = Matrix4x4.Translate(c.bounds.center); break;
                }
                results.Add(s);
            }
        }
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var d = new NavMeshData(buildSettings.agentTypeID) { position = position, rotation = rotation };
            UpdateNavMeshData(d, buildSettings, sources, localBounds);
            return d;
        }
        public static bool UpdateNavMeshData(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.m_Sources = sources.ToList();
            data.sourceBounds = localBounds;
            return true;
        }
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            UpdateNavMeshData(data, buildSettings, sources, localBounds);
            return new AsyncOperation();
        }
        public static void Cancel(NavMeshData data) { }
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 1f;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public float carvingMoveThreshold { get; set; } = 0.1f;
        public float carvingTimeToStationary { get; set; } = 0.5f;
        public Vector3 velocity { get; set; }
    }

    public class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> s_Agents = new List<NavMeshAgent>();
        static NavMeshAgent() { StandIn.EngineTick += TickAll; }
        public NavMeshAgent() { s_Agents.Add(this); }

        NavMeshPath m_Path = new NavMeshPath();
        [NonSerialized] Vector3 m_Destination;
        [NonSerialized] bool m_HasPath;
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public float baseOffset { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public bool isStopped { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity => m_HasPath && !isStopped ? (m_Destination - transform.position).normalized * speed : Vector3.zero;
        public Vector3 nextPosition { get => transform.position; set { if (updatePosition) transform.position = value; } }
        public Vector3 steeringTarget => m_HasPath ? m_Destination : transform.position;
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public bool isOnOffMeshLink => false;
        public bool isPathStale => false;
        public bool pathPending => false;
        public bool hasPath => m_HasPath;
        public NavMeshPathStatus pathStatus => m_Path.status;
        public OffMeshLinkData currentOffMeshLinkData => default;
        public OffMeshLinkData nextOffMeshLinkData => default;
        public NavMeshData navMeshOwner => null;
        public float remainingDistance => m_HasPath ? Vector3.Distance(transform.position, m_Destination) : (m_Path.status == NavMeshPathStatus.PathComplete ? 0f : float.PositiveInfinity);
        public Vector3 destination { get => m_HasPath ? m_Destination : transform.position; set => SetDestination(value); }
        public NavMeshPath path
        {
            get { var p = new NavMeshPath { status = m_Path.status }; p.m_Corners = m_HasPath ? new[] { transform.position, m_Destination } : new Vector3[0]; return p; }
            set => SetPath(value);
        }
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            m_Destination = target;
            m_HasPath = true;
            NavMesh.CalculatePath(transform.position, target, areaMask, m_Path);
            return true;
        }
        public bool SetPath(NavMeshPath p)
        {
            if (p == null || p.m_Corners.Length == 0) { ResetPath(); return false; }
            return SetDestination(p.m_Corners[p.m_Corners.Length - 1]);
        }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, p);
        public void ResetPath() { m_HasPath = false; m_Path.ClearCorners(); velocity = Vector3.zero; }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; ResetPath(); return true; }
        public void Move(Vector3 offset) { transform.position += offset; }
        public void Stop() => isStopped = true;
        public void Resume() => isStopped = false;
        public void CompleteOffMeshLink() { }
        public void ActivateCurrentOffMeshLink(bool activated) { }
        public bool FindClosestEdge(out NavMeshHit hit) => NavMesh.FindClosestEdge(transform.position, out hit, areaMask);
        public bool Raycast(Vector3 targetPosition, out NavMeshHit hit) => NavMesh.Raycast(transform.position, targetPosition, out hit, areaMask);
        public bool SamplePathPosition(int areaMask, float maxDistance, out NavMeshHit hit)
        {
            Vector3 p = m_HasPath ? Vector3.MoveTowards(transform.position, m_Destination, maxDistance) : transform.position;
            hit = new NavMeshHit { position = p, normal = Vector3.up, distance = Vector3.Distance(transform.position, p), mask = 1, hit = false };
            return false;
        }
        public void SetAreaCost(int areaIndex, float cost) { }
        public float GetAreaCost(int areaIndex) => NavMesh.GetAreaCost(areaIndex);

        // Each frame an agent with a path walks straight toward its destination at its speed.
        void Tick(float dt)
        {
            if (!m_HasPath || isStopped || dt <= 0f) { velocity = Vector3.zero; return; }
            Vector3 pos = transform.position;
            float dist = Vector3.Distance(pos, m_Destination);
            if (dist <= Mathf.Max(stoppingDistance, 0.001f))
            {
                velocity = Vector3.zero;
                if (dist <= 0.001f) { m_HasPath = false; }
                return;
            }
            float step = Mathf.Min(speed * dt, dist - stoppingDistance);
            Vector3 dir = (m_Destination - pos) / dist;
            velocity = dir * (step / dt);
            if (updatePosition) transform.position = pos + dir * step;
            if (updateRotation)
            {
                Vector3 flat = new Vector3(dir.x, 0f, dir.z);
                if (flat.sqrMagnitude > 1E-6f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
            }
        }
        static void TickAll()
        {
            s_Agents.RemoveAll(a => a.m_Destroyed);
            foreach (var a in s_Agents.ToArray())
                if (a.m_GameObject != null && a.isActiveAndEnabled) a.Tick(Time.deltaTime);
        }
    }
}

namespace Unity.AI.Navigation
{
    using UnityEngine;
    using UnityEngine.AI;

    public enum CollectObjects { All = 0, Volume = 1, Children = 2, MarkedWithModifier = 3 }
    public class NavMeshSurface : MonoBehaviour
    {
        NavMeshDataInstance m_Instance;
        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; }
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; } = new Vector3(0f, 2f, 0f);
        public LayerMask layerMask { get; set; } = -1;
        public NavMeshCollectGeometry useGeometry { get; set; }
        public int defaultArea { get; set; }
        public bool ignoreNavMeshAgent { get; set; } = true;
        public bool ignoreNavMeshObstacle { get; set; } = true;
        public NavMeshData navMeshData { get; set; }
        public void BuildNavMesh()
        {
            var sources = new List<NavMeshBuildSource>();
            NavMeshBuilder.CollectSources(collectObjects == CollectObjects.Children ? transform : null, layerMask, useGeometry, defaultArea, new List<NavMeshBuildMarkup>(), sources);
            navMeshData = NavMeshBuilder.BuildNavMeshData(NavMesh.GetSettingsByID(agentTypeID), sources, new Bounds(center, size), transform.position, transform.rotation);
            AddData();
        }
        public AsyncOperation UpdateNavMesh(NavMeshData data) { navMeshData = data; return new AsyncOperation(); }
        public void AddData() { RemoveData(); if (navMeshData != null) m_Instance = NavMesh.AddNavMeshData(navMeshData); }
        public void RemoveData() { m_Instance.Remove(); m_Instance = default; }
    }
    public class NavMeshLink : MonoBehaviour
    {
        NavMeshLinkInstance m_Instance;
        public int agentTypeID { get; set; }
        public Vector3 startPoint { get; set; }
        public Vector3 endPoint { get; set; }
        public float width { get; set; }
        public int costModifier { get; set; } = -1;
        public bool bidirectional { get; set; } = true;
        public bool autoUpdate { get; set; }
        public int area { get; set; }
        public void UpdateLink()
        {
            m_Instance.Remove();
            m_Instance = NavMesh.AddLink(new NavMeshLinkData { startPosition = startPoint, endPosition = endPoint, width = width, costModifier = costModifier, bidirectional = bidirectional, area = area, agentTypeID = agentTypeID }, transform.position, transform.rotation);
        }
    }
    public class NavMeshModifier : MonoBehaviour
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool ignoreFromBuild { get; set; }
    }
    public class NavMeshModifierVolume : MonoBehaviour
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        public int area { get; set; }
    }
}
