using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft;

/// Custom banner designs: the server registers each spec under an id and syncs it to
/// the clients; banner items carry the id. Designs save to the world save; placed ship
/// banners remember theirs by block key and persist too.
public static class BannerDesigns
{
    public const string ItemKey = "patterned_banner";
    public const int MaxLayers = 6;                        // Minecraft's cap
    private const string SaveDesigns = "LMC_BannerDesigns_v1";
    private const string SavePlaced = "LMC_BannerPlaced_v1";

    /// The ominous banner's pattern spec, the fallback design.
    public const string OminousSpec =
        "0;rhombus:9,stripe_bottom:8,stripe_center:7,border:8,stripe_middle:15,half_horizontal:8,circle:8,border:15";
    public static readonly Dictionary<int, string> Designs = new();   // id -> spec
    public static readonly Dictionary<BlockKey, int> Placed = new();  // block -> id
    /// <summary>
    /// Ids start at 1 because 0 means "no design" or "removed" everywhere below.
    /// </summary>
    private static int nextId = 1;

    /// Diffuse color per Minecraft dye, in Minecraft's index order.
    public static readonly uint[] DiffuseColors =
    {
        0xF9FFFE, 0xF9801D, 0xC74EBD, 0x3AB3DA, 0xFED83D, 0x80C71F, 0xF38BAA, 0x474F52,
        0x9D9D97, 0x169C9C, 0x8932B8, 0x3C44AA, 0x835432, 0x5E7C16, 0xB02E26, 0x1D1D21,
    };

    private static readonly Dictionary<int, (Mesh, Material)> models = new(); // designId -> shared model
    private static readonly Dictionary<int, Sprite> icons = new();            // designId -> 16px banner face

    /// <summary>
    /// This clears the sprite and model caches along with the data and restarts ids at 1.
    /// </summary>
    public static void Reset() { Designs.Clear(); Placed.Clear(); icons.Clear(); models.Clear(); nextId = 1; }

    /// The frame restarted - its banners are gone.
    public static void ForgetFrame(int frame)
    {
        // The ToList copy is needed because removing from a Dictionary while enumerating its keys
        // throws.
        foreach (var k in Placed.Keys.Where(k => k.Frame == frame).ToList()) Placed.Remove(k);
    }

    /// Server's version of ForgetFrame: the clients forget the frame's banners too.
    public static void ServerForgetFrame(int frame)
    {
        foreach (var k in Placed.Keys.Where(k => k.Frame == frame).ToList())
        {
            Placed.Remove(k);
            // Id 0 tells the clients to drop the association.
            BlockNet.ServerBannerPlaced(k, 0);   // informed clients forget it too
        }
    }

    /// Dye id -> basic block key (color 0..15, Minecraft's index order).
    public static string BlockKeyFor(int color) => Dyes.Colors[Mathf.Clamp(color, 0, 15)] + "_banner";

    /// Basic block -> color id; -1 if it's no banner block.
    public static int ColorOfBlock(BlockDef d)
        => d != null && d.Key.EndsWith("_banner")
            ? Array.IndexOf(Dyes.Colors, d.Key.Substring(0, d.Key.Length - 7)) : -1;

    /// A banner's render spec: base dye + up to MaxLayers "pattern:color" layers.
    /// The serialized string: "base;pattern:dye,pattern:dye..." - also the icon/model cache key.
    public static (int Base, List<(string Pattern, int Color)> Layers) Parse(string spec)
    {
        var layers = new List<(string, int)>();
        // A null or empty spec gives base 0 and no layers.
        if (string.IsNullOrEmpty(spec)) return (0, layers);
        var head = spec.Split(';');
        // An unparseable base leaves baseColor at 0.
        int.TryParse(head[0], out int baseColor);
        if (head.Length > 1 && head[1].Length > 0)
            foreach (var part in head[1].Split(','))
            {
                var kv = part.Split(':');
                // Malformed entries are dropped without error, and pattern names are not checked
                // here.
                if (kv.Length == 2 && int.TryParse(kv[1], out int c)) layers.Add((kv[0], c));
            }
        return (baseColor, layers);
    }

