namespace LethalMinecraft
{
    /// <summary>What stands in a cell: the block's id, its facing (a face index, or 16 plus a
    /// step for lying or floor-angled blocks) and its state bits.</summary>
    public struct BlockData
    {
        public ushort Type;
        public byte Facing;
        public byte State;

        public BlockData(ushort type, byte facing, byte state = 0)
        {
            Type = type; Facing = facing; State = state;
        }

        public BlockDef Def => Blocks.Get(Type);
    }
}
