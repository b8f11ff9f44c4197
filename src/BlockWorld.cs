using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// <summary>
    /// Every placed block, by key, with the object that shows it. Frame 0 is the moon's world
    /// (a root at the origin that lives while a moon is loaded), frame 1 the ship (its blocks
    /// ride under the ship's transform). Changes arrive as Ops through Apply on every peer.
    /// </summary>
    public class BlockWorld : MonoBehaviour
    {
        public static BlockWorld Instance;
        /// <summary>Block edge in world units.</summary>
        public const float S = Plugin.S;
        /// <summary>Physics layer of block colliders (the game's "Room" layer: walked on and hit by rays).</summary>
        public const int SolidLayer = 8;
        /// <summary>Render layer of block and model objects.</summary>
        public const int Layer = 0;

        public readonly Dictionary<BlockKey, BlockInstance> Blocks = new Dictionary<BlockKey, BlockInstance>();
        Transform worldRoot;

        void Awake() { Instance = this; }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (worldRoot != null) Destroy(worldRoot.gameObject);
            // The session is over: no storage or sign outlives it.
            Chests.All.Clear();
            Signs.Reset();
        }

        void Update()
        {
            // In orbit there is no moon: its blocks go with it, on every peer alike.
            if (!WorldFrameAvailable && worldRoot != null) ClearFrame(0);
            float dt = Time.deltaTime;
            if (BlockNet.IsServer)
            {
                Redstone.ServerTick(dt);
                Gravity.ServerTick();
                Farming.ServerTick();
                // Fire burns the mobs standing in it once a second.
                fireClock += dt;
                Fire.ServerTick(fireClock >= 1f);
                if (fireClock >= 1f) fireClock = 0f;
                Saplings.ServerTick(dt);
                Amethyst.ServerTick(dt);
                Copper.ServerTick(this);
                Vines.ServerTick(this);
                Crafting.ServerTick(dt);
                Brewing.ServerTick(dt);
                PhantomAI.ServerTick();
                Composting.ServerRainTick();
                EnemyBlockBreaking.Tick(dt);
                Geodes.ServerOpenMet(cells => { var ops = new List<Op>(); foreach (var c in cells) ops.Add(Op.Remove(Ground.KeyOf(c))); BlockNet.ServerBroadcastOps(ops); });
                // Hoppers move an item every eight game ticks.
                hopperClock += dt;
                if (hopperClock >= 0.4f) { hopperClock = 0f; ItemTransport.ServerHopperTick(this); }
            }
            Jukebox.ClientTick(this);
            MoonNav.Tick(this);
            ShipNav.Tick(this);
        }
        float hopperClock, fireClock;

        /// <summary>True while a moon is loaded, so frame 0 has ground to stand on.</summary>
        public bool WorldFrameAvailable
        {
            get { var sor = StartOfRound.Instance; return sor != null && !sor.inShipPhase; }
        }

        public static bool InShip(Vector3 p)
        {
            var sor = StartOfRound.Instance;
            return sor != null && sor.shipInnerRoomBounds != null && sor.shipInnerRoomBounds.bounds.Contains(p);
        }

        public BlockInstance Get(BlockKey k) => Blocks.TryGetValue(k, out var b) ? b : null;
        public bool Has(BlockKey k) => Blocks.ContainsKey(k);
        public BlockDef DefAt(BlockKey k) => Blocks.TryGetValue(k, out var b) ? b.Data.Def : null;
        public bool IsSolidAt(BlockKey k) { var d = DefAt(k); return d != null && d.Solid; }

        /// <summary>The transform a frame's blocks hang under; the world root is made on demand.</summary>
        public Transform FrameRoot(int frame, bool create = true)
        {
            if (frame == 1) return StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            if (worldRoot == null && create)
                worldRoot = new GameObject("LMC_WorldBlocks").transform;
            return worldRoot;
        }

        public Quaternion FrameRotation(int frame)
        {
            var r = FrameRoot(frame, false);
            return r != null ? r.rotation : Quaternion.identity;
        }

        public Vector3 LocalCenter(BlockKey k) =>
            new Vector3(k.Pos.x + 0.5f, k.Pos.y + 0.5f + k.YOff / 1000f, k.Pos.z + 0.5f) * S;

        public Vector3 WorldCenter(BlockKey k)
        {
            var r = FrameRoot(k.Frame, false);
            return r != null ? r.TransformPoint(LocalCenter(k)) : LocalCenter(k);
        }

        public Vector3 ToFrameLocal(int frame, Vector3 world)
        {
            var r = FrameRoot(frame, false);
            return r != null ? r.InverseTransformPoint(world) : world;
        }

        public Vector3 FrameDirToWorld(int frame, Vector3 dir)
        {
            var r = FrameRoot(frame, false);
            return r != null ? r.TransformDirection(dir) : dir;
        }

        public Vector3 ToFrameLocalDir(int frame, Vector3 dir)
        {
            var r = FrameRoot(frame, false);
            return r != null ? r.InverseTransformDirection(dir) : dir;
        }

        /// <summary>Carries out one change; the same call on the host and on every client.</summary>
        public void Apply(Op op)
        {
            var old = Get(op.Key);
            switch (op.What)
            {
                case Op.Kind.Remove:
                    // Removing from an undug ground cell (or an ore showing in it) digs it out.
                    bool ground = Ground.IsUndugGround(op.Key);
                    if (old == null && !ground) return;
                    if (op.Fling)
                    {
                        var gone = old != null ? old.Data.Def : Ground.MaterialOf(op.Key.Pos);
                        SpawnParticles(gone, WorldCenter(op.Key), 8);
                        if (gone != null) Sounds.Play(gone.Sound, WorldCenter(op.Key), 1f, 0.8f);
                    }
                    if (old != null) Unplace(old);
                    if (ground) Ground.Dig(new[] { op.Key.Pos });
                    break;
                case Op.Kind.State:
                    if (old != null && old.Data.Type == op.Data.Type)
                    {
                        old.Data = op.Data;
                        Show(old);
                        break;
                    }
                    goto case Op.Kind.Set;
                case Op.Kind.Set:
                    if (old != null) Unplace(old);
                    if (op.Data.Def == null || op.Key.Frame > 1) return;
                    Place(op.Key, op.Data);
                    break;
            }
            Neighbours(op.Key);
        }

        public void Apply(IEnumerable<Op> ops) { foreach (var op in ops) Apply(op); }

        BlockInstance Place(BlockKey k, BlockData d)
        {
            var root = FrameRoot(k.Frame);
            var def = d.Def;
            // The block's object is one block big in its own space: children are placed in blocks.
            var go = new GameObject("Block_" + def.Key);
            go.layer = SolidLayer;
            go.transform.SetParent(root, false);
            go.transform.localPosition = LocalCenter(k);
            go.transform.localScale = Vector3.one * S;
            go.AddComponent<BlockRef>().Key = k;
            var bi = new BlockInstance { Key = k, Data = d, Go = go };
            go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            Atlas.NoDecals(mr);
            bi.Col = go.AddComponent<BoxCollider>();
            if (def.Solid)
            {
                var ob = go.AddComponent<NavMeshObstacle>();
                ob.carving = true;
                ob.size = Vector3.one * 1.02f;
                bi.Obstacle = ob;
            }
            Blocks[k] = bi;
            Show(bi);
            return bi;
        }

        static bool Connects(BlockShape s) => s == BlockShape.Fence || s == BlockShape.Wall || s == BlockShape.Pane;

        /// <summary>Fence, wall and pane arms: 1 +z, 2 -z, 4 +x, 8 -x, and 16 for a wall's post where it isn't straight.</summary>
        int Arms(BlockInstance bi)
        {
            var shape = bi.Data.Def.Shape;
            if (!Connects(shape)) return 0;
            int mask = 0;
            for (int f = 2; f < 6; f++)
            {
                var n = DefAt(bi.Key.Offset(f));
                if (n == null || !(n.Solid || n.Shape == shape || (shape == BlockShape.Fence && n.Shape == BlockShape.Gate))) continue;
                mask |= f == 2 ? 1 : f == 3 ? 2 : f == 5 ? 4 : 8;
            }
            if (shape == BlockShape.Wall && mask != 3 && mask != 12) mask |= 16;
            return mask;
        }

        /// <summary>How the block's object turns: its front (+z) toward its facing, logs along their axis.</summary>
        static Quaternion Turn(BlockData d)
        {
            var def = d.Def; int f = d.Facing;
            var q = Quaternion.identity;
            if (LethalMinecraft.Blocks.IsPillar(def))
                q = f == 4 || f == 5 ? Quaternion.Euler(0f, 0f, 90f) : f == 2 || f == 3 ? Quaternion.Euler(90f, 0f, 0f) : q;
            else if (def.Shape == BlockShape.Cluster && f <= 5) q = Quaternion.FromToRotation(Vector3.up, Faces.Dir[f]);
            else if (f == 1 && (def.Shape == BlockShape.Banner || def.Shape == BlockShape.Head || def.Shape == BlockShape.Sign)) q = Quaternion.Euler(0f, (d.State & 15) * 22.5f, 0f);
            else if (f >= 2 && f <= 5) q = Quaternion.LookRotation(Faces.Dir[f]);
            else if (f <= 1 && def.Directional && def.FacingIncludesVertical && def.Solid) q = Quaternion.LookRotation(Faces.Dir[f], Vector3.forward);
            if ((def.Shape == BlockShape.Slab && (d.State & 3) == 1) || (def.Shape == BlockShape.Stairs && (d.State & 4) != 0))
                q *= Quaternion.Euler(0f, 0f, 180f);
            if ((d.State & 128) != 0 && (def.Shape == BlockShape.Door || def.Shape == BlockShape.Gate)) q *= Quaternion.Euler(0f, 90f, 0f);
            return q;
        }

        /// <summary>Mesh, turn, material, collider and light, from the block's data.</summary>
        void Show(BlockInstance bi)
        {
            var def = bi.Data.Def;
            bi.Go.transform.localRotation = Turn(bi.Data);
            bi.Go.GetComponent<MeshFilter>().sharedMesh = MeshBuilder.For(def, 0, Arms(bi));
            bi.Go.GetComponent<MeshRenderer>().sharedMaterials = new[] { def.Render == RenderKind.Opaque ? Atlas.Opaque : Atlas.Cutout, Atlas.Emissive };
            var box = (BoxCollider)bi.Col;
            bool open = (bi.Data.State & 128) != 0 && (def.Shape == BlockShape.Door || def.Shape == BlockShape.Trapdoor || def.Shape == BlockShape.Gate);
            box.isTrigger = !def.Collides || open;
            float h = 1f;
            switch (def.Shape)
            {
                case BlockShape.Slab: if ((bi.Data.State & 3) < 2) h = 0.5f; break;
                case BlockShape.Carpet: h = 0.0625f; break;
                case BlockShape.Path: case BlockShape.Farmland: h = 0.9375f; break;
                case BlockShape.Layer: h = Mathf.Max(1, bi.Data.State & 7) / 8f; break;
                case BlockShape.Cake: h = 0.5f; break;
            }
            // Boxes sit on the block's floor (a turned top slab's floor is its ceiling).
            box.size = new Vector3(1f, h, 1f);
            box.center = new Vector3(0f, (h - 1f) / 2f, 0f);
            var light = bi.Go.GetComponent<Light>();
            bool lit = def.LightIntensity > 0f && Lit(bi.Data);
            if (lit && light == null)
            {
                light = bi.Go.AddComponent<Light>();
                light.type = LightType.Point;
            }
            if (light != null)
            {
                light.enabled = lit;
                light.intensity = def.LightIntensity;
                light.range = def.LightRange * S;
                light.color = def.LightColor;
            }
        }

        /// <summary>Fences, walls and panes beside a changed cell reach out to it anew.</summary>
        void Neighbours(BlockKey k)
        {
            for (int f = 2; f < 6; f++)
            {
                var n = Get(k.Offset(f));
                if (n != null && Connects(n.Data.Def.Shape)) Show(n);
            }
        }

        /// <summary>Redstone lights by their state: a torch is lit while bit 0 is clear, a lamp or bulb while it is set.</summary>
        static bool Lit(BlockData d)
        {
            var def = d.Def;
            if (def == LethalMinecraft.Blocks.RedstoneTorch) return (d.State & 1) == 0;
            if (def == LethalMinecraft.Blocks.RedstoneLamp || Copper.IsBulb(def)) return (d.State & 1) != 0;
            return true;
        }

        void Unplace(BlockInstance bi)
        {
            Blocks.Remove(bi.Key);
            if (bi.Go != null) Destroy(bi.Go);
        }

        /// <summary>Drops every block of a frame locally (a moon unloading).</summary>
        public void ClearFrame(int frame)
        {
            var gone = new List<BlockInstance>();
            foreach (var b in Blocks.Values) if (b.Key.Frame == frame) gone.Add(b);
            foreach (var b in gone) Unplace(b);
            // What the frame's storages, signs and banners held goes with them; a block later set in the same cell starts blank.
            foreach (var k in new List<BlockKey>(Chests.All.Keys)) if (k.Frame == frame) Chests.All.Remove(k);
            Signs.ForgetFrame(frame);
            BannerDesigns.ForgetFrame(frame);
            if (frame == 0 && worldRoot != null) { Destroy(worldRoot.gameObject); worldRoot = null; }
        }

        /// <summary>A puff of small cubes in the block's colours, as when it breaks.</summary>
        public void SpawnParticles(BlockDef def, Vector3 at, int count)
        {
            if (def == null) return;
            var mesh = MeshBuilder.For(def);
            for (int i = 0; i < count; i++)
            {
                var g = new GameObject("LMC_BlockBit");
                g.layer = Layer;
                g.transform.position = at + Random.insideUnitSphere * (S * 0.3f);
                g.transform.localScale = Vector3.one * 0.15f;
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = g.AddComponent<MeshRenderer>();
                r.sharedMaterials = new[] { Atlas.Opaque, Atlas.Emissive };
                Atlas.NoDecals(r);
                var rb = g.AddComponent<Rigidbody>();
                rb.velocity = (Random.insideUnitSphere + Vector3.up) * (1.5f * S);
                Destroy(g, 0.6f + Random.value * 0.4f);
            }
        }
    }
}