    /// The spec back to string form.
    public static string Spec(int baseColor, IEnumerable<(string, int)> layers)
        => baseColor + ";" + string.Join(",", layers.Select(l => l.Item1 + ":" + l.Item2));

    /// The render spec of a placed block: its registered design if it has one, the
    /// ominous spec for the ominous banner block, else a plain banner of the block's
    /// own color (the ominous spec when the color is unknown).
    public static string SpecAt(BlockInstance b)
    {
        if (b == null) return null;
        if (Placed.TryGetValue(b.Key, out var designId) && Designs.TryGetValue(designId, out var spec)) return spec;
        if (b.Data.Def == Blocks.OminousBanner) return OminousSpec;
        int color = ColorOfBlock(b.Data.Def);
        // For example, a plain block of color 5 gives "5;", which parses to base 5 with no layers.
        return color >= 0 ? color + ";" : OminousSpec;
    }

    /// Banner item key -> design id (0 = not one of ours).
    public static int IdOf(string key) => key != null && ItemData.Is(key, ItemKey) ? ItemData.Of(key) : 0;

    /// Server: return the id for this design, registering + broadcasting: dedupes.
    public static int ServerRegister(string spec)
    {
        // Dedupe is by exact string, so the same picture written differently gets a new id.
        foreach (var kv in Designs) if (kv.Value == spec) return kv.Key;
        int id = nextId++;
        Designs[id] = spec;
        // The id is broadcast before it is returned, so clients know the design before any item or
        // block carries it.
        BlockNet.ServerBannerDesign(id, spec);
        return id;
    }

    /// A client got a design: store it, refresh placed and item copies of that id.
    public static void Receive(int id, string spec)
    {
        Designs[id] = spec;
        // This keeps the counter past every id seen, so a locally assigned id never collides with
        // a received one.
        if (id >= nextId) nextId = id + 1;
        // The ToList copy is needed because ReceivePlaced writes to Placed.
        foreach (var kv in Placed.Where(kv => kv.Value == id).ToList()) ReceivePlaced(kv.Key, id);
        foreach (var b in UnityEngine.Object.FindObjectsOfType<BannerItem>())
            if (b.DesignId == id) ApplyModel(b);
    }

    /// The server told us a placed banner exists (0 = gone): re-attach its block model.
    public static void ReceivePlaced(BlockKey k, int id)
    {
        if (id <= 0) Placed.Remove(k); else Placed[k] = id;
        var bi = BlockWorld.Instance?.Get(k);
        if (bi?.Go != null) BannerBlock.Attach(bi);
    }

    /// Sync everything placed/designed to one client (join).
    public static void ServerSyncTo(ulong client)
    {
        // Designs go first, so a placement's Attach on the joining client can find its spec.
        foreach (var kv in Designs) BlockNet.ServerBannerDesign(kv.Key, kv.Value, client);
        foreach (var kv in Placed) BlockNet.ServerBannerPlaced(kv.Key, kv.Value, client);
    }

    /// ---- Placement (server authoritative) --------------------------------------
    /// Verify reach + cell, place the design's basic block, record the association,
    /// send the block + banner data to everyone. A refused request returns the item.
    public static void ServerPlace(ulong sender, string itemKey, BlockKey k, byte facing)
    {
        var world = BlockWorld.Instance;
        var pl = ServerLogic.PlayerFor(sender);
        int id = IdOf(itemKey);
        if (world == null || pl == null || id <= 0 || !Designs.TryGetValue(id, out var spec))
        { if (pl != null) Inventory.ServerSpawnFor(sender, itemKey, 1, silent: true); return; }
        var def = Blocks.Get(BlockKeyFor(Parse(spec).Base));
        // Reach is 9 blocks plus 3 m, measured from the camera to the cell's center.
        if (def == null || world.Has(k)
            || Vector3.Distance(pl.gameplayCamera.transform.position, world.WorldCenter(k)) > 9f * BlockWorld.S + 3f)
        { Inventory.ServerSpawnFor(sender, itemKey, 1, silent: true); return; }
        // Floor banner: facing 16 + its 16-step angle; 2..5 is a wall facing, anything
        // else is refused.
        byte angle = 0;
        // The low 4 bits hold the floor angle (facing 21 gives angle 5), and the stored facing
        // becomes 1, the standing model.
        if (facing >= 16) { angle = (byte)((facing - 16) & 15); facing = 1; }
        else if (facing < 2 || facing > 5) { Inventory.ServerSpawnFor(sender, itemKey, 1, silent: true); return; }
        // The block op is sent before the banner data, so a client's ReceivePlaced finds the block
        // to attach the model to.
        Placed[k] = id;
        BlockNet.ServerBroadcastOp(Op.Set(k, new BlockData(def.Id, facing, angle)));   // banner block first
        BlockNet.ServerBannerPlaced(k, id);
        BlockNet.ServerSound(world.WorldCenter(k), "dig.wood", 0.8f, 1f);
        // Only ship banners (frame 1) persist, and they are saved right away while the ship phase
        // is on.
        if (k.Frame == 1 && StartOfRound.Instance.inShipPhase) ShipPersistence.Save();
    }

