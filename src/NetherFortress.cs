using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The generated Nether below the moon: a seeded chain of rooms and corridors cut into the rock,
    /// the same on every peer (the seed is the round's map seed). Each placed tile has a plan of
    /// block labels that NetherGround reads; its open cells are shown by one mesh of the faces
    /// around them, a level collider that digging carves like the moon's ground.
    /// </summary>
    public static class NetherFortress
    {
        public enum NetherKind { Fortress, Bastion }

        /// <summary>One placed tile: its transform, box and origin in tile blocks, plan and wall boxes.</summary>
        public class Tile
        {
            public Transform Tr;
            public Vector3 Min, Max, Origin;
            public string[,,] Layout;
            public List<Bounds> Walls = new List<Bounds>();
        }

        public static GameObject Root;
        public static NetherKind Kind;
        public static int Seed;
        public static Bounds Region;
        public static GameObject[] Nodes;
        public static readonly List<Tile> Placed = new List<Tile>();
        public static string WallBlock = "nether_bricks";

        /// <summary>Height of the rooms' floors; the whole Nether stays above the void at -440.</summary>
        const float FloorY = -420f;
        /// <summary>Rock kept around the tiles, in blocks; the region's edge can't be dug.</summary>
        const int Margin = 8;

        public static bool Contains(Vector3 p) => Root != null && Region.Contains(p);

        /// <summary>Generates the Nether for this round unless it is there already.</summary>
        public static void Ensure()
        {
            var sor = StartOfRound.Instance;
            if (Root != null || sor == null || sor.inShipPhase) return;
            NetherGenGuard.Run(() => Generate(sor.randomMapSeed));
            if (BlockNet.IsServer) NetherLife.ServerStock();
        }

        /// <summary>The round is over: the Nether goes with the moon's blocks.</summary>
        public static void Clear()
        {
            if (Root != null) Object.Destroy(Root);
            Root = null;
            Nodes = null;
            Placed.Clear();
            Region = default;
            NetherGround.Reset();
            NetherLife.LootGold.Clear();
        }

        static readonly Vector3Int[] Ways = { Vector3Int.right, new Vector3Int(0, 0, 1), Vector3Int.left, new Vector3Int(0, 0, -1) };

        static void Generate(int seed)
        {
            Seed = seed;
            NetherGround.Reset();
            var rng = new System.Random(seed);
            Kind = rng.Next(2) == 0 ? NetherKind.Fortress : NetherKind.Bastion;
            WallBlock = Kind == NetherKind.Fortress ? "nether_bricks" : "polished_blackstone_bricks";
            Root = new GameObject("LMC_Nether");
            Placed.Clear();

            // Tiles as world cell boxes [o, o + size), rooms linked by corridors in a chain.
            var boxes = new List<(Vector3Int o, Vector3Int size)>();
            var rooms = new List<(Vector3Int o, Vector3Int size)>();
            var doors = new List<(int tile, Vector3Int cell)>();
            int y0 = Ground.CellOf(new Vector3(0f, FloorY, 0f)).y;
            var size0 = RoomSize(rng);
            var room = (o: new Vector3Int(-size0.x / 2, y0, -size0.z / 2), size: size0);
            boxes.Add(room); rooms.Add(room);
            int count = 6 + rng.Next(3);
            var last = Vector3Int.zero;
            for (int n = 1; n < count; n++)
            {
                bool placed = false;
                for (int t = 0; t < 4 && !placed; t++)
                {
                    var dir = Ways[(rng.Next(4) + t) % 4];
                    if (dir == -last) continue;
                    var side = dir.x != 0 ? new Vector3Int(0, 0, 1) : Vector3Int.right;
                    int len = 6 + rng.Next(7);
                    var next = RoomSize(rng);
                    // The corridor, five wide, starts past the middle of the room's wall.
                    var cStart = Along(room.o, room.size, dir) - side * 2;
                    var corridor = Box(cStart, dir, side, len, 5, 6);
                    var nStart = cStart + dir * len + side * (2 - Dot(next, side) / 2);
                    var nroom = Box(nStart, dir, side, Dot(next, Abs(dir)), Dot(next, side), next.y);
                    if (boxes.Exists(b => Overlap(b, corridor) || Overlap(b, nroom))) continue;
                    // Door cells: the corridor's opening through each room's wall.
                    for (int s = 1; s <= 3; s++)
                        for (int h = 1; h <= 4; h++)
                        {
                            doors.Add((boxes.IndexOf(room), cStart - dir + side * s + Vector3Int.up * h));
                            doors.Add((boxes.Count + 1, cStart + dir * len + side * s + Vector3Int.up * h));
                        }
                    boxes.Add(corridor); boxes.Add(nroom); rooms.Add(nroom);
                    room = nroom; last = dir; placed = true;
                }
                if (!placed) break;
            }

            var nodes = new List<GameObject>();
            for (int i = 0; i < boxes.Count; i++)
            {
                var (o, size) = boxes[i];
                bool isRoom = rooms.Contains(boxes[i]);
                var tile = MakeTile(i, o, size, isRoom, rng);
                foreach (var d in doors) if (d.tile == i) tile.Layout[d.cell.x - o.x, d.cell.y - o.y, d.cell.z - o.z] = "";
                Placed.Add(tile);
                if (!isRoom) continue;
                var node = new GameObject("NetherNode");
                node.transform.SetParent(Root.transform, false);
                node.transform.position = Ground.Center(o + new Vector3Int(size.x / 2, 1, size.z / 2)) - Vector3.up * (0.4f * BlockWorld.S);
                nodes.Add(node);
            }
            Nodes = nodes.ToArray();

            var region = new Bounds(Corner(boxes[0].o), Vector3.zero);
            foreach (var (o, size) in boxes) { region.Encapsulate(Corner(o)); region.Encapsulate(Corner(o + size)); }
            region.Expand(2f * Margin * BlockWorld.S);
            Region = region;
            foreach (var t in Placed) Show(t);

            // Cells dug before this peer had the Nether are carved out now.
            var dug = new List<Bounds>();
            foreach (var c in Ground.Dug) if (Region.Contains(Ground.Center(c))) dug.Add(Ground.CutBox(c));
            if (dug.Count > 0) TerrainCarver.CarveBoxes(dug);
            Plugin.Log.LogInfo($"[nether] generated a {Kind} (seed {seed}): {Placed.Count} tiles, {Nodes.Length} rooms, region {Region.min}..{Region.max}");
        }

        static Vector3Int RoomSize(System.Random rng) => new Vector3Int(9 + rng.Next(7), 7 + rng.Next(7), 9 + rng.Next(7));

        static int Dot(Vector3Int a, Vector3Int b) => a.x * b.x + a.y * b.y + a.z * b.z;
        static Vector3Int Abs(Vector3Int a) => new Vector3Int(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));

        /// <summary>The first cell past the room's wall in a direction, on the room's middle lines.</summary>
        static Vector3Int Along(Vector3Int o, Vector3Int size, Vector3Int dir)
        {
            var mid = o + new Vector3Int(size.x / 2, 0, size.z / 2);
            if (dir.x > 0) mid.x = o.x + size.x; else if (dir.x < 0) mid.x = o.x - 1;
            if (dir.z > 0) mid.z = o.z + size.z; else if (dir.z < 0) mid.z = o.z - 1;
            return mid;
        }

        /// <summary>A box starting at a cell, len along dir, width along side, height up.</summary>
        static (Vector3Int, Vector3Int) Box(Vector3Int start, Vector3Int dir, Vector3Int side, int len, int width, int height)
        {
            var far = start + dir * (len - 1) + side * (width - 1) + Vector3Int.up * (height - 1);
            var o = Vector3Int.Min(start, far);
            return (o, Vector3Int.Max(start, far) - o + Vector3Int.one);
        }

        static bool Overlap((Vector3Int o, Vector3Int size) a, (Vector3Int o, Vector3Int size) b) =>
            a.o.x < b.o.x + b.size.x && b.o.x < a.o.x + a.size.x && a.o.z < b.o.z + b.size.z && b.o.z < a.o.z + a.size.z;

        static Vector3 Corner(Vector3Int c) => Ground.Center(c) - Vector3.one * (0.5f * BlockWorld.S);

        /// <summary>A tile's plan: a floor and a ceiling, walls as boxes, the rest open.</summary>
        static Tile MakeTile(int i, Vector3Int o, Vector3Int size, bool isRoom, System.Random rng)
        {
            var go = new GameObject("Tile_" + i) { layer = 8 };
            go.transform.SetParent(Root.transform, false);
            go.transform.position = Corner(o);
            var t = new Tile { Tr = go.transform, Min = Vector3.zero, Max = size, Origin = Vector3.zero, Layout = new string[size.x, size.y, size.z] };
            bool fortress = Kind == NetherKind.Fortress;
            for (int x = 0; x < size.x; x++)
                for (int y = 0; y < size.y; y++)
                    for (int z = 0; z < size.z; z++)
                    {
                        // A room is walled all round; a corridor along its sides only, its ends open.
                        bool side = isRoom ? x == 0 || z == 0 || x == size.x - 1 || z == size.z - 1
                            : size.x > size.z ? z == 0 || z == size.z - 1 : x == 0 || x == size.x - 1;
                        string label;
                        if (y == 0) label = fortress ? (rng.Next(12) == 0 ? "soul_sand" : "nether_bricks")
                            : rng.Next(10) == 0 ? "gilded_blackstone" : "polished_blackstone_bricks";
                        else if (y == size.y - 1) label = x == size.x / 2 && z == size.z / 2 ? (fortress ? "glowstone" : "shroomlight")
                            : fortress ? "netherrack" : "blackstone";
                        else label = side ? null : "";
                        t.Layout[x, y, z] = label;
                    }
            if (isRoom && fortress && rng.Next(3) == 0) t.Layout[size.x / 2, 0, size.z / 2] = "spawner";
            if (isRoom && !fortress && rng.Next(3) == 0) t.Layout[size.x / 2, 0, size.z / 2] = "gold_block";
            // The four walls as boxes between floor and ceiling; their cells are left null in the plan.
            float s = BlockWorld.S;
            var c0 = Corner(o);
            var walls = new[]
            {
                (new Vector3(0, 1, 0), new Vector3(1, size.y - 2, size.z)), (new Vector3(size.x - 1, 1, 0), new Vector3(1, size.y - 2, size.z)),
                (new Vector3(0, 1, 0), new Vector3(size.x, size.y - 2, 1)), (new Vector3(0, 1, size.z - 1), new Vector3(size.x, size.y - 2, 1)),
            };
            foreach (var (at, ext) in walls)
                t.Walls.Add(new Bounds(c0 + (at + ext / 2f) * s, ext * s));
            return t;
        }

        /// <summary>The faces of the rock and the plan's blocks around every open cell of a tile, as one mesh.</summary>
        static void Show(Tile t)
        {
            float s = BlockWorld.S;
            var l = new MeshBuilder.Lists();
            int sx = t.Layout.GetLength(0), sy = t.Layout.GetLength(1), sz = t.Layout.GetLength(2);
            for (int x = 0; x < sx; x++)
                for (int y = 0; y < sy; y++)
                    for (int z = 0; z < sz; z++)
                    {
                        var at = t.Tr.TransformPoint(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) * s);
                        if (NetherGround.LayoutAt(at) != "") continue;
                        foreach (var (n, r, u) in MeshBuilder.Sides)
                        {
                            // The face belongs to the solid cell beside, a hair inside it: digging that cell cuts it.
                            var cell = Ground.CellOf(at - n * s);
                            var nc = Ground.Center(cell);
                            if (NetherGround.LayoutAt(nc) == "") continue;
                            var def = NetherGround.Material(cell, nc);
                            string side = def.TileSide ?? def.TileTop, top = def.TileTop ?? side, bottom = def.TileBottom ?? top;
                            var uv = Atlas.Uv(n == Vector3.up ? top : n == Vector3.down ? bottom : side);
                            var c = t.Tr.InverseTransformPoint(at) - n * (0.502f * s);
                            MeshBuilder.Face(l, def.LightIntensity > 0f ? 1 : 0, c, r * (0.5f * s), u * (0.5f * s), uv);
                        }
                    }
            var mesh = MeshBuilder.ToMesh(l, "LMC_NetherTile", 2);
            t.Tr.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = t.Tr.gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new[] { Atlas.Opaque, Atlas.Emissive };
            Atlas.NoDecals(mr);
            t.Tr.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
    }
}
