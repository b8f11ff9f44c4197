/*
 * Describes one block type as a plain data record covering ids, texture tile names, shape, tool
 * and harvest rules, lighting, shop settings and drop settings. Most fields are public and set by
 * callers, and several start with defaults: hand time, pick time and hardness of 1, one drop, the
 * stone sound and a shop stack of 32. Shape drives the Solid, Collides and StandsAlone flags,
 * which are computed on every read rather than stored. DropAs, OreBase and Unlit can point at
 * other definitions, and CopyAs clones a definition under a new id and key so variants can start
 * from an existing one.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using Unity.AI.Navigation;
using Unity.Netcode;

namespace LethalMinecraft
{
    public class BlockDef
    {
        public ushort Id;
        public string Key;
        public string Name;
        public string TileTop;
        public string TileBottom;
        public string TileSide;
        public string TileFront;
        public BlockShape Shape;
        public RenderKind Render;
        public ToolKind Tool;
        public int HarvestTier;
        public bool Unbreakable;
        public bool Gravity;
        public bool Directional;
        public float LightIntensity;
        public float LightRange;
        public Color LightColor = new Color(1f, 0.78f, 0.45f);
        public float HandTime = 1f;
        public float PickTime = 1f;
        public float Hardness = 1f;
        public bool FacingIncludesVertical = true;
        public bool Flammable;
        public bool ExplosionProof;
        public bool Pushable = true;
        public string Sound = "stone";
        public int ShopPrice = -1;
        public int ShopStack = 32;
        public string Description = "";
        public string IconName;
        public bool IsRedstoneComponent;
        public BlockDef DropAs;
        public BlockDef OreBase;
        public int DropMin = 1;
        public int DropMax = 1;
        public int ScrapValueMin;
        public int ScrapValueMax;
        public string ScrapName;
        public string DropKey;
        public bool NeverDrops;
        public BlockDef Unlit;
        public bool NoItem;
        public bool DropsNothing;
        public string ChanceDropKey;
        public float ChanceDrop;

        /// <summary>
        /// PistonHead counts as solid alongside Solid, so every check built on Solid, including
        /// Collides and StandsAlone, treats piston heads like full blocks.
        /// </summary>
        public bool Solid => Shape == BlockShape.Solid || Shape == BlockShape.PistonHead;
        /// <summary>
        /// Every Solid shape collides, plus the listed partial shapes; Chain and Lava are not in
        /// this list, so they report false here.
        /// </summary>
        public bool Collides => Shape == BlockShape.Cake || Shape == BlockShape.Carpet
            || Shape == BlockShape.Layer || Shape == BlockShape.Path
            || Shape == BlockShape.Lantern || Shape == BlockShape.Anvil
            || Shape == BlockShape.Head || Shape == BlockShape.Cluster
            || Shape == BlockShape.WoodShelf || Solid || Shape == BlockShape.Pot
            || Shape == BlockShape.Bed || Shape == BlockShape.Farmland
            || Shape == BlockShape.Pane || Shape == BlockShape.Door
            || Shape == BlockShape.Stairs || Shape == BlockShape.Slab
            || Shape == BlockShape.Trapdoor || Shape == BlockShape.BrewingStand
            || Shape == BlockShape.Wall || Shape == BlockShape.Fence
            || Shape == BlockShape.Detector || Shape == BlockShape.Gate
            || Shape == BlockShape.Hopper || Shape == BlockShape.Basin
            || Shape == BlockShape.Shelf || Shape == BlockShape.Lectern
            || Shape == BlockShape.Table;
        /// <summary>
        /// Differs from Collides: Chain and Lava are included here, while Cake, Carpet, Layer,
        /// Lantern, Head, Cluster and Door are not.
        /// </summary>
        public bool StandsAlone => Shape == BlockShape.Path
            || Shape == BlockShape.Anvil || Shape == BlockShape.Chain
            || Shape == BlockShape.WoodShelf || Solid || Shape == BlockShape.Pot
            || Shape == BlockShape.Bed || Shape == BlockShape.BrewingStand
            || Shape == BlockShape.Farmland || Shape == BlockShape.Stairs
            || Shape == BlockShape.Slab || Shape == BlockShape.Pane
            || Shape == BlockShape.Trapdoor || Shape == BlockShape.Lava
            || Shape == BlockShape.Wall || Shape == BlockShape.Fence
            || Shape == BlockShape.Detector || Shape == BlockShape.Gate
            || Shape == BlockShape.Hopper || Shape == BlockShape.Basin
            || Shape == BlockShape.Shelf || Shape == BlockShape.Lectern
            || Shape == BlockShape.Table;
        /// <summary>
        /// Depends only on ScrapName being non-null; ScrapValueMin and ScrapValueMax are not
        /// checked.
        /// </summary>
        public bool DropsScrap => ScrapName != null;

        public BlockDef CopyAs(ushort id, string key)
        {
            // MemberwiseClone is shallow, so the copy shares the same DropAs, OreBase, Unlit and
            // string references, and only Id and Key are changed afterward.
            var d = (BlockDef)MemberwiseClone();
            d.Id = id; d.Key = key; return d;
        }
    }
}