    /// A placed banner was removed (fist, explosion...): drop its item (the caller
    /// broadcasts the block's removal). Returns true if it was a banner (item given or not).
    public static bool ServerBroken(BlockKey k, Vector3 at, bool drop)
    {
        // False lets the caller treat the block as an ordinary block.
        if (!Placed.TryGetValue(k, out int id)) return false;
        Placed.Remove(k);
        // Clients forget the association even when no item drops.
        BlockNet.ServerBannerPlaced(k, 0);
        if (drop) ModItems.ServerSpawnPlainKeyed(ItemData.With(ItemKey, id), at);
        return true;
    }

    /// ---- Persistence -------------------------------------------------------------
    public static void Save(string file)
    {
        try
        {
            // Layout: count, then per design an Int32 id and a length-prefixed string.
            var ms = new MemoryStream(); var bw = new BinaryWriter(ms);
            bw.Write(Designs.Count);
            foreach (var kv in Designs) { bw.Write(kv.Key); bw.Write(kv.Value); }
            ES3.Save(SaveDesigns, Convert.ToBase64String(ms.ToArray()), file);

            ms = new MemoryStream(); bw = new BinaryWriter(ms);
            var on = Placed.Where(kv => kv.Key.Frame == 1).ToList();   // only the ship's (frame 1)
            bw.Write(on.Count);
            // Load reads back an Int16 and then four Int32s, so the field order and types here
            // must match that.
            foreach (var kv in on) { bw.Write(kv.Key.YOff); bw.Write(kv.Key.Pos.x); bw.Write(kv.Key.Pos.y); bw.Write(kv.Key.Pos.z); bw.Write(kv.Value); }
            ES3.Save(SavePlaced, Convert.ToBase64String(ms.ToArray()), file);
        }
        catch (Exception e) { Plugin.Log.LogWarning("banners save: " + e.Message); }
    }

