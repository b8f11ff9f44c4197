// Stand-in for the engine's navigation (UnityEngine.AI) and the AI Navigation package (Unity.AI.Navigation): no navmesh, straight paths.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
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
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }
    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];
        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }
    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public string[] ValidationReport(Bounds buildBounds) => new string[0];
    }
    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
    }
    public struct NavMeshBuildMarkup
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool ignoreFromBuild { get; set; }
        public Transform root { get; set; }
    }
    public sealed class NavMeshData : Object
    {
        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
        public int agentTypeID { get; }
        internal List<NavMeshBuildSource> m_Sources = new List<NavMeshBuildSource>();
    }
    public struct NavMeshDataInstance
    {
        internal int m_Id;
        public bool valid => m_Id != 0 && NavMesh.s_Data.ContainsKey(m_Id);
        public void Remove() => NavMesh.s_Data.Remove(m_Id);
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
        public void Remove() => NavMesh.s_Links.Remove(m_Id);
    }

    // No navmesh: every point is on it and every path is a straight line.
    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly Dictionary<int, NavMeshData> s_Data = new Dictionary<int, NavMeshData>();
        internal static readonly Dictionary<int, NavMeshLinkData> s_Links = new Dictionary<int, NavMeshLinkData>();
        static int s_NextId;
        static NavMesh() { StandIn.OnReset += () => { s_Data.Clear(); s_Links.Clear(); }; }

        static int MaskBit(int areaMask) => areaMask == AllAreas || areaMask == 0 ? 1 : areaMask & -areaMask;
        /// <summary>
        /// Always true with the point itself as the hit, whatever maxDistance; Unity returns false
        /// when no navmesh is within maxDistance and otherwise moves the point onto it.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = MaskBit(areaMask), hit = true };
            return true;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        /// <summary>
        /// Always reports no hit at the target; Unity returns true and stops where the line leaves
        /// the navmesh.
        /// </summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, distance = Vector3.Distance(sourcePosition, targetPosition), mask = MaskBit(areaMask), hit = false };
            return false;
        }
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter) => Raycast(sourcePosition, targetPosition, out hit, filter.areaMask);
        /// <summary>
        /// Every path is complete with only its two end points; Unity can give a partial or invalid
        /// path, or false when none is found.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.m_Corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
        public static int GetSettingsCount() => 1;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings
        {
            agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f, minRegionArea = 2f, voxelSize = 0.1666667f
        };
        public static NavMeshDataInstance AddNavMeshData(NavMeshData data)
        {
            int id = ++s_NextId;
            s_Data[id] = data;
            return new NavMeshDataInstance { m_Id = id };
        }
        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            int id = ++s_NextId;
            s_Links[id] = link;
            return new NavMeshLinkInstance { m_Id = id };
        }
    }

    public static class NavMeshBuilder
    {
        // Sources from the enabled, non-trigger colliders of active objects inside the bounds, as the physics-collider collection does.
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            foreach (var c in StandIn.s_Colliders.ToArray())
            {
                if (!c.Queryable || c.isTrigger || (includedLayerMask & (1 << c.gameObject.layer)) == 0 || !includedWorldBounds.Intersects(c.bounds)) continue;
                int a = defaultArea; bool skip = false;
                foreach (var m in markups)
                {
                    if (m.root == null || !c.transform.IsChildOf(m.root)) continue;
                    if (m.overrideArea) a = m.area;
                    if (m.ignoreFromBuild) skip = true;
                }
                if (skip) continue;
                var s = new NavMeshBuildSource { area = a, component = c, transform = c.transform.localToWorldMatrix };
                switch (c)
                {
                    case BoxCollider b: s.shape = NavMeshBuildSourceShape.Box; s.size = b.size; s.transform = s.transform * Matrix4x4.Translate(b.center); break;
                    case MeshCollider mc: s.shape = NavMeshBuildSourceShape.Mesh; s.sourceObject = mc.sharedMesh; break;
                    default: s.shape = NavMeshBuildSourceShape.Box; s.size = c.bounds.size; s.transform = Matrix4x4.Translate(c.bounds.center); break;
                }
                results.Add(s);
            }
        }
        /// <summary>
        /// Only stores the sources and returns an operation that builds nothing; Unity bakes the
        /// navmesh asynchronously.
        /// </summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.m_Sources = sources.ToList();
            return new AsyncOperation();
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
    }

    public class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> s_Agents = new List<NavMeshAgent>();
        static NavMeshAgent() { StandIn.EngineTick += TickAll; }
        public NavMeshAgent() { s_Agents.Add(this); }

        [NonSerialized] NavMeshPath m_Path = new NavMeshPath();
        [NonSerialized] Vector3 m_Destination;
        [NonSerialized] bool m_HasPath;
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float baseOffset { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public Vector3 velocity { get; set; }
        /// <summary>
        /// Any enabled agent on an active object counts as on the navmesh, and pathPending is
        /// always false; in Unity an agent must sit on a navmesh, and pathPending is true while a
        /// path is computed.
        /// </summary>
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public bool pathPending => false;
        public bool hasPath => m_HasPath;
        public NavMeshPathStatus pathStatus => m_Path.status;
        public float remainingDistance => m_HasPath ? Vector3.Distance(transform.position, m_Destination) : (m_Path.status == NavMeshPathStatus.PathComplete ? 0f : float.PositiveInfinity);
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            m_Destination = target;
            m_HasPath = true;
            NavMesh.CalculatePath(transform.position, target, areaMask, m_Path);
            return true;
        }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, p);
        public void ResetPath() { m_HasPath = false; m_Path = new NavMeshPath(); velocity = Vector3.zero; }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; ResetPath(); return true; }
        /// <summary>
        /// Moves freely, where Unity's Move keeps the agent on the navmesh.
        /// </summary>
        public void Move(Vector3 offset) { transform.position += offset; }

        // Each frame an agent with a path walks straight toward its destination at its speed.
        void Tick(float dt)
        {
            // Agents go straight at full speed from the first frame, ignoring acceleration, unlike
            // Unity's, which follow path corners and speed up.
            if (!m_HasPath || dt <= 0f) { velocity = Vector3.zero; return; }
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
    /// <summary>
    /// Empty here, without BuildNavMesh or the other members of the package's class.
    /// </summary>
    public class NavMeshSurface : UnityEngine.MonoBehaviour { }
}
