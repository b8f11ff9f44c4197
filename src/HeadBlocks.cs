using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// Mob heads you can put down as small blocks, lying flat or against a side.
// Right-clicking the block under a lying head plays the mob's voice.
public static class HeadBlocks
{
    /// <summary>
    /// One entry per head, linking the held item key, the placed block, the skin and the voice.
    /// </summary>
    public class Head
    {
        public string Item;       // the held item to place
        public string Texture;    // the mob's skin 64x32 (steady frame)
        public string Sound;       // the mob's voice, for the right-click note
        public int W;              // head width in pixels: zombie 8, skeleton 8, creeper 8, piglin 10
        public BlockDef Block;
    }
    public static readonly Dictionary<string, Head> ByItem = new();
    /// <summary>
    /// Both maps are filled only by Register, so OfBlock and BlockFor return null until it has run.
    /// </summary>
    private static readonly Dictionary<BlockDef, Head> byBlock = new();
    private static readonly Dictionary<string, Material> mats = new();

    public static int Placed;

    public static Head OfBlock(BlockDef d)
        => d != null && byBlock.TryGetValue(d, out var h) ? h : null;

    // The block a held item becomes when placed (by its item key), if it's a head.
    public static BlockDef BlockFor(string itemKey)
    {
        var item = ItemData.TypeOf(itemKey);
        return item != null && ByItem.TryGetValue(item, out var h) ? h.Block : null;
    }

    // ---- Registration ----

    public static void Register()
    {
        // (item key, display name, 64x32 skin, head width px, voice)
        ushort id = 1300;
        // Block ids are given in list order from 1300: skeleton skull 1300 through piglin head
        // 1304. Reordering or inserting entries shifts every later id.
        foreach (var (item, name, tex, w, sound) in new[]
        {
            ("skeleton_skull", "Skeleton Skull", "entity/skeleton/skeleton", 8, "skeleton.idle"),
            ("wither_skeleton_skull", "Wither Skeleton Skull", "entity/skeleton/wither_skeleton", 8, "wskel.idle"),
            ("zombie_head", "Zombie Head", "entity/zombie/zombie", 8, "zombie.idle"),
            ("creeper_head", "Creeper Head", "entity/creeper/creeper", 8, "fuse"),
            ("piglin_head", "Piglin Head", "entity/piglin/piglin", 10, "piglin.idle"),
        })
        {
            var block = Blocks.AddHead(id++, "placed_" + item, name, d =>
            {
                d.Shape = BlockShape.Head;
                d.Directional = true;
                d.FacingIncludesVertical = true;
                d.Sound = "stone";
                d.Hardness = 1f;
                d.HandTime = 1.5f; d.PickTime = 1.5f;
                d.Pushable = false;
                d.NoItem = true;       // the head is a placed block; breaking it drops the item
                d.DropKey = item;
                d.Description = name + ", put down.";
            });
            var h = new Head { Item = item, Texture = tex, W = w, Sound = sound, Block = block };
            ByItem[item] = h;
            byBlock[block] = h;
        }
    }

    // ---- Display ----

    // Idempotent: the head model sits in its own child object.
    public static void Attach(BlockInstance bi)
    {
        var go = bi?.Go;
        var h = OfBlock(bi?.Data.Def);
        if (go == null || h == null) return;
        // Facing 1 means lying flat. ServerPlace stores every lying head as facing 1.
        bool flat = bi.Data.Facing == 1;
        var old = go.transform.Find("LMC_HeadAt");
        if (old != null)
        {   // Rebuild if the facing changed
            // The anchor's height records how it was built. A lying anchor sits at y -0.25, so y
            // below -0.1 matches flat and the model is kept. Otherwise it is destroyed and
            // rebuilt.
            if (old.name == "LMC_HeadAt" && old.localPosition.y < -0.1f == flat) return;
            UnityEngine.Object.Destroy(old.gameObject);
        }
        var anchor = new GameObject("LMC_HeadAt").transform;
        anchor.SetParent(go.transform, false);
        anchor.localPosition = flat
            ? new Vector3(0, -0.25f, 0)     // lying
            : new Vector3(0, 0, -0.25f);    // against the back of the block

        if (MobHeads.All.ContainsKey(h.Item))
            // MobHeads' own head model, at half size.
            MobHeads.Build(h.Item, anchor, Vector3.zero, 0.5f);
        else
        {
            // One material per head type, shared by every placed head of that type.
            if (!mats.TryGetValue(h.Item, out var m))
                mats[h.Item] = m = EntityModels.Material("LMC_Head_" + h.Item, h.Texture, Color.gray);
            var obj = new GameObject("LMC_MobHead");
            obj.transform.SetParent(anchor, false);
            // 8x8 head from the mob's skin (static)
            EntityModels.Part(obj.transform, "Head", Vector3.zero,
                new Vector3(h.W, 8, 8), 0, 0, 0.0625f, m, layer: 19);
        }
        foreach (var r in anchor.GetComponentsInChildren<MeshRenderer>(true))
            Atlas.NoDecals(r);
    }