    public static void Load(string file)
    {
        try
        {
            if (ES3.KeyExists(SaveDesigns, file))
            {
                var br = new BinaryReader(new MemoryStream(Convert.FromBase64String(ES3.Load<string>(SaveDesigns, file))));
                int n = br.ReadInt32();
                // Loaded designs merge into Designs and are not cleared first. nextId moves past
                // every loaded id, and each design is broadcast.
                for (int i = 0; i < n; i++) { int id = br.ReadInt32(); var spec = br.ReadString(); Designs[id] = spec; nextId = Math.Max(nextId, id + 1); BlockNet.ServerBannerDesign(id, spec); }
            }
            // Old ship placements are dropped even when the save has no placement key.
            foreach (var k in Placed.Keys.Where(k => k.Frame == 1).ToList()) Placed.Remove(k);
            if (ES3.KeyExists(SavePlaced, file))
            {
                var br = new BinaryReader(new MemoryStream(Convert.FromBase64String(ES3.Load<string>(SavePlaced, file))));
                int n = br.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    // C# evaluates arguments left to right, so x, y and z are read in the order
                    // they were written.
                    var k = new BlockKey(1, br.ReadInt16(), new Vector3Int(br.ReadInt32(), br.ReadInt32(), br.ReadInt32()));
                    int id = br.ReadInt32(); Placed[k] = id; BlockNet.ServerBannerPlaced(k, id);
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("banners load: " + e.Message); }
        // This runs even when loading failed, so held items still refresh their models.
        foreach (var b in UnityEngine.Object.FindObjectsOfType<BannerItem>()) ApplyModel(b);
    }

    /// ---- Held item, usage (place) ---------------------------------------------------
    /// Place: the spot comes from Builder, the item is taken, the server is asked.
    public static void TryPlaceHeld(GameNetcodeStuff.PlayerControllerB p, BannerItem item)
    {
        // For an unknown design nothing happens and the item stays in hand.
        if (!Designs.TryGetValue(item.DesignId, out var spec)) return;
        var def = Blocks.Get(BlockKeyFor(Parse(spec).Base));
        if (def == null || Builder.Instance == null || !Builder.Instance.ComputePlacement(p, def, out var k, out var facing)) return;
        string key = ItemData.With(ItemKey, item.DesignId);
        // Creative mode places without using up the item.
        if (!GameModes.LocalCreative && Inventory.Take(p, p.currentItemSlot, 1) == null) return;
        BlockNet.RequestBannerPlace(key, k, facing);
    }

    /// ---- Models (item viewer + right hand + ground) --------------------------------
    public static void ApplyModel(BannerItem b)
    {
        var pivot = b != null ? b.transform.Find("model")?.GetComponent<MeshFilter>() : null;
        var mr = pivot != null ? pivot.GetComponent<MeshRenderer>() : null;
        // An unknown design leaves the item's current model untouched.
        if (mr == null || !Designs.TryGetValue(b.DesignId, out _)) return;
        // The model is the 16px tile extruded, on the shared cutout material with the
        // icon's texture; one model per design.
        if (!models.TryGetValue(b.DesignId, out var shared)
            || shared.Item1 == null || shared.Item2 == null)
        {
            // The icon's texture and the tile are built from the same spec, so the mesh and
            // texture line up.
            var icon = IconFor(ItemData.With(ItemKey, b.DesignId));
            var tile = icon != null ? Banners.Tile(16, Designs[b.DesignId]) : null;
            if (tile == null) return;
            var mat = new Material(Atlas.Cutout) { name = "LMC_banner_" + b.DesignId, mainTexture = icon.texture };
            // The texture is also set under this name when the shader has that property.
            if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", icon.texture);
            models[b.DesignId] = shared = (MeshBuilder.ExtrudedPixels(tile, new Rect(0, 0, 1, 1), "LMC_banner_" + b.DesignId), mat);
        }
        pivot.sharedMesh = shared.Item1;
        mr.sharedMaterial = shared.Item2;
    }

    /// Cache by DESIGN id, not item key: two copies of one design share the instance.
    public static Sprite IconFor(string key)
    {
        int id = IdOf(key);
        if (id <= 0 || !Designs.TryGetValue(id, out var spec)) return null;
        // A destroyed sprite compares equal to null and is rebuilt.
        if (icons.TryGetValue(id, out var cached) && cached != null) return cached;
        var px = Banners.Tile(16, spec);
        if (px == null) return null;
        var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point;
        tex.SetPixels32(px); tex.Apply();
        // 16 pixels per unit makes the sprite one unit across.
        return icons[id] = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16f);
    }

    /// Icon straight from a spec, cached by spec, not design id.
    private static readonly Dictionary<string, Sprite> specIcons = new();
    public static Sprite IconForSpec(string spec)
    {
        if (spec == null) return null;
        if (specIcons.TryGetValue(spec, out var cached) && cached != null) return cached;
        var px = Banners.Tile(16, spec);
        if (px == null) return null;
        var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point;
        tex.SetPixels32(px); tex.Apply();
        // Bounded: ever-changing specs would otherwise add a fresh texture per pattern forever.
        if (specIcons.Count > 64) specIcons.Clear();
        return specIcons[spec] = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16f);
    }
}
