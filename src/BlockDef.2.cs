/*
 * Holds the data for one block type: face textures, shape and render kind, tool and break timing,
 * lighting, shop, sound and drop settings. The derived shape sets differ: Solid covers only Full
 * and PistonHead, Collides adds partial shapes such as Door and Pane, and StandsAlone matches
 * Collides except that it includes Lava and leaves out Door.
 */
using UnityEngine;

namespace LethalMinecraft;

public class BlockDef {
    public ushort Id; public string Key, Name;
    public string TileTop, TileBottom, TileSide, TileFront;
    public BlockShape Shape; public RenderKind Render;
    public ToolKind Tool; public int HarvestTier; public float HandTime = 1f, PickTime = 1f;
    public bool Unbreakable, Gravity, Directional; public bool Solid => Shape == BlockShape.Full || Shape == BlockShape.PistonHead;
    public bool Collides => Solid || Shape == BlockShape.Bed || Shape == BlockShape.Farmland || Shape == BlockShape.Pane || Shape == BlockShape.Door || Shape == BlockShape.Stairs || Shape == BlockShape.Slab || Shape == BlockShape.Trapdoor || Shape == BlockShape.BrewingStand || Shape == BlockShape.Wall || Shape == BlockShape.Fence || Shape == BlockShape.Detector || Shape == BlockShape.Gate || Shape == BlockShape.Hopper || Shape == BlockShape.Basin || Shape == BlockShape.Shelf || Shape == BlockShape.Lectern || Shape == BlockShape.Table;
    public bool StandsAlone => Solid || Shape == BlockShape.Bed || Shape == BlockShape.BrewingStand
  || Shape == BlockShape.Farmland || Shape == BlockShape.Stairs || Shape == BlockShape.Slab
  || Shape == BlockShape.Pane || Shape == BlockShape.Trapdoor || Shape == BlockShape.Lava || Shape == BlockShape.Wall
      || Shape == BlockShape.Fence || Shape == BlockShape.Detector || Shape == BlockShape.Gate
      || Shape == BlockShape.Hopper || Shape == BlockShape.Basin || Shape == BlockShape.Shelf
      || Shape == BlockShape.Lectern || Shape == BlockShape.Table;
    public float Hardness = 1f, LightIntensity, LightRange;
    public bool FacingIncludesVertical = true;
    public Color LightColor = new(1f, .78f, .45f);
    public bool Pushable = true, Flammable, ExplosionProof;
    public string IconName;
    public string Sound = "stone";
    public int ShopPrice = -1, ShopStack = 32;
    public string Description = "";
    public bool IsRedstoneComponent;
    public int DropMin = 1, DropMax = 1;
    /// <summary>
    /// DropAs and OreBase refer to other BlockDef instances and stay null unless assigned.
    /// </summary>
    public BlockDef DropAs;
    public BlockDef OreBase;
    public int ScrapValueMin, ScrapValueMax;
    public string ScrapName;
    public string DropKey;
    /// <summary>
    /// A block counts as dropping scrap exactly when ScrapName is set, whatever its scrap value
    /// range or DropKey holds.
    /// </summary>
    public bool DropsScrap => ScrapName != null;
    public string ChanceDropKey;
    public float ChanceDrop;
}