    // ---- Placement ----

    // Server: place a held head at k.
    public static void ServerPlace(ulong sender, ulong itemId, BlockKey k, byte facing)
    {
        var bw = BlockWorld.Instance;
        var pcb = ServerLogic.PlayerFor(sender);
        if (bw == null || pcb == null || NetworkManager.Singleton == null) return;
        // The item must be a spawned network object held by the sender. Anything else is dropped
        // without a reply.
        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(itemId, out var no)) return;
        var gr = no.GetComponent<GrabbableObject>();
        if (gr == null || gr.playerHeldBy != pcb) return;
        var def = BlockFor(Crafting.KeyOf(gr));
        if (def == null) return;
        // Frame 0 needs the world frame to build on
        if (k.Frame == 0 && !bw.WorldFrameAvailable)
        { BlockNet.ServerToast(sender, "You can't build out here."); return; }
        if (bw.Has(k) || ServerLogic.Obstructed(k, 0.6f))
        {   // the client already checked; logged for dev only
            if (Plugin.DevMode.Value)
                Plugin.Log.LogInfo($"[dev] head at {k.Pos} f{facing}: has={bw.Has(k)} obstructed={ServerLogic.Obstructed(k, 0.6f)}");
            return;
        }
        var wp = bw.WorldCenter(k);
        // Reach is nine block sizes plus 3 units, measured from the placer's camera.
        if (Vector3.Distance(pcb.gameplayCamera.transform.position, wp) > 9f * BlockWorld.S + 3f) return;
        byte edge = 0;
        // Encoding: 2 to 5 are sides, and 16 plus edge means lying. For example, 19 gives edge 3
        // and facing 1. A plain 0 or 1, or 6 to 15, is rejected.
        if (facing >= 16)
        {   // 16+edge: lying, with the edge carried in the low bits
            edge = (byte)(facing - 16 & 15);
            facing = 1;
        }
        else if (facing < 2 || facing > 5) return;   // sides only
        BlockNet.ServerBroadcastOp(Op.Set(k, new BlockData(def.Id, facing, edge)));
        // Creative players keep the held head.
        if (!GameModes.IsCreative(sender)) BlockNet.ServerTakeHeld(gr);
        BlockNet.ServerSound(wp, "dig.stone", 0.8f, 1f);
        Placed++;
    }

    // Client: right-clicking a held head at a valid spot. True when it placed.
    public static bool TryPlace(PlayerControllerB p, GrabbableObject held, Builder b, bool surface)
    {
        var def = BlockFor(Crafting.KeyOf(held));
        // Only a surface click with a computed spot is sent. The server repeats its own checks.
        if (def == null || !surface || !b.ComputePlacement(p, def, out var k, out var facing))
            return false;
        if (Plugin.DevMode.Value)
            Plugin.Log.LogInfo($"[dev] head place {k.Frame}/{k.YOff}/{k.Pos} f{facing}");
        BlockNet.RequestHeadPlace(held.NetworkObjectId, k, facing);
        return true;
    }

    // The player right-clicked the block under a head: the mob's voice at the block.
    public static bool ServerNote(BlockKey k)
    {
        var bw = BlockWorld.Instance;
        // The head sits one above k. A head on a side gives no note.
        var bi = bw?.Get(k.Offset(1));   // only a lying head counts
        var h = bi != null && bi.Data.Facing == 1 ? OfBlock(bi.Data.Def) : null;
        if (h == null) return false;
        BlockNet.ServerSound(bw.WorldCenter(k), h.Sound, 1f);
        return true;
    }
}
