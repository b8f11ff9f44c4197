namespace LethalMinecraft
{
    /// <summary>How a block is shaped; Cube and Block name the plain full cube too.</summary>
    public enum BlockShape
    {
        Solid, Cube = Solid, Block = Solid,
        PistonHead, Stairs, Slab, Wall, Fence, Pane, Gate, Door, Trapdoor, Ladder, Bed, Farmland, Path,
        Carpet, Layer, Cake, Lantern, Anvil, Head, Cluster, Pot, Chain, WoodShelf, Shelf, Lectern, Table,
        BrewingStand, Detector, Hopper, Basin, Lava, Water, Fire, Rail, Sign, HangingSign, Banner,
        Plant, Sapling, Crop, Cane, Torch, Button, Plate, Portal, Cross
    }
}
